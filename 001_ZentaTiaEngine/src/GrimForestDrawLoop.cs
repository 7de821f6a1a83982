namespace ZentaTia.Engine;

/// <summary>
/// Grim Forest initial-draw readback loop. Submission is refused unless the
/// account/process preflight has already proved the target dialog and the
/// complete no-spend identity: the observed Distorted Energy balance and the
/// redraw-key inventory. A reconnect, account switch or rotation change, a
/// different difficulty or slot, or a foreign visible roll overlay each end
/// the wait with a typed cause; a discarded corrupt read is skipped. The
/// helper's own null-price and no-draw gates remain the final defence before
/// any call. Reconciliation is read-only, purely numeric, and rotation-aware:
/// it proves draws done or does nothing, and never combines observations
/// across an account, process or rotation identity change.
/// </summary>
public static class GrimForestDrawLoop
{
    /// <summary>A draw committed; rewind to the completed team page.</summary>
    public const string CompletedCause = "GRIM_FOREST_DRAW_RECONCILED";

    /// <summary>The slot is already drawn; rewind without sending anything.</summary>
    public const string NoDrawNeededCause = "GRIM_FOREST_DRAW_ALREADY_DRAWN";

    /// <summary>The redraw overlay's own view key.</summary>
    public const int RollOverlayViewKey = 2520;

    /// <summary>
    /// Submits the draw, reads back every poll, and returns the terminal
    /// evidence. The sample is the complete no-spend identity: the observed
    /// Distorted Energy balance and the redraw-key inventory beside the
    /// per-slot durable draws and the rotation revision.
    /// </summary>
    /// <param name="preflight">
    /// An observation the caller already proved with
    /// <see cref="Preflight"/> and the rotation revision. With it the loop
    /// reuses that sample as its baseline instead of reading once more, which
    /// closes the check-then-read gap.
    /// </param>
    public static Result Run(
        Request request,
        Func<Observation> observe,
        Func<Observation, Submit> submit,
        Func<bool> cancelled,
        Action delay,
        int pollAttempts = 12,
        Observation? preflight = null)
    {
        // At least one readback poll is required.
        ArgumentOutOfRangeException.ThrowIfLessThan(pollAttempts, 1);

        // Reusing the caller's proven sample avoids a second read between check and submit.
        var first = preflight ?? observe();
        var preflightCause = Preflight(request, first);
        if (preflightCause != null) return Rewind(first, request, "refused", preflightCause);

        // This runs after preflight, so a positive stored count is readable. Null or zero falls
        // through to submission.
        if (first.DurableRolledCount is > 0)
            return Rewind(first, request, "noop", NoDrawNeededCause);

        if (cancelled()) return Rewind(first, request, "refused", "GRIM_FOREST_DRAW_CANCELLED_BEFORE_SUBMISSION");
        // Dispatched and UnknownReceipt both proceed to polling; only Refused stops here.
        if (submit(first) == Submit.Refused)
            return Rewind(first, request, "refused",
                "GRIM_FOREST_DRAW_REFUSED: the helper's null-price or no-draw gate declined before any call.");

        var last = first;
        var lastReconcileCause = "no readback sample";
        for (var attempt = 0; attempt < pollAttempts; attempt++)
        {
            // Cancellation is checked before and after the delay, so a cancel during the delay
            // stops before another read. Polls reports completed reads only.
            if (cancelled()) return Uncertain(request, first, last, attempt, $"readback cancelled after {attempt} polls");
            delay();
            if (cancelled()) return Uncertain(request, first, last, attempt, $"readback cancelled after {attempt} polls");

            var next = observe();
            last = next;
            // A discarded read still becomes the last sample for the uncertain result, but it is
            // never reconciled.
            if (next.DiscardedReadCause != null)
            {
                lastReconcileCause = "last read was discarded";
                continue;
            }

            var (state, cause) = Reconcile(request, first, next);
            lastReconcileCause = cause;
            switch (state)
            {
                case "complete":
                    // The baseline is passed as before, so the result's before fields come from
                    // the first sample. Polls is the count of reads, e.g. success on the third
                    // read gives 3.
                    return Rewind(next, request, "complete", CompletedCause, first) with { Polls = attempt + 1 };
                case "foreign":
                    // This read is counted, hence attempt + 1.
                    return Uncertain(request, first, next, attempt + 1, $"readback stopped at poll {attempt + 1} ({cause})");
            }
        }

        // The detail keeps the last reconcile cause, or the discard note if the final read was
        // discarded.
        return Uncertain(request, first, last, pollAttempts,
            $"readback budget exhausted after {pollAttempts} polls ({lastReconcileCause})");
    }

