/*
 * Runs dungeon replays and the daily potion mix against a running game process, as command-line
 * inspections and as one desktop-action visit. Inspect and InspectPotions print a JSON preview of
 * what a visit would do. Run checks the journal, policy, pause flag and session, holds the journal
 * lock, then lets a Visit mix a potion and replay at most one battle. Visit keeps an in-memory
 * copy of the journal rows and rewrites the whole list after every change. Client wraps each
 * memory read in a same-process check and confirms identity before each command. Failures of the
 * listed kinds become exit 1 for inspections and a "blocked" report for Run.
 */
using System.Diagnostics;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Replays one configured, already passed dungeon stage per visit and mixes the day's potion, each
/// journaled under the account's dungeon replay root before its command is sent. Observed counters,
/// stocks and quests alone settle and credit an attempt.
/// </summary>
internal static class DungeonReplayCli
{
    /// <summary>Per-account settings, battle and potion journals (DungeonReplayJournal).</summary>
    internal const string RootEnv = "IXLERIX_DUNGEON_REPLAY_ROOT";
    /// <summary>
    /// Limit for each screen transition awaited by WaitFor: the team view opening, the result
    /// closing, and the return to Bastion.
    /// </summary>
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Limit for a started battle to show its result before the visit reports held.
    /// </summary>
    private static readonly TimeSpan BattleTimeout = TimeSpan.FromMinutes(11);

