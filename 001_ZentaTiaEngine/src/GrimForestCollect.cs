/*
 * Makes one guarded click on an opened Grim Forest collectible tile and then confirms the outcome
 * by re-reading the world. Run takes a snapshot, and Preflight refuses unless the account, process
 * start, rotation, difficulty, energy and target tile all match the request. After a non-refused
 * submit, Run polls with a delay between reads. Reconcile sorts each new sample as foreign,
 * pending or complete. The class is static and keeps no state, so each call's evidence travels
 * only through its Request, Observation and Result records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZentaTia.Engine;

/// <summary>
/// Collects the already-resolved Grim Forest crystal-growth rewards, one at a time.
///   MapElementType: 9 SmallChest … 12 CurioChest, 14 CurioAltar, 15 HeroAltar, 16 RefreshAltar.
///   TileDisplayState: Opened / Closed. Only “Opened” is accepted here.
/// </summary>
public static class GrimForestCollect
{
    public const int SmallChestKind = 9;

    public const int MediumChestKind = 10;

    public const int BigChestKind = 11;

    public const int CurioChestKind = 12;

    public const int CurioAltarKind = 14;

    public const int HeroAltarKind = 15;

    public const int RefreshAltarKind = 16;

    /// <summary>
    /// Compared with ordinal string equality, so a state differing only in case counts as not
    /// opened.
    /// </summary>
    public const string OpenedState = "Opened";

    /// <summary>Discovered map/tile kinds that can actually pay: chest kinds 9–12 and altar kinds 14–16.</summary>
    public static bool IsCollectibleKind(int kind) =>
        GrimForestGateEvaluator.IsCollectibleMapKind(kind);

    /// <param name="request">
    /// Account, process birth, active difficulty and the bounded tile identity captured from one
    /// sample.
    /// </param>
    /// <param name="observe">Reads the CURRENT world state.</param>
    /// <param name="submit">Issues the click against the selected tile.</param>
    /// <param name="cancelled">Cooperative cancellation; checked before submission and between polls.</param>
    /// <param name="delay">Bounded readback poll delay.</param>
    public static Result Run(Request request, Func<Observation> observe,
        Func<Observation, Submit> submit, Func<bool> cancelled, Action delay,
        int pollAttempts = 12)
    {
        // Rejecting zero or fewer polls guarantees at least one readback before a bounded
        // uncertain result can be returned.
        ArgumentOutOfRangeException.ThrowIfLessThan(pollAttempts, 1);

        var before = observe();
        // Preflight runs before the cancellation check, so a mismatched sample is reported as
        // refused rather than cancelled.
        if (Preflight(request, before) is { } refusal) return refusal;
        if (cancelled())
            return Refuse(request, "GRIM_FOREST_CANCELLED_BEFORE_SUBMISSION", before);

        // A refused crystal-growth tile remains refused; the engine does not try alternatives.
        if (submit(before) == Submit.Refused)
            return new Result("refused",
                "GRIM_FOREST_ON_CLICK_REFUSED: the resolved top-level handler's gates declined before any click.",
                request, before.DistortedEnergy, null, null, 0, before);

        // Seeding with the pre-click sample lets a cancellation on the first poll still report a
        // sample and energy.
        var last = before;
        for (var poll = 0; poll < pollAttempts; poll++)
        {
            // Checking both before and after the delay means a cancel raised during the wait stops
            // the loop before another observation is taken.
            if (cancelled())
                return Uncertain("GRIM_FOREST_READBACK_CANCELLED", request, before, last, poll);
            delay();
            if (cancelled())
                return Uncertain("GRIM_FOREST_READBACK_CANCELLED", request, before, last, poll);
            last = observe();
            // Reconcile compares against the pre-click sample, which Preflight already matched to
            // the request, so rotation drift is caught as foreign.
            var verdict = Reconcile(request, before, last);
            // Polls is poll + 1 because this sample was the (poll+1)th read; the cancel paths pass
            // poll, counting only finished reads.
            if (verdict == "complete")
                return new Result("complete", "GRIM_FOREST_COLLECT_RECONCILED", request,
                    before.DistortedEnergy, last.DistortedEnergy,
                    TileOf(last, request)?.Completed, poll + 1, last);
            if (verdict == "foreign")
                return Uncertain("GRIM_FOREST_FOREIGN_SAMPLE", request, before, last, poll + 1);
        }

        return Uncertain("GRIM_FOREST_READBACK_BOUNDED", request, before, last, pollAttempts);
    }

    static Result? Preflight(Request request, Observation before)
    {
        if (!IsCollectibleKind(request.MapElementType))
            return Refuse(request, "GRIM_FOREST_NOT_COLLECTIBLE: the requested map element is not a collectible tile.", before);
        if (!before.Available)
            return Refuse(request, before.Cause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE", before);
        if (before.AccountId != request.AccountId)
            return Refuse(request, "GRIM_FOREST_ACCOUNT_CHANGED", before);
        if (before.ProcessStartTicks != request.ProcessStartTicks)
            return Refuse(request, "GRIM_FOREST_PROCESS_CHANGED", before);
        if (before.RotationRevision != request.RotationRevision)
            return Refuse(request, "GRIM_FOREST_FOREIGN_SAMPLE: the sample belongs to another rotation.", before);
        if (before.ActiveDifficultyId != request.DifficultyId)
            return Refuse(request, "GRIM_FOREST_ACTIVE_DIFFICULTY_MISMATCH", before);
        // Preflight needs at least one unit of energy, which also means the subtraction in
        // Reconcile always has a non-null before value.
        if (before.DistortedEnergy is null or < 1)
            return Refuse(request, "GRIM_FOREST_ENERGY_UNAVAILABLE", before);

        var tile = TileOf(before, request);
        if (tile is null)
            return Refuse(request, "GRIM_FOREST_TARGET_NOT_IN_VIEW", before);
        if (tile.DisplayState != OpenedState)
            return Refuse(request, "GRIM_FOREST_NOT_OPENED", before);
        // Both kinds must equal the requested kind; a null DisplayKind or ReceiverKind fails this
        // check.
        if (tile.DisplayKind != request.MapElementType || tile.ReceiverKind != request.MapElementType)
            return Refuse(request,
                "GRIM_FOREST_TARGET_CHANGED: the selected tile is no longer the same opened collectible.",
                before);
        if (!tile.HasModelSlot)
            return Refuse(request, "GRIM_FOREST_MODEL_SLOT_MISSING", before);
        // An unknown completion flag is refused, so that Reconcile can treat a later true value as
        // evidence of this click.
        if (tile.Completed is null)
            return Refuse(request, "GRIM_FOREST_PROGRESS_UNKNOWN", before);
        if (tile.Completed is true)
            return Refuse(request, "GRIM_FOREST_ALREADY_RESOLVED", before);
        return null;
    }

    /// <returns>complete | pending | foreign (never reports success from an unrelated sample).</returns>
    static string Reconcile(Request request, Observation before, Observation after)
    {
        if (!after.Available || after.AccountId != request.AccountId ||
            after.ProcessStartTicks != request.ProcessStartTicks ||
            after.RotationRevision != before.RotationRevision ||
            after.ActiveDifficultyId != request.DifficultyId)
            return "foreign";
        if (after.DistortedEnergy is null) return "pending";

        // For example, before 5 and after 4 gives spent 1. After 5 gives 0, which is still
        // allowed. After 3, or a rise to 6, stays pending.
        var spent = before.DistortedEnergy - after.DistortedEnergy;
        if (spent is < 0 or > 1) return "pending";

        var tile = TileOf(after, request);
        if (tile is null) return "pending";
        // The tile stays pending only while it is not marked completed, still shows Opened, and
        // its kind is unknown or still collectible. Any of completion, a state change or a
        // non-collectible kind counts as complete, even with no energy spent.
        if (tile.Completed != true &&
            tile.DisplayState == OpenedState &&
            (tile.DisplayKind is not { } k || IsCollectibleKind(k)))
            return "pending";

        return "complete";
    }

    /// <summary>
    /// Matches on difficulty and slot only and takes the first hit; a null sample yields null.
    /// </summary>
    static Tile? TileOf(Observation? sample, Request request) =>
        sample?.Tiles.FirstOrDefault(t =>
            t.DifficultyId == request.DifficultyId && t.SlotId == request.SlotId);

    /// <summary>
    /// Refusals carry no after-energy or completion and zero polls, because no readback happened.
    /// </summary>
    static Result Refuse(Request request, string cause, Observation sample) =>
        new("refused", cause, request, sample.DistortedEnergy, null, null, 0, sample);

    /// <summary>
    /// Energy and completion after the click come from the last sample, if any, so a caller can
    /// judge an ambiguous end.
    /// </summary>
    static Result Uncertain(string cause, Request request, Observation before,
        Observation? last, int polls) =>
        new("uncertain", cause, request, before.DistortedEnergy, last?.DistortedEnergy,
            TileOf(last, request)?.Completed, polls, last);

    public sealed record Request(long AccountId, long ProcessStartTicks, int DifficultyId,
        int SlotId, int MapElementType, long RotationRevision);

    public sealed record Observation(long AccountId, long ProcessStartTicks, long RotationRevision,
        long? DistortedEnergy, int? ActiveDifficultyId, bool Available, string? Cause,
        IReadOnlyList<Tile> Tiles);

    public sealed record Tile(int DifficultyId, int SlotId, string DisplayState,
        int? DisplayKind, int? ReceiverKind, bool HasModelSlot, bool? Completed);

    public sealed record Result(string State, string Cause, Request Request,
        long? EnergyBefore, long? EnergyAfter, bool? CompletedAfter, int Polls,
        Observation? LastSample);

    /// <summary>
    /// Submit outcomes. Only <see cref="Submit.UnknownReceipt"/> is ambiguous. A refusal is
    /// harmless: no click was made.
    /// </summary>
    public enum Submit
    {
        Dispatched,
        Refused,
        UnknownReceipt,
        /// <summary>
        /// Rejected is an alias with the same value as Refused, so a submit returning it takes
        /// Run's refused branch. Dispatched and UnknownReceipt both go on to polling.
        /// </summary>
        Rejected = Refused
    }
}