    /// <summary>
    /// A refusal cause, or null when every hard precondition holds. A changed
    /// identity, a corrupt read, another account or process lifetime, a
    /// missing dialog, another difficulty or slot, an unpublished had-rolled
    /// flag, a missing energy or redraw-key read, an unreadable stored draw
    /// list, and a foreign visible overlay each refuse with a typed cause.
    /// </summary>
    public static string? Preflight(Request request, Observation sample)
    {
        if (sample.IdentityChanged)
            return "GRIM_FOREST_DRAW_IDENTITY_CHANGED: the observation reports a changed account or process lifetime.";
        // The discard reason itself becomes the refusal cause.
        if (sample.DiscardedReadCause != null) return sample.DiscardedReadCause;
        if (sample.AccountId != request.AccountId)
            return "GRIM_FOREST_ACCOUNT_CHANGED: the sample belongs to another account.";
        if (sample.ProcessStartTicks != request.ProcessStartTicks)
            return "GRIM_FOREST_PROCESS_CHANGED: the sample belongs to another process lifetime.";
        if (!sample.DialogAvailable)
            return sample.DialogCause ?? "GRIM_FOREST_TEAM_DIALOG_ABSENT: the team dialog is not visible.";
        if (sample.DifficultyId != request.DifficultyId || sample.SlotId != request.SlotId)
            return
                $"GRIM_FOREST_TARGET_CHANGED: the dialog targets {sample.DifficultyId}/{sample.SlotId}, not {request.DifficultyId}/{request.SlotId}.";
        if (sample.HadRolledHeroes == null)
            return "GRIM_FOREST_DRAW_FLAG_UNREADABLE: the dialog's had-rolled flag was not published.";
        // Zero, negative and null all refuse, so a positive baseline always exists for
        // reconciliation.
        if (sample.DistortedEnergy is not > 0)
            return
                "GRIM_FOREST_ENERGY_UNAVAILABLE: no observed Distorted Energy balance, so the no-spend readback cannot be proven.";
        if (sample.RedrawKeyBalance == null)
            return "GRIM_FOREST_REDRAW_KEY_UNREADABLE: the observed redraw-key balance is unavailable.";
        // An absent row is accepted as a no-draw state; a present row whose count cannot be read
        // is not.
        if (sample.DurableRowPresent && sample.DurableRolledCount == null)
            return
                "GRIM_FOREST_DRAW_STORED_UNREADABLE: the durable per-slot draw list is missing or unreadable; a no-draw state is not proven.";
        // A visible overlay's own bindings must name the request: an unbound
        // overlay proves nothing either way, so this is a refusal and not a wait.
        if (sample.Overlay is { Available: true } overlay && !overlay.MatchesTarget(request.DifficultyId, request.SlotId))
            return "GRIM_FOREST_ROLL_OVERLAY_FOREIGN: a visible roll overlay targets another difficulty or slot.";
        return null;
    }

