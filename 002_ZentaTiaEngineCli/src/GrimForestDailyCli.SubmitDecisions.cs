/*
 * Declares two separate three-valued submit-outcome enums with identical members inside the
 * partial class.
 */
namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    internal enum OpenTeamSubmit { Dispatched, Refused, UnknownReceipt }
    /// <summary>
    /// Same members as OpenTeamSubmit, but a distinct, non-interchangeable type.
    /// </summary>
    internal enum FinishDismissSubmit { Dispatched, Refused, UnknownReceipt }
}
