/*
 * Signals that a named step did not run, carrying that step's name.
 */
namespace ZentaTia.Engine;

public sealed class StepNotExecutedException : IOException
{
    /// <summary>
    /// The reason text becomes the exception's Message.
    /// </summary>
    public StepNotExecutedException(string step, string reason)
        : base(reason)
    {
        Step = step;
    }

    public string Step { get; }
}
