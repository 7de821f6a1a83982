/*
 * Runs a bounded Classic Arena farming loop against a live game client and then confirms a return
 * to Bastion, or prints the current arena state once. IdentityGate reads the client's process
 * start time a single time and builds readers that compare each later snapshot with that start
 * time, the given account id and the pinned build digest. Run passes those checks, an engine
 * channel, the history store and the refill ledger into ClassicArenaFarming.Run, then confirms
 * Bastion through ReturnToBastion. On a refusal it tries a cleanup and rethrows. RunCli loads
 * saved per-account rules and either inspects once or delegates to Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public static partial class ClassicArenaCli
{
    /// <summary>
    /// Returns four closures that share the start time captured at creation: a polled raw reader, a
    /// validating action, a live arrival classifier and a validating reader. Creating the gate
    /// already performs one read, so it throws IOException when the client is gone or reports no
    /// start time.
    /// </summary>
    static (Func<ClientObservation> Read, Action Validate,
        Func<GameReadback.State> ReadLive, Func<ClientObservation> ReadValidated) IdentityGate(
        int pid, long accountId, Action<string> log)
    {
        var source = ActionSources.For(pid);
        ClientObservation Serve()
        {
            SnapshotRouter.SnapshotOutcome outcome = source.Serve();
            // A Gone outcome and a missing snapshot both become IOException, so no caller ever
            // receives a null observation.
            SnapshotRouter.ServeSnapshot claimed = (outcome.Gone ? null : outcome.Snapshot)
                ?? throw new IOException("Client unavailable.");
            return claimed.State;
        }
        // Ordinary reads go through SnapshotPoll.Read with the log, while Live below calls Serve
        // directly.
        Func<ClientObservation> read = () => SnapshotPoll.Read(Serve, log);
        // Only the start time is taken from the client; the account id and digest baselines come
        // from the parameter and ActionBuild.
        DateTime started = read().StartedUtc ?? throw new IOException("Client process identity unavailable.");
        void SameIdentity(ClientObservation observation)
        {
            // Every condition must hold, and a status other than candidate-state-validated also
            // fails. The message marks each part as unchanged or changed, with "unread" when the
            // account block is missing, so one message shows which part differed.
            if (observation.Status != "candidate-state-validated" ||
                observation.StartedUtc != started ||
                observation.Account?.AccountId != accountId ||
                observation.GameAssemblySha256 != ActionBuild.PinnedDigest)
                throw new IOException(
                    $"Classic Arena account, process or build identity is unavailable or changed " +
                    $"(status {observation.Status}; " +
                    $"process start {(observation.StartedUtc == started ? "unchanged" : "changed")}; " +
                    $"account {(observation.Account is null ? "unread" : observation.Account.AccountId == accountId ? "unchanged" : "changed")}; " +
                    $"build digest {(observation.GameAssemblySha256 == ActionBuild.PinnedDigest ? "unchanged" : "changed")}).");
        }
        ClientObservation ReadValidated()
        {
            ClientObservation observation = read();
            SameIdentity(observation);
            return observation;
        }
        // Fails closed on exit or identity change.
        GameReadback.State Live()
        {
            ClientObservation state = Serve();
            // This first test only fires on values that are present and differ, returning Waiting;
            // absent values fall through to the later checks.
            if (state.StartedUtc is DateTime start && start != started ||
                state.Account is { } account && account.AccountId != accountId ||
                state.GameAssemblySha256 is { } digest && digest != ActionBuild.PinnedDigest)
                return GameReadback.State.Waiting;
            // A transient snapshot gives Conflict rather than Waiting.
            if (SnapshotPoll.IsTransient(state)) return GameReadback.State.Conflict;
            // Present values have already matched here, so this catches a non-validated status or
            // a missing start time, account or digest.
            if (state.Status != "candidate-state-validated" ||
                state.StartedUtc != started ||
                state.Account?.AccountId != accountId ||
                state.GameAssemblySha256 != ActionBuild.PinnedDigest)
                return GameReadback.State.Waiting;
            // A failed or missing view list gives Conflict, which is not the same as Pending.
            if (state.ViewsError is not null || state.Views is null)
                return GameReadback.State.Conflict;
            bool village = state.Views.Any(view =>
                view is { ContextClass: "VillageContext", State: 1, Visibility: 1 });
            bool hud = state.Views.Any(view =>
                view is { ContextClass: "VillageHUDContext", State: 1, Visibility: 1 });
            // Success needs both a VillageContext and a VillageHUDContext view with State 1 and
            // Visibility 1; for example, a visible village with a HUD at state 0 gives Pending.
            return village && hud ? GameReadback.State.Success : GameReadback.State.Pending;
        }
        // Validate discards the observation that ReadValidated returns and keeps only its throwing
        // behaviour.
        return (read, () => ReadValidated(), Live, ReadValidated);
    }

    /// <summary>
    /// Requests Bastion unless the client is already there, then polls up to 40 times for
    /// confirmation. When it is already in Bastion and no readArrival is given, it returns at once.
    /// When readArrival is given, arrival is still confirmed against the live views.
    /// </summary>
    internal static void ReturnToBastion(Func<ClassicArenaFarming.State> inspect,
        Func<ClassicArenaFarming.State> bastion, Action validate, Action closePopups,
        Action delay = null, Func<GameReadback.State> readArrival = null, Func<bool> cancelled = null,
        Action<string> log = null)
    {
        if (cancelled != null && cancelled()) return;
        bool already = inspect().StateName == "bastion";
        if (already && readArrival == null) return;
        if (!already)
        {
            // Identity is checked both before and after closing popups, so the bastion step is
            // only requested against a client that still matches once cleanup has run.
            validate();
            closePopups();
            if (cancelled != null && cancelled()) return;
            validate();
            log?.Invoke("classic-arena-navigation: bastion return requested");
            // Only an ambiguous outcome that keeps the channel open is swallowed; any other
            // failure propagates.
            try { bastion(); }
            catch (ChannelException exception) when (exception.Code == "STEP_OUTCOME_AMBIGUOUS" &&
                                                     !exception.ClosesChannel)
            {
                // The arrival confirmation below decides whether Bastion was actually reached.
                log?.Invoke($"Classic Arena Bastion receipt was uncertain: {exception.Message}");
            }
        }
        // Cancellation reaches the wait only when the client was already in Bastion; after a
        // requested move the wait ignores it.
        GameReadback.State arrived = GameReadback.Wait("classic-arena-bastion",
            () =>
            {
                // A non-Success result from readArrival is returned as it stands; inspect is
                // consulted only after live Success, so the views and the step state must agree.
                // Without readArrival, validate runs on every poll and throws on any identity
                // change.
                if (readArrival != null)
                {
                    GameReadback.State observed = readArrival();
                    if (observed != GameReadback.State.Success) return observed;
                }
                else validate();
                // An inspect step that did not execute counts as Conflict instead of failing the
                // wait.
                try { return inspect().StateName == "bastion" ? GameReadback.State.Success : GameReadback.State.Pending; }
                catch (StepNotExecutedException pending) when (pending.Step == "inspect")
                {
                    return GameReadback.State.Conflict;  // keep polling
                }
            }, 40, GameReadback.DefaultIntervalMs, already ? cancelled : null, log, delay);
        // Cancelled is accepted as well; any other result throws a non-closing
        // STEP_OUTCOME_AMBIGUOUS.
        if (arrived != GameReadback.State.Success && arrived != GameReadback.State.Cancelled)
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                $"Classic Arena finished, but return to Bastion was not confirmed ({arrived}).", false);
    }

    // Restores Bastion after a refusal only from the list screen, or from the selected-team screen
    // after a cancelled Start. A cleanup exception is logged; the refusal outcome is preserved.
    internal static void TryReturnToBastionAfterRefusal(Func<ClassicArenaFarming.State> inspect,
        Func<ClassicArenaFarming.State> bastion, Action validate, Action closePopups, Action delay,
        bool startCancelled, Func<GameReadback.State> readArrival = null, Func<bool> cancelled = null,
        Action<string> log = null)
    {
        try
        {
            string screen = inspect().StateName;
            // For example, a "selected" screen with startCancelled false is left as it is, and no
            // cleanup runs.
            if (screen == "list" || (startCancelled && screen == "selected"))
                ReturnToBastion(inspect, bastion, validate, closePopups, delay, readArrival, cancelled, log);
        }
        catch (Exception exception)
        {
            // The message goes to stderr and the method returns normally, so the caller's rethrow
            // still carries the original refusal.
            Console.Error.WriteLine("Classic Arena: Bastion cleanup after refusal could not be verified. " +
                                    exception.Message);
        }
    }

    /// <summary>
    /// One bounded farm loop with the given rules: one token per fight, inbox refills as the rules
    /// allow, the squad's preset and gear before each fight, and a confirmed return to Bastion at
    /// the end. The history directory is IXLERIX_CLASSIC_ARENA_HISTORY.
    /// </summary>
    public static int Run(int pid, long accountId, ClassicArenaPolicy policy,
        long[]? excludedOpponentIds, ArenaSquadAssignment? squad)
    {
        try
        {
            // RunCli sets this variable before it calls Run; direct callers must supply it
            // themselves.
            string historyRoot = Environment.GetEnvironmentVariable("IXLERIX_CLASSIC_ARENA_HISTORY")
                ?? throw new IOException("The Classic Arena history directory must be supplied by the desktop owner (IXLERIX_CLASSIC_ARENA_HISTORY); no fight runs without it.");
            // The policy is checked before any client read or history access.
            policy.Validate();
            var history = new ClassicArenaHistory(historyRoot, accountId);
            var refills = new ArenaInboxRefills.Ledger(historyRoot, accountId);
            var identity = IdentityGate(pid, accountId, Console.WriteLine);
            // Identity is confirmed before the engine channel is opened.
            identity.Validate();
            using EngineChannel channel = EngineChannel.Open(pid);
            // Popup closing receives identity.Validate as a callback and checks identity through
            // it.
            Action closePopups = () => channel.CloseOfferPopups(identity.Validate, Console.WriteLine);
            Action delay = () => Thread.Sleep(500);
            Func<bool> paused = () => ActionPause.Requested(accountId);
            // Every arena step carries the policy's opponent power cap and avoided champion ids.
            ClassicArenaFarming.State Step(string step, long opponentId) =>
                channel.ClassicArenaStep(step, opponentId, policy.MaxOpponentTeamPower, policy.AvoidChampionIds);
            Func<ClassicArenaFarming.State> inspect = () => Step("inspect", 0);
            Func<ClassicArenaFarming.State> bastion = () => Step("bastion", 0);
            bool yielded;
            try
            {
                // Gear preparation is wired only when the squad has members, and preset reading
                // only when PresetId is positive. A HigherPower quest gets an empty preset list;
                // other quests get the policy's advanced presets, or an empty list when those are
                // null.
                yielded = ClassicArenaFarming.Run(accountId, policy,
                    () => identity.ReadValidated().Arena?.Classic,
                    Step, identity.Validate, history.Read, history.Append, delay, Console.WriteLine,
                    tryRefill: () => ArenaInboxRefills.TryRefill(policy,
                        () => channel.ArenaInboxStep(accountId, "inspect"),
                        (item, resetId) => channel.ArenaInboxStep(accountId, "claim", item, resetId),
                        identity.Validate, refills, delay, Console.WriteLine),
                    clearPopups: closePopups,
                    excludedOpponentIds: excludedOpponentIds,
                    shouldPause: paused,
                    prepareGear: squad is { Members.Length: > 0 }
                        ? () => ArenaSquadGear.PrepareActiveArenaTeam(pid, accountId, EngineChannel.ClassicArenaTarget,
                            squad, channel, identity.ReadValidated, identity.Validate, Console.WriteLine)
                        : null,
                    readAdvanced: () => ArenaAdvancedRead.TryRead(identity.ReadValidated()),
                    prepareAdvanced: (quest, opponentId) => channel.ClassicArenaStep("quest-team", opponentId,
                        policy.MaxOpponentTeamPower, policy.AvoidChampionIds,
                        new ClassicArenaObjectives.Target(accountId, quest.PrototypeId, quest.QuestId, quest.DeadlineUtc,
                            quest.PrototypeId == ClassicArenaObjectives.HigherPower ? [] : policy.AdvancedPresetIds ?? [])),
                    readMaterials: () => ClassicArenaObjectives.ReadMaterials(identity.ReadValidated().Quests, DateTime.UtcNow),
                    preparePreset: squad is { PresetId: > 0 }
                        ? () => channel.SquadGearReadTeam(accountId, EngineChannel.ClassicArenaTarget, 0, squad.PresetId)
                        : null);
            }
            catch (Exception exception) when (exception is IOException or
                ChannelException { ClosesChannel: false })
            {
                // A start step that did not execute sets startCancelled, which also allows cleanup
                // from the selected-team screen.
                TryReturnToBastionAfterRefusal(inspect, bastion, identity.Validate, closePopups, delay,
                    exception is StepNotExecutedException { Step: "start" }, identity.ReadLive, paused, Console.WriteLine);
                // The rethrow lets the outer filters map the refusal to an exit code after
                // cleanup.
                throw;
            }
            // A normal finish must confirm Bastion; an unconfirmed return throws
            // STEP_OUTCOME_AMBIGUOUS, which the last catch maps to exit code 1.
            ReturnToBastion(inspect, bastion, identity.Validate, closePopups, delay, identity.ReadLive, paused,
                Console.WriteLine);
            Console.WriteLine($"classic-arena: finished{(yielded ? "; yielded after an inbox refill" : "")}");
            return 0;
        }
        catch (Exception exception) when (exception is StepNotExecutedException or
            ChannelException { Code: "NAV_PRECONDITION_UNMET" })
        {
            // A ChannelException supplies its own code; any other exception uses the fixed code.
            // Either way, exit code 3 comes with a failure outcome on stdout.
            string code = exception is ChannelException channelFailure ? channelFailure.Code : "CLASSIC_ARENA_NOT_EXECUTED";
            Console.Error.WriteLine(code + ": " + exception.Message);
            Console.WriteLine(DesktopActionOutcome.Failure("classic-arena-farm", code, exception.Message));
            return 3;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException or ChannelException or
                                          FormatException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The remaining listed failures give exit code 1 with a stderr line only. The filters
            // are tested in order, so a refusal never reaches this branch.
            Console.Error.WriteLine("CLASSIC_ARENA_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// The history root falls back to artifacts/classic-arena under the working directory, and the
    /// rules are read from "&lt;accountId&gt;.settings.json" inside it.
    /// </summary>
    public static int RunCli(int pid, long accountId, bool inspectOnly)
    {
        try
        {
            string historyRoot = Environment.GetEnvironmentVariable("IXLERIX_CLASSIC_ARENA_HISTORY") ??
                                 Path.Combine(Directory.GetCurrentDirectory(), "artifacts", "classic-arena");
            string path = Path.Combine(historyRoot, accountId + ".settings.json");
            if (!File.Exists(path)) throw new IOException($"No saved Classic Arena rules for account {accountId} under {historyRoot}; save them in Areas first.");
            using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(path));
            ClassicArenaPolicy policy = ClassicArenaPolicy.Parse(settings.RootElement);
            var identity = IdentityGate(pid, accountId, Console.WriteLine);
            identity.Validate();
            // Inspect mode runs one inspect step and prints it without touching history, refills
            // or navigation.
            if (inspectOnly)
            {
                using EngineChannel inspectChannel = EngineChannel.Open(pid);
                ClassicArenaFarming.State state = inspectChannel.ClassicArenaStep(
                    "inspect", 0, policy.MaxOpponentTeamPower, policy.AvoidChampionIds);
                Console.WriteLine(
                    $"classic-arena: state={state.StateName} tokens={state.Tokens} battle={state.BattleId} " +
                    $"opponent={state.OpponentId} result={state.Result} " +
                    $"maxPower={policy.MaxOpponentTeamPower} refills={(policy.UseExpiringInboxRefills ? "enabled" : "disabled")} " +
                    $"limit={policy.BattleLimit}");
                return 0;
            }
            // This makes the fallback root visible to Run's required lookup; the change lasts for
            // the rest of the process.
            Environment.SetEnvironmentVariable("IXLERIX_CLASSIC_ARENA_HISTORY", historyRoot);
            // The CLI path runs with no excluded opponents and no squad, so gear and preset
            // preparation are skipped.
            return Run(pid, accountId, policy, null, null);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException or ChannelException or
                                          FormatException or InvalidOperationException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("CLASSIC_ARENA_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }
}
