/*
 * Settles Doom Tower key reservations that a fresh client read left open, and starts gold-key boss
 * attempts. Each reconciler compares the key baseline stored on a ledger row with the current
 * stock, then rewrites the row as complete, lost or retired, or leaves it blocking with a logged
 * reason. ReconcileSilverUnknownRows walks the current day's open rows. It skips stages that
 * ReconcileSilverChamberRows kept unresolved and hands background-bound rows to
 * RecoverSilverBackgroundRow. AttemptBoss writes its reservation before any dispatch and marks it
 * unknown before the start request, so an interrupted attempt leaves a row that blocks later
 * attempts until it is reconciled.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    /// <summary>
    /// Returns null whenever the row keeps blocking, and also when the row has no background
    /// binding. Every non-null result comes after the row was rewritten in the ledger as retired,
    /// complete or lost, and it always carries "retired"/"settled".
    /// </summary>
    private static MultibattleRewards.BackgroundResolution? RecoverSilverBackgroundRow(
        ClientObservation observation,
        Entry row,
        SilverLedger ledger,
        Action<string> log)
    {
        BoundBlock? binding = row.Background;
        if (binding == null) return null;
        DoomTowerState doom = observation.Account?.DoomTower!;
        // A read error or any missing rotation component counts as unreadable, and the phrase
        // finishes the log sentence below.
        string? unreadable = doom == null || doom.Error != null
            || doom.StaticRotationId == null || doom.UserRotationId == null || doom.RegionTypeId == null
            ? "current rotation is unreadable." : null;
        if (unreadable != null)
        {
            log($"Doom Tower silver: bound run {binding.RunId} keeps blocking because the {unreadable}");
            return null;
        }
        DoomTowerBackground? current = doom!.Background;
        // State 1 is treated as a run still in progress, the same reading AttemptBoss uses to
        // refuse a new attempt.
        if (current?.StateId == 1)
        {
            log($"Doom Tower silver: bound run {binding.RunId} is still active; its report remains pickup evidence.");
            return null;
        }
        // These three flags are the evidence that later branches need before they retire a row
        // without a debit signature. foreignReportAbsent is true only when a background exists and
        // Collectable is explicitly false; a null Collectable does not count.
        bool reportAbsent = BackgroundReportAbsent(current);
        bool newProcess = IsNewProcessGeneration(binding, observation);
        bool foreignReportAbsent = current?.Collectable == false;
        // The reserved rotation is compared as "static/user/region", for example "3/17/2". After a
        // rotation change the row is retired only when the report is absent and the client process
        // generation also changed.
        if (row.Rotation != $"{doom.StaticRotationId}/{doom.UserRotationId}/{doom.RegionTypeId}")
        {
            if (reportAbsent && newProcess)
            {
                ledger.Put(row with { Status = "retired" });
                log($"Doom Tower silver: bound run {binding.RunId} retired after a rotation and client process change with explicit report absence "
                    + $"(reserved rotation {row.Rotation}, observed {doom.StaticRotationId}/{doom.UserRotationId}/{doom.RegionTypeId}); "
                    + "history is preserved and collection is not asserted.");
                return new MultibattleRewards.BackgroundResolution(
                    binding.RunId, row.StageId, "retired", "settled");
            }
            log($"Doom Tower silver: bound run {binding.RunId} keeps blocking because the current rotation changed.");
            return null;
        }
        // A different run in the slot blocks this row, unless that run's report is explicitly not
        // collectable.
        if (current?.RunId is string foreignRun && foreignRun != binding.RunId && !foreignReportAbsent)
        {
            log($"Doom Tower silver: bound run {binding.RunId} keeps blocking because the background slot names foreign run {foreignRun}.");
            return null;
        }
        // A terminal state (above 1) for this same run with a collectable report is left to the
        // pickup path, which settles the accounting.
        if (current is { StateId: > 1 } && !foreignReportAbsent
            && current.RunId == binding.RunId)
        {
            log($"Doom Tower silver: bound run {binding.RunId} has a matching terminal report; pickup settles its accounting.");
            return null;
        }
        // In this path GoldBefore is compared against SilverKeys, so it serves as the silver-key
        // baseline.
        long? balanceBefore = row.GoldBefore;
        long? balanceNow = SilverKeys(observation);
        if (balanceBefore == null || balanceNow == null)
        {
            log($"Doom Tower silver: bound run {binding.RunId} keeps blocking because its silver baseline or current stock is unreadable.");
            return null;
        }
        // A positive value means the stock fell. Example: baseline 10, now 6, debit 4.
        long debitObserved = balanceBefore.Value - balanceNow.Value;
        // The stock rose, so any spend is hidden by income. Retirement needs report absence plus
        // either a process change or an explicitly non-collectable report.
        if (debitObserved < 0)
        {
            if (reportAbsent && (newProcess || foreignReportAbsent))
            {
                ledger.Put(row with { Status = "retired" });
                log($"Doom Tower silver: bound run {binding.RunId} retired after explicit report absence"
                    + (newProcess ? " and a client process change" : "")
                    + $" (expected up to {row.ExpectedKeys} keys from {balanceBefore}, observed {balanceNow}); "
                    + "the rising stock confounds the exact spend, history is preserved and collection is not asserted.");
                return new MultibattleRewards.BackgroundResolution(
                    binding.RunId, row.StageId, "retired", "settled");
            }
            log($"Doom Tower silver: bound run {binding.RunId} keeps blocking because the stock rose ({balanceBefore} -> {balanceNow}); the grant confounds the debit.");
            return null;
        }
        if (debitObserved > 0)
        {
            // A victory debit must be even and no larger than the reservation. With ExpectedKeys
            // 6, debits of 2, 4 and 6 qualify, while 3 (odd) and 8 (too large) do not.
            bool victoryDebit = debitObserved <= row.ExpectedKeys && debitObserved % 2 == 0;
            if (!victoryDebit)
            {
                if (reportAbsent && (newProcess || foreignReportAbsent))
                {
                    ledger.Put(row with { Status = "retired" });
                    log($"Doom Tower silver: bound run {binding.RunId} retired after explicit report absence"
                        + (newProcess ? " and a client process change" : "")
                        + $" (expected up to {row.ExpectedKeys} 2× keys from {balanceBefore}, observed {balanceNow}, net debit {debitObserved}); "
                        + "other silver activity confounds the exact spend, history is preserved and collection is not asserted.");
                    return new MultibattleRewards.BackgroundResolution(
                        binding.RunId, row.StageId, "retired", "settled");
                }
                log($"Doom Tower silver: bound run {binding.RunId} keeps blocking because the observed debit {debitObserved} cannot be a 2× victory debit within the reserved {row.ExpectedKeys} keys.");
                return null;
            }
            // The completion day is taken from the ledger's current day, not from the row's own
            // DayId.
            string day = SilverLedger.DayName(ledger.Read().Day);
            ledger.Put(row with
            {
                Status = "complete",
                RunId = binding.RunId,
                ObservedSpend = (int)debitObserved,
                CompletedDayId = day,
            });
            log($"Doom Tower silver: bound run {binding.RunId} adopted as complete from the observed {debitObserved}-key debit; report loss does not prove pickup.");
            // Unlike the unknown-row path, this call passes null as the fourth argument whatever
            // the debit was.
            ReportSilverKeyQuest(row, observation, observation.Account?.AccountId, null, DateTime.UtcNow, log);
            return new MultibattleRewards.BackgroundResolution(
                binding.RunId, row.StageId, "retired", "settled");
        }
        // The reservation time falls back to the start-request time. Battle evidence is consulted
        // only when that timestamp is of UTC kind; otherwise no fight counts as recorded.
        DateTime? reserved = row.ReservationCreatedUtc ?? row.BossStartRequestedUtc;
        DateTime? idleEvidence = reserved is { Kind: DateTimeKind.Utc }
            ? IdleBossLastBattle(observation, row) : null;
        bool recordedFightAfterRequest = reserved is { Kind: DateTimeKind.Utc }
            && idleEvidence is DateTime idle && idle >= reserved.Value;
        // With zero debit and no fight after the request, only a process change together with an
        // absent report retires the row.
        if (!recordedFightAfterRequest)
        {
            if (reportAbsent && newProcess)
            {
                ledger.Put(row with { Status = "retired" });
                log($"Doom Tower silver: bound run {binding.RunId} retired after a real client process change, explicit report absence and decisive unchanged silver state; history is preserved and collection is not asserted.");
                return new MultibattleRewards.BackgroundResolution(
                    binding.RunId, row.StageId, "retired", "settled");
            }
            log($"Doom Tower silver: bound run {binding.RunId} has no debit and no recorded fight after its request; the outcome stays unknown.");
            return null;
        }
        // Unchanged stock plus a recorded fight after the request is read as a defeat.
        ledger.Put(row with { Status = "lost" });
        log($"Doom Tower silver: bound run {binding.RunId} adopted as lost from the unchanged stock and a recorded post-request fight; report loss does not prove pickup.");
        return new MultibattleRewards.BackgroundResolution(
            binding.RunId, row.StageId, "retired", "settled");
    }

    /// <summary>
    /// Returns the stage ids of chamber rows that stayed unresolved, so the unknown-row pass can
    /// skip them. With a target, only the row equal to target is examined; otherwise every pending
    /// or unknown row is examined.
    /// </summary>
    private static IReadOnlySet<int> ReconcileSilverChamberRows(
        ClientObservation observation,
        long? observedSilver,
        SilverLedger ledger,
        DoomTowerRoomLedger? rooms,
        DateTime now,
        Action<string> log,
        Entry? target = null)
    {
        void Settle(Entry previous,
            Entry settled)
        {
            // The bounded decision loop may already have appended newer rows;
            // rewriting the whole day snapshot would drop those evidence rows.
            if (target != null) ledger.Replace(previous, settled);
            else ledger.Put(settled);
        }
        var keptUnknown = new HashSet<int>();
        // The day index returned here feeds SettlementDayId when a win is adopted.
        int day = ledger.ObserveSilver(observedSilver, KeyGrantPeriod(observation));
        long? currentSilver = SilverKeys(observation);
        foreach (var row in ledger.Read().Entries)
        {
            if (target != null ? row != target : row.Status is not ("pending" or "unknown")) continue;
            // Only the last three digits of the stage id are checked, and only 801 through 812 are
            // treated as chambers. Example: 2805 gives 805 and is processed, while 2120 gives 120
            // and is skipped.
            int gameStage = row.StageId % 1000;
            if (gameStage is < 801 or > 812) continue;
            // Rows without a UTC start-request timestamp are skipped without being added to
            // keptUnknown, so the unknown-row pass may still handle them.
            if (row.BossStartRequestedUtc is not { Kind: DateTimeKind.Utc }) continue;
            long before;
            if (row.GoldBefore != null) before = row.GoldBefore.Value;
            else
            {
                log($"Doom Tower room: unknown chamber row for stage {row.StageId} ({row.DayId}) was not adopted — " +
                    "the row records no silver-key baseline, so the stock change cannot be computed; the row keeps blocking.");
                keptUnknown.Add(row.StageId);
                continue;
            }
            long after;
            if (currentSilver != null) after = currentSilver.Value;
            else
            {
                log($"Doom Tower room: unknown chamber row for stage {row.StageId} ({row.DayId}) was not adopted — " +
                    "the silver-key balance is absent from the fresh read; the row keeps blocking.");
                keptUnknown.Add(row.StageId);
                continue;
            }
            // Only 0 and +1 classify the fight. Example: 5 -> 5 is a loss, 5 -> 6 is a win, and 5
            // -> 4 or 5 -> 8 keeps blocking.
            long change = after - before;
            if (change < 0 || change > 1)
            {
                log($"Doom Tower room: unknown chamber row for stage {row.StageId} ({row.DayId}) was not adopted — " +
                    $"the observed stock CHANGE was {change} ({before} -> {after}): a genuine grant or another silver sink on the shared pool confounds " +
                    "the outcome on top of the unknown fight (a win's expected change is +1, a win plus a grant reads higher), so the win signature is " +
                    "indistinguishable and the row keeps blocking.");
                keptUnknown.Add(row.StageId);
            }
            else if (change == 0)
            {
                log($"Doom Tower room: unknown chamber row for stage {row.StageId} ({row.DayId}) adopted as lost — " +
                    $"the observed stock CHANGE was 0 ({before} -> {after}); the chamber fight's no-reward loss signature " +
                    "(the one-key entry price is not charged on a defeat).");
                Settle(row, row with { Status = "lost" });
                // Only an IOException from the room ledger is caught, and it is logged; the ledger
                // row has already been settled above, so the adoption stands either way.
                if (rooms != null)
                    try { rooms.RecordDefeat(row.StageId, row.Difficulty, now); }
                    catch (System.IO.IOException failure)
                    {
                        log($"Doom Tower room: the loss journal for stage {row.StageId} " +
                            $"was refused by the room ledger ({failure.Message}); the row's loss adoption stands."); }
                else log($"Doom Tower room: no room ledger was supplied; the chamber loss for stage {row.StageId} could not be journaled.");
            }
            else
            {
                // The settlement day comes from the row, the grant period and the day index
                // observed at the top of this method.
                var days = SettlementDayId(row, KeyGrantPeriod(observation), day);
                log($"Doom Tower room: unknown chamber row for stage {row.StageId} ({row.DayId}) adopted as complete — " +
                    $"the observed stock CHANGE was +{change} ({before} -> {after}), the chamber win signature (the one-key entry debit " +
                    $"against the +2 first-clear reward); the row's observed spend is the one-key entry price {row.ExpectedKeys} — the " +
                    "reward is income, not spend.");
                Settle(row, row with
                {
                    Status = "complete",
                    RunId = null,
                    ObservedSpend = row.ExpectedKeys,
                    CompletedDayId = days,
                });
                // The fourth argument carries ExpectedKeys only when a finish acknowledgement was
                // requested for this row; otherwise it is null.
                ReportSilverKeyQuest(row, observation, observation.Account?.AccountId,
                    row.FinishAckRequested ? row.ExpectedKeys : null, now, log);
                if (rooms != null)
                    try { rooms.RecordClear(row.StageId, row.Difficulty, now); }
                    catch (System.IO.IOException failure)
                    {
                        log($"Doom Tower room: the win journal for stage {row.StageId} " +
                            $"was refused by the room ledger ({failure.Message}); the row's clear adoption stands."); }
                else log($"Doom Tower room: no room ledger was supplied; the chamber win for stage {row.StageId} could not be journaled.");
            }
        }
        return keptUnknown;
    }
    /// <summary>
    /// Only rows whose DayId matches the day name just observed are considered. Once
    /// background-bound rows and rows handled by ReconcileBossWithoutRecordedBattle are set aside,
    /// only rows with status "unknown" reach the debit check, so pending rows stay as they are.
    /// </summary>
    private static void ReconcileSilverUnknownRows(ClientObservation observation, long? observedSilver,
        SilverLedger ledger, Action<string> log, IReadOnlySet<int>? chamberKeptUnknown = null)
    {
        string day = SilverLedger.DayName(ledger.ObserveSilver(observedSilver, KeyGrantPeriod(observation)));
        foreach (var row in ledger.Read().Entries)
        {
            if (row.Status is not ("pending" or "unknown") || row.DayId != day) continue;
            if (chamberKeptUnknown != null && chamberKeptUnknown.Contains(row.StageId)) continue;
            // The resolution returned for background rows is discarded; only the ledger write
            // inside that call matters here.
            if (row.Background != null) { RecoverSilverBackgroundRow(observation, row, ledger, log); continue; }
            if (ReconcileBossWithoutRecordedBattle(observation, observedSilver, row, ledger, log)) continue;
            if (row.Status != "unknown") continue;
            long before;
            if (row.GoldBefore != null) before = row.GoldBefore.Value;
            else
            {
                log($"Doom Tower silver: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted — " +
                    "the row records no silver-key baseline, so the observed debit cannot be computed; the row keeps blocking.");
                continue;
            }
            long after;
            if (SilverKeys(observation) is long current) after = current;
            else
            {
                log($"Doom Tower silver: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted — " +
                    "the silver-key balance is absent from the fresh read; the row keeps blocking.");
                continue;
            }
            // This path has no parity or ceiling check: any positive debit adopts the row as
            // complete. Example: 12 -> 8 records ObservedSpend 4.
            long debit = before - after;
            // A rising stock always keeps the row blocking here; unlike the background path, there
            // is no retirement branch.
            if (debit < 0)
            {
                log($"Doom Tower silver: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted — " +
                    $"the observed silver delta was negative ({before} -> {after}; the stock rose after the reservation, the daily grant), so the " +
                    "debit cannot classify the outcome; the row keeps blocking.");
            }
            else if (debit == 0)
            {
                // The fight evidence only changes the log wording. The decision rests on
                // FinishAckRequested: with it set, a zero debit is adopted as lost, and without it
                // the row stays unknown.
                DateTime? reserved = row.ReservationCreatedUtc ?? row.BossStartRequestedUtc;
                DateTime? idleEvidence = reserved is { Kind: DateTimeKind.Utc }
                    ? IdleBossLastBattle(observation, row) : null;
                bool recordedFightAfterRequest = reserved is { Kind: DateTimeKind.Utc }
                    && idleEvidence is DateTime idle && idle >= reserved.Value;
                if (!row.FinishAckRequested)
                    log($"Doom Tower silver: stage {row.StageId} has no confirmed finish" +
                        (recordedFightAfterRequest ? " and a contradictory recorded fight" : "") + $" while the silver balance stayed at {after}; the outcome remains unknown.");
                else
                {
                    log($"Doom Tower silver: unknown reservation for stage {row.StageId} ({row.DayId}) adopted as lost — " +
                        $"no on-victory debit was observed from the reserved {before} (U1); the row resolves with zero debit.");
                    ledger.Put(row with { Status = "lost" });
                }
            }
            else
            {
                log($"Doom Tower silver: unknown reservation for stage {row.StageId} ({row.DayId}) adopted as complete — " +
                    $"the observed on-victory debit was {debit} silver key(s) from the reserved {before}.");
                ledger.Put(row with
                {
                    Status = "complete",
                    RunId = null,
                    ObservedSpend = (int)debit,
                    CompletedDayId = day,
                });
                // Quest credit is passed only when the finish was acknowledged and the debit
                // equals the reservation. Example: expected 4 with debit 4 passes 4, while debit 2
                // passes null.
                ReportSilverKeyQuest(row, observation, observation.Account?.AccountId,
                    row.FinishAckRequested && debit == row.ExpectedKeys ? debit : null,
                    DateTime.UtcNow, log);
            }
        }
    }
    /// <summary>
    /// Every refusal before the first ledger Put dispatches nothing. After it, the row moves from
    /// pending through navigation, then to unknown with a timestamp before the start request, then
    /// through the fight wait and acknowledgement, and ends in ReconcileBoss.
    /// </summary>
    private static Outcome AttemptBoss(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        Ledger ledger,
        Action delay,
        Action<string> log,
        ClientObservation initial,
        bool ordered = false)
    {
        ClientObservation current = initial;
        int day = ledger.ObserveGold(GoldKeys(current), KeyGrantPeriod(current));
        DoomTowerState doom = (current.Account ?? throw Refused(
            "DOOM_TOWER_ACCOUNT_UNAVAILABLE", "the fresh snapshot carries no account state; nothing was dispatched."))
                .DoomTower;
        if (doom.Error != null) throw Refused("DOOM_TOWER_READ_UNAVAILABLE", doom.Error + " Nothing was dispatched.");
        var schedule = DoomTowerSchedule.Derive(doom, policy);
        if (schedule.NotDerivableReason != null) throw Refused("DOOM_TOWER_SCHEDULE_UNAVAILABLE", schedule.NotDerivableReason);
        // Ordered mode takes the schedule's next progression. Otherwise it takes the first
        // difficulty whose next stage is an unpassed boss costing at least one key.
        var chosen = ordered
            ? schedule.NextProgression()
            : schedule.Difficulties.FirstOrDefault(d => d.NotDerivableReason == null
                && d.NextStageIsBoss == true && d.Boss is { Passed: false or null } unpassed
                && unpassed.ExpectedGoldKeys > 0);
        DoomTowerScheduleBoss? unpassedBoss = null;
        // This re-checks the choice whichever mode produced it; a null Passed is treated as
        // unpassed.
        if (chosen is not { NextStageIsBoss: true, NextStageId: int bossStage }
            || (unpassedBoss = chosen.Boss) is not { Passed: false or null, ExpectedGoldKeys: > 0 })
            throw Refused("DOOM_TOWER_NO_BOSS_STAGE",
                "no difficulty's schedule derives an unpassed boss as the next required stage; nothing was dispatched.");
        int chosenDifficulty = chosen.DifficultyId;
        DoomTowerScheduleBoss boss = unpassedBoss;
        int keys = boss.ExpectedGoldKeys;
        // Any pending or unknown row for today blocks a new attempt, so two attempts cannot
        // overlap on the same day.
        if (ledger.Read().Entries.Any(e => e.Status is "pending" or "unknown" && e.DayId == Ledger.DayName(day)))
            throw Refused("DOOM_TOWER_OUTCOME_PENDING", "a pending or unknown reservation is unresolved; reconcile it before a boss attempt.");
        if (doom.Background is { StateId: 1 })
            throw Refused("DOOM_TOWER_BACKGROUND_ACTIVE",
                "a background run " + (doom.Background.RunId == null ? "without an identity" : doom.Background.RunId) + " is active; reconcile it before a boss attempt.");
        // This blocks only when the finished run has an identity and no complete row carries that
        // identity; a finished run with a null RunId does not block here.
        if (doom.Background is { } finished && UnreconciledBackground(finished)
            && finished.RunId is string finishedRun
            && ledger.Read().Entries.All(e => e.Status != "complete" || e.RunId != finishedRun))
            throw Refused("DOOM_TOWER_BACKGROUND_UNRECONCILED",
                "a finished background run's facts are published and no reconciled reservation carries its identity; reconcile them before a boss attempt.");
        if (GoldKeys(current) is not long balance)
            throw Refused("DOOM_TOWER_GOLD_KEYS_UNKNOWN",
                "the gold-key balance (resource 700) is absent from the fresh read; nothing was dispatched from an unknown stock.");
        // Example: a balance of 3 against a 4-key boss is refused, and no key purchase is tried.
        if (balance < keys)
            throw Refused("DOOM_TOWER_GOLD_KEYS_INSUFFICIENT",
                $"{balance} gold keys cannot cover the boss's {keys} expected first pass; no purchase is attempted.");
        int difficultyId = chosenDifficulty;
        int expectedGoldKeys = keys;
        // The reservation captures the gold baseline and the rotation so that later reconciliation
        // can compute the debit and detect a rotation change.
        var entry = new Entry(bossStage, chosenDifficulty, keys, Ledger.DayName(day),
            GoldKeys(current), Rotation(schedule), "pending", null, null, null, null, false, null, null, doom.KeyGrantPeriodUtc, false, null);
        ledger.Put(entry);
        log($"Doom Tower boss: difficulty {difficultyId}, stage {bossStage} (floor {boss.Floor}), {expectedGoldKeys} expected gold key(s), day {Ledger.DayName(day)}; reservation written.");
        // Navigation runs while the row is pending, so a failure there leaves a pending row that
        // still blocks.
        NavigateLeg(step, bossStage, difficultyId, entry, ledger, delay, log);
        // The row becomes unknown before the start request, so a crash or timeout during the start
        // leaves a blocking row with a request time that reconciliation can compare battle
        // evidence against.
        entry = entry with { BossStartRequestedUtc = DateTime.UtcNow, Status = "unknown" };
        ledger.Put(entry);
        Observation started;
        // These codes mean the start was rejected before invocation, so the row becomes refused
        // and no longer blocks. Any other channel failure keeps the row unknown and is rethrown
        // with the same ClosesChannel flag.
        try { started = step(new Request("tower-boss-start", bossStage, difficultyId)); }
        catch (ChannelException failure) when (failure.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
        {
            ledger.Put(entry with { Status = "refused" });
            log($"Doom Tower boss: refused before any invocation ({failure.Code}: {failure.Message}).");
            throw Refused("DOOM_TOWER_BOSS_START_REFUSED", failure.Message);
        }
        catch (ChannelException failure)
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(failure.Code, "DOOM_TOWER_BOSS_UNKNOWN: " + failure.Message + " The reservation stays unknown; dependents stop until a fresh read reconciles the outcome.", failure.ClosesChannel);
        }
        BossFight fight = WaitFight(validateIdentity, step, delay, started, balance, entry, ledger, log);
        // The flag is persisted before Acknowledge runs, so the ledger records that
        // acknowledgement was requested even if that call fails.
        entry = entry with { FinishAckRequested = true }; ledger.Put(entry);
        Acknowledge(step, entry, ledger, delay, log);
        return ReconcileBoss(read, validateIdentity, delay, fight, entry, ledger, accountId, log, true);
    }
}
