/*
 * Settles Doom Tower key-spending blocks against a ledger by comparing fresh client reads with the
 * gold-key balance and floor progress recorded when each block was reserved. A freshly dispatched
 * run is polled until its background leaves the running state. Its gold-key debit is then checked
 * against the reserved count, and the ledger row becomes complete. A mismatch or timeout leaves
 * the row unknown and throws an ambiguous-outcome error. Runs handed off to the background, bound
 * to a block or not, are settled later by matching run id, stage, rotation and day, and a short
 * spend latches a loss for that day.
 */
using ZentaTia.GameRead;
namespace ZentaTia.Engine;
public static partial class DoomTowerBlock
{
    /// <summary>
    /// Polls until the dispatched run's background leaves the running state, then reconciles the
    /// gold-key delta against the reserved block. On every poll the caller's delay, identity check
    /// and read run in that order, so each observation is taken after waiting and validating. Every
    /// failure path writes the row as unknown before throwing, so the reservation never stays
    /// pending.
    /// </summary>
    private static Reconciled Reconcile(
        Func<ClientObservation> read, Action validateIdentity, Action delay,
        Started started, Entry entry, Ledger ledger, long accountId, Action<string> log)
    {
        // The wait is capped at 3600 polls; its wall-clock length depends entirely on what delay
        // does.
        for (var poll = 0; poll < 3600; poll++)
        {
            delay();
            validateIdentity();
            var observation = read();
            // ObserveGold runs on every poll, so the ledger's day follows balances and key-grant
            // periods seen during the wait; the day it returns feeds the settlement day below.
            var currentDay = ledger.ObserveGold(GoldKeys(observation), KeyGrantPeriod(observation));
            var background = observation.Account?.DoomTower.Background;
            // Only a StateId above 1 ends the wait. A background with no run id still reconciles;
            // only a reported id that differs from the dispatched one marks the row unknown.
            if (background is { StateId: > 1 })
            {
                // Past the running state the background run has reached its terminal station.
                if (background.RunId is { } observedRunId && observedRunId != started.RunId)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                        $"DOOM_TOWER_RUN_CHANGED: the completed background reports run {observedRunId} instead of the dispatched {started.RunId}; the outcome is unknown and dependents stop.", false);
                }
                if (GoldKeys(observation) is not long after)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                        "DOOM_TOWER_SPEND_UNKNOWN: the run completed but the gold-key balance is absent from the fresh read; the delta cannot reconcile, so the reservation stays unknown.", false);
                }
                // Example: GoldBefore 10, after 7 and ExpectedKeys 5 give a spend of 3, which
                // completes. A balance of 11 gives -1, and a balance of 4 gives 6, which exceeds
                // the block; both leave the row unknown. A spend below ExpectedKeys is accepted.
                var spent = started.GoldBefore - after;
                if (spent < 0 || spent > entry.ExpectedKeys)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                        $"DOOM_TOWER_SPEND_UNKNOWN: the observed gold-key delta ({started.GoldBefore} -> {after}) cannot reconcile a block of {entry.ExpectedKeys} first passes; the reservation stays unknown.", false);
                }
                // SettlementDayId books the completion on the current ledger day when the row's
                // key-grant period matches the one just read. Otherwise it keeps the day the row
                // was reserved on.
                ledger.Put(entry with { Status = "complete", RunId = started.RunId,
                    ObservedSpend = (int)spent,
                    CompletedDayId = SettlementDayId(entry, KeyGrantPeriod(observation), currentDay) });
                log(ActionSummary.Format(new
                {
                    kind = "doom-tower-block", account = accountId, stageId = started.StageId,
                    difficulty = started.Difficulty, expectedKeys = started.ExpectedKeys,
                    observedSpend = spent, runId = started.RunId,
                    day = SettlementDayId(entry, KeyGrantPeriod(observation), currentDay)
                }));
                // The observation and day are returned together with the outcome, so callers
                // continue from the same read that settled the row.
                return new Reconciled(
                    new Outcome("started", null, started.StageId, started.Difficulty, started.ExpectedKeys,
                        started.RunId, background.FirstStageId, background.LastStageId, (int)spent),
                    observation, currentDay);
            }
        }
        ledger.Put(entry with { Status = "unknown" });
        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
            "DOOM_TOWER_RUN_UNKNOWN: the background run did not complete within the bounded wait; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.", false);
    }
    /// <summary>
    /// Splits the block's stages by whether the fresh read shows them passed on the started
    /// difficulty. cutAt ends as the last passed stage in block order, and the passed stages need
    /// not be contiguous. If the account, the difficulty or its floors are missing, every stage
    /// counts as remaining and there is no cut point. Battle counts are copied straight from the
    /// background report.
    /// </summary>
    private static Verdict Classify(Attempted attempt)
    {
        var floors = attempt.Fresh.Account?.DoomTower.Difficulties
            .FirstOrDefault(d => d.DifficultyId == attempt.StartedRun.Difficulty)?.Floors;
        DoomTowerScheduleStage? cutAt = null;
        var remaining = new List<DoomTowerScheduleStage>();
        foreach (var stage in attempt.Block.Stages)
        {
            if (floors?.FirstOrDefault(f => f.StageId == stage.StageId)?.Passed == true)
                cutAt = stage;
            else remaining.Add(stage);
        }
        var background = attempt.Fresh.Account?.DoomTower.Background;
        return new Verdict(remaining.Count == 0, cutAt?.Floor, cutAt?.StageId, remaining,
            background?.CompletedBattles, background?.WonBattles);
    }

    /// <summary>
    /// True when a background report looks like a finished run not yet settled. Collectable false
    /// always gives false. With Collectable true, a state above 1 and a run id are needed. With
    /// Collectable null, a state above 2 is enough, or state 2 with a run id. For example, state 3
    /// with no run id is true when Collectable is null but false when it is true.
    /// </summary>
    internal static bool UnreconciledBackground(DoomTowerBackground background) =>
        background is { Collectable: not false }
        && (background.Collectable == true
            ? background.StateId > 1 && background.RunId is not null
            : background is { StateId: > 2 } or { StateId: 2, RunId: not null });

    /// <summary>Gold-key balance (resource_type 700).</summary>
    public static long? GoldKeys(ClientObservation observation) =>
        observation.Account?.ResourceBalances
            .FirstOrDefault(r => r.ResourceTypeId == 700)?.Amount;

    /// <summary>Silver-key balance (resource_type 701).</summary>
    public static long? SilverKeys(ClientObservation observation) =>
        observation.Account?.ResourceBalances
            .FirstOrDefault(r => r.ResourceTypeId == DoomTowerRoomSchedule.SilverKeyResourceTypeId)?.Amount;

    /// <summary>
    /// Returns progress only when the observation's status is "candidate-state-validated" and the
    /// quest read reported no error; anything else gives null.
    /// </summary>
    public static ResourceSpendQuest.Progress? ReadSilverKeyQuest(
        ClientObservation observation, DateTime utcNow)
    {
        if (observation.Status != "candidate-state-validated" || observation.QuestsError is not null)
            return null;
        return ResourceSpendQuest.Read(observation.Quests, utcNow, SilverKeyQuest, DoomTowerRoomSchedule.SilverKeyResourceTypeId, SilverKeyQuestGoal);
    }

    private static ResourceSpendQuest.Progress? OpenSilverKeyQuest(
        ClientObservation observation, DateTime utcNow)
    {
        var progress = ReadSilverKeyQuest(observation, utcNow);
        // A quest that is already complete reads the same as no quest.
        return progress is { Complete: false } ? progress : null;
    }

    /// <summary>Reads the silver-key quest back after a settled block, or defers the
    /// readback when no follow-up read is available.</summary>
    private static void ReportSilverKeyQuest(
        Entry entry, ClientObservation current, long? accountId, long? verifiedSpend,
        DateTime utcNow, Action<string> log,
        Action<MultibattleRewards.QuestReadback>? deferQuestReadback = null,
        Func<ClientObservation>? readAfterSettlement = null,
        Func<DateTime>? utcClock = null)
    {
        // Only rows that recorded the quest before settling are followed up. A blocked observation
        // ends silently. A missing verified spend or a non-current observation goes to
        // DeferredFollowUpBlocked.
        var before = entry.AdvancedSilverQuestBefore;
        if (before is null) return;
        if (Blocked(current, utcNow)) return;
        if (!verifiedSpend.HasValue || !Current(current, utcNow))
        {
            DeferredFollowUpBlocked();
            return;
        }
        // Without a follow-up reader, the readback can be handed off only for rows bound to a
        // background block, keyed by that block's run id and the row's stage.
        if (readAfterSettlement is null)
        {
            if (deferQuestReadback is not null
                && entry.Background is { } block)
            {
                deferQuestReadback(new MultibattleRewards.QuestReadback(block.RunId,
                    entry.StageId, DeferredQuestReadback));
                return;
            }
            DeferredFollowUpBlocked();
            return;
        }

        // The clock can be injected; by default it is the system UTC clock.
        var readAt = utcClock ?? (() => DateTime.UtcNow);
        var expectedSilver = SilverKeys(current);
        var observed = ReadSilverKeyQuest(current, utcNow);
        // Re-reads until progress differs from the recorded snapshot or the attempt budget runs
        // out. The first check uses the current observation, so progress that has already advanced
        // needs no extra read. Each re-read must come from the same process, keep the silver-key
        // balance seen at settlement, show the same rotation and not show a running background.
        // Any difference stops the loop.
        for (var attempt = 0; attempt < SilverQuestReadbackAttempts; attempt++)
        {
            if (observed is not null && observed != before) break;
            var temporalNow = readAt().Date;
            // Reads continue only while the snapshot's DeadlineUtc equals the midnight following
            // today's date on the clock.
            if (temporalNow.AddDays(1) != before.DeadlineUtc) break;
            ClientObservation next;
            // Only IO, access and invalid-operation failures are caught here; they are logged and
            // end the loop, and other exceptions propagate.
            try { next = readAfterSettlement(); }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                log("Doom Tower silver quest readback was unavailable: " + exception.Message);
                break;
            }
            var nextNow = readAt();
            if (!Current(next, nextNow) || next.Pid != current.Pid) break;
            // This tests the original observation's start time, not the new read's.
            if (current.StartedUtc is null) break;
            // Any change in the silver-key balance since settlement stops the readback.
            if (SilverKeys(next) != expectedSilver) break;
            var nextTower = next.Account?.DoomTower;
            if (nextTower is null || nextTower.Error is not null) break;
            if (entry.Rotation
                != $"{nextTower.StaticRotationId}/{nextTower.UserRotationId}/{nextTower.RegionTypeId}") break;
            if (nextTower.Background is { StateId: 1 }) break;
            // A blocked follow-up read returns without logging and without
            // DeferredFollowUpBlocked, unlike the other exits.
            if (Blocked(next, nextNow)) return;
            observed = ReadSilverKeyQuest(next, nextNow);
        }
        // Progress counts as advanced only when a non-null reading differs from the snapshot. An
        // early stop or reaching the attempt limit ends in DeferredFollowUpBlocked.
        if (observed is not null && observed != before)
        {
            log("Doom Tower silver quest progress advanced after the block.");
            return;
        }
        DeferredFollowUpBlocked();
    }

    private static string? KeyGrantPeriod(ClientObservation observation) =>
        observation.Account?.DoomTower.KeyGrantPeriodUtc;

    /// <summary>
    /// When the row's key-grant period equals the current one, both null included, the current
    /// ledger day is used; otherwise the row keeps its own DayId. For example, a row reserved under
    /// period "P1" and settled while "P2" is read stays on its reservation day.
    /// </summary>
    private static string SettlementDayId(Entry row, string? currentPeriod, int currentDay) =>
        row.KeyGrantPeriodUtc is null && currentPeriod is null
            ? Ledger.DayName(currentDay)
            : row.KeyGrantPeriodUtc == currentPeriod ? Ledger.DayName(currentDay) : row.DayId;

    /// <summary>
    /// Accepts an absent period or one of 1 to 64 characters, so an empty string is rejected.
    /// </summary>
    private static bool ValidKeyGrantPeriod(string? period) => period is null
        || period.Length is >= 1 and <= 64;

    /// <summary>Settles or recovers the pending and unknown background wave blocks of the
    /// current ledger day for the given account.</summary>
    public static IReadOnlyList<MultibattleRewards.BackgroundResolution>
        ReconcileRetainedHandedOffRun(ClientObservation current, Ledger ledger, long accountId,
            Action<string> log)
    {
        var resolved = new List<MultibattleRewards.BackgroundResolution>();
        // An observation for another account, or with no account, returns an empty list without
        // touching the ledger.
        if (current.Account?.AccountId != accountId) return resolved;
        // Gold is observed first so that the ledger's day reflects this read before today's day
        // name is taken.
        ledger.ObserveGold(GoldKeys(current), KeyGrantPeriod(current));
        var dayName = Ledger.DayName(ledger.Read().Day);
        foreach (var row in ledger.Read().Entries.Where(e
            => e.Status is "pending" or "unknown" && e.Background is not null
               && e.DayId == dayName))
        {
            if (row.Background is not { } block) continue;
            // A climb the read shows as fully finished is settled for accounting only, from a
            // synthetic rewards-collected observation, and is reported as retired.
            if (RetainedClimbComplete(row, block, current.Account.DoomTower))
            {
                SettleHandedOffRun(new MultibattleRewards.Observation("rewards-collected", block.RunId, row.StageId, false),
                    current, ledger, accountId, log, accountingOnly: true);
                resolved.Add(new MultibattleRewards.BackgroundResolution(block.RunId, row.StageId, "retired", "settled"));
                continue;
            }
            // Other rows go through RecoverBoundWaveRow. If the ledger still holds the row
            // unchanged afterwards (record equality), it is marked unknown rather than left
            // pending.
            var recovery = RecoverBoundWaveRow(current, row, ledger, log);
            if (recovery is not null) resolved.Add(recovery);
            if (ledger.Read().Entries.Any(e => e == row))
                ledger.Put(row with { Status = "unknown" });
        }
        return resolved;
    }

    /// <summary>
    /// Uses the Collectable flag when present, and the report counts as absent when the flag is
    /// false. Without the flag, absent means a state of at most 2 with no run id, stage range or
    /// battle counts. A null background gives false either way.
    /// </summary>
    private static bool BackgroundReportAbsent(DoomTowerBackground? background) =>
        background?.Collectable is { } collectable
            ? !collectable
            : background is { StateId: <= 2, RunId: null, FirstStageId: null,
                              LastStageId: null, CompletedBattles: null, WonBattles: null };

    /// <summary>
    /// True only when both start times are known and differ; an unknown time on either side counts
    /// as the same generation.
    /// </summary>
    private static bool IsNewProcessGeneration(BoundBlock block, ClientObservation current) =>
        block.ProcessStartedUtc is { } before && current.StartedUtc is { } now && before != now;
    /// <summary>
    /// Also needs a non-empty block whose first stage is the row's stage, with every block stage
    /// passed on the row's difficulty. A null tower or background gives false. For a three-stage
    /// block, the background must report 3 completed and 3 won battles.
    /// </summary>
    private static bool RetainedClimbComplete(Entry row, BoundBlock block,
        DoomTowerState? tower)
    {
        var background = tower?.Background;
        // A climb still presenting the running state with AutoClimb set counts as complete
        // once its range, its battle counts and its floors all match the whole block.
        return block.Stages.Length > 0
            && background is { StateId: 1, AutoClimb: true }
            && background.FirstStageId == row.StageId
            && background.LastStageId == block.Stages[^1]
            && background.CompletedBattles == block.Stages.Length
            && background.WonBattles == block.Stages.Length
            && block.Stages.All(stage => tower!.Difficulties.FirstOrDefault(d => d.DifficultyId == row.Difficulty)
                ?.Floors.Any(floor => floor.StageId == stage && floor.Passed == true) == true);
    }

    /// <summary>
    /// Settles a completed handed-off run against the most recent pending or unknown row with the
    /// same run id and stage. A bound row must match the account, run id and rotation and have a
    /// recorded gold balance. Its background must be past running, or the climb must be complete. A
    /// non-collectable report is accepted only for accounting-only settlement. A bound row that
    /// fails these checks throws; with no bound row, the unbound path runs.
    /// </summary>
    public static MultibattleRewards.BackgroundResolution? SettleHandedOffRun(
        MultibattleRewards.Observation completed, ClientObservation current, Ledger ledger,
        long accountId, Action<string> log, bool accountingOnly = false)
    {
        var entries = ledger.Read().Entries;
        var row = entries.LastOrDefault(e => e is { Status: "pending" or "unknown" }
            && e.Background is not null && e.Background.RunId == completed.RunId
            && e.StageId == completed.StageId);
        if (row?.Background is { } block)
        {
            var tower = current.Account?.DoomTower;
            var reported = tower?.Background;
            var complete = RetainedClimbComplete(row, block, tower);
            if (current.Account?.AccountId == accountId && reported is not null
                && (reported.Collectable is not false || accountingOnly)
                && ((reported.StateId > 1 || complete) && reported.RunId == block.RunId)
                && row.Rotation == $"{tower!.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId}"
                && row.GoldBefore is { } goldBefore)
                return SettleHandedOffWaveRun(completed, current, row, block, block.Stages,
                    goldBefore, ledger, accountId, log, accountingOnly);
            throw new IOException("Doom Tower background result does not match the reserved wave block.");
        }
        return SettleUnboundHandedOffRun(completed, current, entries, ledger,
            accountId, log, accountingOnly);
    }

    /// <summary>Settles a retained wave result whose reservation was never bound to a
    /// background block. Gold and the server background result must agree exactly.</summary>
    private static MultibattleRewards.BackgroundResolution? SettleUnboundHandedOffRun(
        MultibattleRewards.Observation completed, ClientObservation current,
        Entry[] entries, Ledger ledger, long accountId, Action<string> log, bool accountingOnly)
    {
        // Without a readable tower and a full rotation key, the unbound path returns null instead
        // of throwing and leaves the row untouched.
        var tower = current.Account?.DoomTower;
        if (tower is not { Error: null, StaticRotationId: not null,
                           UserRotationId: not null, RegionTypeId: not null })
            return null;
        var rotation = $"{tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId}";
        var day = ledger.ObserveGold(GoldKeys(current), tower.KeyGrantPeriodUtc);
        // Candidates are unbound pending or unknown rows for this stage, rotation and ledger day
        // whose stage number's last three digits are not a multiple of MaxSilverBackgroundBattles.
        // LastOrDefault picks the most recently added match.
        var row = entries.LastOrDefault(e => e is { Status: "pending" or "unknown" }
            && e.Background is null && e.StageId == completed.StageId
            && e.StageId % 1000 % MaxSilverBackgroundBattles != 0
            && e.Rotation == rotation
            && e.DayId == Ledger.DayName(day));
        if (row is null) return null;

        var stages = ReservedWaveStages(tower, row);
        // There must be one reserved stage per expected key, at least one in all, and the gold
        // balance before reservation must be recorded.
        if (stages is not { Length: > 0 } || stages.Length != row.ExpectedKeys
            || row.GoldBefore is not { } before)
            throw new IOException("Doom Tower background result does not match the reserved wave block.");
        var background = tower.Background;
        // The account and run id must match, the state must be past running and the report must be
        // collectable unless this is accounting only. Any mismatch throws rather than settling.
        if (current.Account?.AccountId != accountId
            || background is null || (background.Collectable is false && !accountingOnly)
            || background.StateId <= 1 || background.RunId != completed.RunId)
            throw new IOException("Doom Tower background result does not match the reserved wave block.");

        return SettleHandedOffWaveRun(completed, current, row, null, stages, before, ledger,
            accountId, log, accountingOnly);
    }

    /// <summary>
    /// Both settlement paths end here. The gold debit, the passed floors among the reserved stages
    /// and the background battle counts must all agree. Example: five stages with 20 gold keys
    /// before and 17 now give a spend of 3. Exactly 3 reserved stages must be passed, won battles
    /// must be 3 if reported, and completed battles 3 or 4. Any disagreement throws before the
    /// ledger changes.
    /// </summary>
    private static MultibattleRewards.BackgroundResolution? SettleHandedOffWaveRun(
        MultibattleRewards.Observation completed, ClientObservation current, Entry row,
        BoundBlock? block, int[] stages, long before, Ledger ledger, long accountId,
        Action<string> log, bool accountingOnly)
    {
        var tower = current.Account!.DoomTower!;
        var background = tower.Background!;
        // A missing gold balance makes spent null, which throws below.
        var spent = before - GoldKeys(current);
        if (spent is null or < 0 || spent > row.ExpectedKeys)
            throw new IOException("Doom Tower background gold debit cannot be reconciled.");
        var passed = tower.Difficulties.FirstOrDefault(d => d.DifficultyId == row.Difficulty)
            ?.Floors.Where(f => f.Passed == true).Select(f => f.StageId).ToHashSet();
        if (passed is null)
            throw new IOException("Doom Tower wave progress is unreadable.");
        if (stages.Count(stage => passed.Contains(stage)) != spent)
            throw new IOException("Doom Tower wave progress does not agree with the observed gold debit.");
        // Completed battles may exceed spent by one but never the number of reserved stages.
        if (background.WonBattles is { } won && won != spent
            || background.CompletedBattles is { } completedCount
            && (completedCount != spent && completedCount != spent + 1 || completedCount > stages.Length))
            throw new IOException("Doom Tower retained battle counts contradict the reserved floor progress.");

        var day = ledger.ObserveGold(GoldKeys(current), tower.KeyGrantPeriodUtc);
        // A spend short of the reserved stage count marks the block as lost.
        var lost = (int)spent.Value < stages.Length;
        ledger.Put(row with { Status = "complete", RunId = completed.RunId,
            ObservedSpend = (int)spent.Value,
            CompletedDayId = SettlementDayId(row, tower.KeyGrantPeriodUtc, day),
            Background = block is null ? null : block with { Lost = lost } });
        // A loss is latched for the day only for bound blocks flagged Retry, using the block's bot
        // session, or for unbound rows, using the SessionEnvVar environment variable, which is
        // null when unset.
        if (lost && block is not null && block.Retry)
            ledger.LatchLoss(day, block.BotSession);
        if (lost && block is null)
            ledger.LatchLoss(day, Environment.GetEnvironmentVariable(SessionEnvVar));
        log(ActionSummary.Format(new
        {
            kind = "doom-tower-block", account = accountId, stageId = row.StageId,
            difficulty = row.Difficulty, expectedKeys = row.ExpectedKeys,
            observedSpend = spent, runId = completed.RunId,
            day = SettlementDayId(row, tower.KeyGrantPeriodUtc, day)
        }));
        // Reported as collected only for a non-accounting settlement of a rewards-collected
        // observation; otherwise it is reported as retired.
        return new MultibattleRewards.BackgroundResolution(completed.RunId, row.StageId,
            !accountingOnly && completed.State == "rewards-collected" ? "collected" : "retired",
            "settled");
    }
}
