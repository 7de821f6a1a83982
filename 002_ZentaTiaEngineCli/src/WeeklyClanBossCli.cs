/*
 * Runs one weekly clan boss battle against a live game process as a resumable sequence that is
 * recorded in a JSON file. Run checks environment settings and the request, then builds a client
 * bound to that process and hands off to RunVisit. RunVisit holds an exclusive lock file for the
 * account and boss kind. Visit.Run reads the saved Attempt and decides whether to resume,
 * reconcile or start fresh, then drives the open-list, open-team, prepare and start steps, writing
 * the Attempt to disk before each step that could be lost. Follow waits for the battle and its
 * result and requests a save, then Reconcile waits for the key debit and quest credit; every exit
 * goes through Report.
 */
using System.ComponentModel;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class WeeklyClanBossCli
{
    internal static int Run(DesktopActionRequest request)
    {
        try
        {
            var root = Environment.GetEnvironmentVariable("IXLERIX_WEEKLY_CLAN_BOSS_ROOT");
            var idText = Environment.GetEnvironmentVariable("ZENTATIA_SESSION");
            // The session text must parse in the hyphenated "D" format, and the request must carry
            // a valid approval and a quest id; otherwise the run reports blocked (exit 3) without
            // touching the process.
            if (string.IsNullOrWhiteSpace(root) ||
                !Guid.TryParseExact(idText, "D", out var activeSession) ||
                activeSession == Guid.Empty ||
                request.WeeklyClanBoss is not { Valid: true } approval ||
                request.QuestId is not { } questId)
                return Report(Console.Out, "blocked",
                    "Weekly clan bosses need an active session, a saved difficulty and a Raid preset.");

            // Single passes null through, but throws InvalidOperationException when the list is
            // empty or has several entries, which the catch below turns into blocked.
            using var process = new Client(
                request.Pid, request.AccountId, request.StartedUtc,
                request.BattleSquads?.Single());
            // The pause probe, the sleep and the output are passed in, so RunVisit and Visit reach
            // the console and real time only through these delegates.
            return RunVisit(
                process, root!, approval, questId,
                () => ActionPause.Requested(request.AccountId),
                Thread.Sleep, Console.Out);
        }
        catch (Exception error) when (Unavailable(error))
        {
            // Only the exception kinds listed in Unavailable become a blocked report; any other
            // exception leaves Run.
            return Report(Console.Out, "blocked", error.Message);
        }
    }

    internal static int RunVisit(
        IClient client, string root, WeeklyClanBossApproval approval, int questId,
        Func<bool> paused, Action<int> delay, TextWriter log)
    {
        if (paused() || !approval.Valid)
            return Report(log, "noop", "This weekly clan boss action is paused or disabled.");

        // The journal name joins the account id and the numeric boss kind, for example account 42
        // with kind 1 gives "42.1.weekly-clan-boss.json", so each kind keeps its own record.
        Directory.CreateDirectory(root);
        var path = Path.Combine(
            root, $"{client.AccountId}.{(int)approval.Kind}.weekly-clan-boss.json");
        // FileShare.None makes a second run for the same account and kind fail to open the lock
        // with IOException, which Run reports as blocked; the lock is held until the visit
        // returns.
        using var lease = new FileStream(
            path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None);
        return new Visit(client, path, approval, questId, paused, delay, log).Run();
    }

    /// <summary>
    /// These are the failures treated as expected runtime conditions: file, state, permission,
    /// channel, JSON and Win32 errors.
    /// </summary>
    private static bool Unavailable(Exception error) =>
        error is IOException or InvalidOperationException or
            UnauthorizedAccessException or ChannelException or
            JsonException or Win32Exception;

    private static int Report(TextWriter log, string state, string message)
    {
        log.WriteLine($"weekly-clan-boss: status={state} {message}");
        // Exit codes: held gives 1, blocked gives 3, and noop, credited or any other state gives
        // 0.
        return state switch { "held" => 1, "blocked" => 3, _ => 0 };
    }

    /// <summary>
    /// Everything Visit reads from or sends to the game goes through this interface.
    /// </summary>
    internal interface IClient
    {
        long AccountId { get; }
        DateTime StartedUtc { get; }
        DateTime UtcNow { get; }
        WeeklyClanBossSnapshot Model();
        QuestsObservation Quests();
        WeeklyClanBossViews Views();
        void Submit(WeeklyClanBossStep request);
        /// <summary>
        /// The default body does nothing, so an implementation without gear handling skips this
        /// step.
        /// </summary>
        void PrepareGear(WeeklyClanBossSquad prepared) { }
    }

    private sealed partial class Client : PveActionClient, IClient
    {
        private readonly BattleSquadAssignment? _leader;
        public Client(int pid, long accountId, DateTime? expected, BattleSquadAssignment? leader)
            : base(pid, accountId, expected) => _leader = leader;
        public DateTime UtcNow => DateTime.UtcNow;
        /// <summary>
        /// Each read passes through Check, so a sample taken after the process changed is thrown
        /// away as an IOException.
        /// </summary>
        public WeeklyClanBossSnapshot Model() => Check(
            new WeeklyClanBossReader(Memory).Read(Slot, Digest, AccountId));
        public WeeklyClanBossViews Views() => Check(
            new WeeklyClanBossBattleReader(Memory, Locator).Read(Digest));
        public QuestsObservation Quests()
        {
            // The quest layout must load before quests can be read; if it is missing, the error
            // text or a fallback message becomes an IOException.
            var (layout, error) = ArenaManifestLeg.TryLoad();
            if (layout is null)
                throw new IOException(error ?? "The quest layout is unavailable.");
            return Check(QuestsObservation.FromReader(
                new QuestsReader(Memory).Read(
                    Slot, layout, Digest, false, false, false, AccountId)));
        }

        public void PrepareGear(WeeklyClanBossSquad prepared)
        {
            // Without a leader assignment from the request, gear preparation is skipped.
            if (_leader is null) return;
            var kind = prepared.Kind == WeeklyClanBossKind.Hydra ? "hydra" : "chimera";
            // PrepareSquad returns an action, and the trailing call runs it at once.
            PrepareSquad(kind, prepared.StageId, _leader)();
        }

        public void Submit(WeeklyClanBossStep request)
        {
            // The process check runs before sending, so no step is dispatched to a different
            // process.
            Check(request);
            Channel.WeeklyClanBossStep(request);
        }

        private T Check<T>(T value) where T : notnull
        {
            if (!SameProcess())
                throw new IOException("Raid changed during the weekly clan boss visit.");
            return value;
        }
    }

    /// <summary>
    /// The journal record saved between runs: StageId 0 means no start was recorded, BattleId is
    /// filled once the battle is seen, and SaveRequested must come before Resolved.
    /// </summary>
    internal sealed record Attempt(
        WeeklyClanBossTarget Target, DateTime ProcessStartedUtc,
        int StageId = 0, string Heroes = "", Guid BattleId = default,
        bool SaveRequested = false, bool Resolved = false)
    {
        /// <summary>
        /// A start step carries an empty battle id, while a save step carries the captured
        /// BattleId.
        /// </summary>
        public WeeklyClanBossStep Start() => new(
            "start", Target, StageId, Heroes, default);
        public WeeklyClanBossStep Save() => new(
            "save", Target, StageId, Heroes, BattleId);
    }

    private sealed class Visit(
        IClient client, string path, WeeklyClanBossApproval approval, int questId,
        Func<bool> paused, Action<int> delay, TextWriter log)
    {
        public int Run()
        {
            // Ticks of the next UTC midnight; a saved attempt whose DeadlineTicks equals this
            // value belongs to the current day.
            var resetTicks = client.UtcNow.Date.AddDays(1).Ticks;
            var attempt = ReadAttempt();
            var views = client.Views();
            // A result already settled by this same process is only closed out, leaving any boss
            // screen that is still open.
            if (attempt is { Resolved: true } && !AtBastion(views) &&
                attempt.ProcessStartedUtc == client.StartedUtc)
                return Leave(attempt, views, "credited", "Weekly clan boss result is already settled.");

            if (attempt?.Target.DeadlineTicks == resetTicks)
            {
                if (!attempt.Resolved)
                {
                    // A same-day unfinished attempt must match the current quest, preset and
                    // difficulty, or the run holds rather than mixing two approvals.
                    if (attempt.Target.QuestId != questId ||
                        attempt.Target.PresetId != approval.PresetId ||
                        attempt.Target.Difficulty != approval.Difficulty)
                        return Report(log, "held",
                            "The saved weekly clan boss attempt uses a different quest or approval.");
                    // Once a save was requested, only reconciling is allowed, because starting
                    // again could spend a second key.
                    if (attempt.SaveRequested) return Reconcile(attempt);
                    // A battle started by an earlier game process cannot be traced in this one, so
                    // it is held.
                    if (attempt.ProcessStartedUtc != client.StartedUtc && attempt.StageId > 0)
                        return Report(log, "held",
                            "The original Raid process ended with an unverified weekly clan boss battle.");
                    // bind is false: a resumed start must already have a captured battle id.
                    if (attempt.StageId > 0) return Follow(attempt, false);
                    // A record from this process that never got a start only needs its open
                    // screens closed.
                    if (!AtBastion(views) && attempt.ProcessStartedUtc == client.StartedUtc)
                        return Leave(attempt, views, "noop",
                            "Returned after an unsubmitted weekly clan boss visit.");
                }
                else if (attempt.Target.QuestId == questId)
                    return Report(log, "noop", "This weekly clan boss quest is already settled.");
            }

            // Recover mode only resumes; with no matching unfinished record there is nothing to
            // do.
            if (approval.Recover)
                return Report(log, "noop", "There is no matching weekly clan boss reservation to recover.");
            if (!AtBastion(views))
                return Report(log, "blocked", "The weekly clan boss visit waits for Bastion.");
            var now = client.UtcNow;
            // Select returns null when the key, difficulty, refresh or open quest does not allow a
            // battle.
            var target = WeeklyClanBoss.Select(
                client.AccountId, approval.Kind, approval.Rule(),
                client.Model(), client.Quests(), questId, now);
            if (target is null)
                return Report(log, "noop",
                    "The key, difficulty, refresh or open quest is unavailable.");
            attempt = new(target, client.StartedUtc);
            // The attempt is saved before any step is sent, so a crash leaves a record the next
            // run can recognize.
            Write(attempt);

            try
            {
                if (paused())
                    return Report(log, "noop", "Paused before opening the clan boss list.");
                client.Submit(new(
                    "open-list", target, 0, "", default));
                // Each WaitFor of 40 polls at 250 ms waits at most about 10 seconds.
                if (WaitFor(
                    view => view.ListEnemyType == (int)target.Kind, 40) is null || paused())
                    return Leave(attempt, client.Views(), "blocked",
                        "Raid did not show the expected clan boss list.");
                client.Submit(new(
                    "open-team", target, 0, "", default));
                if (WaitFor(
                    view => view.Squad is { } squad &&
                        squad.Kind == target.Kind &&
                        squad.Difficulty == target.Difficulty,
                    40) is null || paused())
                    return Leave(attempt, client.Views(), "blocked",
                        "Raid did not show the approved clan boss difficulty.");
                client.Submit(new(
                    "prepare", target, 0, "", default));
                // The squad must show the approved preset before it is checked for eligibility
                // against a fresh model.
                var ready = WaitFor(view => view.Squad?.PresetId == target.PresetId, 40);
                if (ready?.Squad is not { } prepared ||
                    !WeeklyClanBoss.SquadApproved(target, prepared, client.Model()) ||
                    paused())
                    return Leave(attempt, client.Views(), "blocked",
                        "The approved preset did not produce an eligible full squad.");
                try
                {
                    client.PrepareGear(prepared);
                }
                catch (ChannelException error) when (
                    error.Code == "NAV_PRECONDITION_UNMET")
                {
                    return Leave(attempt, client.Views(), "blocked", error.Message);
                }
                // Stage and heroes are saved before the start is sent, so if the process dies
                // after sending, the next run follows this battle instead of starting another.
                var started = attempt with
                {
                    StageId = prepared.StageId,
                    Heroes = WeeklyClanBoss.EncodeHeroes(prepared.Heroes),
                };
                Write(started);
                if (paused())
                {
                    // Pausing here writes back the record without a stage, so the next run treats
                    // the start as never sent.
                    Write(attempt);
                    return Report(log, "noop", "Paused before starting the clan boss battle.");
                }
                try
                {
                    // A refused precondition is known not to have started anything, so the stage
                    // is rolled back; any other listed error may have reached the game, so it is
                    // only logged and the battle is followed.
                    client.Submit(started.Start());
                }
                catch (ChannelException error) when (
                    error.Code == "NAV_PRECONDITION_UNMET")
                {
                    Write(attempt);
                    return Leave(attempt, client.Views(), "blocked", error.Message);
                }
                catch (Exception error) when (Unavailable(error))
                {
                    log.WriteLine("The weekly clan boss start is uncertain. " + error.Message);
                }
                return Follow(started, true);
            }
            catch (Exception error) when (Unavailable(error))
            {
                return Report(log, "held", error.Message);
            }
        }

        /// <summary>
        /// bind is true only right after this run sent the start; a resumed attempt without a
        /// captured BattleId cannot be linked to a battle safely.
        /// </summary>
        private int Follow(Attempt attempt, bool bind)
        {
            if (attempt.BattleId == default && !bind)
            {
                var view = client.Views();
                // While a battle or result is on screen it is left alone; otherwise the boss
                // screens are closed.
                return view.ActiveBattle is not null || view.Finish is not null
                    ? Report(log, "held",
                        "The previous weekly clan boss start has no captured battle ID.")
                    : Leave(attempt, view, "held",
                        "The previous weekly clan boss start has no captured battle ID.");
            }
            var target = attempt.Start();
            try
            {
                // Up to 1320 polls at 500 ms, about 11 minutes, unless paused.
                for (var poll = 0; poll < 1320 && !paused(); poll++)
                {
                    // A discarded sample yields null, and that poll simply sees nothing.
                    var view = ReadViews();
                    var active = view?.ActiveBattle;
                    if (active is not null)
                    {
                        // A battle with a different target, or a different id than the one already
                        // captured, stops the run.
                        if (!WeeklyClanBoss.Matches(target, active) ||
                            attempt.BattleId != default && attempt.BattleId != active.BattleId)
                            return Report(log, "held",
                                "The active battle differs from the saved clan boss target.");
                        if (attempt.BattleId == default)
                        {
                            // The first matching battle id is saved at once, so a later run can
                            // match the result to it.
                            attempt = attempt with { BattleId = active.BattleId };
                            Write(attempt);
                        }
                    }
                    var result = view?.Finish;
                    if (result is not null)
                    {
                        if (attempt.BattleId != result.BattleId ||
                            !WeeklyClanBoss.Matches(target, result))
                            return Report(log, "held",
                                "The visible weekly clan boss result has no matching captured battle ID.");
                        if (paused())
                            break;
                        // SaveRequested is saved before the save is sent; if a pause lands in
                        // between, the earlier record is restored.
                        var saving = attempt with { SaveRequested = true };
                        Write(saving);
                        if (paused())
                        {
                            Write(attempt);
                            break;
                        }
                        try
                        {
                            // A refused save rolls back the flag; an uncertain one is still
                            // reconciled, because the save may have been applied.
                            client.Submit(saving.Save());
                        }
                        catch (ChannelException error) when (
                            error.Code == "NAV_PRECONDITION_UNMET")
                        {
                            Write(attempt);
                            return Report(log, "held",
                                "Raid refused Save Result before dispatch. " + error.Message);
                        }
                        catch (Exception error) when (Unavailable(error))
                        {
                            log.WriteLine(
                                "The weekly clan boss save is uncertain. " + error.Message);
                        }
                        return Reconcile(saving);
                    }
                    // After about 15 seconds, being back at the base screen with no battle means
                    // the start did not take.
                    if (poll >= 30 && view is not null && AtBastion(view))
                        return Report(log, "held",
                            "The clan boss start left no visible owned battle.");
                    // After about 30 seconds with no captured id, the squad still open and no
                    // battle or finish context, the start is treated as not taken and the screens
                    // are closed.
                    if (poll >= 60 && attempt.BattleId == default &&
                        view?.Squad is not null && !view.Contexts.Any(
                            name => name is "BattleLoadingDialogContext" or
                                "ClientBattleViewContext" or "BattleHUDContext" or
                                "QuickBattleFinishHydraOverlayContext" or
                                "QuickBattleFinishChimeraOverlayContext"))
                        return Leave(attempt, view, "held",
                            "The clan boss start left the squad open without a captured battle.");
                    delay(500);
                }
            }
            catch (Exception error) when (Unavailable(error))
            {
                return Report(log, "held", error.Message);
            }
            // Reached when a pause or the poll limit ends the loop before any result was seen.
            return Report(log, "held", "The saved weekly clan boss battle awaits a matching result.");
        }

        private int Reconcile(Attempt attempt)
        {
            // Up to 40 checks at 500 ms, about 20 seconds; a discarded sample is retried, and any
            // other exception leaves the method.
            for (var poll = 0; poll < 40; poll++)
            {
                try
                {
                    if (WeeklyClanBoss.Credited(
                        attempt.Save(), client.Model(), client.Quests(), client.UtcNow))
                    {
                        // Resolved is saved before leaving, so later runs on the same day stop
                        // early.
                        var credited = attempt with { Resolved = true };
                        Write(credited);
                        return Leave(
                            credited, client.Views(), "credited",
                            $"{attempt.Target.Kind} difficulty {attempt.Target.Difficulty} spent one key and credited quest {questId}.");
                    }
                }
                catch (IOException error) when (error.Message ==
                    "Game state changed during the sample; discarded. Take a fresh sample.")
                {
                }
                delay(500);
            }
            return Report(log, "held",
                "The saved result awaits the exact weekly key debit and 1/1 quest readback.");
        }

        private int Leave(Attempt attempt, WeeklyClanBossViews views, string state, string detail)
        {
            // Leave is sent only while the screen still shows this target's list or squad; a
            // failed send is logged and the status is unchanged.
            if (!paused() && (views.ListEnemyType == (int)attempt.Target.Kind ||
                views.Squad is { } squad && squad.Kind == attempt.Target.Kind &&
                squad.Difficulty == attempt.Target.Difficulty))
            {
                try
                {
                    client.Submit(new("leave", attempt.Target, 0, "", default));
                }
                catch (Exception error) when (Unavailable(error))
                {
                    log.WriteLine("Clan boss return is pending. " + error.Message);
                }
            }
            return Report(log, state, detail);
        }

        private Attempt? ReadAttempt()
        {
            if (!File.Exists(path)) return null;
            var value = JsonSerializer.Deserialize<Attempt>(
                File.ReadAllBytes(path), ActivityJson.StrictCamelCase);
            // A record is rejected when it belongs to another account or kind, has a non-UTC or
            // empty process time, or has a deadline past the next reset. It is also rejected when
            // it carries heroes or a battle id without a stage, has an invalid start or save step,
            // or is resolved without a save.
            if (value?.Target is not { } target || !target.Valid ||
                target.AccountId != client.AccountId || target.Kind != approval.Kind ||
                value.ProcessStartedUtc.Kind != DateTimeKind.Utc ||
                value.ProcessStartedUtc == default ||
                target.DeadlineTicks > client.UtcNow.Date.AddDays(1).Ticks ||
                value.StageId == 0 && (value.Heroes != "" ||
                    value.BattleId != default) ||
                value.StageId != 0 && !value.Start().Valid ||
                value.SaveRequested && !value.Save().Valid ||
                value.Resolved && !value.SaveRequested)
                throw new IOException("The saved weekly clan boss attempt is invalid.");
            return value;
        }

        private void Write(Attempt attempt)
        {
            var temporary = path + ".tmp";
            // The JSON is written to a temporary file and then moved over the journal, so a reader
            // sees either the old record or the new one.
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
                attempt, ActivityJson.StrictCamelCase));
            File.Move(temporary, path, true);
        }

        private WeeklyClanBossViews? ReadViews()
        {
            // Only the discarded-sample IOException becomes null; other read errors go to the
            // caller.
            try { return client.Views(); }
            catch (IOException error) when (error.Message ==
                "Game state changed during the sample; discarded. Take a fresh sample.")
            {
                return null;
            }
        }

        private WeeklyClanBossViews? WaitFor(
            Func<WeeklyClanBossViews, bool> ready, int attempts)
        {
            // Returns the first view that passes the test, or null when the polls run out or a
            // pause is seen.
            for (var poll = 0; poll < attempts && !paused(); poll++)
            {
                var view = ReadViews();
                if (view is not null && ready(view)) return view;
                delay(250);
            }
            return null;
        }

        /// <summary>
        /// The base screen means VillageContext is present, no boss list, squad, battle or result
        /// is shown, and no battle or finish overlay context is open.
        /// </summary>
        private static bool AtBastion(WeeklyClanBossViews view) =>
            view.Contexts.Contains("VillageContext") && view is
            {
                Squad: null,
                Finish: null,
                ActiveBattle: null,
                ListEnemyType: null,
            } && !view.Contexts.Any(
                name => name is "BattleHUDContext" or "ClientBattleViewContext" or
                    "BattleLoadingDialogContext" or
                    "QuickBattleFinishHydraOverlayContext" or
                    "QuickBattleFinishChimeraOverlayContext");
    }

}