    /// <summary>
    /// Compares a later sample with the first. States are "complete" (the
    /// draw committed), "foreign" (a changed account, process lifetime,
    /// rotation, dialog target or overlay target), and "pending" (nothing
    /// proven yet; the wait continues within the bound). The energy and
    /// redraw-key proof never depends on the collection accumulator.
    /// Purely numeric.
    /// </summary>
    private static (string State, string Cause) Reconcile(
        Request request,
        Observation before,
        Observation after)
    {
        // Rotation is compared against the first sample because Request carries no rotation. Any
        // change ends the wait rather than mixing observations across rotations.
        if (after.IdentityChanged || after.AccountId != request.AccountId
            || after.ProcessStartTicks != request.ProcessStartTicks
            || after.RotationRevision != before.RotationRevision)
            return ("foreign", "account, process lifetime or rotation changed");

        // A target mismatch counts only while the dialog is visible. A hidden dialog alone does
        // not end the wait.
        if (after.DialogAvailable
            && (after.DifficultyId != request.DifficultyId || after.SlotId != request.SlotId))
            return ("foreign", "team dialog target changed");
        if (after.Overlay is { Available: true } overlay && !overlay.MatchesTarget(request.DifficultyId, request.SlotId))
            return ("foreign", "roll overlay target changed");
        // The stored draw is the required proof; null or zero keeps the wait going regardless of
        // display evidence.
        if (after.DurableRolledCount is not > 0)
            return ("pending", "durable draw is unconfirmed");
        // The overlay route counts only in two cases. With no overlay record, the collection
        // accumulator must be read and differ from the baseline. With a record, it must match the
        // target, and the baseline must have shown no visible overlay. A record with Available
        // false never matches, so it counts as not gone.
        var overlayGone = after.Overlay == null
            ? after.CollectionState != null && after.CollectionState != before.CollectionState
            : after.Overlay.MatchesTarget(request.DifficultyId, request.SlotId)
              && before.Overlay is not { Available: true };
        // Either overlayGone or a positive dialog draw count confirms the display. Both missing
        // keeps the wait pending, not foreign.
        if (!overlayGone && after.DialogRolledCount is not > 0)
            return ("pending", "draw display or roll overlay is unconfirmed");
        // A draw must spend nothing, so energy has to equal the baseline exactly. Preflight proved
        // the baseline positive, so a null or changed read stays pending until the budget runs
        // out.
        if (after.DistortedEnergy is not { } energyAfter || energyAfter != before.DistortedEnergy)
            return ("pending", "Distorted Energy balance is unreadable or changed");
        // Keys follow the same rule: a null or different count is never accepted as complete.
        if (after.RedrawKeyBalance is not { } keysAfter || keysAfter != before.RedrawKeyBalance)
            return ("pending", "redraw-key balance is unreadable or changed");

        return ("complete", "");
    }

    /// <summary>
    /// After fields are filled only for complete. Polls starts at 0, and the complete path replaces
    /// it with with.
    /// </summary>
    private static Result Rewind(
        Observation sample,
        Request request,
        string state,
        string cause,
        Observation? before = null) =>
        new(
            state,
            cause,
            request,
            sample.RotationRevision,
            (before ?? sample).DurableRolledCount,
            state == "complete" ? sample.DurableRolledCount : null,
            (before ?? sample).DistortedEnergy,
            state == "complete" ? sample.DistortedEnergy : null,
            (before ?? sample).RedrawKeyBalance,
            state == "complete" ? sample.RedrawKeyBalance : null,
            state == "complete" ? sample.CollectionState : null,
            0,
            sample);

    /// <summary>
    /// Before fields come from the first sample and after fields from the last read, even if that
    /// read was discarded.
    /// </summary>
    private static Result Uncertain(
        Request request,
        Observation before,
        Observation last,
        int polls,
        string detail) =>
        new(
            "uncertain",
            "GRIM_FOREST_DRAW_READBACK_BOUNDED",
            request,
            before.RotationRevision,
            before.DurableRolledCount,
            last.DurableRolledCount,
            before.DistortedEnergy,
            last.DistortedEnergy,
            before.RedrawKeyBalance,
            last.RedrawKeyBalance,
            last.CollectionState,
            polls,
            last)
        {
            ReadbackDetail = detail
        };

