/*
 * Drives the navigation and start-confirmation steps of the Doom Tower block, and settles the
 * key-reservation ledger from fresh reads. Each channel step follows one failure rule. The four
 * refusal codes mark the ledger entry refused and rethrow through Refused. Any other
 * ChannelException marks it unknown and rethrows with its original code and ClosesChannel flag.
 * WaitStarted and Confirm turn a start answer into a Started record or an ambiguous-outcome error.
 * ReconcileFromFreshRead runs only on reads with a full rotation identity, and
 * ReconcileUnknownRows then walks the current day's rows, settling boss rows and wave rows by
 * separate rules.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// The Doom Tower farming block: navigates to a floor, confirms the
/// battle-configuration dialog, starts the background run, confirms its
/// run identity, and reconciles the ledger's key reservations against
/// fresh reads.
/// </summary>
public static partial class DoomTowerBlock
{
    // Dispatches one navigation request for the floor.
    private static Observation DispatchNavigate(
        Func<Request, Observation> step, int stageId, int difficulty, Entry entry,
        ILedgerWriter ledger, Action<string> log)
    {
        // The four refusal codes mean the game was never invoked, so the entry can safely become
        // refused; any other ChannelException falls through to the second catch.
        try
        {
            // The request carries the stage and difficulty; a normal answer is returned unchanged
            // to the caller without touching the ledger.
            return step(new Request("tower-navigate", stageId, difficulty));
        }
        catch (ChannelException refused) when (refused.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
            or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
        {
            // Refused before any game-side invocation.
            ledger.Put(entry with { Status = "refused" });
            log($"Doom Tower block: navigation refused before any invocation ({refused.Code}: {refused.Message}).");
            // Refused always produces NAV_PRECONDITION_UNMET with ClosesChannel false, whatever
            // the inner code was, so callers see one refusal code.
            throw Refused("DOOM_TOWER_NAVIGATE_REFUSED", refused.Message);
        }
        catch (ChannelException timeout)
        {
            // The navigation ACK may have been lost after the invocation
            // landed; the reservation stays unknown and nothing is
            // replayed.
            ledger.Put(entry with { Status = "unknown" });
            // The original code and ClosesChannel flag are kept so the caller's channel handling
            // matches the underlying failure; only the message gains the
            // DOOM_TOWER_NAVIGATE_UNKNOWN prefix.
            throw new ChannelException(timeout.Code,
                "DOOM_TOWER_NAVIGATE_UNKNOWN: " + timeout.Message
                + " The reservation stays unknown; dependents stop until a fresh read reconciles the outcome.",
                timeout.ClosesChannel);
        }
    }

    // Polls a read-only inspection until the battle-configuration dialog
    // reports open or ready.
    private static bool ConfirmDialog(Func<Request, Observation> step, int stageId, int difficulty,
        Entry entry, ILedgerWriter ledger, Action delay, Action<string> log)
    {
        // At most NavigateConfirmations inspections; running out returns false and leaves the
        // ledger entry as the caller wrote it.
        for (var attempt = 0; attempt < NavigateConfirmations; attempt++)
        {
            // Let the client settle between reads.
            delay();
            // delay runs before every read, including the first, so the client always gets one
            // settle pause after the navigation dispatch.
            Observation observation;
            try
            {
                // The inspection is read-only but shares the navigation's failure rule: refusal
                // codes mean refused, anything else leaves the outcome unknown.
                observation = step(new Request("tower-inspect", stageId, difficulty));
            }
            catch (ChannelException e) when (e.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
                or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
            {
                ledger.Put(entry with { Status = "refused" });
                log($"Doom Tower block: the navigation confirmation refused before any invocation ({e.Code}: {e.Message}).");
                throw Refused("DOOM_TOWER_NAVIGATE_REFUSED",
                    "the read-only confirm inspection refused: " + e.Message);
            }
            catch (ChannelException timeout)
            {
                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException(timeout.Code,
                    "DOOM_TOWER_NAVIGATE_UNKNOWN: " + timeout.Message
                    + " The reservation stays unknown; dependents stop until a fresh read reconciles the outcome.",
                    timeout.ClosesChannel);
            }
            // Any other state just moves on to the next attempt. For example, with three allowed
            // confirmations and the dialog first seen on the second read, the log says 2
            // confirmation(s) and delay has run three times in all.
            if (observation.State is "dialog-open" or "dialog-ready")
            {
                log($"Doom Tower block: the navigation to stage {stageId} confirmed the open dialog after {attempt + 1} confirmation(s) ({observation.State}).");
                // Let the client settle before START.
                delay();
                return true;
            }
        }
        return false;
    }

    // Bastion fallback for a refused navigation: returns to the Bastion
    // and requires a bastion confirmation.
    private static void BastionHop(Func<Request, Observation> step, Entry entry, ILedgerWriter ledger, Action<string> log)
    {
        Observation observation;
        try
        {
            // The Bastion request carries no stage or difficulty.
            observation = step(new Request("tower-bastion"));
        }
        catch (ChannelException refused) when (refused.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
            or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
        {
            ledger.Put(entry with { Status = "refused" });
            log($"Doom Tower block: the Bastion fallback refused before any invocation ({refused.Code}: {refused.Message}).");
            throw Refused("DOOM_TOWER_NAVIGATE_REFUSED", "the Bastion fallback refused: " + refused.Message);
        }
        catch (ChannelException timeout)
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(timeout.Code,
                "DOOM_TOWER_NAVIGATE_UNKNOWN: " + timeout.Message
                + " The reservation stays unknown; dependents stop until a fresh read reconciles the outcome.",
                timeout.ClosesChannel);
        }
        // A normal answer with any state but bastion is treated as a refusal, not as unknown, so
        // the entry becomes refused and the hop throws.
        if (observation.State != "bastion")
        {
            ledger.Put(entry with { Status = "refused" });
            log($"Doom Tower block: the Bastion fallback answered state '{observation.State}' instead of a bastion confirmation; navigation never spends.");
            throw Refused("DOOM_TOWER_NAVIGATE_REFUSED",
                $"the Bastion fallback answered state '{observation.State}' instead of a bastion confirmation; navigation never spends.");
        }
        log("Doom Tower block: back at the Bastion for the navigation fallback.");
    }

    /// <summary>
    /// Reconciles the current day's ledger rows against one fresh channel
    /// read through <see cref="ReconcileUnknownRows"/>, once the read
    /// carries a full Doom Tower rotation identity.
    /// </summary>
    public static void ReconcileFromFreshRead(ClientObservation observation, Ledger ledger, Action<string> log)
    {
        // A null Account makes tower null, which fails the pattern below and returns without
        // touching the ledger.
        var tower = observation.Account?.DoomTower;
        // Rows store their rotation as the three ids joined by slashes, so a read missing any id,
        // or carrying a tower error, could not be matched and is skipped.
        if (tower is not { Error: null, StaticRotationId: not null, UserRotationId: not null, RegionTypeId: not null })
            return;
        // The gold-key balance is narrowed to int? here; an absent balance passes null through.
        int? gold = GoldKeys(observation) is { } keys ? (int)keys : null;
        // reconcileBound false skips the retained handed-off run step, and rejectBatchMismatch
        // keeps its default of true.
        ReconcileUnknownRows(observation, gold, ledger, log, reconcileBound: false);
    }

    // Folds every pending or unknown ledger row of the current day into
    // the fresh read: rows a terminal background run covers settle as
    // complete, rows whose reserved floors show a matching key debit
    // settle as complete, and rows the read shows never started settle as
    // refused; everything else keeps blocking.
    private static void ReconcileUnknownRows(ClientObservation observation, int? observedGold, Ledger ledger,
        Action<string> log, bool reconcileBound = true, bool rejectBatchMismatch = true)
    {
        // The retained-run step needs both the flag and an account, since it is keyed by the
        // account id.
        if (reconcileBound && observation.Account is { } retainedRunAccount)
            ReconcileRetainedHandedOffRun(observation, ledger, retainedRunAccount.AccountId, log);
        // ObserveGold records the balance with the key grant period, and its result names the
        // ledger day; only rows of that day are considered below.
        var day = Ledger.DayName(ledger.ObserveGold(observedGold is { } k ? k : null,
            KeyGrantPeriod(observation)));
        var background = observation.Account?.DoomTower.Background;
        // Every row is judged against the same observation, and a Put for one row does not change
        // how later rows in the loop are tested.
        foreach (var row in ledger.Read().Entries)
        {
            if (row.DayId != day)
                continue;
            // Boss floor test: the stage id's last three digits must be a multiple of
            // MaxSilverBackgroundBattles. For stage 2040 that means 40 must divide evenly; boss
            // rows never reach the wave logic below.
            if (row.StageId % 1000 % MaxSilverBackgroundBattles == 0) // a boss floor
            {
                // The key-balance release is tried first; only when it does not apply can
                // BossRowOutcome propose a replacement row, and only for an open row whose
                // rotation and difficulty the read shows.
                if (!ReconcileBossWithoutRecordedBattle(observation, observedGold, row, ledger, log))
                {
                    var bossTower = observation.Account?.DoomTower;
                    if (row.Status is "unknown" or "pending"
                        && bossTower is { Error: null, StaticRotationId: not null, UserRotationId: not null, RegionTypeId: not null }
                        && row.Rotation == $"{bossTower.StaticRotationId}/{bossTower.UserRotationId}/{bossTower.RegionTypeId}"
                        && bossTower.Difficulties.Any(d => d.DifficultyId == row.Difficulty))
                    {
                        // A null outcome leaves the row unchanged and still blocking.
                        if (BossRowOutcome(observation, row, ledger, log) is { } adopted)
                            ledger.Put(adopted);
                    }
                }
                continue;
            }
            // Rows already complete or refused are left alone.
            if (row.Status is "pending" or "unknown")
            {
                // Only rows with no recorded Background are settled here; others pass through
                // unchanged.
                if (row.Background is null)
                {
                    // Only a read of the row's own rotation settles it.
                    var progressTower = observation.Account?.DoomTower;
                    if (progressTower is not { Error: null, StaticRotationId: not null, UserRotationId: not null, RegionTypeId: not null }
                        || row.Rotation != $"{progressTower.StaticRotationId}/{progressTower.UserRotationId}/{progressTower.RegionTypeId}")
                        continue;
                    // A terminal background run whose window names this
                    // stage settles the row as complete, with the observed
                    // key spend clamped to the reservation.
                    if (background is { StateId: > 1, RunId: not null }
                        && background.FirstStageId is { } windowFirst
                        && background.LastStageId is { } windowLast
                        && row.StageId >= windowFirst && row.StageId <= windowLast)
                    {
                        // Without a baseline the spend cannot be computed, so the row is not
                        // adopted.
                        if (row.GoldBefore is not { } coverGoldBefore)
                        {
                            log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted — the terminal run {background.RunId} covers it, but the row records no gold-key baseline, so the observed spend cannot be computed; the row keeps blocking.");
                            continue;
                        }
                        if (GoldKeys(observation) is not { } coverGoldAfter)
                        {
                            log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted — the terminal run {background.RunId} covers it, but the gold-key balance is absent from the fresh read, so the observed spend cannot be recorded; the row keeps blocking.");
                            continue;
                        }
                        int coverSpend;
                        // The spend is clamped to the range 0..ExpectedKeys. With a baseline of 10
                        // and ExpectedKeys 3: a balance of 12 gives -2, stored as 0; a balance of
                        // 4 gives 6, stored as 3; a balance of 8 gives 2, stored as is.
                        if (coverGoldBefore - coverGoldAfter < 0)
                        {
                            coverSpend = 0;
                            log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}): the observed gold-key delta was negative ({coverGoldBefore} -> {coverGoldAfter}), clamped to 0 (the stock rose after the reservation — the daily grant).");
                        }
                        else if (coverGoldBefore - coverGoldAfter > row.ExpectedKeys)
                        {
                            coverSpend = row.ExpectedKeys;
                            log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}): the observed gold-key delta ({coverGoldBefore} -> {coverGoldAfter}) exceeds the block's {row.ExpectedKeys} expected first passes, clamped to the expected bound (other gold sinks were active between the reservation and this read).");
                        }
                        else
                        {
                            coverSpend = (int)(coverGoldBefore - coverGoldAfter);
                        }
                        // CompletedDayId equals the row's own DayId here, because rows of other
                        // days were skipped above.
                        ledger.Put(row with
                        {
                            Status = "complete",
                            RunId = background.RunId,
                            ObservedSpend = coverSpend,
                            CompletedDayId = day,
                        });
                        log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}) adopted as complete — the fresh read shows the terminal run {background.RunId} covering stages {windowFirst}..{windowLast} ({background.CompletedBattles}/{background.WonBattles} battles won), observed spend {coverSpend} gold keys from the reserved {coverGoldBefore}.");
                        continue;
                    }
                    // Reserved floors that show as passed settle the row
                    // only when the gold-key debit equals their count.
                    if (background?.StateId != 1 && !UnreconciledBackground(background)
                        && row.GoldBefore is { } preGold && GoldKeys(observation) is { } postGold)
                    {
                        // Null when the row's difficulty or stage is missing from the read; the
                        // row then goes on to the unstarted check.
                        var reserved = ReservedWaveStages(progressTower, row);
                        if (reserved is not null)
                        {
                            // A reserved floor counts as passed when its status is returned, or
                            // when it has completed battles but no finish trigger time.
                            var reservedFloors = reserved.Count(stage => progressTower.Difficulties.Any(d =>
                                d.DifficultyId == row.Difficulty && d.Floors.Any(f => f.StageId == stage
                                    && (f.Status is "returned" || (f.CompletedBattles > 0 && f.FinishTriggeredUtc is null)))));
                            var delta = preGold - postGold;
                            // For example, reserved stages 1001..1003 with two passed and keys
                            // going from 10 to 8 give a delta of 2, so the row completes with
                            // ObservedSpend 2 and ObservedCompletion true.
                            if (reservedFloors > 0 && delta == reservedFloors)
                            {
                                ledger.Put(row with
                                {
                                    Status = "complete",
                                    ObservedSpend = (int)delta,
                                    CompletedDayId = day,
                                    ObservedCompletion = true,
                                });
                                log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}) adopted as complete from observed floor progress and matching gold-key debit ({preGold} -> {postGold}); {reservedFloors} reserved floor(s) passed with no unreconciled background run naming them.");
                                continue;
                            }
                            // With the same two passed floors and keys going from 10 to 7, the row
                            // keeps blocking. When rejectBatchMismatch is false, it falls through
                            // to the unstarted check.
                            if (rejectBatchMismatch && reservedFloors > 0 && delta != reservedFloors)
                            {
                                log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}) keeps blocking: {reservedFloors} reserved floor(s) show as passed but the observed gold-key debit was {delta} ({preGold} -> {postGold}); contradictory evidence is never read as a clean refusal.");
                                continue;
                            }
                        }
                    }
                    // An unstarted background (state 0, no run identity)
                    // with the row's gold baseline unchanged shows that no
                    // start command landed.
                    if (background is { StateId: 0, RunId: null, Collectable: not true }
                        && GoldKeys(observation) is { } untouchedGold
                        && untouchedGold == row.GoldBefore
                        && row.Status == "unknown")
                    {
                        ledger.Put(row with { Status = "refused" });
                        log($"Doom Tower block: unknown reservation for stage {row.StageId} ({row.DayId}) reconciled to refused; the fresh read shows the background UnStarted (state 0) with no run identity, so no start command landed (decode-backed navigation ambiguity).");
                    }
                }
            }
        }
    }

    // Releases a boss reservation as refused when a read taken after the
    // request shows an unchanged key balance and no boss battle since the
    // request.
    private static bool ReconcileBossWithoutRecordedBattle(ClientObservation observation, long? keys, Entry entry, ILedgerWriter ledger, Action<string> log)
    {
        // Rows with a recorded background, or whose finish acknowledgement was requested, are left
        // to other paths.
        if (entry.Status is not ("pending" or "unknown") || entry.Background is not null
            || entry.FinishAckRequested == true)
            return false;
        // Each condition must hold or nothing changes. The dispatch time prefers
        // ReservationCreatedUtc and must be UTC-kinded. The read must start strictly after
        // dispatch, with the key balance equal to the baseline and the boss floor's last battle
        // strictly before dispatch.
        if ((entry.ReservationCreatedUtc ?? entry.BossStartRequestedUtc) is not { Kind: DateTimeKind.Utc } dispatched
            || observation.StartedUtc is not { } read
            || read <= dispatched
            || keys is null
            || keys != entry.GoldBefore
            || IdleBossLastBattle(observation, entry) is not { } lastBattle
            || lastBattle >= dispatched)
            return false;
        ledger.Put(entry with { Status = "refused" });
        // DateTime.MinValue from the floor data is treated as no recorded battle for the log text.
        var detail = lastBattle == DateTime.MinValue ? "no recorded battle" : $"last battle {lastBattle:O}";
        log($"Doom Tower: stage {entry.StageId} reservation released. Request {dispatched:O}; fresh Raid session, {detail}, and unchanged key balance {keys}.");
        return true;
    }

    // The last battle time of the entry's boss floor, read only while an
    // idle, non-battle view is settled and the rotation matches.
    private static DateTime? IdleBossLastBattle(ClientObservation observation, Entry entry)
    {
        // Views are trusted only after the candidate state was validated and the view list read
        // without error.
        if (observation.Status != "candidate-state-validated" || observation.ViewsError is not null
            || observation.Views is null)
            return null;
        // A view counts as visible only when both State and Visibility are 1.
        var visible = observation.Views.Where(view => view is { State: 1, Visibility: 1 })
            .Select(view => view.ContextClass).ToArray();
        // At least one idle context must be visible, and no battle loading, battle view, HUD or
        // BattleFinish-prefixed context may be, otherwise no time is returned.
        if (!visible.Any(view => view is "VillageContext" or "DoomTowerMapContext"
                    or "HeroesSelectionDoomTowerDialogContext" or "BattleModeSelectionDialogContext"
                    or "ArenaDialogContext")
                || visible.Any(view => view is "BattleLoadingDialogContext" or "ClientBattleViewContext"
                    or "BattleViewContext" or "BattleHUDContext"
                    || view.StartsWith("BattleFinish", StringComparison.Ordinal)))
            return null;
        // The rotation must match the entry, and a running or unreconciled background makes the
        // last-battle time unusable.
        if (observation.Account?.DoomTower is not { Error: null, StaticRotationId: not null,
                UserRotationId: not null, RegionTypeId: not null } tower
            || entry.Rotation != $"{tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId}"
            || tower.Background?.StateId == 1
            || UnreconciledBackground(tower.Background))
            return null;
        // SingleOrDefault throws if the read lists the difficulty, or the boss floor below, more
        // than once, rather than picking one.
        var difficulty = tower.Difficulties.SingleOrDefault(d => d.DifficultyId == entry.Difficulty);
        // Null when the floor is absent, has no boss, or has no recorded last battle; the caller
        // then keeps the reservation.
        return difficulty?.Floors.SingleOrDefault(floor => floor.StageId == entry.StageId && floor.HasBoss)
            ?.LastBattleUtc;
    }

    // The floors a reservation covers: the row's stage and the following
    // non-boss floors, up to its expected keys.
    private static int[]? ReservedWaveStages(DoomTowerState tower, Entry row)
    {
        // Unlike the boss lookup, a repeated difficulty id here takes the first match.
        var floors = tower.Difficulties.FirstOrDefault(d => d.DifficultyId == row.Difficulty)?.Floors;
        if (floors is null)
            return null;
        // Sorting by stage id makes "following floors" mean the next higher ids.
        var ordered = floors.OrderBy(floor => floor.StageId).ToArray();
        var start = Array.FindIndex(ordered, floor => floor.StageId == row.StageId);
        if (start < 0)
            return null;
        var stages = new List<int> { row.StageId };
        // The row's own stage is always included, even when it is a boss floor. For example, a row
        // at 1005 with ExpectedKeys 3 yields 1005, 1006, 1007, but only 1005 if 1006 is a boss
        // floor; ExpectedKeys of 1 or less yields just the row's stage.
        for (var index = start + 1; index < ordered.Length && stages.Count < row.ExpectedKeys; index++)
        {
            if (ordered[index].HasBoss || ordered[index].StageId % 1000 % MaxSilverBackgroundBattles == 0)
                break;
            stages.Add(ordered[index].StageId);
        }
        return stages.ToArray();
    }

    // Returns to the Bastion after a confirmed start; the background run
    // continues either way.
    private static bool ReturnToBastion(Func<Request, Observation> step, Started started, Action<string> log)
    {
        try
        {
            var observation = step(new Request("tower-return"));
            // A wrong state returns false without throwing and without touching the ledger.
            if (observation.State != "returned")
            {
                log($"Doom Tower block: the return dispatch answered state '{observation.State}' instead of returning to the Bastion; the background run continues.");
                return false;
            }
            log($"Doom Tower block: returned to the Bastion after the start ({started.RunId}).");
            return true;
        }
        catch (ChannelException cleanup)
        {
            // A failed return leaves the navigation state to the normal
            // reconciliation; the confirmed start stands regardless.
            log($"Doom Tower block: the return to the Bastion failed ({cleanup.Code}: {cleanup.Message}); the background run ({started.RunId}) continues and the reservation stays pending until reconciliation.");
            // The exception is swallowed so a confirmed start is never turned into a failure by
            // the cleanup step.
            return false;
        }
    }

    /// <summary>
    /// The cause string becomes the message prefix, since the code is the same for every refusal.
    /// </summary>
    private static ChannelException Refused(string cause, string detail) =>
        new("NAV_PRECONDITION_UNMET", cause + ": " + detail, false);

    /// <summary>
    /// Same slash-joined format that rows store and that the reconciliation compares against.
    /// </summary>
    private static string Rotation(DoomTowerSchedule schedule) =>
        $"{schedule.StaticRotationId}/{schedule.UserRotationId}/{schedule.RegionTypeId}";

    // Confirms the background start: a started answer confirms at once;
    // a pending one is polled until the background publishes a new run
    // identity. An ambiguous outcome is never treated as confirmed.
    private static Started WaitStarted(
        Func<ClientObservation> read,
        Action validateIdentity,
        Action delay,
        Func<Request, Observation> step,
        Observation observation,
        long? goldBefore,
        Entry entry,
        Ledger ledger,
        Action<string> log,
        string? previousRunId)
    {
        // Without a baseline no Started record can carry the reserved balance, so the entry
        // becomes unknown before any confirmation is tried.
        if (goldBefore is not { } before)
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                "DOOM_TOWER_START_UNKNOWN: the gold-key balance became unreadable before the start could be confirmed; the reservation stays unknown.",
                false);
        }
        // Both started states need a run id different from previousRunId. A null id that differs
        // reaches Confirm, which throws; a null id equal to a null previousRunId falls through to
        // the pending check and is rejected there.
        if (observation.State is "started" or "background-running" && observation.RunId != previousRunId)
            return Confirm(observation, entry, before, ledger, log);
        if (observation.State != "pending")
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                $"DOOM_TOWER_START_UNKNOWN: the start dispatch answered state '{observation.State}' instead of a started or pending confirmation; nothing was resubmitted.",
                false);
        }

        // Up to 30 polls, each preceded by delay and an identity check, so a changed client
        // identity can stop the wait before any read.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            delay();
            validateIdentity();
            var fresh = read();
            // Each poll records the balance in the ledger, while Started keeps the baseline from
            // before the start.
            ledger.ObserveGold(GoldKeys(fresh), KeyGrantPeriod(fresh));
            var freshBackground = fresh.Account?.DoomTower.Background;
            // A running background (StateId 1) with a new run id confirms from the read alone,
            // without the inspection.
            if (freshBackground is { StateId: 1, RunId: { } finalRunId } && finalRunId != previousRunId)
            {
                log($"Doom Tower block: the background run started ({finalRunId}).");
                return new Started(entry.StageId, entry.Difficulty, entry.ExpectedKeys, finalRunId, before);
            }
            Observation probe;
            try
            {
                // Any channel failure here, refusal codes included, leaves the entry unknown,
                // because the start was already submitted.
                probe = step(new Request("tower-inspect"));
            }
            catch (ChannelException refused)
            {
                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException(refused.Code, "DOOM_TOWER_START_UNKNOWN: " + refused.Message
                    + " The start was submitted; the reservation stays unknown and is never replayed.",
                    refused.ClosesChannel);
            }
            // The inspection also accepts background-complete, which the read path above does not.
            if (probe.State is "started" or "background-running" or "background-complete")
            {
                if (probe.RunId is { } runId && runId != previousRunId)
                {
                    log($"Doom Tower block: the background run started ({runId}).");
                    return new Started(entry.StageId, entry.Difficulty, entry.ExpectedKeys, runId, before);
                }
            }
            // && binds tighter than ||, so the loop exits early when the probe state is not
            // generic, or when an unreconciled finished background shows no new run. In either
            // case the background must also be unreconciled, or the read must have an account with
            // no background at all.
            var generic = probe.State is "started" or "background-running" or "dialog-ready" or "dialog" or "idle";
            var unreconciled = freshBackground is { StateId: > 1 } && UnreconciledBackground(freshBackground);
            var noNewRun = probe.RunId is null || probe.RunId == previousRunId;
            if ((!generic || unreconciled && noNewRun)
                && (unreconciled || fresh.Account is not null && freshBackground is null))
                break;
        }
        // Reached after 30 polls or an early exit; the entry is marked unknown and nothing is
        // resubmitted.
        ledger.Put(entry with { Status = "unknown" });
        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
            "DOOM_TOWER_START_UNKNOWN: the start was submitted but the background never published a Started run identity; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.",
            false);
    }

    private static Started Confirm(Observation observation, Entry entry, long goldBefore, Ledger ledger, Action<string> log)
    {
        var runId = observation.RunId;
        // A started answer without a run id cannot be told apart from an earlier run, so it is
        // ambiguous rather than confirmed.
        if (runId is null)
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                "DOOM_TOWER_START_UNKNOWN: the start dispatch reported a started background without a run identity; nothing was resubmitted.",
                false);
        }
        log($"Doom Tower block: started ({runId}).");
        // Started carries the entry's stage, difficulty and expected keys with the baseline taken
        // before the start.
        return new Started(entry.StageId, entry.Difficulty, entry.ExpectedKeys, runId, goldBefore);
    }
}
