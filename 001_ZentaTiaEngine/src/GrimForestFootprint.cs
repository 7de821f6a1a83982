namespace ZentaTia.Engine;

/// <summary>
/// Reveals one opened empty-stage footprint tile for one Distorted Energy and reconciles the click
/// from later samples. Only an "Opened" EmptyStage tile (map element type 8) whose progress is
/// known, not completed and not yet revealed is accepted.
/// </summary>
public static class GrimForestFootprint
{
    public const int EmptyStageKind = 8;

    public const string OpenedState = "Opened";

    public const string RevealedCause = "GRIM_FOREST_REVEAL_RECONCILED";

    /// <param name="request">Account, process birth and the requested difficulty and slot.</param>
    /// <param name="observe">Reads the CURRENT world state.</param>
    /// <param name="submit">Issues the footprint click against the requested tile.</param>
    /// <param name="cancelled">Cooperative cancellation; checked before submission and between polls.</param>
    /// <param name="delay">Bounded readback poll delay.</param>
    public static Result Run(Request request, Func<Observation> observe,
        Func<Observation, Submit> submit, Func<bool> cancelled, Action delay,
        int pollAttempts = 12)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pollAttempts, 1);

        var before = observe();
        if (Preflight(request, before) is { } refusal) return Refuse(request, refusal, before);
        if (cancelled())
            return Refuse(request, "GRIM_FOREST_CANCELLED_BEFORE_SUBMISSION", before);

        // Only an explicit refusal proves that no click happened; every other decision is read
        // back.
        if (submit(before) == Submit.Refused)
            return Refuse(request,
                "GRIM_FOREST_ON_CLICK_REFUSED: the helper's footprint gate declined before any click.",
                before);

        var last = before;
        for (var poll = 0; poll < pollAttempts; poll++)
        {
            if (cancelled())
                return Uncertain("GRIM_FOREST_READBACK_CANCELLED", request, before, last, poll);
            delay();
            if (cancelled())
                return Uncertain("GRIM_FOREST_READBACK_CANCELLED", request, before, last, poll);
            last = observe();
            var verdict = Reconcile(request, before, last);
            if (verdict == "complete")
            {
                var tile = TileOf(last, request);
                return new Result("complete", RevealedCause, request, before.RotationRevision,
                    before.DistortedEnergy, last.DistortedEnergy, tile?.Completed, tile?.RevealedValue,
                    poll + 1, last);
            }
            if (verdict == "foreign")
                return Uncertain("GRIM_FOREST_FOREIGN_SAMPLE", request, before, last, poll + 1);
        }

        // The click may still land after the last poll, so running out of polls is uncertain.
        return Uncertain("GRIM_FOREST_READBACK_BOUNDED", request, before, last, pollAttempts);
    }

    static string? Preflight(Request request, Observation before)
    {
        if (!before.Available)
            return before.Cause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE";
        if (before.AccountId != request.AccountId)
            return "GRIM_FOREST_ACCOUNT_CHANGED";
        if (before.ProcessStartTicks != request.ProcessStartTicks)
            return "GRIM_FOREST_PROCESS_CHANGED";
        if (before.ActiveDifficultyId != request.DifficultyId)
            return "GRIM_FOREST_ACTIVE_DIFFICULTY_MISMATCH";
        // The click sends the observed balance, so a reveal needs a known balance of at least one.
        if (before.DistortedEnergy is null or < 1)
            return "GRIM_FOREST_ENERGY_UNAVAILABLE";

        var tile = TileOf(before, request);
        if (tile is null)
            return "GRIM_FOREST_TARGET_NOT_IN_VIEW";
        if (tile.DisplayState != OpenedState)
            return "GRIM_FOREST_NOT_OPENED";
        if (tile.DisplayKind != EmptyStageKind || tile.ReceiverKind != EmptyStageKind)
            return "GRIM_FOREST_NOT_EMPTY_STAGE: the requested tile is not an opened empty-stage footprint.";
        if (!tile.HasModelSlot)
            return "GRIM_FOREST_MODEL_SLOT_MISSING";
        // Readback proves the reveal through completion or the revealed value, so both must be
        // known to be unset before the click.
        if (tile.Completed is null)
            return "GRIM_FOREST_PROGRESS_UNKNOWN";
        if (tile.Completed is true || tile.RevealedValue is not null)
            return "GRIM_FOREST_ALREADY_RESOLVED";
        return null;
    }

    /// <returns>complete | pending | foreign.</returns>
    static string Reconcile(Request request, Observation before, Observation after)
    {
        if (!after.Available || after.AccountId != request.AccountId ||
            after.ProcessStartTicks != request.ProcessStartTicks ||
            after.RotationRevision != before.RotationRevision ||
            after.ActiveDifficultyId != request.DifficultyId)
            return "foreign";
        if (after.DistortedEnergy is null) return "pending";

        // A reveal costs at most one energy: 5 to 4 or 5 to 5 can reconcile, 5 to 3 or a rise
        // stays pending.
        var spent = before.DistortedEnergy - after.DistortedEnergy;
        if (spent is < 0 or > 1) return "pending";

        // A tile out of view never counts as revealed.
        var tile = TileOf(after, request);
        if (tile is null) return "pending";
        return tile.Completed == true || tile.RevealedValue is not null ? "complete" : "pending";
    }

    static Tile? TileOf(Observation? sample, Request request) =>
        sample?.Tiles.FirstOrDefault(t =>
            t.DifficultyId == request.DifficultyId && t.SlotId == request.SlotId);

    static Result Refuse(Request request, string cause, Observation sample) =>
        new("refused", cause, request, sample.RotationRevision, sample.DistortedEnergy, null, null, null, 0, sample);

    static Result Uncertain(string cause, Request request, Observation before, Observation? last, int polls)
    {
        var tile = TileOf(last, request);
        return new("uncertain", cause, request, before.RotationRevision, before.DistortedEnergy,
            last?.DistortedEnergy, tile?.Completed, tile?.RevealedValue, polls, last);
    }

    public sealed record Request(long AccountId, long ProcessStartTicks, int DifficultyId, int SlotId);

    public sealed record Observation(long AccountId, long ProcessStartTicks, long RotationRevision,
        long? ProgressRevision, long? DistortedEnergy, int? ActiveDifficultyId, bool Available,
        string? Cause, IReadOnlyList<Tile> Tiles);

    /// <summary>RevealedValue is the progress row's revealed element type id, null while unrevealed.</summary>
    public sealed record Tile(int DifficultyId, int SlotId, string? DisplayState,
        int? DisplayKind, int? ReceiverKind, bool HasModelSlot, bool? Completed, int? RevealedValue);

    public sealed record Result(string State, string Cause, Request Request, long RotationRevision,
        long? EnergyBefore, long? EnergyAfter, bool? CompletedAfter, int? RevealedAfter, int Polls,
        Observation? LastSample);

    /// <summary>
    /// Submit outcomes. Only Refused proves that no click was made; Approved, Accepted and
    /// Uncertain are all settled by readback.
    /// </summary>
    public enum Submit
    {
        Approved,
        Refused,
        Uncertain,
        Accepted
    }
}