    /// <summary>How the dispatch was handed to the player's game.</summary>
    public enum Submit
    {
        /// <summary>The helper's addressed file is armed for a successful read.</summary>
        Dispatched,

        /// <summary>Declined before any call: the helper's own gates refused.</summary>
        Refused,

        /// <summary>The file is armed but the call's outcome is unknown; keep polling.</summary>
        UnknownReceipt,

        BeforeSend = Refused,
        Uncertain = UnknownReceipt
    }

    /// <summary>
    /// Which change identity the loop is bound to. ProcessStartTicks is the
    /// connection's own start so a relaunch is caught, and a sample under a
    /// different account cannot validate the first account's draw.
    /// </summary>
    public sealed record Request(long AccountId, long ProcessStartTicks, int DifficultyId, int SlotId);

    /// <summary>
    /// A visible view's own bindings. An absent view proves only the absence
    /// of a new surface while the slot's own evidence still holds; visible
    /// bindings (or any unknown value) must name the requested difficulty and
    /// slot before the loop may treat them as its own result page.
    /// </summary>
    public sealed record OverlayBinding(
        bool Available = false,
        string? Cause = null,
        int? ViewKey = null,
        int? DifficultyId = null,
        int? SlotId = null)
    {
        /// <summary>
        /// A match needs a visible overlay, the redraw overlay's view key, and both ids equal. A
        /// null id never matches.
        /// </summary>
        public bool MatchesTarget(int difficulty, int slot) =>
            Available && ViewKey == RollOverlayViewKey && DifficultyId == difficulty && SlotId == slot;
    }

    /// <summary>
    /// A snapshot whose DiscardedReadCause is set must not inform preflight
    /// or reconciliation. DialogRolledCount and DurableRolledCount are the
    /// sample-local and the stored per-slot draw counts. CollectionState is
    /// the active page's collection accumulator, kept as an advisory
    /// redundancy; it is never the required proof. DistortedEnergy is the
    /// observed balance and RedrawKeyBalance is the observed inventory count
    /// of the redraw key, each null when unreadable. HadRolledHeroes is the
    /// dialog's own flag, and Overlay is the visible roll overlay's own
    /// bindings when the caller observed one.
    /// </summary>
    public sealed record Observation(
        long AccountId,
        long ProcessStartTicks,
        long RotationRevision,
        int? DifficultyId,
        int? SlotId,
        int? StageId,
        bool DialogAvailable,
        string? DialogCause,
        int? DialogRolledCount,
        bool? HadRolledHeroes,
        bool DurableRowPresent,
        int? DurableRolledCount,
        long? DistortedEnergy,
        int? RedrawKeyBalance,
        int? CollectionState,
        OverlayBinding? Overlay = null)
    {
        public string? DiscardedReadCause { get; init; }

        /// <summary>A changed account or process lifetime, as opposed to a changed rotation.</summary>
        public bool IdentityChanged { get; init; }
    }

    /// <summary>
    /// State is "complete" (the draw committed), "noop" (the slot was already
    /// drawn), "refused" (declined before submission, without any draw), or
    /// "uncertain" (the wait ended without proof; never made optimistic).
    /// RotationRevision is the identity the wait was bound to, never a
    /// cross-rotation blend. DurableRolledBefore/After are the per-slot draw
    /// entries, EnergyBefore/After the observed Distorted Energy balance, and
    /// RedrawKeyBefore/After the observed redraw-key balance. LastSample is
    /// the raw observation so the caller can re-check the same bindings.
    /// </summary>
    public sealed record Result(
        string State,
        string Cause,
        Request Request,
        long RotationRevision,
        int? DurableRolledBefore,
        int? DurableRolledAfter,
        long? EnergyBefore,
        long? EnergyAfter,
        int? RedrawKeyBefore,
        int? RedrawKeyAfter,
        int? CollectionStateAfter,
        int Polls,
        Observation LastSample)
    {
        public string? ReadbackDetail { get; init; }
    }
}
