/*
 * Runs one team submission for a Grim Forest difficulty and slot, then judges its outcome from
 * repeated observations. Run takes a starting sample and lets Preflight refuse it. It then calls
 * the submit delegate once and polls the observe delegate up to pollAttempts times, calling delay
 * before each read. Each usable sample goes through CorrelateFinish, which sorts any visible
 * finish dialog into absent, matched, uncorrelated or mismatched. It then goes through Reconcile,
 * which decides whether the run is complete, still pending or interrupted by foreign state. Rewind
 * and Uncertain pack the baseline and latest samples into a Result.
 */
namespace ZentaTia.Engine;

public static class GrimForestTeamLoop
{
    /// <summary>
    /// Cause reported by Run when Reconcile returns complete.
    /// </summary>
    public const string CompletedCause = "GRIM_FOREST_TEAM_RECONCILED";
    public const string AlreadySelectedCause = "GRIM_FOREST_TEAM_ALREADY_SELECTED";
    /// <summary>
    /// MatchesTarget demands this overlay view key; an overlay with any other key never matches.
    /// </summary>
    public const int RollOverlayViewKey = 2520;
    /// <summary>
    /// CorrelateFinish requires after.ResultViewKey to equal this value; anything else, including
    /// null, is a mismatch.
    /// </summary>
    public const int ResultViewKey = 2512;
    /// <summary>
    /// Only these two SourceId values are accepted on a finish identity, and the zero value is also
    /// what IsTeamDialogSourceZero looks for.
    /// </summary>
    public const int FoggyForestMapSourceId = 23;
    public const int TeamDialogSourceId = 0;
    /// <summary>
    /// ResultName maps exactly these three codes to names and returns null for any other value.
    /// </summary>
    public const int ResultVictory = 1;
    public const int ResultDefeat = 2;
    public const int ResultDraw = 3;
    /// <summary>
    /// Preflight needs at least this many drawn heroes, and a squad of either zero or exactly this
    /// many.
    /// </summary>
    public const int RequiredPicks = 5;
    /// <summary>
    /// These are the values CorrelateFinish puts in FinishOutcome.Status; Reconcile treats
    /// mismatched as foreign and uses Matched, not Status, to detect a correlated finish.
    /// </summary>
    public const string FinishStatusAbsent = "absent";
    public const string FinishStatusMatched = "matched";
    public const string FinishStatusUncorrelated = "uncorrelated";
    public const string FinishStatusMismatched = "mismatched";

    /// <summary>
    /// Every sample is checked against AccountId and ProcessStartTicks; the dialog, overlay and
    /// finish identity are checked against DifficultyId and SlotId.
    /// </summary>
    public sealed record Request(
        long AccountId,
        long ProcessStartTicks,
        int DifficultyId,
        int SlotId,
        GrimForestChampionPickPriority ChampionPickPriority = GrimForestChampionPickPriority.FirstFive);

    public sealed record OverlayBinding(
        bool Available = false,
        string? Cause = null,
        int? ViewKey = null,
        int? DifficultyId = null,
        int? SlotId = null)
    {
        /// <summary>
        /// True only for a visible overlay with the roll view key whose difficulty and slot both
        /// equal the arguments; a null key or id never matches, so a visible overlay with unread
        /// ids counts as foreign.
        /// </summary>
        public bool MatchesTarget(int difficulty, int slot)
            => Available && ViewKey == RollOverlayViewKey && DifficultyId == difficulty && SlotId == slot;
    }

