/*
 * Runs and recovers Doom Tower attempts against a ledger of reservations. RecoverBoss finishes a
 * saved foreground boss attempt, or a lone pending silver-ledger row, after checking the visible
 * views and the tower rotation. LossLatchGate refuses while a post-loss latch stands. Attempt
 * checks a fresh snapshot, writes a pending reservation, then starts a wave block and either hands
 * the run to the background or reconciles it. The ledger rows that Attempt writes, with status
 * pending, refused or unknown and an optional Background record, are the rows that RecoverBoss and
 * Attempt's own gates read later.
 */
namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    /// <summary>Finish the saved foreground boss attempt without minting a new reservation.</summary>
    public static Outcome RecoverBoss(long accountId,
        Func<ZentaTia.GameRead.ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        Ledger ledger,
        Action delay,
        Action<string> log,
        SilverLedger? silver = null,
        DoomTowerRoomLedger? rooms = null,
        Func<DateTime>? utcNow = null)
    {
        validateIdentity();
        var current = read();
        if (current.ViewsError is not null || current.Views is null)
            throw Refused("DOOM_TOWER_FINISH_UNAVAILABLE", "the foreground views are unreadable.");
        // Only views with State 1 and Visibility 1 count as foreground, and null views are
        // skipped.
        var contexts = current.Views.Where(view => view is not null && view.State == 1 && view.Visibility == 1)
            .Select(view => view.ContextClass).ToArray();
        // Exactly one Doom Tower finish dialog may be open. Two such dialogs, or any other
        // BattleFinish context, refuse. With no finish dialog the silver ledger is never read and
        // the saved row is reconciled without finishing its key spend.
        var finishes = contexts.Count(view => view == "BattleFinishDoomTowerDialogContext");
        if (finishes > 1 || contexts.Any(view => view.StartsWith("BattleFinish", StringComparison.Ordinal)
                && view != "BattleFinishDoomTowerDialogContext"))
            throw Refused("DOOM_TOWER_FINISH_UNAVAILABLE", "the boss result is not yet safe to acknowledge.");
        var tower = current.Account?.DoomTower;
        if (tower is null || tower.Error is not null || tower.StaticRotationId is null
            || tower.UserRotationId is null || tower.RegionTypeId is null)
            throw Refused("DOOM_TOWER_READ_UNAVAILABLE", "the current Doom Tower rotation is unreadable.");
        ledger.ObserveGold(GoldKeys(current), tower.KeyGrantPeriodUtc);
        var history = ledger.Read();
        // The rotation is formatted as static/user/region, for example 12/34/5. A pending row
        // matches only when its saved string is identical.
        var rotation = $"{tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId}";
        // A gold candidate must be pending, from the ledger's current day, from this rotation, and
        // carry a recorded gold balance.
        var matches = history.Entries.Where(entry => entry.Status == "pending"
            && entry.DayId == Ledger.DayName(history.Day) && entry.Rotation == rotation
            && entry.GoldBefore is not null).ToArray();
        // The silver ledger is consulted only while a finish dialog is visible; otherwise
        // silverMatches stays empty.
        var silverState = finishes == 1 ? silver?.Read() : null;
        // Silver rows from the previous day are accepted too, so an attempt begun before the UTC
        // day turned can still be finished.
        var silverMatches = silverState?.Entries.Where(entry => entry.Status == "pending"
            && entry.GoldBefore is not null && (entry.DayId == silverState.DayId
                || entry.DayId == silverState.PreviousDayId)).ToArray() ?? Array.Empty<Entry>();
        // The silver path needs zero gold matches and exactly one silver match. Any other mix
        // falls through to the FINISH_UNBOUND refusal.
        if (matches.Length == 0 && silverMatches.Length == 1 && silver is not null)
        {
            var chamber = FinishObservedSilverKeySpend(silverMatches[0], silver);
            // The views are read again after the spend is finished. A still-open result, loading
            // or battle context, or an unreadable read, throws an ambiguous outcome that does not
            // close the channel.
            var observed = read();
            if (observed.ViewsError is not null || observed.Views is null
                || observed.Views.Any(view => view is not null && view.State == 1
                    && view.Visibility == 1
                    && (view.ContextClass.StartsWith("BattleFinish", StringComparison.Ordinal)
                        || view.ContextClass is "BattleLoadingDialogContext" or "ClientBattleViewContext"
                            or "BattleViewContext" or "BattleHUDContext")))
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "DOOM_TOWER_ACK_UNKNOWN: the chamber result is still open or the foreground is unreadable.", false);
            // When no clock is supplied, DateTime.UtcNow is used.
            ReconcileSilverChamberRows(observed, SilverKeys(observed), silver, rooms,
                (utcNow ?? (() => DateTime.UtcNow))(), log, chamber);
            // Single requires exactly one row with this stage, day and boss start time; zero or
            // several rows throw.
            var settled = silver.Read().Entries.Single(row => row.StageId == chamber.StageId
                && row.DayId == chamber.DayId && row.BossStartRequestedUtc == chamber.BossStartRequestedUtc);
            // Any status other than complete or lost, including one still pending, reports
            // room-unconfirmed.
            var status = settled.Status switch
            {
                "complete" => "room-won",
                "lost" => "room-lost",
                _ => "room-unconfirmed",
            };
            return new Outcome(status, null, chamber.StageId, chamber.Difficulty,
                chamber.ExpectedKeys, null, null, null, settled.ObservedSpend);
        }
        // Short-circuit order keeps matches[0] unread unless there is exactly one match. The
        // attempt is also refused when its difficulty is absent from the tower read or already
        // lists the saved stage as its highest stage. A lone wave-block row is no boss attempt: it
        // stays pending for the block reconciliation by passed floors.
        if (silverMatches.Length != 0 || matches.Length != 1 || matches[0].GoldBefore is not { } goldBefore
            || matches[0].StageId % 1000 % MaxSilverBackgroundBattles != 0
            || !tower.Difficulties.Any(state => state.DifficultyId == matches[0].Difficulty
                && state.HighestStageId != matches[0].StageId))
            throw Refused("DOOM_TOWER_FINISH_UNBOUND", "no unique saved foreground attempt matches the current rotation.");
        // goldBefore was bound from the unmodified row in the refusal test. saved is replaced by
        // the finished row only while a finish dialog is visible.
        var saved = matches[0];
        if (finishes == 1)
            saved = FinishObservedSilverKeySpend(saved, ledger);
        return ReconcileBoss(read, validateIdentity, delay, new BossFight(saved.StageId, saved.Difficulty,
            saved.ExpectedKeys, goldBefore, null), saved, ledger, accountId, log, false);
    }

    // Refuses while an earlier block's post-loss latch stands; a different bot
    // session token or a new UTC day clears the latch.
    private static void LossLatchGate(Ledger ledger, string? session, Action<string> log)
    {
        // With no latch day recorded the gate passes at once.
        var history = ledger.Read();
        if (history.LossLatchedDay is null) return;
        // Only a non-empty token that differs from the recorded one clears the latch this way. A
        // null or empty token leaves the day change as the only release.
        if (session is not null && session.Length > 0 &&
            session != history.LossLatchedSession)
        {
            ledger.ClearLossLatch();
            log($"Doom Tower block: the loss latch set on {history.LossLatchedDay} cleared — a different bot session token ({SessionEnvVar}) shows the bot restarted.");
            return;
        }
        // The latch day is compared with the ledger's current day name as strings.
        if (history.LossLatchedDay != Ledger.DayName(history.Day))
        {
            ledger.ClearLossLatch();
            log($"Doom Tower block: the loss latch set on {history.LossLatchedDay} cleared — the UTC day advanced to {Ledger.DayName(history.Day)}.");
            return;
        }
        throw Refused("DOOM_TOWER_LOSS_LATCHED", $"the loss latch set on {history.LossLatchedDay} under session {history.LossLatchedSession ?? "unrecorded"} stops auto-climb attempts until the next bot start (a different {SessionEnvVar} token) or the next UTC day, whichever happens first.");
    }

    /// <summary>
    /// Each refusal up to the dispatch leaves the ledger unchanged apart from the gold observation.
    /// The start step runs only after the pending row is written, so an interrupted run leaves a
    /// row that later gates and recovery can find.
    /// </summary>
    private static Attempted Attempt(long accountId, DoomTowerPolicy policy,
        Func<ZentaTia.GameRead.ClientObservation> read, Action validateIdentity,
        Func<Request, Observation> step, Ledger ledger, Action delay, Action<string> log,
        ZentaTia.GameRead.ClientObservation initial, bool ordered, int? retryDifficulty = null,
        bool handoff = false)
    {
        // The fresh read is the gate: the balance drivers, the schedule and the
        // climb predicate are evaluated on this snapshot, never on a remembered
        // one; an unreadable or insufficient key balance dispatches nothing.
        var goldBefore = GoldKeys(initial);
        // The gold balance is observed before its null check, so the ledger sees an unknown
        // balance too. The returned day drives every day comparison below.
        var day = ledger.ObserveGold(goldBefore, KeyGrantPeriod(initial));
        var tower = (initial.Account ?? throw Refused("DOOM_TOWER_ACCOUNT_UNAVAILABLE",
            "the fresh snapshot carries no account state; nothing was dispatched.")).DoomTower;
        if (tower.Error is { } fresh)
            throw Refused("DOOM_TOWER_READ_UNAVAILABLE", fresh + " Nothing was dispatched.");
        var schedule = DoomTowerSchedule.Derive(tower, policy);
        if (schedule.NotDerivableReason is { } reason)
            throw Refused("DOOM_TOWER_SCHEDULE_UNAVAILABLE", reason);
        // The continuation cursor: the next progression stage when ordered,
        // otherwise the first difficulty with wave stages. Candidates with zero
        // wave stages are not starts.
        var candidate = ordered
            ? schedule.NextProgression()
            : schedule.Difficulties.FirstOrDefault(d => d.Block?.Stages is { Count: > 0 });
        // Refusal cases: no wave stages, no next stage, a next stage that is a boss, or a retry
        // difficulty that differs from the candidate.
        if (candidate is not { Block.Stages.Count: > 0 } || candidate.NextStageId is not { } focus
            || candidate.NextStageIsBoss is true
            || (retryDifficulty is { } retry && candidate.DifficultyId != retry))
            throw Refused("DOOM_TOWER_NO_WAVE_BLOCK",
                "no difficulty's schedule derives a non-boss wave block to run; nothing was dispatched.");
        // A background StateId of 1 is treated as a running run.
        if (tower.Background is { StateId: 1 } running)
            throw Refused("DOOM_TOWER_BACKGROUND_ACTIVE",
                "a background run " + (running.RunId ?? "without an identity") + " is active; reconcile it before starting a block.");
        // A finished, unreconciled background run blocks unless some complete row carries its
        // RunId. A run with no RunId does not block here.
        if (tower.Background is { } finished && UnreconciledBackground(finished)
            && finished.RunId is { } finishedRun
            && ledger.Read().Entries.All(entry => !(entry.Status == "complete" && entry.RunId == finishedRun)))
            throw Refused("DOOM_TOWER_BACKGROUND_UNRECONCILED",
                "a finished background run's facts are published and no reconciled reservation carries its identity; reconcile them before starting a block.");
        // Only pending or unknown rows from the current day block. Rows left from earlier days do
        // not.
        if (ledger.Read().Entries.Any(e => (e.Status == "pending" || e.Status == "unknown")
            && e.DayId == Ledger.DayName(day)))
            throw Refused("DOOM_TOWER_OUTCOME_PENDING",
                "a pending or unknown reservation is unresolved; reconcile it before starting a block.");
        if (goldBefore is null)
            throw Refused("DOOM_TOWER_GOLD_KEYS_UNKNOWN",
                "the gold-key balance (resource 700) is absent from the fresh read; nothing was dispatched from an unknown stock.");
        // Zero or negative stock is refused here; only null reached the previous check.
        if (goldBefore is not > 0)
            throw Refused("DOOM_TOWER_GOLD_KEYS_INSUFFICIENT",
                "the next wave floor requires a gold key; waiting for the daily grant.");
        // The block is limited to the observed gold-key stock.
        var block = candidate.Block.LimitToGoldStock(goldBefore.Value);
        // The expected keys come from the limited block, so the reservation records what this
        // block can spend.
        var expectedKeys = block.ExpectedGoldKeys;
        // In a handoff, this finds the last row for the same day, rotation and difficulty that has
        // a Background record.
        var handoffLost = handoff
            ? ledger.Read().Entries.LastOrDefault(e => e.Background is not null
                && e.DayId == Ledger.DayName(day) && e.Rotation == Rotation(schedule)
                && e.Difficulty == candidate.DifficultyId)?.Background
            : null;
        // resumeLost is true only when that earlier background run was lost and its stages
        // included the current focus stage.
        var resumeLost = handoff && handoffLost is not null && handoffLost.Lost
            && handoffLost.Stages.Contains(focus);
        var entry = new Entry(focus, candidate.DifficultyId, expectedKeys, Ledger.DayName(day),
            goldBefore, Rotation(schedule), "pending", null, null, null, null,
            FinishAckRequested: false, null, null,
            KeyGrantPeriodUtc: tower.KeyGrantPeriodUtc);
        // The reservation is saved as pending before navigation and dispatch.
        ledger.Put(entry);
        log($"Doom Tower block: difficulty {candidate.DifficultyId}, {block.Stages.Count} floors from stage " +
            $"{focus}, {expectedKeys} expected gold keys, day {Ledger.DayName(day)}; reservation written.");
        NavigateLeg(step, focus, candidate.DifficultyId, entry, ledger, delay, log);
        var startRun = initial.Account?.DoomTower.Background?.RunId;
        Observation ack;
        try
        {
            ack = step(new("tower-start-block", focus, candidate.DifficultyId, 0));
        }
        catch (ZentaTia.Engine.ChannelException refusal)
        {
            // These four codes mark the start as refused before any invocation. The row becomes
            // refused, so it no longer blocks the pending gate. Any other code leaves the row
            // unknown and keeps the original code and ClosesChannel.
            var code = refusal.Code;
            if (code == "NAV_PRECONDITION_UNMET" || code == "CAPABILITY_DISABLED" ||
                code == "PAYLOAD_INVALID" || code == "UNKNOWN_COMMAND")
            {
                ledger.Put(entry with { Status = "refused" });
                log($"Doom Tower block: refused before any invocation ({refusal.Code}: {refusal.Message}).");
                throw Refused("DOOM_TOWER_START_REFUSED", refusal.Message ?? "");
            }
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(refusal.Code, "DOOM_TOWER_START_UNKNOWN: " + refusal.Message +
                " The reservation stays unknown; dependents stop until a fresh read reconciles the outcome.", refusal.ClosesChannel);
        }
        var started = WaitStarted(read, validateIdentity, delay, step, ack,
            goldBefore, entry, ledger, log, startRun);
        if (handoff)
        {
            // The bound block records the run id, the stage ids, resumeLost, the session token
            // from the environment and the snapshot's start time.
            var bound = new BoundBlock(started.RunId, block.Stages.Select(s => s.StageId).ToArray(),
                 resumeLost, false, Environment.GetEnvironmentVariable(SessionEnvVar), initial.StartedUtc);
            ledger.Put(entry with { Background = bound });
            // In a handoff the return to Bastion must be confirmed. Without the handoff its result
            // is ignored.
            if (!ReturnToBastion(step, started, log))
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "Doom Tower background run started, but return to Bastion was not confirmed.", false);
            var navigable = false;
            // Bastion is polled up to 20 times, each poll after a delay and an identity check. A
            // null views read counts as not seen.
            for (var i = 0; i < 20; i++)
            {
                delay();
                validateIdentity();
                var views = read().Views;
                if (views?.Any(v => v?.ContextClass == "VillageContext" && v.State == 1 && v.Visibility == 1) == true)
                { navigable = true; break; }
            }
            if (!navigable)
                throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", "Doom Tower returned from the background start, but Bastion was not observed.", false);
            log($"doom-tower: background handed off run={started.RunId} stage={focus}");
            // The handed-off outcome carries the run id and focus stage and skips reconciliation.
            return new(new("background-handed-off", null, focus, entry.Difficulty, expectedKeys,
                started.RunId, focus, null), started, initial, day, block);
        }
        ReturnToBastion(step, started, log);
        // Without a handoff the block is reconciled in the foreground, and its fresh snapshot and
        // day replace the initial ones in the result.
        var reconciled = Reconcile(read, validateIdentity, delay, started, entry, ledger, accountId, log);
        return new(reconciled.Outcome, started, reconciled.Fresh, reconciled.Day, block);
    }
}
