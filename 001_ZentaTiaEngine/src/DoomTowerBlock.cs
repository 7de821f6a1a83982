/*
 * Runs the day's Doom Tower work for one account through three entry points: the block run with
 * its progression and boss dispatch, a direct boss run, and the Silver repeat. Each entry point
 * checks the account id, policy and identity, takes one fresh read, records the key stock in its
 * ledger and settles unresolved ledger rows before any step reaches the game. Ledger rows are
 * written before risky steps and end as refused when nothing provably spent, or unknown when the
 * outcome is unproven. The room helpers at the end navigate to a chamber dialog, confirm it
 * through bounded reads and retry once through the Bastion.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Doom Tower: guarded starts of the day's unfinished schedule block, inspected before and read back
/// after. Ledger rows are safety locks: a row whose outcome is not proven stays unknown and is never
/// replayed.
/// </summary>
public static partial class DoomTowerBlock
{
    public const int MaxSilverBackgroundBattles = 10;
    private const int BossStartConfirmations = 20;
    private const int BossFightPaces = 3600;
    private const int BossAckConfirmations = 20;
    private const int BossReconcileReads = 20;

    /// <summary>
    /// Read once at the start of Run; its value goes to the loss latch gate and is stored with a
    /// latched loss. It is passed on as is when the variable is unset.
    /// </summary>
    public const string SessionEnvVar = "ZENTATIA_SESSION";

    private const int AdoptedRunPaces = 3600;

    /// <summary>Reads between navigation-confirmation attempts.</summary>
    private const int NavigateConfirmations = 20;

    private const int SilverKeyQuest = 5362005;
    private const int SilverKeyQuestGoal = 5;
    private const int SilverQuestReadbackAttempts = 4;

    /// <summary>
    /// Pattern matching on string constants is an exact, case-sensitive comparison, so only the
    /// nine tower step names listed and the Silver background steps pass; for example,
    /// "Tower-Inspect" is not a step.
    /// </summary>
    public static bool IsStep(string step) => step is
        "tower-inspect" or "tower-bastion" or "tower-start-block" or
        "tower-navigate" or "tower-return" or "tower-boss-start" or
        "tower-room-start" or "tower-finish-ack" or "tower-room-navigate" ||
        IsSilverBackgroundStep(step);

    /// <summary>
    /// Kept separate so the five Silver background steps can be told apart on their own; IsStep
    /// folds them in through its trailing or.
    /// </summary>
    internal static bool IsSilverBackgroundStep(string step) => step is
        "tower-silver-open" or "tower-silver-enable" or "tower-silver-configure" or
        "tower-silver-start" or "tower-silver-close";

    /// <summary>
    /// A closed set of observation state names; any other string, including an empty one, returns
    /// false.
    /// </summary>
    public static bool IsState(string state) => state is
        "idle" or "dialog" or "dialog-ready" or "acknowledged" or "dialog-open" or
        "battle-view" or "ack-pending" or "navigating" or "bastion" or "pending" or
        "started" or "unknown" or "returned" or
        "background-running" or "background-complete" or "battle-pending" or
        "finish-dialog";

    /// <summary>
    /// Runs the tower. progression=true is the scheduled progression dispatch: it derives the next
    /// difficulty to progress across both difficulties and hands a boss stage to its own attempt.
    /// A run that is already in flight is adopted before a new one is started.
    /// </summary>
    /// <param name="shouldPause">Optional poll, checked after an incomplete first run and before the
    /// retry. When it returns true the block ends with the current Outcome instead of starting another
    /// run.</param>
    /// <param name="handoff">Passed to the first attempt; the retry never hands off.</param>
    public static Outcome Run(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        Ledger ledger,
        Action delay,
        Action<string> log,
        bool progression = false,
        bool handoff = false,
        Func<bool>? shouldPause = null)
    {
        // Account ids start at 1; zero or a negative id fails before any identity check, read or
        // step.
        if (accountId < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(accountId));
        }

        // Policy and identity are checked before the first read, so a bad configuration or a wrong
        // client stops the run before anything is read from the game.
        policy.Validate();
        validateIdentity();
        string? claimedSession = Environment.GetEnvironmentVariable(SessionEnvVar);
        // This single snapshot seeds the key stock, the reconciliation and the first attempt; the
        // retry later starts from the first attempt's fresh read instead.
        ClientObservation initial = read();

        if (progression)
        {
            // Every refusal on the progression path is thrown before any game step is sent.
            if (!policy.ProgressionEnabled)
            {
                throw Refused(
                    "DOOM_TOWER_PROGRESSION_DISABLED",
                    "Doom Tower is disabled in Run Order.");
            }

            DoomTowerState? progressionTower = initial.Account?.DoomTower;
            if (progressionTower is null)
            {
                throw Refused("DOOM_TOWER_ACCOUNT_UNAVAILABLE", "the fresh snapshot carries no account state.");
            }
            if (progressionTower.Error is { } progressionTowerError)
            {
                throw Refused("DOOM_TOWER_READ_UNAVAILABLE", progressionTowerError);
            }
            // The schedule is derived from the live tower state and the policy; when it reports
            // why it cannot be derived, the run is refused rather than guessing a target.
            DoomTowerSchedule progressionSchedule = DoomTowerSchedule.Derive(progressionTower, policy);
            if (progressionSchedule.NotDerivableReason is { } progressionScheduleUnknown)
            {
                throw Refused("DOOM_TOWER_SCHEDULE_UNAVAILABLE", progressionScheduleUnknown);
            }
            // A null target means neither difficulty has progression left, which the refusal below
            // reports as complete for this rotation.
            DoomTowerScheduleDifficulty? progressionTarget = progressionSchedule.NextProgression();
            if (progressionTarget is null)
            {
                throw Refused(
                    "DOOM_TOWER_PROGRESSION_COMPLETE",
                    "both difficulties are complete in this rotation.");
            }
            if (progressionTarget.NotDerivableReason is { } targetUnknown)
            {
                throw Refused("DOOM_TOWER_SCHEDULE_UNAVAILABLE", targetUnknown);
            }
            // A boss stage runs in its own attempt.
            if (progressionTarget.NextStageIsBoss is true)
            {
                // The boss path records gold stock and reconciles unresolved rows as the normal
                // path does, but it skips the loss latch gate and the adoption of an in-flight
                // run.
                ledger.ObserveGold(GoldKeys(initial), KeyGrantPeriod(initial));
                ReconcileUnknownRows(initial, (int?)GoldKeys(initial), ledger, log, rejectBatchMismatch: true);
                // ordered: true marks this as the scheduled boss dispatch; RunBoss passes false
                // for the same attempt.
                return AttemptBoss(accountId, policy, read, validateIdentity, step, ledger, delay, log, initial, ordered: true);
            }
        }

        // Order on the normal path: gold stock is observed, the loss latch gate is checked for the
        // claimed session, and then unknown rows are reconciled, all before adoption or a new
        // attempt.
        ledger.ObserveGold(GoldKeys(initial), KeyGrantPeriod(initial));
        LossLatchGate(ledger, claimedSession, log);
        ReconcileUnknownRows(initial, (int?)GoldKeys(initial), ledger, log, rejectBatchMismatch: true);

        // Adopt a run that is already in flight before initiating a new one.
        Attempted? first = AdoptActiveRun(
            accountId, policy, read, validateIdentity, ledger, delay, log, initial, progression)
            ?? Attempt(
                accountId, policy, read, validateIdentity, step, ledger, delay, log, initial,
                progression, null, handoff: handoff);
        // A handed-off background run reports its verdict through its own later result.
        if (first.Outcome.Status == "background-handed-off")
        {
            return first.Outcome;
        }
        // Classify turns an attempt into a verdict: whether the block is complete, the counts of
        // completed and won battles, the last passed floor and stage, and the unpassed stages that
        // the logs below list.
        Verdict verdict = Classify(first);
        if (verdict.Complete)
        {
            log($"Doom Tower block: run {first.StartedRun.RunId} completed the full block " +
                $"({verdict.CompletedBattles}/{first.Block.Stages.Count} battles, {verdict.WonBattles} won).");
            return first.Outcome;
        }

        // A requested pause keeps the incomplete run; the next wake adopts it.
        if (shouldPause?.Invoke() == true)
        {
            // A null shouldPause or a false answer falls through to the single retry.
            return first.Outcome;
        }

        // An incomplete block gets exactly one retry from the fresh state; a retry that leaves the block
        // incomplete again latches the day.
        int? past = verdict.LastPassedFloor;
        // Example: a last passed floor of 7 on stage 1007 gives "floor 7 (stage 1007)"; with no
        // passed floor the text is "none".
        string from = past is { } floor ? $"floor {floor} (stage {verdict.LastPassedStageId})" : "none";
        log($"Doom Tower block: run {first.StartedRun.RunId}: the background auto-climb did not complete the full block — " +
            $"the last passed floor was {from}, {verdict.Unpassed.Count} floor(s) remain unpassed " +
            $"({string.Join(", ", verdict.Unpassed.Select(s => $"{s.StageId} (floor {s.Floor})"))}); " +
            $"the run reported {verdict.CompletedBattles}/{first.Block.Stages.Count} completed battles and " +
            $"{verdict.WonBattles} won. One attempt to start the run again from where it failed follows.");

        // Only the retry is guarded. A NAV_PRECONDITION_UNMET refusal is caught below, and every
        // other exception, including channel errors with other codes, reaches the caller.
        try
        {
            // The retry starts from first.Fresh, the read taken after the first run, and keeps
            // that run's difficulty. handoff is forced off so the retry cannot return a background
            // hand-off and its verdict is classified here.
            Attempted retry = Attempt(
                accountId, policy, read, validateIdentity, step, ledger, delay, log, first.Fresh,
                progression, first.StartedRun.Difficulty, handoff: false);
            Verdict retryVerdict = Classify(retry);
            if (retryVerdict.Complete)
            {
                log($"Doom Tower block: the retry run {retry.StartedRun.RunId} completed the remaining " +
                    $"block ({retryVerdict.CompletedBattles}/{retry.Block.Stages.Count} battles, {retryVerdict.WonBattles} won).");
                return retry.Outcome;
            }

            // Only an incomplete retry latches the day; the latch uses the retry's day and the
            // session value read at the start of Run.
            ledger.LatchLoss(retry.Day, claimedSession);
            int? retryPast = retryVerdict.LastPassedFloor;
            string retryFrom = retryPast is { } retryFloor
                ? $"floor {retryFloor} (stage {retryVerdict.LastPassedStageId})"
                : "none";
            log($"Doom Tower block: run {retry.StartedRun.RunId}: the background auto-climb did not complete the full block again " +
                $"(the last passed floor was {retryFrom}); the loss latch is set for day " +
                $"{DoomTowerBlock.Ledger.DayName(retry.Day)} — no further " +
                "auto-climb attempts until the next bot start or the next UTC day, whichever happens first.");
            return retry.Outcome;
        }
        catch (ChannelException retryRefusal) when (retryRefusal.Code == "NAV_PRECONDITION_UNMET")
        {
            // The game refused the retry's first navigation at precondition time: nothing of the retry
            // reached the game, so no latch is written.
            log($"Doom Tower block: the loss retry did not start ({retryRefusal.Message}); the incomplete " +
                $"run {first.StartedRun.RunId} stands and no latch is written.");
            return first.Outcome;
        }
    }

    /// <summary>
    /// Runs the scheduled boss stage in its own attempt after the ledger has been reconciled against a
    /// fresh read.
    /// </summary>
    public static Outcome RunBoss(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        Ledger ledger,
        Action delay,
        Action<string> log)
    {
        if (accountId < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(accountId));
        }

        // Same entry checks as Run, but RunBoss reads no session value and runs no loss latch gate
        // or adoption before the boss attempt.
        policy.Validate();
        validateIdentity();
        ClientObservation initial = read();
        ledger.ObserveGold(GoldKeys(initial), KeyGrantPeriod(initial));
        ReconcileUnknownRows(initial, (int?)GoldKeys(initial), ledger, log, rejectBatchMismatch: true);
        // ordered: false separates this direct boss run from the scheduled boss dispatch inside
        // Run.
        return AttemptBoss(
            accountId, policy, read, validateIdentity, step, ledger, delay, log, initial, ordered: false);
    }

    /// <summary>
    /// Starts the daily Silver repeat. Every call reads live Doom Tower state and reconciles the
    /// ledger's unresolved rows before attempting.
    /// </summary>
    public static Outcome RunSilverRepeat(
        long accountId,
        DoomTowerPolicy policy,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        SilverLedger ledger,
        Action delay,
        Action<string> log,
        Func<MultibattleRewards.Observation>? inspectBackground = null,
        DoomTowerRoomLedger? rooms = null,
        Func<DateTime>? utcNow = null)
    {
        if (accountId < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(accountId));
        }

        policy.Validate();
        validateIdentity();
        ClientObservation initial = read();
        // The clock can be supplied by the caller; the same instant is used for chamber
        // reconciliation and for the attempt, so both judge rows against one time.
        DateTime nowUtc = utcNow is null ? DateTime.UtcNow : utcNow();
        // Silver stock, not gold, is recorded here, against the key grant period, before any row
        // is reconciled.
        ledger.ObserveSilver(SilverKeys(initial), KeyGrantPeriod(initial));
        // Reconciliation order: never-started room reservations are released first, then chamber
        // rows, whose returned set is passed on to the reconciliation of the remaining unknown
        // rows.
        ReconcileNeverStartedRoomRows(initial, ledger, log);
        IReadOnlySet<int> chamberCleanup = ReconcileSilverChamberRows(
            initial, SilverKeys(initial), ledger, rooms, nowUtc, log);
        ReconcileSilverUnknownRows(initial, SilverKeys(initial), ledger, log, chamberCleanup);
        return AttemptSilverRepeat(
            accountId, policy, read, validateIdentity, step, ledger, delay, log, initial, inspectBackground,
            rooms, nowUtc);
    }

    /// <summary>
    /// Adopts chamber reservations that provably never started as refused: either the start was never
    /// requested and a validated idle read shows unchanged stock and an uncompleted room, or a client
    /// process started after the reservation, the stock is unchanged and the floor has seen no battle
    /// since.
    /// </summary>
    private static void ReconcileNeverStartedRoomRows(
        ClientObservation observation,
        SilverLedger ledger,
        Action<string> log)
    {
        // Without a readable tower state that carries both rotation ids and the region id, no row
        // can be judged, so every row is left as it is.
        DoomTowerState? tower = observation.Account?.DoomTower;
        if (tower is null || tower.Error is not null || tower.StaticRotationId is null ||
            tower.UserRotationId is null || tower.RegionTypeId is null)
        {
            return;
        }

        // Only rows of the ledger's current day that are still pending or unknown are candidates;
        // resolved rows and rows of other days are not touched.
        string dayName = SilverLedger.DayName(ledger.Read().Day);
        foreach (Entry row in ledger.Read().Entries.Where(candidate =>
                     candidate.DayId == dayName && candidate.Status is "pending" or "unknown"))
        {
            // First proof: no boss start was requested, the stage lies in the 801 to 812 range
            // after % 1000 (3805 gives 805 and passes; 3813 gives 813 and fails), the reservation
            // time is UTC, the read is validated with views and shows no battle or finish, the
            // Silver stock equals GoldBefore, and no difficulty lists the room as completed.
            bool neverReachedStart =
                row.BossStartRequestedUtc is null &&
                row.StageId % 1000 is >= 801 and <= 812 &&
                row.ReservationCreatedUtc is { Kind: DateTimeKind.Utc } &&
                observation.Status == "candidate-state-validated" &&
                observation.ViewsError is null && observation.Views is not null &&
                !ShowsVisibleBattleOrFinish(observation) &&
                row.GoldBefore is { } stockBefore && SilverKeys(observation) == stockBefore &&
                tower.Difficulties
                    .SelectMany(difficulty => difficulty.Rooms)
                    .FirstOrDefault(room => room.StageId == row.StageId) is not { Completed: true };

            bool adopted = neverReachedStart;
            // Second proof, tried only when the first fails: the client process started after the
            // reservation time (or after the boss start request when there is no reservation
            // time), and the stock still equals GoldBefore.
            if (!adopted &&
                (row.ReservationCreatedUtc ?? row.BossStartRequestedUtc) is { Kind: DateTimeKind.Utc } reservedUtc &&
                observation.StartedUtc is { } processStartedUtc && processStartedUtc > reservedUtc &&
                row.GoldBefore is { } goldBefore && SilverKeys(observation) == goldBefore)
            {
                DateTime? lastBattleUtc = tower.Difficulties
                    .FirstOrDefault(difficulty => difficulty.DifficultyId == row.Difficulty)?
                    .Floors.FirstOrDefault(floor => floor.StageId == row.StageId)?.LastBattleUtc;
                // The floor must have no battle at or after the reserved time. A missing floor or
                // missing battle time also counts as no battle, while a battle at exactly the
                // reserved time blocks adoption.
                adopted = lastBattleUtc is not { } lastBattle || lastBattle < reservedUtc;
            }

            if (adopted)
            {
                // The row is rewritten with only its status changed to refused; every other field
                // is carried over by the with expression.
                ledger.Put(row with { Status = "refused" });
                log(neverReachedStart
                    ? $"Doom Tower room: never-started silver reservation for stage {row.StageId} " +
                      "never reached start; released on validated idle read with unchanged stock; no room day was consumed."
                    : $"Doom Tower room: never-started silver reservation for stage {row.StageId} " +
                      "adopted as refused after a fresh client process and unchanged stock; no room day was consumed.");
            }
        }
    }

    /// <summary>
    /// A view counts when State and Visibility are both 1 and it is a battle loading, battle view
    /// or HUD context, or any context class starting with BattleFinish. Null views give false.
    /// </summary>
    private static bool ShowsVisibleBattleOrFinish(ClientObservation observation) =>
        observation.Views is { } views && views.Any(view => view is { State: 1, Visibility: 1 } &&
            (view.ContextClass is "BattleLoadingDialogContext" or "ClientBattleViewContext" or
                 "BattleViewContext" or "BattleHUDContext" ||
             view.ContextClass.StartsWith("BattleFinish", StringComparison.Ordinal)));

    // A chamber fight that outlived its wait budget can leave its finish dialog on screen. It is
    // acknowledged only when exactly one unresolved chamber reservation matches; a still running fight
    // or a finish dialog that is not ours refuses the room attempt.
    private static ClientObservation AcknowledgeStrandedChamberFinish(
        ClientObservation snapshot,
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        SilverLedger ledger,
        Action delay,
        Action<string> log)
    {
        // Without an error-free views read nothing on screen can be judged, so the snapshot is
        // returned untouched.
        if (snapshot.ViewsError is not null || snapshot.Views is null)
        {
            return snapshot;
        }

        string[] visibleContexts = snapshot.Views
            .Where(view => view is { State: 1, Visibility: 1 })
            .Select(view => view.ContextClass)
            .ToArray();
        // Only the Doom Tower finish dialog sets finish; another BattleFinish context with no
        // battle view visible falls through and returns the snapshot unchanged.
        bool finish = visibleContexts.Contains("BattleFinishDoomTowerDialogContext");
        bool battleActive = visibleContexts.Any(view => view is
            "BattleLoadingDialogContext" or "ClientBattleViewContext" or "BattleViewContext" or "BattleHUDContext");
        if (!finish && !battleActive)
        {
            return snapshot;
        }

        // A stranded row is a pending or unknown room-stage row whose boss start was requested at
        // a UTC time and that has no background run. Unlike the reconciliation above, the day is
        // not filtered here.
        Entry[] strandedRows = ledger.Read().Entries.Where(row =>
            row.Status is "pending" or "unknown" && row.StageId % 1000 is >= 801 and <= 812 &&
            row.BossStartRequestedUtc is { Kind: DateTimeKind.Utc } && row.Background is null).ToArray();
        if (finish)
        {
            if (strandedRows.Length == 0)
            {
                throw Refused(
                    "DOOM_TOWER_ROOM_FINISH_FOREIGN",
                    "the fresh read shows the Doom Tower finish dialog visible, but no unresolved chamber " +
                    "reservation of this account matches it; the dialog is an operator's manual fight's " +
                    "result and is NOT the bot's to close — the room attempt is refused and the dialog is " +
                    "left alone.");
            }

            // Exactly one match is required. With two or more, the dialog cannot be tied to one
            // row, so it is left on screen and the rows stay unresolved.
            if (strandedRows.Length > 1)
            {
                log("Doom Tower room: the finish dialog is visible but more than one unresolved chamber " +
                    "reservation matches; the acknowledgment is skipped and the rows keep blocking.");
                return snapshot;
            }

            // The row is written as unknown with FinishAckRequested before the acknowledgment is
            // sent, so a failure inside Acknowledge still leaves a record that the acknowledgment
            // may have reached the game.
            Entry stranded = strandedRows[0] with { FinishAckRequested = true, Status = "unknown" };
            ledger.Put(stranded);
            log($"Doom Tower room: finishing the interrupted chamber journey for stage {stranded.StageId} " +
                $"({stranded.DayId}) — the finish dialog left on screen by the fight that outlived its wait " +
                "budget is acknowledged so the game closes the result and pays the chest overlay's reward.");
            // Identity is checked again just before the one acknowledging step.
            validateIdentity();
            Acknowledge(step, stranded, ledger, delay, log);
            // A new read is returned so the caller continues from the state after the
            // acknowledgment instead of the old snapshot.
            return read();
        }

        // Reached only with a running battle and no Doom Tower finish dialog. A matching row means
        // the bot's own fight is still running, so the attempt is refused without a step; with no
        // match the snapshot is returned.
        if (strandedRows.Length != 0)
        {
            throw Refused(
                "DOOM_TOWER_ROOM_BATTLE_ACTIVE",
                $"the stranded chamber fight for stage {strandedRows[0].StageId} " +
                $"({strandedRows[0].DayId}) is still running (a battle view is visible); the room attempt " +
                "is refused, no acknowledgment is sent and the row is untouched until the fight reaches " +
                "its finish dialog.");
        }

        return snapshot;
    }

    // A room navigation that answers "navigating" is confirmed by bounded reads. If that fails the flow
    // returns to the Bastion once and retries from there; a navigation still unconfirmed after that
    // retry is refused. Navigation never spends.
    private static void DispatchRoomNavigate(
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        int stageId,
        int difficulty,
        Entry entry,
        DoomTowerBlock.ILedgerWriter ledger,
        Action delay,
        Action<string> log)
    {
        // A dialog-open answer ends the navigation at once, a navigating answer is confirmed
        // through bounded reads, and any other state is treated as ambiguous.
        Observation direct = DispatchRoomNavigateOnce(step, stageId, difficulty, entry, ledger, log);
        if (direct.State == "dialog-open")
        {
            delay();
            log($"Doom Tower room: navigation to stage {stageId} confirmed the chamber dialog.");
            return;
        }
        if (direct.State != "navigating")
        {
            // The row is marked unknown before the throw so the reservation is never replayed;
            // closesChannel: false leaves the channel open for the caller.
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(
                "STEP_OUTCOME_AMBIGUOUS",
                $"DOOM_TOWER_ROOM_NAVIGATE_UNKNOWN: the room navigation answered state '{direct.State}' " +
                $"instead of dialog-open; nothing was replayed.",
                closesChannel: false);
        }

        if (ConfirmRoomDialog(read, validateIdentity, step, stageId, difficulty, entry, ledger, delay, log))
        {
            return;
        }

        log($"Doom Tower room: the navigation to stage {stageId} did not confirm within {NavigateConfirmations} confirmations; " +
            "returning to the Bastion once and retrying from there.");
        // The Bastion hop happens only after the first confirmation window fails; the second
        // navigation then goes through the same single dispatch and the same confirmation window.
        BastionHop(step, entry, ledger, log);
        Observation retry = DispatchRoomNavigateOnce(step, stageId, difficulty, entry, ledger, log);
        if (retry.State == "dialog-open")
        {
            delay();
            log($"Doom Tower room: navigation to stage {stageId} confirmed the chamber dialog after the Bastion retry.");
            return;
        }
        if (retry.State != "navigating")
        {
            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(
                "STEP_OUTCOME_AMBIGUOUS",
                $"DOOM_TOWER_ROOM_NAVIGATE_UNKNOWN: the post-Bastion room navigation answered state " +
                $"'{retry.State}' instead of dialog-open; nothing was resubmitted.",
                closesChannel: false);
        }
        if (ConfirmRoomDialog(read, validateIdentity, step, stageId, difficulty, entry, ledger, delay, log))
        {
            return;
        }

        // After two unconfirmed windows the row becomes refused, not unknown, because the
        // unconfirmed answer was navigating both times and navigation does not spend.
        ledger.Put(entry with { Status = "refused" });
        log($"Doom Tower room: the navigation to stage {stageId} stayed unconfirmed after the direct attempt and " +
            $"the post-Bastion retry ({NavigateConfirmations} confirmations each); navigation never spends.");
        // A return to the Bastion is tried before the refusal. A refusal that keeps the channel
        // open is swallowed so the refusal below is still thrown, while a channel-closing refusal
        // escapes in its place.
        try
        {
            step(new Request("tower-bastion", 0, 0, BattleCount: 0));
        }
        catch (ChannelException bastionRefusal) when (!bastionRefusal.ClosesChannel)
        {
        }
        throw Refused(
            "DOOM_TOWER_ROOM_NAVIGATE_REFUSED",
            $"the direct navigation and the post-Bastion retry both left stage {stageId}'s chamber dialog " +
            $"unconfirmed within {NavigateConfirmations} confirmations each; navigation never spends.");
    }

    private static Observation DispatchRoomNavigateOnce(
        Func<Request, Observation> step,
        int stageId,
        int difficulty,
        Entry entry,
        DoomTowerBlock.ILedgerWriter ledger,
        Action<string> log)
    {
        try
        {
            // BattleCount 0: the navigation request asks for no battles.
            return step(new Request("tower-room-navigate", stageId, difficulty, BattleCount: 0));
        }
        catch (ChannelException refusal)
        {
            // These four codes are treated as rejections that reached nothing, so the row is
            // refused. Any other failure leaves the outcome unproven, so the row becomes unknown
            // and the original code and channel-closing flag are kept.
            if (refusal.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED" or
                "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
            {
                ledger.Put(entry with { Status = "refused" });
                throw Refused("DOOM_TOWER_ROOM_NAVIGATE_REFUSED", refusal.Message);
            }

            ledger.Put(entry with { Status = "unknown" });
            throw new ChannelException(
                refusal.Code,
                $"DOOM_TOWER_ROOM_NAVIGATE_UNKNOWN: {refusal.Message} The reservation stays unknown and is never replayed.",
                refusal.ClosesChannel);
        }
    }

    private static bool ConfirmRoomDialog(
        Func<ClientObservation> read,
        Action validateIdentity,
        Func<Request, Observation> step,
        int stageId,
        int difficulty,
        Entry entry,
        DoomTowerBlock.ILedgerWriter ledger,
        Action delay,
        Action<string> log)
    {
        // Runs up to NavigateConfirmations rounds (20). Each round waits, rechecks identity and
        // reads again; when no round confirms, false sends the caller to the Bastion retry or to
        // the final refusal.
        for (int i = 0; i < NavigateConfirmations; i++)
        {
            delay();
            validateIdentity();
            ClientObservation snapshot = read();
            // A visible chamber dialog is checked again by resending the navigation, which must
            // answer dialog-open. That resend can throw and mark the row like any other
            // navigation.
            if (snapshot.Views is { } views && views.Any(view =>
                    view is { ContextClass: "HeroesSelectionDoomTowerSecretChamberDialogContext", State: 1, Visibility: 1 }) &&
                DispatchRoomNavigateOnce(step, stageId, difficulty, entry, ledger, log).State == "dialog-open")
            {
                delay();
                log($"Doom Tower room: the chamber dialog was visible after {i + 1} confirmation(s) and the " +
                    $"idempotent navigation verified it.");
                return true;
            }
            Observation inspected;
            try
            {
                // Without a confirmed dialog, a read-only inspect step asks for the state, and its
                // refusals are sorted into refused and unknown like navigation refusals.
                inspected = step(new Request("tower-inspect", stageId, difficulty, BattleCount: 0));
            }
            catch (ChannelException inspectRefusal)
            {
                if (inspectRefusal.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED" or
                    "PAYLOAD_INVALID" or "UNKNOWN_COMMAND")
                {
                    ledger.Put(entry with { Status = "refused" });
                    throw Refused(
                        "DOOM_TOWER_ROOM_NAVIGATE_REFUSED",
                        $"the read-only room confirmation inspection refused: {inspectRefusal.Message}");
                }

                ledger.Put(entry with { Status = "unknown" });
                throw new ChannelException(
                    inspectRefusal.Code,
                    $"DOOM_TOWER_ROOM_NAVIGATE_UNKNOWN: {inspectRefusal.Message} " +
                    "The reservation stays unknown and is never replayed.",
                    inspectRefusal.ClosesChannel);
            }

            // dialog-ready confirms as well as dialog-open; any other state moves on to the next
            // round.
            if (inspected.State is "dialog-open" or "dialog-ready")
            {
                delay();
                log($"Doom Tower room: the navigation to stage {stageId} confirmed the chamber dialog after " +
                    $"{i + 1} confirmation(s) ({inspected.State}).");
                return true;
            }
        }

        return false;
    }
}
