/*
 * Drives the Doom Tower steps that spend gold keys and settles their ledger reservations from
 * observed gold-key balances, not from assumed results. Adopting a game-owned background run,
 * waiting on a foreground boss fight, closing its finish dialog and reconciling its result all
 * poll through injected delay, identity-check and read or step delegates, each loop capped by its
 * own budget. On an ambiguous outcome the affected row is journaled "unknown" before a
 * STEP_OUTCOME_AMBIGUOUS ChannelException is thrown, and no request is resubmitted. WaitFight
 * yields the BossFight that ReconcileBoss settles, and NavigateLeg with EnablePass reaches a stage
 * dialog, journaling "refused" only when navigation, which spends nothing, cannot be confirmed.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    /// <summary>
    /// Returns null whenever adoption does not apply, so the caller can take another path: no
    /// account, a tower read error, an underivable schedule, no block with stages and a next stage,
    /// no background run in state 1, no stage overlap, or no open row for today. Otherwise it waits
    /// for the run's terminal state, settles the open rows and returns an Attempted carrying the
    /// possibly narrowed block. It either returns or throws, never loops without limit.
    /// </summary>
    private static Attempted AdoptActiveRun(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Ledger ledger,
        Action delay,
        Action<string> log,
        ClientObservation initial,
        bool ordered)
    {
        // The adoption path: an active background run overlaps the derived
        // block, so the pending/unknown reservations of today's rows within
        // its stage range are adopted, and the game-owned run is never
        // restarted. The bounded wait reconciles the adoption by the
        // observed delta.
        var account = initial.Account;
        if (account == null || account.DoomTower.Error is not null) return null;
        var derived = DoomTowerSchedule.Derive(account.DoomTower, policy);
        if (derived.NotDerivableReason is not null) return null;
        // When ordered is set, the next progression block is taken; otherwise it is the first
        // difficulty whose block has at least one stage.
        var block = ordered
            ? derived.NextProgression()
            : derived.Difficulties.FirstOrDefault(d => d.Block?.Stages is { Count: > 0 });
        // The pattern needs a non-empty stage list and a known next stage, and binds the block to
        // scheduled, which may be narrowed further down.
        if (block is not { Block: { Stages.Count: > 0 } scheduled, NextStageId: not null }) return null;
        var background = account.DoomTower.Background;
        // StateId 1 is the only background state accepted here; the wait below treats any StateId
        // above 1 as terminal.
        if (background is not { StateId: 1, RunId: string runId, FirstStageId: int first, LastStageId: int last })
            return null;
        // Overlap test that also accepts a run ending right before the block. Example: for block
        // stages 10..14, a run of 5..9 passes because 9 + 1 is not below 10, a run of 5..8 returns
        // null, and a run starting at 15 returns null.
        if (last + 1 < scheduled.Stages[0].StageId
            || first > scheduled.Stages[^1].StageId) return null;

        var today = Ledger.DayName(ledger.Read().Day);
        // The rows come from the run's stage range, not the block's, and only from today's day
        // name, so reservations from earlier days are never adopted here.
        var open = ledger.Read().Entries
            .Where(e => e.Status is "pending" or "unknown")
            .Where(e => e.DayId == today && e.StageId >= first && e.StageId <= last)
            .ToArray();
        if (open.Length == 0)
        {
            log($"Doom Tower block: the active background run {runId} (stages {first}..{last}) matches the derived block but carries no pending or unknown reservation of {today}; the eligibility gate refuses by name.");
            return null;
        }
        // Every open row is settled, but only this first row in ledger order feeds the summary,
        // the narrowing, the Outcome and the Started value.
        var target = open[0];

        log($"Doom Tower block: adopting the active background run {runId} (stages {first}..{last}) for the reservation of stage {target.StageId} ({today}); the game-owned run is never restarted, so the adoption waits for its terminal state and reconciles the reservation by the observed delta.");
        // Each tick waits, rechecks identity, reads afresh and records the gold balance before
        // looking at the run; a loop that never sees a terminal state falls through to the timeout
        // throw.
        for (int tick = 0; tick < AdoptedRunPaces; tick++)
        {
            delay();
            validateIdentity();
            var observation = read();
            var current = GoldKeys(observation);
            var grantPeriod = KeyGrantPeriod(observation);
            // The gold observation is recorded on every tick, terminal or not, and its period
            // later picks the settlement day.
            var observedPeriod = ledger.ObserveGold(current, grantPeriod);
            var now = observation.Account?.DoomTower.Background;
            if (now is { StateId: > 1 })
            {
                // A terminal background carrying another run id means the adopted run cannot be
                // matched to its outcome, so all open rows become unknown.
                if (now.RunId is string otherRun && otherRun != runId)
                {
                    foreach (var row in open) ledger.Put(row with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_RUN_CHANGED: the completed background reports run {otherRun} instead of the adopted {runId}; the outcome is unknown and dependents stop.");
                }
                if (current == null)
                {
                    foreach (var row in open) ledger.Put(row with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_SPEND_UNKNOWN: the adopted run completed but the gold-key balance is absent from the fresh read; the delta cannot reconcile, so the reservations stay unknown.");
                }
                foreach (var row in open)
                {
                    long observedSpend;
                    // Spend is the baseline minus the current balance, clamped below. Example:
                    // baseline 30, current 24, expected 5 gives 6, clamped to 5; current 32 gives
                    // -2, clamped to 0; current 27 gives 3.
                    if (row.GoldBefore is long baseline) observedSpend = baseline - (long)current;
                    else
                    {
                        // A row without a baseline is skipped and keeps its pending or unknown
                        // status, yet the other rows are still settled.
                        log($"Doom Tower block: the adopted run {runId} completed, but the reservation for stage {row.StageId} ({row.DayId}) records no gold-key baseline, so the observed spend cannot be computed; the row keeps blocking.");
                        continue;
                    }
                    int spend;
                    if (observedSpend < 0)
                    {
                        spend = 0;
                        log($"Doom Tower block: the adopted run {runId}'s observed gold-key delta for stage {row.StageId} ({row.DayId}) was negative ({baseline} -> {current}), clamped to 0 (the stock rose after the reservation - the daily grant).");
                    }
                    else if (observedSpend > row.ExpectedKeys)
                    {
                        spend = row.ExpectedKeys;
                        log($"Doom Tower block: the adopted run {runId}'s observed gold-key delta for stage {row.StageId} ({row.DayId}) ({baseline} -> {current}) exceeds the block's {row.ExpectedKeys} expected first passes, clamped to the expected bound (other gold sinks were active between the reservation and this read).");
                    }
                    else spend = (int)observedSpend;
                    // Settled rows record the adopted run id and a settlement day chosen from the
                    // row, the grant period and the observed period.
                    ledger.Put(row with
                    {
                        Status = "complete", RunId = runId, ObservedSpend = spend,
                        CompletedDayId = SettlementDayId(row, grantPeriod, observedPeriod),
                    });
                    log($"Doom Tower block: the reservation for stage {row.StageId} ({row.DayId}) adopted the terminal run {runId} (stages {first}..{last}, {now.CompletedBattles}/{now.WonBattles} battles won) as complete with the observed spend {spend} gold keys from the reserved {baseline}.");
                }
                // Recomputed for the target alone with the same zero-to-expected clamp; null when
                // the target has no baseline, while the Started value below turns a missing
                // baseline into 0 through GetValueOrDefault.
                var spendBefore = target.GoldBefore is long before
                    ? (int?)Math.Clamp(before - (long)current, 0, target.ExpectedKeys)
                    : null;

                // Narrow the block's stages: by the reservation's bound
                // stages when recorded, otherwise to the cleared prefix when
                // the run's progression shows every attempted battle won;
                // otherwise the stages stay untouched.
                BoundBlock bound = target.Background;
                if (bound != null)
                {
                    // Keeps only the block stages that appear in the reservation's bound stages,
                    // preserving the block's order.
                    scheduled = scheduled with { Stages = scheduled.Stages.Where(s => bound.Stages.Contains(s.StageId)).ToArray() };
                }
                else if (current == 0
                    && target.GoldBefore == target.ExpectedKeys
                    && now.RunId == runId
                    && now.AutoClimb == true
                    && now.FirstStageId == target.StageId
                    && now.LastStageId is int lastWon
                    && lastWon <= scheduled.Stages[^1].StageId
                    && now.CompletedBattles is > 0
                    && now.CompletedBattles == now.WonBattles
                    && now.CompletedBattles == lastWon - target.StageId + 1)
                {
                    // Reached only when the target's reserved keys were exactly its expected keys,
                    // the balance is now zero, the same run auto-climbed from the target stage,
                    // and every battle from there to lastWon was won. Example: target stage 10 and
                    // lastWon 13 need 4 completed and 4 won battles, and stages above 13 are
                    // dropped.
                    scheduled = scheduled with { Stages = scheduled.Stages.Where(s => s.StageId <= lastWon).ToArray() };
                }

                // One structured summary per adoption, for the target row only, with observedSpend
                // null when the target has no baseline.
                log(ActionSummary.Format(new
                {
                    kind = "doom-tower-block",
                    account = accountId,
                    stageId = target.StageId,
                    difficulty = target.Difficulty,
                    expectedKeys = target.ExpectedKeys,
                    observedSpend = spendBefore,
                    runId,
                    day = SettlementDayId(target, grantPeriod, observedPeriod),
                }));
                // The Outcome reports the run's stage range from the terminal read, which may
                // differ from the range seen at adoption time.
                var started = new Outcome("started", null, target.StageId, target.Difficulty, target.ExpectedKeys, runId, now.FirstStageId, now.LastStageId, spendBefore);
                return new Attempted(
                    started,
                    new Started(target.StageId, target.Difficulty, target.ExpectedKeys, runId, target.GoldBefore.GetValueOrDefault()),
                    observation,
                    observedPeriod,
                    scheduled);
            }
        }
        // Reached when the budget ends without a terminal state; the rows keep their current
        // status because only the terminal branch writes them.
        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_RUN_UNKNOWN: the adopted background run did not complete within the bounded wait; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.");
    }

    /// <summary>
    /// Takes the observation returned by the boss start and returns the BossFight once a finish
    /// dialog is seen. Any failed inspection, unexpected state or spent budget journals the entry
    /// unknown and throws; the only request sent is the read-only inspection.
    /// </summary>
    private static BossFight WaitFight(
        Action validateIdentity,
        Func<Request, Observation> step,
        Action delay,
        Observation observation,
        long goldBefore,
        Entry entry,
        ILedgerWriter ledger,
        Action<string> log,
        long? silverBefore = null)
    {
        // The bounded wait for the foreground boss fight: the fight is
        // re-inspected (a read-only action) after each delay, capped at
        // 3600 steps. A battle-pending read confirms the start first
        // (bounded below); the finish-dialog state ends the wait. A
        // presented outcome the probes cannot drive to the finish dialog
        // journals unknown before the ambiguity escape; nothing is
        // resubmitted.
        var state = observation.State;
        // A battle view or finish dialog needs no start confirmation; battle-pending is the only
        // other state accepted.
        if (state is not "battle-view" and not "finish-dialog")
        {
            if (state is not "battle-pending")
            {
                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_BOSS_UNKNOWN: the boss start answered state '{state}' instead of a battle-view, finish-dialog or battle-pending confirmation; nothing was resubmitted.");
            }
            // A pending start presents no battle view yet: re-inspect
            // (read-only) until the fight is visibly up, bounded.
            var confirmed = false;
            // Polls until a visible battle appears; idle, dialog and battle-pending count as
            // transitions and keep the loop going.
            for (int tick = 0; tick < BossStartConfirmations; tick++)
            {
                delay();
                validateIdentity();
                Observation polled;
                try
                {
                    polled = step(new Request("tower-inspect"));
                }
                catch (ChannelException failure)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    // The rethrow keeps the failure's code and its channel-closing flag, changing
                    // only the message.
                    throw new ChannelException(failure.Code, $"DOOM_TOWER_BOSS_UNKNOWN: {failure.Message} The boss start was submitted; the reservation stays unknown and dependents stop until a fresh read reconciles the outcome.", failure.ClosesChannel);
                }
                var polledState = polled.State;
                if (polledState is "battle-view" or "finish-dialog")
                {
                    // Carrying the confirmed state forward lets a finish dialog seen during
                    // confirmation skip the fight wait below.
                    state = polled.State;
                    confirmed = true;
                    log($"Doom Tower boss: the boss start confirmed a visible battle after {tick + 1} confirmation(s) ({polled.State}).");
                    break;
                }
                if (polledState is not "battle-pending" and not "idle" and not "dialog")
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_BOSS_UNKNOWN: the boss start inspection answered state '{polled.State}' instead of a battle view or a pending transition; nothing was resubmitted.");
                }
            }
            if (!confirmed)
            {
                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_BOSS_UNKNOWN: the boss start was submitted but the foreground battle never became visible within the bounded confirmation budget; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.");
            }
        }

        // The fight is built before the wait so both exits return the same record with the
        // caller's gold and optional silver baselines.
        var fight = new BossFight(entry.StageId, entry.Difficulty, entry.ExpectedKeys, goldBefore, silverBefore);
        if (state == "finish-dialog")
        {
            log("Doom Tower boss: the fight already reached its finish dialog before the wait.");
            return fight;
        }
        // Only a battle view keeps the wait going; a finish dialog returns and any other state is
        // treated as ambiguous.
        for (int tick = 0; tick < BossFightPaces; tick++)
        {
            delay();
            validateIdentity();
            Observation polled;
            try
            {
                polled = step(new Request("tower-inspect"));
            }
            catch (ChannelException failure)
            {
                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException(failure.Code, $"DOOM_TOWER_BOSS_UNKNOWN: {failure.Message} The boss fight is running; the reservation stays unknown and dependents stop until a fresh read reconciles the outcome.", failure.ClosesChannel);
            }
            if (polled.State == "finish-dialog")
            {
                log($"Doom Tower boss: the fight reached its finish dialog after {tick + 1} pacing step(s).");
                return fight;
            }
            if (polled.State != "battle-view")
            {
                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_BOSS_UNKNOWN: the fight wait answered state '{polled.State}' instead of a battle view or the finish dialog; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.");
            }
        }
        // The budget ran out with the battle still showing, so the outcome is left to a later
        // fresh read.
        ledger.Put(entry with { Status = "unknown" });
        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_BOSS_UNKNOWN: the boss fight did not reach its finish dialog within the bounded wait; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.");
    }

    /// <summary>
    /// Sends the finish acknowledgment once and returns normally when it is acknowledged, when the
    /// dialog is seen leaving, or when the send itself fails; that last case leaves the ledger
    /// untouched. Any other answer, a failed confirmation read or a dialog that stays open throws
    /// ambiguity, and a retired row is never rewritten to unknown.
    /// </summary>
    private static void Acknowledge(
        Func<Request, Observation> step,
        Entry entry,
        ILedgerWriter ledger,
        Action delay,
        Action<string> log)
    {
        // The finish-dialog close: the acknowledgment is sent first; a
        // failed acknowledgment leaves the outcome to the observed
        // reconciliation, and an ack-pending answer is confirmed by bounded
        // inspections until the dialog leaves. Other answers journal
        // unknown (unless the row is retired) before the ambiguity escape;
        // nothing is resubmitted.
        Observation pending;
        try
        {
            pending = step(new Request("tower-finish-ack"));
        }
        catch (ChannelException failure)
        {
            log($"Doom Tower boss: the finish-dialog acknowledgment failed ({failure.Code}: {failure.Message}); the observed reconciliation decides the fight's outcome.");
            // Returning without journaling hands the decision to the observed reconciliation
            // instead of failing the fight.
            return;
        }
        if (pending.State == "acknowledged")
        {
            log("Doom Tower boss: the finish dialog acknowledged.");
            return;
        }
        if (pending.State != "ack-pending")
        {
            if (entry.Status != "retired") ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_ACK_UNKNOWN: the finish-dialog acknowledgment answered state '{pending.State}' instead of an acknowledged or ack-pending confirmation; nothing was resubmitted.");
        }
        // The close is in flight: confirm the dialog's disappearance
        // boundedly.
        for (int tick = 0; tick < BossAckConfirmations; tick++)
        {
            // This confirmation loop waits between inspections but, unlike the fight waits, does
            // not recheck identity.
            delay();
            Observation polled;
            try
            {
                polled = step(new Request("tower-inspect"));
            }
            catch (ChannelException failure)
            {
                if (entry.Status != "retired") ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException(failure.Code, $"DOOM_TOWER_ACK_UNKNOWN: {failure.Message} The close was submitted; the reservation stays unknown and dependents stop until a fresh read reconciles the outcome.", failure.ClosesChannel);
            }
            // Any state other than the finish dialog counts as the dialog having left, including
            // states not named elsewhere.
            if (polled.State != "finish-dialog")
            {
                log($"Doom Tower boss: the finish dialog left after {tick + 1} confirmation(s) ({polled.State}).");
                return;
            }
        }
        if (entry.Status != "retired") ledger.Put(entry with { Status = "unknown" });
        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_ACK_UNKNOWN: the finish dialog stayed open within the bounded acknowledgment budget; nothing was resubmitted and dependents stop until a fresh read reconciles the outcome.");
    }

    /// <summary>
    /// Settles a journaled open boss row whose floor a fresh read shows passed, returning the
    /// completed row without writing it, or null to keep the row blocking when the baseline or the
    /// current balance is missing. Unlike ReconcileBoss, a delta above the expected keys is clamped
    /// rather than treated as ambiguous.
    /// </summary>
    private static Entry BossRowOutcome(
        ClientObservation observation,
        Entry row,
        Ledger ledger,
        Action<string> log)
    {
        // The journaled-open boss row whose floor the fresh read shows
        // passed: adopt it complete with the observed spend clamped between
        // zero (an observed stock rise: the daily grant) and the expected
        // bound. Unverifiable conditions leave the row blocking.
        long goldAfter;
        if (row.GoldBefore is not long baseline)
        {
            log($"Doom Tower boss: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted - the boss floor passed, but the row records no gold-key baseline, so the observed spend cannot be computed; the row keeps blocking.");
            return null;
        }
        if (GoldKeys(observation) is long current) goldAfter = current;
        else
        {
            log($"Doom Tower boss: unknown reservation for stage {row.StageId} ({row.DayId}) was not adopted - the boss floor passed, but the gold-key balance is absent from the fresh read; the row keeps blocking.");
            return null;
        }
        int observedSpend;
        // Example: baseline 12, expected 1, current 12 gives 0; current 9 gives 3, clamped to 1;
        // current 14 gives -2, clamped to 0.
        if (baseline - goldAfter < 0)
        {
            observedSpend = 0;
            log($"Doom Tower boss: unknown reservation for stage {row.StageId} ({row.DayId}): the observed gold-key delta was negative ({baseline} -> {goldAfter}), clamped to 0 (the stock rose after the reservation - the daily grant).");
        }
        else if (baseline - goldAfter > row.ExpectedKeys)
        {
            observedSpend = row.ExpectedKeys;
            log($"Doom Tower boss: unknown reservation for stage {row.StageId} ({row.DayId}): the observed gold-key delta ({baseline} -> {goldAfter}) exceeds the boss's {row.ExpectedKeys} expected first pass, clamped to the expected bound (other gold sinks were active between the reservation and this read).");
        }
        else observedSpend = (int)(baseline - goldAfter);
        log($"Doom Tower boss: unknown reservation for stage {row.StageId} ({row.DayId}) adopted as complete - the fresh read shows the boss floor passed in the current rotation, observed spend {observedSpend} gold keys from the reserved {baseline}.");
        // The completion day here is the row's own reservation day, and the run id is cleared
        // because a foreground boss has none.
        return row with { Status = "complete", RunId = null, ObservedSpend = observedSpend, CompletedDayId = row.DayId };
    }

    /// <summary>
    /// floorPassed holds only the last read's verdict: null when that read was unusable, outside
    /// the entry's rotation or lacking the stage, and false when the stage was present but
    /// unpassed. A passed floor closes the row complete at once; otherwise the final verdict
    /// chooses between lost and unknown.
    /// </summary>
    private static Outcome ReconcileBoss(
        Func<ClientObservation> read,
        Action validateIdentity,
        Action delay,
        BossFight fight,
        Entry entry,
        Ledger ledger,
        long accountId,
        Action<string> log,
        bool ownFinishObserved = true)
    {
        // The fate reconcile of this invocation's boss fight: bounded
        // re-reads (20) until the floor is recorded passed in the current
        // rotation with the observed gold-key delta within the expected
        // bound - the row then closes complete. When the last read found
        // the floor unpassed and the own finish dialog was observed, the
        // row is journaled lost; otherwise, and for a delta beyond the
        // bound, it journals unknown.
        bool? floorPassed = null;
        for (int tick = 0; tick < BossReconcileReads; tick++)
        {
            delay();
            validateIdentity();
            var observation = read();
            var grantPeriod = KeyGrantPeriod(observation);
            var observedPeriod = ledger.ObserveGold(GoldKeys(observation), grantPeriod);
            var state = observation.Account?.DoomTower;
            // The rotation key is the static, user and region ids joined by slashes and must match
            // the entry exactly; any mismatch resets the verdict to null so an earlier unpassed
            // read cannot later count as a loss.
            if (state is null || state.Error is not null
                || state.StaticRotationId is null || state.UserRotationId is null
                || state.RegionTypeId is null
                || entry.Rotation != $"{state.StaticRotationId}/{state.UserRotationId}/{state.RegionTypeId}")
            {
                floorPassed = null;
                continue;
            }
            var difficulty = state.Difficulties.FirstOrDefault(d => d.DifficultyId == fight.Difficulty);
            var stage = difficulty?.Floors.FirstOrDefault(f => f.StageId == fight.StageId);
            // A stage missing from the read stays null, so only a floor shown and not passed
            // counts as evidence of a loss.
            floorPassed = stage is null ? null : stage.Passed == true;
            if (floorPassed == true)
            {
                if (GoldKeys(observation) is not long current)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_SPEND_UNKNOWN: the boss floor passed but the gold-key balance is absent from the fresh read; the delta cannot reconcile, so the reservation stays unknown.");
                }
                int spend;
                // A negative delta clamps to zero, but a delta above the expected keys throws;
                // e.g. 10 before, 8 now, 1 expected is ambiguous, while 10 before, 9 now settles
                // with spend 1.
                if (fight.GoldBefore - current < 0)
                {
                    spend = 0;
                    log($"Doom Tower boss: the observed gold-key delta was negative ({fight.GoldBefore} -> {current}), clamped to 0 (the stock rose after the reservation ÃƒÆ’Ã‚Â¢ÃƒÂ¢Ã¢â‚¬Å¡Ã‚Â¬ÃƒÂ¢Ã¢â€šÂ¬Ã‚Â\u009D the daily grant).");
                }
                else if (fight.GoldBefore - current > entry.ExpectedKeys)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_SPEND_UNKNOWN: the observed gold-key delta ({fight.GoldBefore} -> {current}) cannot reconcile the boss's {entry.ExpectedKeys} expected first pass; the reservation stays unknown.");
                }
                else spend = (int)(fight.GoldBefore - current);
                // The settlement day comes from the grant and observed periods of this read, not
                // from the entry's reservation day.
                ledger.Put(entry with { Status = "complete", RunId = null, ObservedSpend = spend, CompletedDayId = SettlementDayId(entry, grantPeriod, observedPeriod) });
                log(ActionSummary.Format(new
                {
                    kind = "doom-tower-boss",
                    account = accountId,
                    stageId = fight.StageId,
                    difficulty = fight.Difficulty,
                    expectedKeys = fight.ExpectedKeys,
                    result = "cleared",
                    observedSpend = spend,
                    day = SettlementDayId(entry, grantPeriod, observedPeriod),
                }));
                return new Outcome("boss-cleared", null, fight.StageId, fight.Difficulty, fight.ExpectedKeys, null, null, null, spend);
            }
        }
        // Lost needs both the own finish dialog and a last read showing the floor unpassed.
        // Example: verdicts false, false, null end unconfirmed; false, null, false end lost when
        // the finish was observed.
        if (!ownFinishObserved || floorPassed != false)
        {
            ledger.Put(entry with { Status = "unknown" });
            log("Doom Tower boss: no matching floor clear was established by the fresh reads. The attempt remains unverified.");
            return new Outcome("boss-unconfirmed", null, fight.StageId, fight.Difficulty, fight.ExpectedKeys, null, null, null, null);
        }
        ledger.Put(entry with { Status = "lost" });
        log($"Doom Tower boss: the boss attempt for stage {fight.StageId} (difficulty {fight.Difficulty}) left the floor unpassed within the bounded reconcile budget; the attempt is journaled and not retried within this invocation (the next run may attempt again).");
        // Unlike the cleared summary, the day here is the ledger's current day, because no
        // settlement period applies to a loss.
        log(ActionSummary.Format(new
        {
            kind = "doom-tower-boss",
            account = accountId,
            stageId = fight.StageId,
            difficulty = fight.Difficulty,
            expectedKeys = fight.ExpectedKeys,
            result = "lost",
            day = Ledger.DayName(ledger.Read().Day),
        }));
        return new Outcome("boss-lost", null, fight.StageId, fight.Difficulty, fight.ExpectedKeys, null, null, null, null);
    }

    /// <summary>
    /// Dispatches navigation and, once the dialog is confirmed, runs EnablePass; a dialog already
    /// open returns after one delay without EnablePass. When confirmation fails, one Bastion hop
    /// and one resubmit follow. A dispatch answer other than dialog-open or navigating journals
    /// unknown, while two unconfirmed attempts journal refused and throw the refusal.
    /// </summary>
    private static void NavigateLeg(
        Func<Request, Observation> step,
        int stageId,
        int difficulty,
        Entry entry,
        ILedgerWriter ledger,
        Action delay,
        Action<string> log)
    {
        var first = DispatchNavigate(step, stageId, difficulty, entry, ledger, log);
        if (first.State == "dialog-open")
        {
            // A dialog already open needs no further confirmation.
            delay();
            return;
        }
        if (first.State != "navigating")
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_NAVIGATE_UNKNOWN: the navigation dispatch answered state '{first.State}' instead of a dialog-open or navigating confirmation; nothing was resubmitted.");
        }
        // A confirmed dialog is followed by a second dispatch, whose refusal message names the
        // auto-climb checkbox, so the pass is prepared before returning.
        if (ConfirmDialog(step, stageId, difficulty, entry, ledger, delay, log))
        {
            EnablePass(step, stageId, difficulty, entry, ledger, delay, log, "after the direct attempt");
            return;
        }
        // The navigation spends nothing, so a single return to the Bastion
        // and one resubmit are tolerated before the refusal is journaled.
        log($"Doom Tower block: the navigation to stage {stageId} did not confirm within {NavigateConfirmations} confirmations; returning to the Bastion once and retrying from there.");
        // The Bastion hop takes the entry and ledger too, so it can journal on its own failure
        // before the retry is sent.
        BastionHop(step, entry, ledger, log);
        var retry = DispatchNavigate(step, stageId, difficulty, entry, ledger, log);
        if (retry.State == "dialog-open")
        {
            delay();
            return;
        }
        if (retry.State != "navigating")
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_NAVIGATE_UNKNOWN: the post-Bastion retry answered state '{retry.State}' instead of a dialog-open or navigating confirmation; nothing was resubmitted.");
        }
        if (ConfirmDialog(step, stageId, difficulty, entry, ledger, delay, log))
        {
            EnablePass(step, stageId, difficulty, entry, ledger, delay, log, "after the post-Bastion retry");
            return;
        }
        // Refused rather than unknown, because both attempts only navigated and the reservation
        // spent no keys.
        ledger.Put(entry with { Status = "refused" });
        log($"Doom Tower block: the navigation to stage {stageId} stayed unconfirmed after the direct attempt and the post-Bastion retry ({NavigateConfirmations} confirmations each); navigation never spends.");
        throw Refused("DOOM_TOWER_NAVIGATE_REFUSED", $"the direct navigation and the post-Bastion retry both left stage {stageId}'s dialog unconfirmed within {NavigateConfirmations} confirmations each; navigation never spends.");
    }
    /// <summary>
    /// Repeats the navigation dispatch for a stage whose dialog is already confirmed and accepts
    /// either an immediately open dialog or a navigating answer confirmed in time. The after text
    /// names which attempt led here, for the messages only. An unexpected dispatch answer journals
    /// unknown, and a dialog not confirmed within the budget journals refused.
    /// </summary>
    private static void EnablePass(
        Func<Request, Observation> step,
        int stageId,
        int difficulty,
        Entry entry,
        ILedgerWriter ledger,
        Action delay,
        Action<string> log,
        string after)
    {
        var enable = DispatchNavigate(step, stageId, difficulty, entry, ledger, log);
        if (enable.State == "dialog-open")
        {
            delay();
            return;
        }
        if (enable.State != "navigating")
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"DOOM_TOWER_NAVIGATE_UNKNOWN: the enable navigation {after} answered state '{enable.State}' instead of a dialog-open or navigating confirmation; nothing was resubmitted.");
        }
        if (ConfirmDialog(step, stageId, difficulty, entry, ledger, delay, log))
        {
            return;
        }
        ledger.Put(entry with { Status = "refused" });
        log($"Doom Tower block: the enable navigation {after} stayed unconfirmed within {NavigateConfirmations} confirmations; navigation never spends.");
        throw Refused("DOOM_TOWER_NAVIGATE_REFUSED", $"the enable navigation {after} left stage {stageId}'s dialog unconfirmed within {NavigateConfirmations} confirmations; the auto-climb checkbox was never confirmed; navigation never spends.");
    }

}
