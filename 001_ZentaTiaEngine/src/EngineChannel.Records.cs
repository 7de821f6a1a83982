/*
 * Declares nested records of EngineChannel that carry a squad setup, observed-state snapshots,
 * dispatch and quest receipts, and per-capability gate status as immutable value-equal data.
 */
namespace ZentaTia.Engine;

public sealed partial class EngineChannel : IDisposable
{
    public sealed partial record IronTwinsSquad(int StageId, int PresetId, int[] HeroIds);
    public sealed record IronTwinsObservation(string State, string RunId, int? StageId, bool AtBastion);
    public sealed record OpenViewDispatchReceipt(string Target, int Token);

    public sealed record QuestClaimReceipt(int QuestId);
    public sealed record QuestPreflightReceipt(int QuestId);
    public sealed record ObservedState(string Screen, string Popup);
    /// <summary>
    /// CauseCode and CauseMessage are nullable, so an entry can report its Enabled flag without any
    /// cause attached.
    /// </summary>
    public sealed record ActionGateEntry(
        string Capability,
        bool Enabled,
        string? CauseCode,
        string? CauseMessage);
}