    /// <summary>--dungeon-replay-inspect: the stage model, today's quests, the views and, with a
    /// root, the saved policy and the stage it would replay next. Exit 0, or 1 unavailable.</summary>
    internal static int Inspect(int pid, long accountId)
    {
        try
        {
            // Inspection passes null for the expected start time and the squads, which only a Run
            // visit supplies.
            using var client = new Client(pid, accountId, null, null);
            var model = client.Model();
            // Quest and view read failures are printed as error members instead of ending the
            // inspection; only IOException is caught here.
            IReadOnlyList<DungeonQuestProgress> quests = []; string? questsError = null;
            try { quests = client.Quests(); }
            catch (IOException error) { questsError = error.Message; }
            DungeonBattleViews? views = null; string? viewsError = null;
            try { views = client.Views(); }
            catch (IOException error) { viewsError = error.Message; }
            // Without the root variable the journal, policy and candidate are all null, and only
            // game state is shown.
            var journal = Journal(accountId);
            var policy = journal?.ReadPolicy();
            // The preview counts the saved journal's reservations as a visit would.
            var rows = journal?.Read() ?? [];
            var candidate = policy is null ? null : Select(model, policy, rows, quests, DateTime.UtcNow);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                model, quests, questsError, policy, candidate, views, viewsError,
            }, ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception error) when (Unavailable(error))
        {
            Console.Error.WriteLine("DUNGEON_REPLAY_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    /// <summary>--potion-mix-inspect: potion stocks and recipes, today's mix quest and, with a
    /// root, the saved policy, the mix it would submit and the journaled attempt.</summary>
    internal static int InspectPotions(int pid, long accountId)
    {
        try
        {
            using var client = new Client(pid, accountId, null, null);
            var potions = client.Potions();
            var quest = client.PotionQuest();
            var journal = Journal(accountId);
            var policy = journal?.ReadPolicy();
            // The first argument of PotionMix.Select is true only when the policy has a potion
            // mix.
            var candidate = policy is null ? null
                : PotionMix.Select(policy.PotionMix is not null, policy.PotionMix, quest, potions);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                potions, quest, policy = policy?.PotionMix, candidate, attempt = journal?.ReadPotion(),
            }, ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception error) when (Unavailable(error))
        {
            Console.Error.WriteLine("POTION_MIX_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    /// <summary>The launch-bound dungeon replay visit (desktop action dungeon-replay).</summary>
    internal static int Run(DesktopActionRequest request)
    {
        try
        {
            // An unset or empty root blocks the visit, which exits with 3.
            var journal = Journal(request.AccountId);
            if (journal is null)
                return Report("blocked", "No account-owned dungeon replay directory.");
            var policy = journal.ReadPolicy();
            // && binds before ||, so this is a noop when battles are disabled and there is no
            // potion mix, or when the account is paused.
            if (!policy.Enabled && policy.PotionMix is null || ActionPause.Requested(request.AccountId))
                return Report("noop", "Dungeon replay is disabled or the account is paused.");
            // The session variable must be a GUID in hyphenated D form and not all zeros; it
            // becomes the activation stamped on every attempt of this visit.
            if (!Guid.TryParseExact(Environment.GetEnvironmentVariable("ZENTATIA_SESSION"), "D", out var activation)
                || activation == Guid.Empty)
                return Report("blocked", "Dungeon replay requires an active desktop bot session.");
            // The journal lock is held for the whole visit, and the client is disposed before it.
            using var owner = journal.Acquire();
            // The client receives the launch's start time and squads, so reads and commands are
            // tied to that process.
            using var client = new Client(request.Pid, request.AccountId, request.StartedUtc, request.BattleSquads);
            var visit = new Visit(client, journal, activation);
            // The potion mix runs before any battle, and it also runs when battles are disabled.
            if (policy.PotionMix is not null)
                visit.MixPotion(policy.PotionMix);
            return policy.Enabled ? visit.Run() : Report("noop", "Dungeon replay battles are disabled.");
        }
        catch (Exception error) when (Unavailable(error))
        { return Report("blocked", error.Message); }
    }

    /// <summary>
    /// An unset or empty root variable gives no journal.
    /// </summary>
    private static DungeonReplayJournal? Journal(long accountId) =>
        Environment.GetEnvironmentVariable(RootEnv) is { Length: > 0 } root ? new(root, accountId) : null;

    /// <summary>
    /// Today's spend counts every started row that was not retired untouched; stages with an open
    /// attempt, or a refused start still waiting for its retry time, are held.
    /// </summary>
    private static DungeonReplayTarget? Select(DungeonBattleObservation model, DungeonReplayJournal.Policy policy,
        IReadOnlyList<DungeonReplayJournal.Attempt> rows, IReadOnlyList<DungeonQuestProgress> quests, DateTime now)
    {
        // Days are UTC midnights as ticks, the same form as each row's Day.
        var day = now.Date.Ticks;
        // Today's started rows count their energy unless retired without a proven debit: started
        // rows costing 8 (open), 8 (retired, no exact debit) and 10 (retired, exact debit) give
        // 18.
        var spent = rows.Where(row => row.Day == day && row.StartRequested && (!row.Retired || row.ExactDebit))
            .Sum(row => (long)row.Target.EnergyCost);
        // && binds first: a row holds its stage while it is started and unresolved, or on any day
        // while its RetryAt is still in the future.
        var held = rows.Where(row => row.StartRequested && !row.Settled && !row.Retired || row.RetryAt > now)
            .Select(row => row.Target.Stage.StageId).ToHashSet();
        return DungeonReplay.Select(model, policy.Enabled, policy.Stages, policy.EnergyReserve,
            policy.DailyEnergyLimit, spent, held, quests);
    }

    private static int Report(string state, string message)
    {
        Console.WriteLine("dungeon-replay: status=" + state + " " + message);
        // Only "blocked" exits 3; "noop", "held" and "settled" exit 0.
        return state == "blocked" ? 3 : 0;
    }

    /// <summary>
    /// Only these exception types count as the game or helper being unavailable; any other
    /// exception escapes the catch clauses that use this test.
    /// </summary>
    private static bool Unavailable(Exception error)
        => error is IOException or InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or ArgumentException or JsonException
            or ChannelException;

    /// <summary>
    /// The rows are read once when the Visit is built and day is fixed then, so a visit that spans
    /// UTC midnight keeps its starting day.
    /// </summary>
    private sealed class Visit(Client client, DungeonReplayJournal journal, Guid activation)
    {
        private readonly long day = DateTime.UtcNow.Date.Ticks;
        private readonly List<DungeonReplayJournal.Attempt> rows = journal.Read();

        /// <summary>
        /// At most one mix per quest day. An unresolved journaled mix is read back instead of a new
        /// one; a new one is journaled before its submit.
        /// </summary>
        public void MixPotion(PotionMixPolicy policy)
        {
            var saved = journal.ReadPotion();
            // A quest day ends at the next UTC midnight, and a saved attempt belongs to today when
            // its quest deadline equals that.
            var deadline = DateTime.UtcNow.Date.AddDays(1);
            // An unresolved attempt of today gets a single readback and no new submit.
            if (saved is { State: PotionMixSettlement.None } && saved.Target.Quest.DeadlineUtc == deadline)
            {
                Settle(saved, wait: false);
                return;
            }
            // Any other saved state for today, including NotSubmitted, ends the mix for the day.
            if (saved?.Target.Quest.DeadlineUtc == deadline) return;
            var target = PotionMix.Select(true, policy, client.PotionQuest(), client.Potions());
            // The pause flag is checked after selection, before anything is journaled.
            if (target is null || ActionPause.Requested(client.AccountId)) return;
            var attempt = new DungeonReplayJournal.PotionAttempt(client.AccountId, Guid.NewGuid(), activation,
                client.StartedUtc, target);
            // The attempt is journaled in state None before its submit, so a crash leaves it for
            // the readback branch.
            journal.WritePotion(attempt);
            try
            {
                // A reply other than submitted leaves the journaled attempt in None, so the next
                // visit reads it back.
                if (client.PotionStep(PotionStep(attempt, "submit")).State != "submitted")
                {
                    Console.WriteLine("potion-mix: status=held another mix is in flight; the attempt awaits readback.");
                    return;
                }
            }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            {
                // A refused submit is recorded as NotSubmitted, so the deadline check stops
                // further mixes today.
                journal.WritePotion(attempt with { State = PotionMixSettlement.NotSubmitted });
                Console.WriteLine("potion-mix: status=refused " + error.Message);
                return;
            }
            Settle(attempt, wait: true);
        }

        private void Settle(DungeonReplayJournal.PotionAttempt attempt, bool wait)
        {
            // fresh is true only for an attempt submitted by this activation against this process
            // start; Reconcile receives it.
            var fresh = attempt.Activation == activation && attempt.ProcessStart == client.StartedUtc;
            // Up to 20 readbacks 250 ms apart; a pending command is never resolved from a guess.
            for (var poll = 0; poll < (wait ? 20 : 1); poll++)
            {
                var state = client.PotionStep(PotionStep(attempt, "inspect")).State;
                // busy and pending keep polling; any other state is reconciled against stocks and
                // the quest.
                if (state is not ("busy" or "pending"))
                {
                    var settled = PotionMix.Reconcile(attempt.Target, client.Potions(), client.PotionQuest(), state, fresh);
                    // An Unverified result is not written, so the attempt stays None and is read
                    // back on a later visit.
                    if (settled != PotionMixSettlement.Unverified) journal.WritePotion(attempt with { State = settled });
                    Console.WriteLine($"potion-mix: status={settled} output={attempt.Target.Recipe.OutputId} quest={attempt.Target.Quest.Id}");
                    return;
                }
                if (wait) Thread.Sleep(250);
            }
            Console.WriteLine("potion-mix: status=held the mix outcome awaits readback.");
        }

        /// <summary>
        /// Submit and inspect carry the same members, including the attempt id, and differ only in
        /// the step name.
        /// </summary>
        private static PotionMixStep PotionStep(DungeonReplayJournal.PotionAttempt attempt, string step) => new(step,
            attempt.AccountId, attempt.Target.Quest.Id, attempt.Target.Quest.DeadlineUtc.Ticks, attempt.Target.Recipe.OutputId,
            attempt.Target.Ingredients, attempt.Target.Output, attempt.Target.Silver, attempt.Id);

        public int Run()
        {
            // As for the Crypts: a visible result first, then an open team screen, then location,
            // then the journal, and only then a new battle.
            var initial = client.Views();
            if (initial.Finish is { } visible)
            {
                // A result is owned by the row with its battle id, or by a started, unresolved,
                // unfinished row of this process on the same stage; Take(2) is enough to tell one
                // owner from several.
                var owned = rows.Where(row => row.Finish?.BattleId == visible.BattleId
                    || (row.StartRequested && !row.Settled && !row.Retired && row.Finish is null
                        && row.ProcessStart == client.StartedUtc && row.Target.Stage.StageId == visible.StageId))
                    .Take(2).ToArray();
                return owned.Length != 1
                    ? Report("blocked", "The visible dungeon result has no unique owned reservation.")
                    : Finish(owned[0], visible);
            }
            // An open team screen must belong to the latest unresolved row of this process for
            // that stage.
            if (initial.TeamStageId is { } teamStage)
            {
                var open = rows.LastOrDefault(row => row.ProcessStart == client.StartedUtc
                    && row.Target.Stage.StageId == teamStage && !row.Settled && !row.Retired);
                if (open is null)
                    return Report("blocked", "The visible dungeon squad is not part of a recorded attempt.");
                client.Submit(Step(open, "leave"));
                // A started row may already have spent energy, so it stays and keeps holding the
                // stage; an unstarted one is dropped as spending nothing.
                if (open.StartRequested)
                    return Report("held", $"Left the team screen for stage {teamStage}. Its unverified attempt holds the stage.");
                rows.Remove(open); journal.Write(rows);
                return Report("noop", $"Left the team screen for stage {teamStage} before starting a battle.");
            }
            // A new battle is started only from idle Bastion, with no team screen, result or
            // battle context.
            if (!AtBastion(initial))
                return Report("blocked", "The next dungeon battle waits for idle Bastion.");
            var model = client.Model();
            var now = DateTime.UtcNow;
            // Rows of another day, and unstarted rows past their retry time, reserve nothing.
            var changed = rows.RemoveAll(row => row.Day != day || !row.StartRequested && !(row.RetryAt > now)) > 0;
            for (var x = 0; x < rows.Count; x++)
            {
                var row = rows[x];
                // The Bastion check above proves that any pending return is complete.
                if (row.ReturnPending) { rows[x] = row = row with { ReturnPending = false }; changed = true; }
                if (!row.StartRequested || row.Settled || row.Retired) continue;
                // A finished row is settled once the stage counters in the model confirm its
                // result.
                if (row.Finish is { } finish && DungeonReplay.Settled(row.Target, client.AccountId, model, finish.Result))
                { rows[x] = row with { Settled = true }; changed = true; }
                // An attempt of an earlier launch can no longer be observed; it stays spent only
                // when its debit was proven.
                else if (row.ProcessStart != client.StartedUtc || row.Activation != activation)
                { rows[x] = row with { Retired = true }; changed = true; }
            }
            // All changes are written in a single journal write.
            if (changed) journal.Write(rows);
            var quests = client.Quests();
            // The policy is read again here rather than taken from Run.
            var target = Select(model, journal.ReadPolicy(), rows, quests, now);
            if (target is null)
                return Report("noop", "No configured passed stage fits the energy reserve and daily limit.");
            if (ActionPause.Requested(client.AccountId))
                return Report("noop", "Account paused before opening the dungeon.");
            // The quests read now are stored with the attempt, and Credit later compares against
            // them.
            return Start(new DungeonReplayJournal.Attempt(Guid.NewGuid(), activation, client.StartedUtc, day, target, quests));
        }

        private int Start(DungeonReplayJournal.Attempt attempt)
        {
            var stageId = attempt.Target.Stage.StageId;
            // The row is written before the open command, so a crash after navigation still leaves
            // a row for the team-screen branch to match.
            rows.Add(attempt); journal.Write(rows); client.CloseOffers();
            try
            {
                client.Submit(Step(attempt, "open"));
                // A team view that does not open throws IOException, which Run reports as blocked;
                // the unstarted row is dropped on a later visit.
                if (WaitFor(view => view.TeamStageId == stageId, NavigationTimeout) is null)
                    throw new IOException("The requested dungeon team view did not open.");
                // Squad preparation runs only when a squad is assigned for the stage's region.
                client.PrepareSquad(stageId)?.Invoke();
                attempt = attempt with { StartRequested = true };
                // StartRequested is journaled before the start command, so a crash after it counts
                // the energy as possibly spent.
                rows[rows.FindIndex(row => row.Id == attempt.Id)] = attempt; journal.Write(rows);
                client.Submit(Step(attempt, "start"));
            }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            {
                // A refusal spends nothing: the row stays unstarted and holds the stage for 15 min.
                rows[rows.FindIndex(row => row.Id == attempt.Id)] = attempt with
                { StartRequested = false, RetryAt = DateTime.UtcNow.AddMinutes(15) };
                journal.Write(rows);
                // After a refusal the team screen is left, so the next visit can start from
                // Bastion.
                client.Submit(Step(attempt, "leave"));
                return Report("noop", $"Raid refused stage {stageId}. {error.Message}");
            }
            var finished = WaitFor(view => view.Finish is not null, BattleTimeout);
            // The row is fetched again by id, so Finish sees the journaled StartRequested form.
            return finished?.Finish is { } visible
                ? Finish(rows.Single(row => row.Id == attempt.Id), visible)
                : Report("held", $"The dungeon battle on stage {stageId} started; its result was not observed in time.");
        }

        private int Finish(DungeonReplayJournal.Attempt attempt, DungeonBattleFinish visible)
        {
            var index = rows.FindIndex(row => row.Id == attempt.Id);
            // A stage mismatch, or a finish already recorded that differs from the one now
            // visible, holds instead of settling.
            if (visible.StageId != attempt.Target.Stage.StageId || attempt.Finish is { } seen && seen != visible)
                return Report("held", "The visible result disagrees with the reserved dungeon battle.");
            // This activation already sent a dismissal; sending it again could close another result.
            if (attempt.CloseActivation == activation)
                return Report("held", "The dungeon finish already has a dismissal request awaiting readback.");
            var debit = client.Model();
            attempt = attempt with
            {
                Finish = visible, CloseActivation = activation, ReturnPending = true,
                ExactDebit = attempt.ExactDebit || debit.Energy == attempt.Target.EnergyBefore - attempt.Target.EnergyCost,
            };
            // Journaling CloseActivation before the finish command stops this activation from
            // dismissing twice.
            rows[index] = attempt; journal.Write(rows);
            try { client.Submit(Step(attempt, "finish")); }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            { rows[index] = attempt with { CloseActivation = null }; journal.Write(rows); return Report("blocked", error.Message); }
            try
            {
                // Even when the dismissal is not seen, the finally block below still sends leave.
                if (WaitFor(view => view.Finish is null, NavigationTimeout) is null)
                    return Report("held", "The dungeon finish dismissal was unverified.");
                // Up to 12 reads 250 ms apart for the stage counters to show this result.
                for (var poll = 0; poll < 12; poll++)
                {
                    if (DungeonReplay.Settled(attempt.Target, client.AccountId, client.Model(), visible.Result))
                    {
                        rows[index] = attempt = rows[index] with { Settled = true }; journal.Write(rows);
                        // Result code 1 reads as Victory, 2 as Defeat, and any other code as Draw.
                        var result = visible.Result switch { 1 => "Victory", 2 => "Defeat", _ => "Draw" };
                        return Report("settled", $"Stage {visible.StageId} {result}, {attempt.Target.EnergyCost} energy used. Quest credit {Credit(attempt, visible)}.");
                    }
                    Thread.Sleep(250);
                }
                return Report("held", "The dungeon finish was observed, with the result counter still unverified.");
            }
            finally
            {
                // leave is always sent once the finish was submitted; ReturnPending is cleared
                // only after Bastion is seen, and otherwise the next visit's Bastion check clears
                // it.
                client.Submit(Step(attempt, "leave"));
                if (WaitFor(AtBastion, NavigationTimeout) is not null)
                { rows[index] = rows[index] with { ReturnPending = false }; journal.Write(rows); }
            }
        }

        /// <summary>The gear quest expects the dropped gear count, a threshold quest one victory.</summary>
        private string Credit(DungeonReplayJournal.Attempt attempt, DungeonBattleFinish finish)
        {
            // Only incomplete quests matching the stage count: the gear quest expects the dropped
            // gear count (none gives 0), and others expect 1 for a victory. Rows expecting 0 are
            // dropped, and a duplicate prototype id makes ToDictionary throw.
            var expected = attempt.Quests.Where(quest => !quest.Complete && DungeonReplay.Matches(quest.PrototypeId, attempt.Target.Stage))
                .Select(quest => (Quest: quest, Count: quest.PrototypeId == DungeonReplay.Gear ? finish.GearCount ?? 0 : finish.Result == 1 ? 1 : 0))
                .Where(row => row.Count > 0).ToDictionary(row => row.Quest.PrototypeId);
            if (expected.Count == 0) return "not applicable";
            var confirmed = new List<int>();
            // Quest state reaches the client shortly after the dismissal, not always in one read.
            for (var poll = 0; poll < 4 && expected.Count > 0; poll++)
            {
                foreach (var after in client.Quests())
                    if (expected.TryGetValue(after.PrototypeId, out var before) && DungeonReplay.Credits(before.Quest, after, before.Count))
                    { expected.Remove(after.PrototypeId); confirmed.Add(after.PrototypeId); }
                if (expected.Count > 0) Thread.Sleep(250);
            }
            // Groups with no ids are omitted, giving for example "confirmed 3, 7; unverified 9".
            return string.Join("; ", new[] { ("confirmed", (IEnumerable<int>)confirmed), ("unverified", expected.Keys) }
                .Where(group => group.Item2.Any()).Select(group => $"{group.Item1} {string.Join(", ", group.Item2.Order())}"));
        }

        /// <summary>
        /// open and start carry the energy figures and the policy's reserve, and only start carries
        /// the activation; other steps send zeros, and finish adds the recorded battle id. The
        /// checked cast throws if EnergyBefore exceeds int.
        /// </summary>
        private DungeonReplayStep Step(DungeonReplayJournal.Attempt attempt, string step) => step is "open" or "start"
            ? new(client.AccountId, step, attempt.Day, attempt.Target.Stage.StageId, checked((int)attempt.Target.EnergyBefore),
                attempt.Target.EnergyCost, journal.ReadPolicy().EnergyReserve, ActivationId: step == "start" ? activation : null)
            : new(client.AccountId, step, attempt.Day, attempt.Target.Stage.StageId, 0, 0, 0,
                BattleId: step == "finish" ? attempt.Finish?.BattleId : null);

        /// <summary>
        /// The condition is tested before the clock, so at least one read is made, and the matching
        /// view is returned; exceptions from Views propagate.
        /// </summary>
        private DungeonBattleViews? WaitFor(Func<DungeonBattleViews, bool> condition, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var view = client.Views();
                if (condition(view)) return view;
                if (stopwatch.Elapsed >= timeout) return null;
                Thread.Sleep(250);
            }
        }

        private static bool AtBastion(DungeonBattleViews view)
            => view.Contexts.Contains("VillageContext") && view.TeamStageId is null && view.Finish is null
                && !view.Contexts.Any(context => context is "ClientBattleViewContext" or "BattleHUDContext");
    }

    private sealed class Client(int pid, long accountId, DateTime? expected, BattleSquadAssignment[]? squads)
        : PveActionClient(pid, accountId, expected)
    {
        /// <summary>
        /// Every read goes through Checked, so a value read across a process change is never
        /// returned.
        /// </summary>
        public DungeonBattleObservation Model() => Checked(() =>
            new DungeonBattleReader(Memory).Read(Slot, GameBase, Digest, AccountId));

        public DungeonBattleViews Views() => Checked(() =>
            new DungeonBattleViewsReader(Memory, Locator).Read(Digest));

        public PotionMixObservation Potions() => Checked(() =>
            new PotionMixReader(Memory).Read(Slot, GameBase, Digest, AccountId));

        public IReadOnlyList<DungeonQuestProgress> Quests()
        {
            // Quests cannot be read without the arena manifest layout, and its failure text
            // becomes the IOException message.
            var (layout, failure) = ArenaManifestLeg.TryLoad();
            if (layout is null) throw new IOException(failure ?? "The quest layout is unavailable.");
            var now = DateTime.UtcNow;
            var read = Checked(() => new QuestsReader(Memory).Read(Slot, layout, Digest, false, true, false, AccountId));
            // A read that spans a UTC day change counts as no quests.
            return now.Date == DateTime.UtcNow.Date ? DungeonReplay.ReadQuests(read, now) : [];
        }

        public PotionMixQuest? PotionQuest()
        {
            // The snapshot must come from the same process start as this client; a snapshot with a
            // quest error passes null quests to ObserveQuest.
            var snapshot = Snapshot();
            if (snapshot.StartedUtc != StartedUtc) throw new IOException("The dungeon client session changed.");
            return PotionMix.ObserveQuest(snapshot.QuestsError is null ? snapshot.Quests : null, DateTime.UtcNow);
        }

        /// <summary>The region's squad, else one assigned to every region (region 0).</summary>
        public Action? PrepareSquad(int stageId)
            => (squads?.FirstOrDefault(squad => squad.RegionId == stageId / 10_000)
                ?? squads?.FirstOrDefault(squad => squad.RegionId == 0)) is { } assigned
                ? PrepareSquad("dungeons-keeps", stageId, assigned) : null;

        /// <summary>
        /// Identity is validated before every command, not once per visit.
        /// </summary>
        public void Submit(DungeonReplayStep step) { ValidateIdentity(); Channel.DungeonReplayStep(step); }

        public PotionMixReceipt PotionStep(PotionMixStep step) { ValidateIdentity(); return Channel.PotionMixStep(step); }

        /// <summary>
        /// The process is compared before and after the read, so a change during the read discards
        /// the value.
        /// </summary>
        private T Checked<T>(Func<T> read)
        {
            if (!SameProcess()) throw new IOException("The dungeon client session changed.");
            var value = read();
            if (!SameProcess()) throw new IOException("The dungeon client session changed during the read.");
            return value;
        }
    }
}