    /// <summary>
    /// Nullable fields hold values that could not be read, and each Available flag with its Cause
    /// string says whether that part was visible and, if not, why.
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
        OverlayBinding? Overlay,
        bool SquadAvailable,
        string? SquadCause,
        int? SquadSelectedCount,
        string? SquadStatus,
        bool ResultAvailable,
        string? ResultCause,
        int? ResultViewKey,
        int? ResultType,
        long? DistortedEnergy,
        ResultIdentityBinding? ResultIdentity = null)
    {
        /// <summary>
        /// When this is set the whole sample is unusable: Preflight returns this text as the
        /// refusal, and the poll loop skips the sample without updating last, though the attempt is
        /// still spent.
        /// </summary>
        public string? DiscardedReadCause { get; init; }
    }

    /// <summary>
    /// In CorrelateFinish, each present field here can contradict the launch, while an absent field
    /// only keeps the result uncorrelated; Cause carries failure tokens that are searched by
    /// substring.
    /// </summary>
    public sealed record ResultIdentityBinding(
        bool Available = false,
        string? Cause = null,
        string? BattleSetupId = null,
        int? StageId = null,
        int? ForestSlotId = null,
        long? ForestRevision = null,
        int? SourceId = null,
        string? SourceName = null,
        int? TypedResultType = null,
        bool? ResultTypeMatches = null)
    {
        public long? GoldenGoblinDamage { get; init; }
    }

    /// <summary>
    /// ResultType and ResultTypeName are filled only on a match, while the Displayed pair echoes
    /// whatever type a seen finish dialog showed, so a mismatch keeps the displayed type without
    /// vouching for it.
    /// </summary>
    public sealed record FinishOutcome(
        string Status,
        bool Matched,
        string? Cause,
        int? ResultType,
        string? ResultTypeName,
        int? DisplayedResultType,
        string? DisplayedResultTypeName,
        string? BattleSetupId,
        int? StageId,
        int? ForestSlotId,
        long? ForestRevision,
        int? SourceId,
        string? SourceName)
    {
        public long? GoldenGoblinDamage { get; init; }
    }

    /// <summary>
    /// The later names are aliases with the same underlying values, so Success equals Dispatched
    /// and RetryPlanning equals Refused; Run stops only on Refused.
    /// </summary>
    public enum Submit { Dispatched, Refused, UnknownReceipt, Success = Dispatched, RetryPlanning = Refused, Uncertain = UnknownReceipt }

    public static Result Run(
        Request request,
        Func<Observation> observe,
        Func<Observation, Submit> submit,
        Func<bool> cancelled,
        Action delay,
        int pollAttempts = 12,
        Observation? preflight = null)
    {
        // At least one poll is required; zero or negative values throw before any observation or
        // submission.
        ArgumentOutOfRangeException.ThrowIfLessThan(pollAttempts, 1);

        // A supplied preflight sample replaces the first read and also serves as the baseline for
        // every later comparison, including the rotation revision.
        var before = preflight ?? observe();
        var preflightRefusal = Preflight(request, before);
        if (preflightRefusal is not null)
            return Rewind(before, request, "refused", preflightRefusal);
        if (cancelled())
            return Rewind(before, request, "refused", "GRIM_FOREST_TEAM_CANCELLED_BEFORE_SUBMISSION");
        // submit receives the baseline sample and is called once; Dispatched and UnknownReceipt
        // both lead to polling.
        if (submit(before) == Submit.Refused)
            return Rewind(before, request, "refused",
                "GRIM_FOREST_TEAM_REFUSED: the helper's drawn-pool or squad-selection gate declined before any call.");

        var last = before;
        // Each pass checks cancellation before and after delay, so a cancel during the wait is
        // seen before the next read; since submit has already been called, a cancelled run reports
        // as uncertain with the count of completed passes.
        for (var attempt = 0; attempt < pollAttempts; attempt++)
        {
            if (cancelled())
                return Uncertain(request, before, last, attempt);
            delay();
            if (cancelled())
                return Uncertain(request, before, last, attempt);
            var sample = observe();
            if (sample.DiscardedReadCause is not null)
                continue;
            last = sample;
            var finish = CorrelateFinish(request, before, last);
            var reconciliation = Reconcile(request, before, last, finish);
            // Complete returns the latest sample together with the baseline and the same finish
            // object; foreign stops early as uncertain, counting this pass; pending keeps polling.
            if (reconciliation == "complete")
                return Rewind(last, request, "complete", CompletedCause, before, finish);
            if (reconciliation == "foreign")
                return Uncertain(request, before, last, attempt + 1, finish);
        }
        // Running out of attempts while still pending yields uncertain with the full attempt
        // count.
        return Uncertain(request, before, last, pollAttempts);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure's text is returned; null means the sample
    /// may be submitted. Dialog and squad failures prefer the sample's own cause text over the
    /// generic message.
    /// </summary>
    public static string? Preflight(Request request, Observation sample)
    {
        if (sample.DiscardedReadCause is { } discarded) return discarded;
        if (sample.AccountId != request.AccountId)
            return "GRIM_FOREST_ACCOUNT_CHANGED: the sample belongs to another account.";
        if (sample.ProcessStartTicks != request.ProcessStartTicks)
            return "GRIM_FOREST_PROCESS_CHANGED: the sample belongs to another process lifetime.";
        if (!sample.DialogAvailable)
            return sample.DialogCause
                ?? "GRIM_FOREST_TEAM_DIALOG_ABSENT: the team dialog is not visible.";
        if (sample.DifficultyId != request.DifficultyId || sample.SlotId != request.SlotId)
            return $"GRIM_FOREST_TARGET_CHANGED: the dialog targets {sample.DifficultyId}/{sample.SlotId}, not {request.DifficultyId}/{request.SlotId}.";
        // The explicit null test is needed because comparing a null count with < gives false and
        // would let it pass.
        if (sample.DialogRolledCount is null || sample.DialogRolledCount < RequiredPicks)
            return $"GRIM_FOREST_DRAWN_POOL_SHORT: the dialog shows {sample.DialogRolledCount?.ToString() ?? "unreadable"} drawn heroes; five are required.";
        if (!sample.SquadAvailable)
            return sample.SquadCause ?? "GRIM_FOREST_SQUAD_UNREADABLE: the backing selection was not published.";
        // Null also fails here, since it matches neither 0 nor 5; a squad of 1 to 4 heroes is
        // partly chosen and refused.
        if (sample.SquadSelectedCount is not (0 or RequiredPicks))
            return $"GRIM_FOREST_SQUAD_NOT_FRESH: the backing selection already holds {sample.SquadSelectedCount?.ToString() ?? "unreadable"} heroes.";
        // A full squad is accepted only when no overlay is visible, whatever that overlay's
        // target.
        if (sample.SquadSelectedCount == RequiredPicks && sample.Overlay is { Available: true })
            return
                "GRIM_FOREST_SQUAD_PREFILLED_WITH_OVERLAY: pre-filled 5-hero squad cannot dispatch while the roll overlay is still visible.";
        // A balance of at least 1 is required, so EnergyBefore in the Result is always a readable
        // positive value for a submitted run.
        if (sample.DistortedEnergy is null || sample.DistortedEnergy < 1)
            return "GRIM_FOREST_ENERGY_UNAVAILABLE: no observed Distorted Energy balance, so the one-debit readback cannot be proven.";
        // An overlay that is not visible passes regardless of its ids.
        if (sample.Overlay is { Available: true } overlay && !overlay.MatchesTarget(request.DifficultyId, request.SlotId))
            return "GRIM_FOREST_ROLL_OVERLAY_FOREIGN: a visible roll overlay targets another difficulty or slot.";
        if (sample.ResultAvailable)
            return "GRIM_FOREST_FINISH_DIALOG_VISIBLE: a finish dialog is already visible before start.";
        return null;
    }

    /// <summary>
    /// Contradictions are checked before absences: any present identity field that disagrees with
    /// the launch gives mismatched, missing fields give only uncorrelated, and matched needs every
    /// field present and consistent. For example, a finish with ForestSlotId 4 for a request on
    /// slot 3 is mismatched even when the identity is marked unavailable.
    /// </summary>
    public static FinishOutcome CorrelateFinish(Request request, Observation before, Observation after)
    {
        if (!after.ResultAvailable)
            return new FinishOutcome(FinishStatusAbsent, false, after.ResultCause,
                null, null, null, null, null, null, null, null, null, null);

        var displayedName = ResultName(after.ResultType);
        var id = after.ResultIdentity;
        // Both helpers leave the typed result fields null and copy whatever identity fields were
        // read; uncorrelated can override SourceId, so a source-zero case reports 0 even when no
        // source was read.
        FinishOutcome mismatch(string cause) =>
            new(FinishStatusMismatched, false, cause, null, null,
                after.ResultType, displayedName,
                id?.BattleSetupId, id?.StageId, id?.ForestSlotId, id?.ForestRevision, id?.SourceId, id?.SourceName)
            { GoldenGoblinDamage = id?.GoldenGoblinDamage };
        FinishOutcome uncorrelated(string cause, int? sourceId = null) =>
            new(FinishStatusUncorrelated, false, cause, null, null,
                after.ResultType, displayedName,
                id?.BattleSetupId, id?.StageId, id?.ForestSlotId, id?.ForestRevision, sourceId ?? id?.SourceId, id?.SourceName)
            { GoldenGoblinDamage = id?.GoldenGoblinDamage };

        // Account, process and rotation are compared before any identity field, so a finish from
        // another session is mismatched no matter what it contains.
        if (after.AccountId != request.AccountId)
            return mismatch("GRIM_FOREST_RESULT_ACCOUNT_MISMATCH: finish sample belongs to another account.");
        if (after.ProcessStartTicks != request.ProcessStartTicks)
            return mismatch("GRIM_FOREST_RESULT_PROCESS_MISMATCH: finish sample belongs to another process lifetime.");
        if (after.RotationRevision != before.RotationRevision)
            return mismatch($"GRIM_FOREST_RESULT_ROTATION_MISMATCH: sample rotation {after.RotationRevision} != launched rotation {before.RotationRevision}.");
        if (after.ResultViewKey != ResultViewKey)
            return mismatch($"GRIM_FOREST_RESULT_VIEW_KEY_MISMATCH: expected view key {ResultViewKey}, got {after.ResultViewKey?.ToString() ?? "none"}.");
        if (displayedName is null)
            return mismatch($"GRIM_FOREST_RESULT_TYPE_INVALID: {after.ResultType?.ToString() ?? "none"} is not Victory(1), Defeat(2), or Draw(3).");
        // Without an identity, a valid displayed finish cannot be tied to this run, so it stays
        // uncorrelated rather than mismatched.
        if (id is null)
            return uncorrelated("GRIM_FOREST_RESULT_IDENTITY_UNREAD: no typed result identity was supplied.");
        // The "is false" pattern catches only an explicit false; a null ResultTypeMatches falls
        // through to the absence check further down.
        if (id.ResultTypeMatches is false ||
            (id.TypedResultType is { } typedResultType
                && typedResultType != after.ResultType))
            return mismatch($"GRIM_FOREST_RESULT_TYPE_MISMATCH: displayed {after.ResultType} != typed {id.TypedResultType?.ToString() ?? "none"}.");

        var teamDialogSourceZero = IsTeamDialogSourceZero(id);
        if (id.SourceId is { } source && source != FoggyForestMapSourceId && source != TeamDialogSourceId)
            return mismatch($"GRIM_FOREST_RESULT_SOURCE_FOREIGN: source {id.SourceId} is not FoggyForestMap({FoggyForestMapSourceId}) or None({TeamDialogSourceId}).");
        // When no SourceId was read, a foreign-source token in the cause still counts as a
        // contradiction, unless the source-zero tokens apply.
        if (id.SourceId is null && !id.Available && !teamDialogSourceZero
            && HasIdentityFailureToken(id.Cause, "GRIM_FOREST_RESULT_IDENTITY_SOURCE_FOREIGN"))
            return mismatch(id.Cause!);
        if (id.ForestSlotId is { } slot && slot != request.SlotId)
            return mismatch($"GRIM_FOREST_RESULT_SLOT_MISMATCH: finish slot {id.ForestSlotId} != launched slot {request.SlotId}.");
        if (id.ForestRevision is { } revision && revision != before.RotationRevision)
            return mismatch($"GRIM_FOREST_RESULT_REVISION_MISMATCH: finish revision {id.ForestRevision} != launched revision {before.RotationRevision}.");
        // Stage is compared only when both the finish and the baseline carry one.
        if (id.StageId is { } resultStage && before.StageId is { } startStage && resultStage != startStage)
            return mismatch($"GRIM_FOREST_RESULT_STAGE_MISMATCH: finish stage {id.StageId} != launched stage {before.StageId}.");

        // A BattleSetupId that is present must parse as a GUID other than Guid.Empty; empty or
        // whitespace text fails the parse here, so the later IsNullOrWhiteSpace check only catches
        // null.
        if (id.BattleSetupId is not null && (!Guid.TryParse(id.BattleSetupId, out var typedGuid) || typedGuid == Guid.Empty))
            return mismatch("GRIM_FOREST_RESULT_SETUP_ID_INVALID: BattleSetupId is empty or invalid.");

        // An unavailable identity whose cause names a type, GUID, stage or slot failure is a
        // contradiction, so it is mismatched rather than uncorrelated.
        if (!id.Available && IsInvalidIdentityCause(id.Cause))
            return mismatch(id.Cause!);
        if (teamDialogSourceZero && !id.Available)
            return uncorrelated(
                id.Cause ?? $"GRIM_FOREST_RESULT_SOURCE_UNCORRELATED: source 0 is not FoggyForestMap({FoggyForestMapSourceId}).",
                id.SourceId ?? TeamDialogSourceId);
        if (!id.Available)
            return uncorrelated(id.Cause ?? "GRIM_FOREST_RESULT_IDENTITY_UNAVAILABLE: typed finish identity is unavailable.");

        // An available identity still needs every field; for example, one with a supported source,
        // matching slot and revision but no StageId is uncorrelated.
        var sourceSupported = id.SourceId is { } sourceId && (sourceId == TeamDialogSourceId || sourceId == FoggyForestMapSourceId);
        if (!sourceSupported)
            return uncorrelated("GRIM_FOREST_RESULT_SOURCE_ABSENT: finish dialog has no SourceId.");
        if (string.IsNullOrWhiteSpace(id.BattleSetupId))
            return uncorrelated("GRIM_FOREST_RESULT_SETUP_ID_ABSENT: finish dialog has no BattleSetupId.");
        if (id.ForestSlotId is null)
            return uncorrelated("GRIM_FOREST_RESULT_SLOT_ABSENT: finish dialog has no ForestSlotId.");
        if (id.ForestRevision is null)
            return uncorrelated("GRIM_FOREST_RESULT_REVISION_ABSENT: finish dialog has no FoggyForestRevision.");
        if (before.StageId is null || id.StageId is null)
            return uncorrelated("GRIM_FOREST_RESULT_STAGE_ABSENT: finish or start StageId is absent.");
        if (id.TypedResultType is null || id.ResultTypeMatches is null)
            return uncorrelated("GRIM_FOREST_RESULT_TYPED_RESULT_ABSENT: typed result cross-check is absent.");

        // A missing SourceName is derived from the id: FoggyForestMapSourceId gives
        // FoggyForestMap, and TeamDialogSourceId gives None.
        var sourceName = id.SourceName ?? (id.SourceId == FoggyForestMapSourceId
            ? "FoggyForestMap" : "None");
        return new FinishOutcome(
            FinishStatusMatched, true, null,
            after.ResultType, displayedName,
            after.ResultType, displayedName,
            id.BattleSetupId, id.StageId, id.ForestSlotId, id.ForestRevision,
            id.SourceId, sourceName) { GoldenGoblinDamage = id.GoldenGoblinDamage };
    }

    /// <summary>
    /// Gives foreign when the sample left the run's account, process, rotation or target, or when
    /// the finish is mismatched; otherwise it gives pending or complete, and Run acts on these
    /// three strings.
    /// </summary>
    static string? Reconcile(Request request, Observation before, Observation after, FinishOutcome finish)
    {
        if (after.AccountId != request.AccountId
            || after.ProcessStartTicks != request.ProcessStartTicks
            || after.RotationRevision != before.RotationRevision)
            return "foreign";

        if (after.DialogAvailable
            && (after.DifficultyId != request.DifficultyId || after.SlotId != request.SlotId))
            return "foreign";
        if (after.Overlay is { Available: true } overlay
            && !overlay.MatchesTarget(request.DifficultyId, request.SlotId))
            return "foreign";

        if (finish.Status == FinishStatusMismatched)
            return "foreign";

        // The overlay counts as dismissed if it was not visible at the baseline or is gone now.
        // Completion then needs either the setup dialog and squad both gone or a matched finish.
        // For example, an overlay visible before and hidden now, with the team dialog still open
        // and no finish yet, gives pending.
        var overlayDismissed = before.Overlay is not { Available: true }
            || after.Overlay is not { Available: true };
        var setupDialogDismissed = !after.DialogAvailable && !after.SquadAvailable;
        var finishDialogPresent = finish.Matched;
        if (!overlayDismissed)
            return "pending";
        if (!setupDialogDismissed && !finishDialogPresent)
            return "pending";
        return "complete";
    }

    /// <summary>
    /// Source zero is either read directly or, when no source was read and the identity is
    /// unavailable, inferred from one of two cause substrings.
    /// </summary>
    static bool IsTeamDialogSourceZero(ResultIdentityBinding id)
        => id.SourceId == TeamDialogSourceId
           || (id.SourceId is null
               && !id.Available
               && (HasIdentityFailureToken(id.Cause, "source 0 is not FoggyForestMap")
                   || HasIdentityFailureToken(id.Cause, "GRIM_FOREST_RESULT_IDENTITY_SOURCE_NONE_UNBOUND")));

    static bool IsInvalidIdentityCause(string? cause)
        => HasIdentityFailureToken(cause, "GRIM_FOREST_RESULT_IDENTITY_RESULT_TYPE_UNKNOWN")
           || HasIdentityFailureToken(cause, "GRIM_FOREST_RESULT_IDENTITY_RESULT_TYPE_MISMATCH")
           || HasIdentityFailureToken(cause, "GRIM_FOREST_RESULT_IDENTITY_GUID_EMPTY")
           || HasIdentityFailureToken(cause, "GRIM_FOREST_RESULT_IDENTITY_STAGE_INVALID")
           || HasIdentityFailureToken(cause, "GRIM_FOREST_RESULT_IDENTITY_SLOT_INVALID");

    /// <summary>
    /// This is an ordinal, case-sensitive substring test, and a null cause never matches.
    /// </summary>
    static bool HasIdentityFailureToken(string? cause, string token)
        => cause is not null && cause.Contains(token, StringComparison.Ordinal);

    static string? ResultName(int? resultType) => resultType switch
    {
        ResultVictory => "Victory",
        ResultDefeat => "Defeat",
        ResultDraw => "Draw",
        _ => null
    };
    /// <summary>
    /// Builds the Result for refused and complete outcomes. The after-side fields are filled only
    /// for complete; other states leave them null or false. Without a before sample, the given
    /// sample serves as both baseline and latest, and the finish is recomputed when none is
    /// supplied.
    /// </summary>
    static Result Rewind(
        Observation sample,
        Request request,
        string state,
        string cause,
        Observation? before = null,
        FinishOutcome? finish = null) => new(
            state, cause, request, sample.RotationRevision,
            (before ?? sample).SquadSelectedCount,
            state == "complete" ? sample.SquadSelectedCount : null,
            (before ?? sample).DistortedEnergy,
            state == "complete" ? sample.DistortedEnergy : null,
            (before ?? sample).Overlay is { Available: true },
            state == "complete" && sample.Overlay is { Available: true },
            0, sample,
            finish ?? CorrelateFinish(request, before ?? sample, sample));

    /// <summary>
    /// Reports a run whose effect could not be confirmed. The cause is the finish mismatch text
    /// when the finish is mismatched; otherwise it is the bounded-readback cause, which
    /// cancellations, exhausted polls and other foreign states share.
    /// </summary>
    static Result Uncertain(
        Request request,
        Observation before,
        Observation last,
        int polls,
        FinishOutcome? finish = null)
    {
        var correlated = finish ?? CorrelateFinish(request, before, last);
        var cause = correlated.Status == FinishStatusMismatched
            ? correlated.Cause ?? "GRIM_FOREST_TEAM_FINISH_MISMATCHED"
            : "GRIM_FOREST_TEAM_READBACK_BOUNDED";
        return new(
            "uncertain", cause, request, before.RotationRevision,
            before.SquadSelectedCount, last.SquadSelectedCount,
            before.DistortedEnergy, last.DistortedEnergy,
            before.Overlay is { Available: true }, last.Overlay is { Available: true }, polls, last,
            correlated);
    }

    /// <summary>
    /// RotationRevision comes from the baseline for uncertain runs and from the given sample for
    /// Rewind; the before and after pairs let a caller compare squad count, energy and overlay
    /// visibility across the run.
    /// </summary>
    public sealed record Result(
        string State,
        string Cause,
        Request Request,
        long RotationRevision,
        int? SquadSelectedBefore,
        int? SquadSelectedAfter,
        long? EnergyBefore,
        long? EnergyAfter,
        bool OverlayBefore,
        bool OverlayAfter,
        int Polls,
        Observation LastSample,
        FinishOutcome? Finish = null);
}
