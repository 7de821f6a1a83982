/*
 * Runs the two Doom Tower silver lanes against a game client through injected delegates: `read`
 * takes snapshots, `step` dispatches requests, `delay` paces polls and `validateIdentity` guards
 * each read. Both lanes first refuse or reconcile leftover state. They then write a pending row to
 * the silver ledger, navigate, mark the row unknown just before the start request, wait out the
 * fight and acknowledge the finish. Finally they poll fresh reads up to 20 times and settle the
 * row from the silver-key balance delta. The room lane also journals wins and losses in the room
 * ledger, which gates attempts per UTC day. The background reconciler recovers the current grant
 * day's unresolved background rows from one read.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// The Doom Tower silver lanes: one secret-room attempt per UTC day and the boss-floor
/// silver repeat. Each reservation is written to the silver ledger before any battle step,
/// and the outcome settles from the account's silver-key balance delta.
/// </summary>
public static partial class DoomTowerBlock
{
    /// <summary>
    /// Secret-room lane. It reconciles stale rows, runs the refusal checks, reserves one expected
    /// key, and navigates. It re-checks the UTC date, starts the room, waits out the fight and
    /// acknowledges it. A rise in the balance settles as a win and an unchanged balance as a loss;
    /// anything else leaves the row unknown and throws.
    /// </summary>
    public static Outcome RunSecretRoom(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        SilverLedger ledger,
        DoomTowerRoomLedger rooms,
        Action delay,
        Action<string> log,
        ClientObservation? initial = null,
        Func<DateTime>? utcNow = null)
    {
        // Zero or negative ids are rejected before any read or ledger write.
        if (accountId < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(accountId));
        }
        // Policy and identity are checked before the first snapshot, so a bad configuration never
        // reaches the client.
        policy.Validate();
        validateIdentity();
        // Each `now()` call reads the clock again, so `day` and the later `requestedAt` can fall
        // on different dates; tests can pin the clock through `utcNow`.
        var now = utcNow ?? (() => DateTime.UtcNow);
        // A caller that already holds a fresh snapshot passes it as `initial` and saves one read.
        var observation = initial ?? read();
        // The ledger sees the current balance and grant period before any reconcile pass reads its
        // rows; the returned grant day is not needed yet.
        ledger.ObserveSilver(SilverKeys(observation), KeyGrantPeriod(observation));
        // The order matters: unstarted rows are cleared first, then a stranded finish is
        // acknowledged. Because that acknowledgement can replace the snapshot, the chamber and
        // unknown-row passes read the updated `observation`, and the chamber pass's result is
        // handed to the unknown-row pass.
        ReconcileNeverStartedRoomRows(observation, ledger, log);
        observation = AcknowledgeStrandedChamberFinish(observation, read, validateIdentity, step, ledger, delay, log);
        var settledChambers = ReconcileSilverChamberRows(observation, SilverKeys(observation), ledger, rooms, now(), log);
        ReconcileSilverUnknownRows(observation, SilverKeys(observation), ledger, log, settledChambers);
        // With no account state nothing has been dispatched, so the refusal is safe to retry.
        var account = observation.Account ?? throw Refused(
            "DOOM_TOWER_ACCOUNT_UNAVAILABLE",
            "the fresh snapshot carries no account state; nothing was dispatched.");
        var state = account.DoomTower;
        if (state.Error is { } stateError)
        {
            throw Refused("DOOM_TOWER_READ_UNAVAILABLE", $"{stateError} Nothing was dispatched.");
        }
        // Captured once. It drives the daily check, the schedule, the reservation and the date
        // comparison after navigation.
        var day = now();
        // One room attempt per UTC day, won or lost, regardless of the grant-day epoch.
        if (rooms.AttemptedToday(day))
        {
            throw Refused(
                "DOOM_TOWER_ROOM_DAY_ALREADY_STARTED",
                "the room ledger already journals one room attempt (win or loss) for this UTC day; one room attempt per UTC day holds regardless of the grant-day epoch.");
        }
        // An unresolved (pending or unknown) silver reservation of the current grant day
        // blocks the room start.
        var entries = ledger.Read().Entries;
        // Only rows whose DayId matches the ledger's current day name block the start. Pending or
        // unknown rows of earlier days do not block it.
        if (entries.Any(row => (row.Status == "pending" || row.Status == "unknown")
            && row.DayId == SilverLedger.DayName(ledger.Read().Day)))
        {
            throw Refused(
                "DOOM_TOWER_SILVER_OUTCOME_PENDING",
                "a pending or unknown silver reservation is unresolved; reconcile it before a room start.");
        }
        // StateId 1 marks a running background set; the message falls back to a fixed phrase when
        // the run has no id.
        if (state.Background is { StateId: 1 } background)
        {
            throw Refused(
                "DOOM_TOWER_BACKGROUND_ACTIVE",
                $"a background run {background.RunId ?? "without an identity"} is active; reconcile it before a room start.");
        }
        if (UnreconciledBackground(state.Background))
        {
            throw Refused(
                "DOOM_TOWER_BACKGROUND_UNRECONCILED",
                "a finished background run's facts are published and uncollected; reconcile them before a room start.");
        }
        var keysBefore = SilverKeys(observation);
        // Quests are passed to the schedule only when they were read without error; otherwise the
        // schedule gets null.
        var questsRead = observation.QuestsError is null ? observation.Quests : null;
        // Resolve returns either a gate code with detail or a candidate. The candidate is
        // dereferenced without a check because a gate was not returned.
        var resolution = DoomTowerRoomSchedule.Resolve(state, policy, questsRead, keysBefore, rooms, day);
        if (resolution.Gate is { } gate)
        {
            throw Refused(gate, resolution.GateDetail ?? "the secret-room gate refused the attempt.");
        }
        var candidate = resolution.Candidate!;
        // Observed again to get the grant day that names the reservation row. The balance passed
        // here is the same `keysBefore` stored on the row.
        var grantDay = ledger.ObserveSilver(keysBefore, KeyGrantPeriod(observation));
        // New row: one expected key, the pre-attempt balance, a "static/user/region" rotation key,
        // status "pending", the attempt day and the grant period, plus the open silver-key quest
        // state.
        var entry = new Entry(
            candidate.StageId,
            candidate.Difficulty,
            1,
            SilverLedger.DayName(grantDay),
            keysBefore,
            $"{state.StaticRotationId}/{state.UserRotationId}/{state.RegionTypeId}",
            "pending",
            null,
            null,
            null,
            null,
            false,
            null,
            day,
            state.KeyGrantPeriodUtc,
            false,
            OpenSilverKeyQuest(observation, day));
        // The reservation is persisted before navigation, so a crash from here on leaves a pending
        // row that the same-day check above refuses on the next run.
        ledger.Put(entry);
        log($"Doom Tower room: difficulty {candidate.Difficulty}, stage {candidate.StageId} (chamber {candidate.ChamberNumber}), one expected silver key; reservation written.");
        DispatchRoomNavigate(read, validateIdentity, step, candidate.StageId, candidate.Difficulty, entry, ledger, delay, log);
        var requestedAt = now();
        // A UTC date roll during navigation cancels the attempt before the start request. For
        // example, a day taken at 23:59:50 and a request at 00:00:05 marks the row "refused" and
        // nothing is started.
        if (requestedAt.Date != day.Date)
        {
            ledger.Put(entry with { Status = "refused" });
            throw Refused(
                "DOOM_TOWER_ROOM_NOT_A_PLUS_FIVE_DAY",
                "the Advanced quest day changed during navigation. Read the new quest roster before starting the room.");
        }
        // The row is marked unknown before the start is dispatched, so an interruption after
        // dispatch can never look like an unstarted attempt.
        entry = entry with { BossStartRequestedUtc = requestedAt, Status = "unknown" };
        ledger.Put(entry);
        Observation observed;
        try
        {
            observed = step(new Request("tower-room-start", candidate.StageId, candidate.Difficulty, 0));
        }
        catch (ChannelException refused)
            when (refused.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
                or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
        {
            // These four codes are treated as refusals before any invocation, so the row closes as
            // "refused" and can be retried.
            ledger.Put(entry with { Status = "refused" });
            throw Refused("DOOM_TOWER_ROOM_START_REFUSED", refused.Message);
        }
        catch (ChannelException unknown)
        {
            // Any other channel failure leaves the outcome open. The error is rethrown with its
            // original code and ClosesChannel flag and a prefixed message, and the row stays
            // unknown.
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(
                unknown.Code,
                $"DOOM_TOWER_ROOM_START_UNKNOWN: {unknown.Message} The reservation stays unknown and is never replayed.",
                unknown.ClosesChannel);
        }
        // A "started" reply is relabelled "battle-view" before WaitFight sees it; other states
        // pass through unchanged.
        if (observed.State == "started")
        {
            observed = observed with { State = "battle-view" };
        }
        // WaitFight's result is discarded here. The room settles from the balance stored on the
        // row, not from a fight record.
        WaitFight(
            validateIdentity,
            step,
            delay,
            observed,
            goldBefore: 0,
            entry,
            ledger,
            log);
        // The acknowledgement request is flagged on the row and persisted as unknown before
        // Acknowledge runs, so an interrupted acknowledgement is visible to the stranded-finish
        // pass.
        entry = entry with
        {
            FinishAckRequested = true
        };
        ledger.Put(entry with { Status = "unknown" });
        Acknowledge(step, entry, ledger, delay, log);
        // Bounded settlement: up to 20 rounds of delay, identity check and fresh read. Reads
        // without a balance just consume a round.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            delay();
            validateIdentity();
            var settled = read();
            // Each poll lets the ledger observe the balance, then derives the day id the completed
            // row is filed under.
            var grantDayNow = ledger.ObserveSilver(SilverKeys(settled), KeyGrantPeriod(settled));
            var settledDay = SettlementDayId(entry, KeyGrantPeriod(settled), grantDayNow);
            var keysAfter = SilverKeys(settled);
            if (keysAfter is { } afterKeys)
            {
                // A fall in the balance is ambiguous; an unchanged balance is a loss and a
                // rise is the clear's reward.
                var beforeKeys = entry.GoldBefore!.Value;
                // A fall, for example 3 → 2, cannot be a room reward. The row stays unknown and
                // the run stops with an ambiguous outcome.
                if (afterKeys < beforeKeys)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException(
                        "STEP_OUTCOME_AMBIGUOUS",
                        "DOOM_TOWER_ROOM_SPEND_UNKNOWN: the silver stock fell after the room reservation without the clear's reward; the outcome stays unknown.");
                }
                // Unchanged, for example 3 → 3, means no reward. The row becomes "lost", the room
                // ledger records the defeat, and the outcome reports zero spend.
                if (afterKeys == beforeKeys)
                {
                    ledger.Put(entry with { Status = "lost" });
                    rooms.RecordDefeat(candidate.StageId, candidate.Difficulty, now());
                    log(ActionSummary.Format(new
                    {
                        kind = "doom-tower-room",
                        account = accountId,
                        stageId = candidate.StageId,
                        difficulty = candidate.Difficulty,
                        expectedKeys = 1,
                        result = "lost",
                        observedSpend = 0,
                        day = settledDay
                    }));
                    return new Outcome(
                        "room-lost",
                        null,
                        candidate.StageId,
                        candidate.Difficulty,
                        1,
                        null,
                        null,
                        null,
                        0);
                }
                // Any rise settles the row as complete with ObservedSpend 1 and the settlement
                // day, even when the rise is larger than one.
                ledger.Put(entry with
                {
                    Status = "complete",
                    ObservedSpend = 1,
                    CompletedDayId = settledDay
                });
                // The clear is journaled so later schedule resolution sees this stage and
                // difficulty as cleared.
                rooms.RecordClear(candidate.StageId, candidate.Difficulty, now());
                // The quest report gets a count of 1 only when the rise is exactly one. For
                // example, 3 → 4 passes 1 but 3 → 5 passes null. Its readback waits one delay
                // before reading again.
                ReportSilverKeyQuest(
                    entry,
                    settled,
                    accountId,
                    afterKeys - beforeKeys == 1 ? (long?)1 : null,
                    now(),
                    log,
                    deferQuestReadback: null,
                    readAfterSettlement: () =>
                    {
                        delay();
                        return read();
                    },
                    utcClock: now);
                log(ActionSummary.Format(new
                {
                    kind = "doom-tower-room",
                    account = accountId,
                    stageId = candidate.StageId,
                    difficulty = candidate.Difficulty,
                    expectedKeys = 1,
                    result = "won",
                    observedSpend = 1,
                    day = settledDay
                }));
                return new Outcome(
                    "room-won",
                    null,
                    candidate.StageId,
                    candidate.Difficulty,
                    1,
                    null,
                    null,
                    null,
                    1);
            }
        }
        // After 20 rounds without a readable balance the row stays unknown and an
        // ambiguous-outcome error is thrown.
        ledger.Put(entry with { Status = "unknown" });
        throw new ChannelException(
            "STEP_OUTCOME_AMBIGUOUS",
            "DOOM_TOWER_ROOM_SPEND_UNKNOWN: the silver-key balance never became readable within the bounded reconcile budget; the room outcome stays unknown.");
    }

    /// <summary>
    /// Boss-floor silver repeat. It checks state, picks the first eligible target and yields to a
    /// pending secret-room attempt. It refuses unresolved same-day rows or background activity and
    /// sizes the spend from the balance. After writing a reservation it navigates, then either
    /// hands off to a background set or fights once and settles via ReconcileSilverRepeat.
    /// </summary>
    private static Outcome AttemptSilverRepeat(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        SilverLedger ledger,
        Action delay,
        Action<string> log,
        ClientObservation initial,
        Func<MultibattleRewards.Observation>? inspectBackground,
        DoomTowerRoomLedger rooms,
        DateTime now)
    {
        // The grant day from the initial snapshot names both the same-day check and the new row.
        var grantDay = ledger.ObserveSilver(SilverKeys(initial), KeyGrantPeriod(initial));
        var state = (initial.Account ?? throw Refused("DOOM_TOWER_ACCOUNT_UNAVAILABLE", "the fresh snapshot carries no account state; nothing was dispatched.")).DoomTower;
        // Without a readable tower state there is no target chain; nothing is dispatched.
        if (state.Error is { } stateError)
        {
            throw Refused(
                "DOOM_TOWER_READ_UNAVAILABLE",
                $"{stateError} Nothing was dispatched.");
        }
        // A reason from the schedule means no target chain can be derived; the refusal carries
        // that reason unchanged.
        var resolution = DoomTowerSchedule.ResolveSilverTargets(state, policy);
        if (resolution.NotDerivableReason is { } reason)
        {
            throw Refused("DOOM_TOWER_SILVER_SCHEDULE_UNAVAILABLE", reason);
        }
        // The first eligible target in the resolver's order wins. The pattern also requires both a
        // chosen stage and a chosen difficulty, or the attempt is refused.
        var target = resolution.Targets.FirstOrDefault(candidate => candidate.Eligible);
        if (target is not { Eligible: true, ChosenStageId: { } stageId, ChosenDifficultyId: { } difficulty })
        {
            throw Refused(
                "DOOM_TOWER_SILVER_NO_TARGET",
                "no configured silver target resolves a repeat-eligible boss floor (current-rotation passed with a passed predecessor); nothing was dispatched.");
        }
        // The +5 day's actionable secret-room attempt runs before the boss silver set.
        var questsRead = initial.QuestsError is null ? initial.Quests : null;
        // A non-null hold is itself the refusal code, given when the room lane has a pending
        // attempt for this day.
        var roomHold = DoomTowerRoomSchedule.SilverHold(state, policy, questsRead, SilverKeys(initial), ledger, rooms, now);
        if (roomHold is not null)
        {
            throw Refused(roomHold, "the +5 day's actionable secret-room attempt has priority over the boss silver set.");
        }
        // An unresolved reservation of the same grant day refuses distinctly.
        var dayName = SilverLedger.DayName(grantDay);
        // Unlike the room lane, this check compares against the grant day observed on the initial
        // snapshot.
        if (ledger.Read().Entries.Any(row => row.DayId == dayName
            && (row.Status == "pending" || row.Status == "unknown")))
        {
            throw Refused(
                "DOOM_TOWER_SILVER_OUTCOME_PENDING",
                "a pending or unknown silver reservation is unresolved; reconcile it before a silver repeat.");
        }
        if (state.Background is { StateId: 1 } activeBackground)
        {
            throw Refused(
                "DOOM_TOWER_BACKGROUND_ACTIVE",
                $"a background run {activeBackground.RunId ?? "without an identity"} is active; reconcile it before a silver repeat.");
        }
        if (UnreconciledBackground(state.Background))
        {
            throw Refused(
                "DOOM_TOWER_BACKGROUND_UNRECONCILED",
                "a finished background run's facts are published and uncollected; reconcile them before a silver repeat.");
        }
        // An absent balance refuses rather than guessing. A spend sized from an unknown stock
        // could not be settled later.
        var keysBefore = SilverKeys(initial) ?? throw Refused(
            "DOOM_TOWER_SILVER_KEYS_UNKNOWN",
            "the silver-key balance (resource 701) is absent from the fresh read; nothing was dispatched from an unknown stock.");
        // Zero keys is a normal finish: no reservation is written and the outcome reports zero
        // expected and zero spent.
        if (keysBefore == 0)
        {
            log("doom-tower-silver: complete (0 silver keys remaining; waiting for the daily grant)");
            return new Outcome("silver-no-keys", null, stageId, difficulty, 0, null, null, null, 0);
        }
        // A background set spends two keys per battle, at most MaxSilverBackgroundBattles
        // battles; an odd key waits.
        var background = inspectBackground is not null;
        // Stays 0 on the foreground path; only the background branch sets it.
        var battles = 0;
        if (inspectBackground is null)
        {
            // A foreground repeat is priced at one key.
            var expected = 1;
            if (keysBefore < expected)
            {
                throw Refused(
                    "DOOM_TOWER_SILVER_KEYS_INSUFFICIENT",
                    $"{keysBefore} silver keys cannot cover the boss repeat's {expected} expected price; no purchase is attempted.");
            }
        }
        else
        {
            // Battles are whole key pairs, capped by MaxSilverBackgroundBattles. With 7 keys and a
            // cap of at least 3, that gives 3 battles and one key left over. A single key gives 0
            // battles and is refused.
            var pairs = Math.Min((int)(keysBefore / 2), MaxSilverBackgroundBattles);
            battles = pairs;
            if (battles < 1)
            {
                throw Refused(
                    "DOOM_TOWER_SILVER_KEYS_INSUFFICIENT",
                    $"{keysBefore} silver keys cannot cover one 2× Super Raid; the odd key waits and no purchase is attempted.");
            }
        }
        // The row reserves two keys per background battle or one key for a foreground fight; 3
        // battles reserve 6.
        var expectedKeys = background ? battles * 2 : 1;
        var entry = new Entry(
            stageId,
            difficulty,
            expectedKeys,
            dayName,
            keysBefore,
            $"{state.StaticRotationId}/{state.UserRotationId}/{state.RegionTypeId}",
            "pending",
            null,
            null,
            null,
            null,
            false,
            null,
            null,
            state.KeyGrantPeriodUtc,
            false,
            OpenSilverKeyQuest(initial, now));
        // Written before navigation, like the room reservation, so an interruption leaves a
        // blocking pending row.
        ledger.Put(entry);
        log(
            $"Doom Tower silver: difficulty {difficulty}, stage {stageId} (floor {target.ChosenFloor}), " +
            $"{expectedKeys} expected silver key(s)" +
            (background ? $" in one {battles}-battle 2× background set" : "") +
            $", day {dayName}; reservation written.");
        NavigateLeg(step, stageId, difficulty, entry, ledger, delay, log);
        if (inspectBackground is not null)
        {
            // The background set takes over from here with the battle count and the snapshot's
            // start time. Its settlement does not pass through ReconcileSilverRepeat.
            return StartSilverBackground(
                read,
                validateIdentity,
                step,
                ledger,
                delay,
                log,
                inspectBackground,
                entry,
                battles,
                initial.StartedUtc);
        }
        // This path stamps the start request with DateTime.UtcNow directly rather than an injected
        // clock.
        entry = entry with { BossStartRequestedUtc = DateTime.UtcNow };
        // Marked unknown before dispatch so a crash after the start never leaves a row that looks
        // unstarted.
        ledger.Put(entry with { Status = "unknown" });
        Observation observed;
        try
        {
            observed = step(new Request("tower-boss-start", stageId, difficulty, 0));
        }
        catch (ChannelException refused)
            when (refused.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED"
                or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
        {
            // A definitive pre-invocation refusal.
            ledger.Put(entry with { Status = "refused" });
            // Logged before rethrowing so the journal shows the refusal code next to the refused
            // row.
            log($"Doom Tower silver: refused before any invocation ({refused.Code}: {refused.Message}).");
            throw Refused("DOOM_TOWER_SILVER_BOSS_START_REFUSED", refused.Message);
        }
        catch (ChannelException unknown)
        {
            // Any other failure keeps the reservation unknown and rethrows with the original code
            // and ClosesChannel flag.
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(
                unknown.Code,
                $"DOOM_TOWER_SILVER_BOSS_UNKNOWN: {unknown.Message} The reservation stays unknown; dependents stop until a fresh read reconciles the outcome.",
                unknown.ClosesChannel);
        }
        // The pre-fight balance goes into the fight record as SilverBefore, which
        // ReconcileSilverRepeat subtracts from.
        var fight = WaitFight(
            validateIdentity,
            step,
            delay,
            observed,
            goldBefore: 0,
            entry,
            ledger,
            log,
            silverBefore: keysBefore);
        // The finish is acknowledged once the battle has visibly ended.
        entry = entry with { FinishAckRequested = true };
        // As in the room lane, the acknowledgement flag is persisted before Acknowledge runs.
        ledger.Put(entry with { Status = "unknown" });
        Acknowledge(step, entry, ledger, delay, log);
        return ReconcileSilverRepeat(read, validateIdentity, delay, fight, entry, ledger, accountId, log);
    }

    /// <summary>
    /// Settles a foreground boss repeat by polling up to 20 fresh reads and comparing each readable
    /// balance with the fight's SilverBefore. It returns a won or lost outcome, or leaves the row
    /// unknown and throws when the delta is negative or the balance never becomes readable.
    /// </summary>
    private static Outcome ReconcileSilverRepeat(
        Func<ClientObservation> read,
        Action validateIdentity,
        Action delay,
        BossFight fight,
        Entry entry,
        SilverLedger ledger,
        long accountId,
        Action<string> log)
    {
        // Stage and difficulty come from the fight record, so the outcome names what was fought.
        var stageId = fight.StageId;
        var difficulty = fight.Difficulty;
        // The silver-key balance delta settles the fight: a rise is ambiguous, no debit
        // is a loss, any debit a win.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // Each round waits, checks identity and rereads; rounds without a balance only use up
            // budget.
            delay();
            validateIdentity();
            var current = read();
            var grantDay = ledger.ObserveSilver(SilverKeys(current), KeyGrantPeriod(current));
            var settledDay = SettlementDayId(entry, KeyGrantPeriod(current), grantDay);
            var keysAfter = SilverKeys(current);
            if (keysAfter is { } afterKeys)
            {
                // Spend is before minus after; for example 5 → 4 gives a spend of 1.
                var spend = fight.SilverBefore!.Value - afterKeys;
                // A negative spend such as 4 → 6 means the stock rose, for instance from a grant,
                // so the debit cannot decide the outcome.
                if (spend < 0)
                {
                    ledger.Put(entry with { Status = "unknown" });
                    throw new ChannelException(
                        "STEP_OUTCOME_AMBIGUOUS",
                        $"DOOM_TOWER_SILVER_SPEND_UNKNOWN: the observed silver delta ({fight.SilverBefore} -> {keysAfter}) was negative — " +
                        "the stock rose after the reservation (the daily grant), so the debit cannot classify the outcome; the reservation stays unknown.");
                }
                // No debit is journaled as a loss with zero spend and the summary takes its day
                // from the ledger's current day rather than settledDay.
                if (spend == 0)
                {
                    ledger.Put(entry with { Status = "lost" });
                    log($"Doom Tower silver: the repeat fight for stage {stageId} (difficulty {difficulty}) resolved with no observed silver debit " +
                        $"({fight.SilverBefore} -> {keysAfter}) — the on-victory debit never happened (U1), the loss is journaled with zero debit and not retried within this invocation.");
                    log(ActionSummary.Format(new
                    {
                        kind = "doom-tower-silver",
                        account = accountId,
                        stageId,
                        difficulty,
                        expectedKeys = fight.ExpectedKeys,
                        result = "lost",
                        observedSpend = 0,
                        day = SilverLedger.DayName(ledger.Read().Day)
                    }));
                    return new Outcome("silver-lost", null, stageId, difficulty, fight.ExpectedKeys, null, null, null, 0);
                }
                // The row takes the full observed spend and clears RunId; the spend is never
                // reduced to the expected price.
                ledger.Put(entry with
                {
                    Status = "complete",
                    RunId = null,
                    ObservedSpend = (int)spend,
                    CompletedDayId = settledDay
                });
                // For example, an expected price of 1 with 5 → 3 gives a spend of 2. The excess is
                // logged and the row keeps 2.
                if (spend > fight.ExpectedKeys)
                {
                    log($"Doom Tower silver: the observed silver delta ({fight.SilverBefore} -> {keysAfter}) exceeds " +
                        $"the repeat's {fight.ExpectedKeys} expected price — other silver sinks were active on the shared pool; the row adopts the observed delta (never undercounted).");
                }
                // The quest report gets a count only when the spend equals the expected price; any
                // other spend passes null.
                ReportSilverKeyQuest(
                    entry,
                    current,
                    accountId,
                    spend == fight.ExpectedKeys ? (long?)spend : null,
                    DateTime.UtcNow,
                    log,
                    deferQuestReadback: null,
                    readAfterSettlement: () =>
                    {
                        delay();
                        return read();
                    },
                    utcClock: null);
                log(ActionSummary.Format(new
                {
                    kind = "doom-tower-silver",
                    account = accountId,
                    stageId,
                    difficulty,
                    expectedKeys = fight.ExpectedKeys,
                    result = "won",
                    observedSpend = spend,
                    day = settledDay
                }));
                // The outcome reports the observed spend, which may exceed the expected keys.
                return new Outcome("silver-won", null, stageId, difficulty, fight.ExpectedKeys, null, null, null, (int)spend);
            }
        }
        // The budget is spent without a readable balance, so the row stays unknown and dependents
        // are told to stop.
        ledger.Put(entry with { Status = "unknown" });
        throw new ChannelException(
            "STEP_OUTCOME_AMBIGUOUS",
            "DOOM_TOWER_SILVER_SPEND_UNKNOWN: the silver-key balance never became readable within the bounded reconcile budget; the outcome cannot classify, so the reservation stays unknown and dependents stop.");
    }

    /// <summary>
    /// Recovers background silver rows from one fresh snapshot. Only the current grant day's
    /// pending or unknown rows that carry background data are examined. Each recovered resolution
    /// is returned, and rows that yield nothing are left for a later call.
    /// </summary>
    public static IReadOnlyList<MultibattleRewards.BackgroundResolution> ReconcileSilverBackgroundFromFreshRead(
        ClientObservation current,
        SilverLedger ledger,
        long accountId,
        Action<string> log)
    {
        var resolutions = new List<MultibattleRewards.BackgroundResolution>();
        // A missing account or a different account id returns an empty list without touching the
        // ledger.
        if (current.Account?.AccountId != accountId)
        {
            return resolutions;
        }
        // Observing first lets the ledger's day reflect this snapshot before the day name is
        // taken.
        ledger.ObserveSilver(SilverKeys(current), KeyGrantPeriod(current));
        var dayName = SilverLedger.DayName(ledger.Read().Day);
        var candidates = ledger.Read().Entries
            .Where(row => row.Status is "pending" or "unknown"
                && row.DayId == dayName
                && row.Background is not null);
        foreach (var entry in candidates)
        {
            // Each candidate row is recovered independently; a null result means that row could
            // not be resolved from this read.
            var recovered = RecoverSilverBackgroundRow(current, entry, ledger, log);
            if (recovered is not null)
            {
                resolutions.Add(recovered);
            }
        }
        return resolutions;
    }
}
