/*
 * Reads Faction Wars (Crypt) state from a running game client's memory and either prints a JSON
 * inspection or drives one supervised visit that settles an earlier battle or starts a new one.
 * Run checks a policy directory, the enabled flag, the pause flag and a session GUID, then holds
 * the journal lock while a Visit works through a fixed order: claim a visible finish, leave an
 * open team screen, return from the map, reconcile journal rows, and only then try candidate
 * stages. Attempts are written to the journal before the navigation that acts on them is
 * submitted. Memory reads are bracketed by process creation-time checks, and settlement needs the
 * observed key and counter change to agree with the visible result type.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Supervises one repeatable Faction Wars visit. Crypt start and finish requests are exact
/// navigation commands; all reads remain bounded and observed truth decides settlement and credit.
/// </summary>
internal static partial class FactionWarsCli
{
    /// <summary>
    /// One of the two accepted GameAssembly digests. When it matches, quest rows are read with
    /// ClientReader.Raid1200Layout instead of a layout loaded by ArenaManifestLeg.
    /// </summary>
    private const string Raid1200Sha256 = "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
    /// <summary>
    /// Upper bound for each WaitFor on navigation: the team view opening, the finish dismissal and
    /// the return to Bastion.
    /// </summary>
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan BattleTimeout = TimeSpan.FromMinutes(11);

    /// <summary>
    /// Read-only diagnostic. It returns 0 after printing the combined JSON and 1 for any error that
    /// IsUnavailable classifies; other exception types propagate. A non-null preview rule is also
    /// run through FactionWarsBattle.Select to show which stage it would choose.
    /// </summary>
    internal static int Inspect(int pid, long accountId, FactionWarsCryptRule? preview = null)
    {
        try
        {
            var source = ActionSources.For(pid);
            // A missing snapshot becomes an IOException, so it ends in the exit-code-1 path rather
            // than a null dereference.
            var snapshot = SnapshotPoll.Read(() =>
                source.Serve().Snapshot?.State ?? throw new IOException("No fresh Crypt snapshot is available."));
            // Every gate must hold: a validated snapshot with a start time and account, the
            // requested account, one of the two accepted digests, and an anchor resolved for the
            // same pid. Any miss gives exit code 1.
            if (snapshot is not { Status: "candidate-state-validated", StartedUtc: { } started, Account: { } account }
                || account.AccountId != accountId
                || snapshot.GameAssemblySha256 is not { } digest
                || (digest != Raid1200Sha256 && digest != ResourceCatalog.BuildSha256)
                || source.Resolution(started) is not { Pid: var boundPid } anchored
                || boundPid != pid)
                throw new IOException("The Crypt account, process or build is unavailable.");
            using var memory = new ProcessMemory(pid);
            // Process IDs may be reused; the launch time closes the PID lifetime gap.
            bool SameProcess() => memory.CreationTimeFileTime() == started.ToFileTimeUtc();
            if (!SameProcess())
                throw new IOException("The Crypt client session changed before the read.");
            // Single throws InvalidOperationException when the module is absent or listed twice,
            // which IsUnavailable turns into exit code 1.
            var module = snapshot.Modules.Single(module =>
                module.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase));
            var model = new FactionWarsBattleReader(memory).Read(
                anchored.AnchorSlot, module.Base, digest, DateTime.UtcNow, accountId);
            // Quest problems do not fail the inspection; they come back as questError and are
            // printed in QuestsError.
            var (keys, advanced, conditions, questError) = ReadQuestRows(
                snapshot, memory, anchored.AnchorSlot, digest, accountId, SameProcess,
                includeConditions: true);
            // Only an IOException from the views reader is kept as ViewsError; other exceptions
            // leave Inspect.
            FactionWarsViews? views = null; string? viewError = null;
            try
            { views = new FactionWarsViewsReader(memory, new ClassLocator(memory)).Read(
                digest, true, readBattleDetails: true); }
            catch (IOException error) { viewError = error.Message; }
            // Checked again after every read, so output gathered from a process that changed
            // mid-read is thrown away.
            if (!SameProcess())
                throw new IOException("The Crypt client session changed during the read.");
            // An empty reservation map and an empty stranded set mean the preview is judged
            // against the live model alone, without any journal reservations.
            var target = preview is null ? null : FactionWarsBattle.Select(
                model, true, new[] { preview }, new Dictionary<int, int>(),
                new HashSet<int>(), DateTime.UtcNow, advanced);
            Console.WriteLine(JsonSerializer.Serialize(
                new
                {
                    Model = model, KeyQuest = keys, QuestObjectives = advanced, Conditions = conditions,
                    QuestsError = questError, Candidate = target, Views = views, ViewsError = viewError,
                },
                ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception error) when (IsUnavailable(error))
        {
            Console.Error.WriteLine("FACTION_WARS_BATTLE_READ_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds the key quest and the advanced objective rows for one snapshot. An IOException inside
    /// the try, including a process change seen by sameProcess, is returned as Error instead of
    /// thrown, so callers must check SameProcess themselves.
    /// </summary>
    private static QuestRead ReadQuestRows(
        ClientObservation snapshot, IReadMemory memory, long slot, string digest,
        long accountId, Func<bool> sameProcess, bool includeConditions)
    {
        var active = snapshot.Quests;
        // Without a quest list there is also no key quest; the snapshot error is passed through.
        if (active is null || snapshot.QuestsError is not null)
            return new(null, Array.Empty<FactionWarsQuestProgress>(), null, snapshot.QuestsError);
        var now = DateTime.UtcNow;
        var keys = FactionWarsBattle.ReadKeyQuest(active, now);
        // Advanced objectives are read only when the snapshot list is complete and holds at least
        // one category 16 row owned by FactionWarsObjectives. Otherwise the result carries empty
        // objectives, and Conditions is an empty array when requested (null when not).
        if (active.TotalCount != active.Quests.Count
            || !active.Quests.Any(row => row.CategoryId == 16 && FactionWarsObjectives.Owns(row.PrototypeId)))
            return new(keys, Array.Empty<FactionWarsQuestProgress>(),
                includeConditions ? Array.Empty<object>() : null, null);
        try
        {
            var (layout, layoutError) = digest == Raid1200Sha256
                ? (ClientReader.Raid1200Layout, null)
                : ArenaManifestLeg.TryLoad();
            // No layout means no memory read; the loader's message becomes the Error.
            if (layout is null)
                return new(keys, Array.Empty<FactionWarsQuestProgress>(), null, layoutError);
            var read = new QuestsReader(memory).Read(slot, layout, digest, true,
                false, false, accountId, false, false, false);
            if (!sameProcess())
                throw new IOException("The Crypt client session changed during the quest read.");
            // A memory row is kept only when both its quest ID and prototype ID appear in the
            // snapshot list, so rows not backed by the snapshot are dropped.
            var advanced = FactionWarsObjectives.Read(read, now)
                .Where(row => active.Quests.Any(quest =>
                    quest.QuestId == row.QuestId && quest.PrototypeId == row.PrototypeId)).ToArray();
            // Diagnostic projection of the raw objective fields for category 16 owned rows, used
            // only when includeConditions is set (Inspect).
            var conditions = includeConditions
                ? read.Quests.Where(row =>
                    row.CategoryId == 16 && FactionWarsObjectives.Owns(row.PrototypeId)).Select(row => new
                    {
                        row.PrototypeId, row.StateId,
                        QuestStateObservation.FromReader(row).TimeDeadlineUtc,
                        Objectives = row.Objectives.Select(objective => new
                        {
                            objective.Class, objective.CountRequired, objective.CountCollected,
                            objective.AreaTypeId, objective.OnlyVictory, Condition = objective.FactionWars,
                        }),
                    }).ToArray<object>()
                : null;
            return new(keys, advanced, conditions, null);
        }
        catch (IOException error)
        { return new(keys, Array.Empty<FactionWarsQuestProgress>(), null, error.Message); }
    }

    /// <summary>The launch-bound Faction Wars visit under the Engine's battle lock.</summary>
    internal static int Run(DesktopActionRequest request)
    {
        // Exit code comes from Report: 3 for blocked, 0 for noop, held and settled. Errors matched
        // by IsUnavailable are reported as blocked.
        try
        {
            var root = Environment.GetEnvironmentVariable("IXLERIX_FACTION_WARS_ROOT");
            if (string.IsNullOrEmpty(root))
                return Report("blocked", "No account-owned Faction Wars policy directory.");
            var journal = new FactionWarsJournal(root, request.AccountId);
            // Checked before the session and the lock, so a disabled policy or paused account
            // exits as noop without touching the client.
            if (!journal.ReadPolicy().Enabled || ActionPause.Requested(request.AccountId))
                return Report("noop", "Faction Wars is disabled or the account is paused.");
            // The session must be a hyphenated GUID other than Guid.Empty. It becomes the
            // activation that marks attempts and dismissals made by this session.
            if (!Guid.TryParseExact(Environment.GetEnvironmentVariable("ZENTATIA_SESSION"), "D", out var activation)
                || activation == Guid.Empty)
                return Report("blocked", "Faction Wars requires an active desktop bot session.");
            // The journal lock is held until Run returns, covering the client and the whole visit.
            using var owner = journal.Acquire();
            using var client = new Client(request.Pid, request.AccountId,
                request.StartedUtc, request.BattleSquads);
            return new Visit(client, journal, activation).Run();
        }
        catch (Exception error) when (IsUnavailable(error))
        { return Report("blocked", error.Message); }
    }

    /// <summary>
    /// Prints one status line. Only "blocked" gives exit code 3; every other state gives 0.
    /// </summary>
    private static int Report(string state, string message)
    {
        Console.WriteLine("faction-wars: status=" + state + " " + message);
        return state == "blocked" ? 3 : 0;
    }

    /// <summary>
    /// Exception types treated as an unavailable client or refused step; anything else propagates
    /// out of Inspect and Run.
    /// </summary>
    private static bool IsUnavailable(Exception error)
        => error is IOException or InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or ArgumentException or JsonException
            or ChannelException;

    /// <summary>
    /// The only surface Visit uses to reach the game. PrepareSquad returns null by default, meaning
    /// no deferred squad action is handed to Start.
    /// </summary>
    internal interface IVisitClient
    {
        long AccountId { get; }
        DateTime StartedUtc { get; }
        bool SameProcess();
        FactionWarsBattleObservation Model();
        FactionWarsViews Views(bool readQuestDetails = false);
        QuestRead QuestRows(bool includeConditions = false);
        void Submit(FactionWarsStep step);
        void CloseOffers();
        Action? PrepareSquad(int stageId) => null;
    }

    /// <summary>
    /// Quest result shared by Inspect and Visit. Keys is null when the snapshot has no quest list;
    /// Error carries the reason for empty objectives.
    /// </summary>
    internal sealed record QuestRead(
        FactionWarsKeyQuest? Keys, IReadOnlyList<FactionWarsQuestProgress> Advanced,
        object[]? Conditions = null, string? Error = null);

    internal sealed partial class Visit
    {
        private readonly IVisitClient client;
        private readonly FactionWarsJournal journal;
        private readonly Guid activation;
        /// <summary>
        /// Ticks of the UTC date at construction. New attempts store it, and rows with another Day
        /// are dropped at the start of reconciliation.
        /// </summary>
        private readonly long day;
        /// <summary>
        /// In-memory copy of the journal, read once in the constructor. Changes are written back
        /// with journal.Write(rows).
        /// </summary>
        private readonly List<FactionWarsJournal.Attempt> rows;
        /// <summary>
        /// Crypts whose navigation preflight refused during this visit. Candidates excludes them,
        /// and a non-empty set turns the final "nothing to try" into blocked.
        /// </summary>
        private readonly HashSet<int> refusedCrypts;
        public Visit(IVisitClient client, FactionWarsJournal journal, Guid activation)
        { this.client = client; this.journal = journal; this.activation = activation;
            day = DateTime.UtcNow.Date.Ticks; rows = this.journal.Read();
            refusedCrypts = new(); }

        /// <summary>
        /// Returns an exit code from Report or from Start. At most one of these happens per pass:
        /// handle a finish, leave a team view, leave the map, report settlements, or try to start a
        /// battle.
        /// </summary>
        public int Run()
        {
            var initial = client.Views(true);
            if (initial.Finish is { } visible)
            {
                // A row owns the visible finish when it already recorded that battle ID, or when
                // it is an open, started row from this launch on the same stage that has not
                // observed a different battle. Take(2) is enough to tell one owner from several.
                var owned = rows.Where(row => row.Finish?.BattleId == visible.BattleId
                    || (row.RetiredKeys is null && row.StartRequested && row.Settlement is null
                        && row.Finish is null && row.StartedUtc == client.StartedUtc
                        && row.Target.Stage.StageId == visible.StageId
                        && (row.ObservedBattleId is null || row.ObservedBattleId == visible.BattleId)))
                    .Take(2).ToArray();
                return owned.Length != 1
                    ? Report("blocked", "The visible Crypt result has no unique owned reservation.")
                    : Finish(owned[0], visible, initial);
            }
            // A team view with no finish means a squad screen is open. It is matched to the latest
            // open row of this launch for that stage.
            if (initial.TeamStageId is { } teamStage)
            {
                var open = rows.LastOrDefault(row => row.StartedUtc == client.StartedUtc
                    && row.Target.Stage.StageId == teamStage
                    && row.Settlement is null && row.RetiredKeys is null);
                if (open is null)
                    return Report("blocked", "The visible Crypt squad is not part of a recorded attempt.");
                // Leave is submitted first. A row already marked StartRequested is kept (held)
                // because a battle may have begun; a row that never asked to start is removed.
                client.Submit(CleanupStep(open, "leave"));
                if (open.StartRequested)
                    return Report("held", $"Left the team screen for stage {teamStage}. Its unverified attempt has a Crypt-scoped hold.");
                rows.Remove(open); journal.Write(rows);
                return Report("noop", $"Left the team screen for stage {teamStage} before starting a battle.");
            }
            if (!AtBastion(initial))
            {
                // Only a row from this launch that is still returning or never started justifies
                // leaving the Crypt map. The leave is submitted but arrival at Bastion is not
                // awaited here.
                var open = rows.LastOrDefault(row => row.StartedUtc == client.StartedUtc
                    && (row.ReturnPending || !row.StartRequested));
                if (open is not null && initial.Contexts.Any(context => context is "FractionWarsMapContext"
                    or "FractionWarsDialogContext" or "FractionWarsHUDContext"))
                {
                    client.Submit(CleanupStep(open, "leave"));
                    return Report("noop", "Returned from the Crypt map to Bastion.");
                }
                return Report("blocked", "The next Crypt battle waits for idle Bastion.");
            }
            var model = client.Model();
            // Expires rows from another UTC day and rows that never requested a start, so their
            // keys stop being reserved.
            var changed = rows.RemoveAll(row => row.Day != day || !row.StartRequested) > 0;
            var settled = new List<(FactionWarsJournal.Attempt Attempt, FactionWarsSettlement Result)>();
            for (var x = 0; x < rows.Count; x++)
            {
                var row = rows[x];
                // Being at Bastion here means any pending return has completed.
                if (row.ReturnPending)
                { rows[x] = row = row with { ReturnPending = false }; changed = true; }
                if (row.Settlement is null && row.RetiredKeys is null)
                {
                    // Only a row with a recorded finish can settle. Reconcile returns null unless
                    // the model change and the finish result type agree.
                    var result = row.Finish is null ? null : Reconcile(row, model, row.Finish);
                    if (result is not null)
                    {
                        rows[x] = row with { Settlement = result };
                        settled.Add((row, result.Value)); changed = true;
                    }
                    else if (row.StartedUtc != client.StartedUtc || row.Activation != activation)
                    { rows[x] = row with { RetiredKeys = Unchanged(row.Target, model) ? 0 : row.Target.VictoryKeys }; changed = true; }
                }
            }
            if (changed) journal.Write(rows);
            // Settling earlier battles ends the pass with exit code 0 after one report per settled
            // row; no new battle starts in the same pass.
            if (settled.Count > 0)
            {
                foreach (var old in settled) ReportSettled(old.Attempt, old.Result);
                return 0;
            }
            var policy = journal.ReadPolicy();
            var quest = client.QuestRows();
            var candidates = Candidates(model, policy, quest.Advanced);
            if (candidates.Count == 0)
                return Report("noop", "No configured cleared stage has a verified budget and available keys.");
            if (ActionPause.Requested(client.AccountId))
                return Report("noop", "Account paused before opening the Crypt.");
            // While the objective that ReadCredit ties to RareSquad is active, a pass that
            // requires a rare squad runs before the ordinary one.
            var rareQuestActive = FactionWarsObjectives.Active(quest.Advanced, 5364002);
            if (rareQuestActive)
            {
                if (TryCandidates(candidates, true) is { } rareResult)
                    return rareResult;
                Console.WriteLine("Faction Wars found no qualifying Rare in the available saved squads. Continue with the normal configured stage.");
                // The rare pass may have opened and left team screens, so the model, quests and
                // candidates are read again before the ordinary pass.
                model = client.Model();
                quest = client.QuestRows();
                candidates = Candidates(model, this.journal.ReadPolicy(), quest.Advanced);
            }
            return TryCandidates(candidates, false) is { } ordinaryResult ? ordinaryResult
                : refusedCrypts.Count > 0
                    ? Report("blocked", "No remaining configured Crypt could start a battle.")
                    : Report("noop", "No configured Crypt still fits the observed stock, squad and budget.");
        }

        /// <summary>
        /// Returns an exit code when a pause is seen or Start produces one, and null when no
        /// candidate started. The rare pass stops after 75 seconds, checked before each candidate,
        /// or as soon as the rare objective is no longer active.
        /// </summary>
        private int? TryCandidates(
            IReadOnlyList<FactionWarsBattleTarget> candidates, bool requireRare)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            foreach (var candidate in candidates)
            {
                if (requireRare && stopwatch.Elapsed >= TimeSpan.FromSeconds(75)) break;
                if (ActionPause.Requested(client.AccountId))
                    return Report("noop", "Account paused before opening a Crypt squad.");
                // Each candidate is re-derived from a fresh model, policy and quest read, and
                // skipped when its stage no longer qualifies, so earlier attempts cannot leave a
                // stale budget.
                var model = client.Model();
                var quest = client.QuestRows();
                if (requireRare && !FactionWarsObjectives.Active(quest.Advanced, 5364002))
                    break;
                var live = Candidates(model, this.journal.ReadPolicy(), quest.Advanced)
                    .FirstOrDefault(row => row.Stage.StageId == candidate.Stage.StageId);
                if (live is null
                    || OpenTeam(model, live) is not { } attempt) continue;
                Action? pendingSquad = null;
                // A refused squad preflight marks the attempt unstarted, leaves the team view and
                // records the crypt as refused, then moves on.
                try
                { pendingSquad = client.PrepareSquad(live.Stage.StageId); }
                catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
                { RefuseStart(attempt, error.Message); continue; }
                // The wait accepts a view for this stage whose rare flag is true or unknown, but
                // the result must show TeamHasRare true. A view still reporting unknown or false
                // leads to leaving without starting.
                if (requireRare && WaitFor(view => view.TeamStageId == live.Stage.StageId
                    && view.TeamHasRare is not false,
                    TimeSpan.FromSeconds(4), readQuestDetails: true) is not { TeamHasRare: true })
                {
                    LeaveUnstarted(attempt);
                    continue;
                }
                // A null result from Start means this candidate did not end the visit, so the loop
                // continues.
                var started = Start(attempt, requireRare, pendingSquad);
                if (started is { } exitCode) return exitCode;
            }
            return null;
        }

        /// <summary>
        /// The attempt is added and written before any navigation, and open offers are closed
        /// before the open step is sent. If the open step is refused while the client is still at
        /// Bastion, the row is removed and null is returned; if it is refused elsewhere, the
        /// exception propagates. A team view that does not appear in time throws and leaves the row
        /// in the journal.
        /// </summary>
        private FactionWarsJournal.Attempt OpenTeam(
            FactionWarsBattleObservation model, FactionWarsBattleTarget target)
        {
            var attempt = new FactionWarsJournal.Attempt(Guid.NewGuid(), activation, client.StartedUtc,
                day, target, Baseline(model, target));
            rows.Add(attempt); journal.Write(rows); client.CloseOffers();
            try { client.Submit(EntryStep(target, "open")); }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            {
                if (!AtBastion(client.Views())) throw;
                rows.Remove(attempt); journal.Write(rows);
                RecordRefusal(target, error.Message);
                return null!;
            }
            if (WaitFor(view => view.TeamStageId == target.Stage.StageId, NavigationTimeout) is null)
                throw new IOException("The requested Crypt team view did not open.");
            return attempt;
        }

        /// <summary>
        /// Copy of the model narrowed to this crypt's key rows and the target stage, kept as the
        /// attempt's baseline for FactionWarsBattle.Settle.
        /// </summary>
        private static FactionWarsBattleObservation Baseline(
            FactionWarsBattleObservation model, FactionWarsBattleTarget target) => model with
        {
            Keys = model.Keys.Where(key => key.ResourceTypeId == target.Stage.CryptId).ToArray(),
            Stages = new[] { target.Stage },
        };

        /// <summary>
        /// Passes the budget reservations and excluded crypts to FactionWarsBattle.Candidates.
        /// Reserved keys per crypt are summed over started, unretired, non-victory rows: StartKeys
        /// after a defeat or draw, VictoryKeys while unsettled. Example: two unsettled rows with
        /// VictoryKeys 3 and one defeat with StartKeys 1 on the same crypt reserve 7.
        /// </summary>
        private IReadOnlyList<FactionWarsBattleTarget> Candidates(
            FactionWarsBattleObservation model, FactionWarsJournal.Policy policy,
            IReadOnlyList<FactionWarsQuestProgress> quests, Guid? excluding = null)
        {
            var reserved = rows.Where(row => row.StartRequested
                && row.RetiredKeys is null
                && row.Settlement != FactionWarsSettlement.Victory)
                .GroupBy(row => row.Target.Stage.CryptId)
                .ToDictionary(group => group.Key,
                    group => (int)Math.Min(int.MaxValue, group.Sum(row => (long)(
                        row.RetiredKeys ?? (row.Settlement is FactionWarsSettlement.Defeat
                            or FactionWarsSettlement.Draw ? row.Target.StartKeys
                            : row.Target.VictoryKeys)))));
            // Crypts with a started, unsettled or lost attempt from this same session and launch
            // are excluded, apart from the row named by excluding.
            var stranded = rows.Where(row => row.Id != excluding && row.StartRequested
                && row.RetiredKeys is null && row.Activation == activation
                && row.StartedUtc == client.StartedUtc
                && row.Settlement != FactionWarsSettlement.Victory)
                .Select(row => row.Target.Stage.CryptId).ToHashSet();
            stranded.UnionWith(refusedCrypts);
            return FactionWarsBattle.Candidates(model, policy.Enabled,
                policy.Crypts, reserved, stranded, DateTime.UtcNow, quests);
        }

        /// <summary>
        /// True only when the stage is still listed, the crypt's key stock equals KeysBefore, and
        /// wins, defeats and draws all equal the target's recorded values. A missing key row
        /// compares as null and gives false.
        /// </summary>
        private static bool Unchanged(
            FactionWarsBattleTarget target, FactionWarsBattleObservation model)
        {
            var stage = model.Stages.SingleOrDefault(row => row.StageId == target.Stage.StageId);
            var keys = model.Keys.SingleOrDefault(row =>
                row.ResourceTypeId == target.Stage.CryptId)?.Amount;
            return stage is not null && keys == target.KeysBefore
                && stage.Wins == target.Stage.Wins && stage.Defeats == target.Stage.Defeats
                && stage.Draws == target.Stage.Draws;
        }

        private int? RefuseStart(FactionWarsJournal.Attempt attempt, string reason)
        {
            // The attempt must still be in rows, otherwise FindIndex gives -1 and the indexer
            // throws. The row is written as unstarted before leaving.
            rows[rows.FindIndex(row => row.Id == attempt.Id)] = attempt with { StartRequested = false };
            journal.Write(rows);
            LeaveUnstarted(attempt);
            RecordRefusal(attempt.Target, reason);
            // Always null, so TryCandidates moves on to the next candidate.
            return null;
        }

        private void RecordRefusal(FactionWarsBattleTarget target, string reason)
        {
            refusedCrypts.Add(target.Stage.CryptId);
            Console.WriteLine(
                $"faction-wars preflight refused for stage {target.Stage.StageId}: {reason}");
        }

        /// <summary>
        /// The row is removed only after Bastion is confirmed. An unverified return throws and
        /// keeps the row for the next visit.
        /// </summary>
        private void LeaveUnstarted(FactionWarsJournal.Attempt attempt)
        {
            client.Submit(CleanupStep(attempt, "leave"));
            if (WaitFor(AtBastion, NavigationTimeout)
                is null) throw new IOException("Return from the Crypt team was unverified.");
            rows.RemoveAll(row => row.Id == attempt.Id); journal.Write(rows);
        }

        private int Finish(FactionWarsJournal.Attempt attempt,
            FactionWarsFinish visible, FactionWarsViews views)
        {
            var index = rows.FindIndex(row => row.Id == attempt.Id);
            // A different recorded finish, or a visible multiplier that differs from the target's,
            // holds without changes. An unknown multiplier counts as 1.
            if ((attempt.Finish is not null && attempt.Finish != visible)
                || views.FinishMultiplier.GetValueOrDefault(1) != attempt.Target.Multiplier)
                return Report("held",
                    "The visible result disagrees with the reserved Crypt battle or multiplier.");
            if (rows.Any(row => row.Id != attempt.Id && row.Finish?.BattleId == visible.BattleId))
                return Report("held", "The Crypt battle ID is already owned by another reservation.");
            // A dismissal already requested by this session is not sent again while its readback
            // is outstanding.
            if (attempt.CloseActivation == activation)
                return Report("held", "The Crypt finish already has a dismissal request awaiting readback.");
            // Estimate of materials won: the reward amounts whose resource ID appears in the
            // material list of objective 5367002. Example: rewards A 5, B 3, C 2 with requested A
            // and C give 7. Either side missing gives null.
            var requestedMaterials = attempt.Objectives?.FirstOrDefault(row =>
                row.PrototypeId == 5367002)?.MaterialIds;
            var rewardEstimate = views.RewardResources is null || requestedMaterials is null
                ? (long?)null : views.RewardResources
                    .Where(row => requestedMaterials.Contains(row.ResourceId))
                    .Sum(row => (long)row.Amount);
            // Values already recorded for MaterialsWon and AllChampionsAlive are kept; the fresh
            // readings only fill gaps.
            attempt = attempt with
            {
                Finish = visible, CloseActivation = activation, ReturnPending = true,
                MaterialsWon = attempt.MaterialsWon ?? rewardEstimate,
                AllChampionsAlive = attempt.AllChampionsAlive ?? views.AllChampionsAlive,
            };
            // Persisted before the finish step is sent, so a later visit sees the pending
            // dismissal through CloseActivation and ReturnPending.
            rows[index] = attempt; journal.Write(rows);
            try { client.Submit(CleanupStep(attempt, "finish")); }
            catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
            { rows[index] = attempt with { CloseActivation = null }; journal.Write(rows); return Report("blocked", error.Message); }
            if (WaitFor(view => view.Finish is null, NavigationTimeout) is null)
                return Report("held", "The Crypt finish dismissal was unverified.");
            var settled = attempt.Settlement;
            try
            {
                // Only a same-day, unsettled, unretired attempt is reconciled, with up to 12 reads
                // 250 ms apart (about 3 seconds) for the debit and counters to show.
                if (attempt.Day == day && settled is null && attempt.RetiredKeys is null)
                    for (var attempts = 0; attempts < 12 && settled is null; attempts++)
                    {
                        settled = Reconcile(attempt, client.Model(), visible);
                        if (settled is null) Thread.Sleep(250);
                    }
                if (settled is { } result)
                {
                    rows[index] = attempt with { Settlement = result };
                    journal.Write(rows);
                    return ReportSettled(attempt, result);
                }
                return Report("held", "The Crypt finish was observed, with the debit or result counter still unverified.");
            }
            finally
            { client.Submit(CleanupStep(attempt, "leave"));
              // The leave step is sent on every exit path, including holds and exceptions.
              // ReturnPending is cleared only after Bastion is confirmed, and rows[index] is
              // reused so any settlement written above is kept.
              if (WaitFor(AtBastion, NavigationTimeout) is not null) { rows[index] = rows[index] with { ReturnPending = false }; journal.Write(rows); } }
        }

        private int ReportSettled(FactionWarsJournal.Attempt attempt, FactionWarsSettlement settled)
        {
            var victory = settled == FactionWarsSettlement.Victory;
            // A victory is charged VictoryKeys; a defeat or draw is charged StartKeys.
            var spent = victory ? attempt.Target.VictoryKeys : attempt.Target.StartKeys;
            var credit = ReadCredit(attempt, spent, victory);
            return Report("settled", $"Stage {attempt.Target.Stage.StageId} {settled}, {spent} Crypt keys used. Advanced quest credit {credit}.");
        }

        /// <summary>
        /// Returns "not applicable", or "confirmed …; unverified …" with sorted prototype IDs. The
        /// key quest counts only when it is incomplete and keys were spent; advanced objectives
        /// count only after a victory, and each only under its own condition: all champions alive,
        /// a boss stage, a rare squad, or materials won or matching loot.
        /// </summary>
        private string ReadCredit(FactionWarsJournal.Attempt attempt, int spent, bool victory)
        {
            var keyUnverified = attempt.Quest is { Complete: false } && spent > 0;
            var advancedUnverified = (attempt.Objectives ?? Array.Empty<FactionWarsQuestProgress>())
                .Where(quest => !quest.Complete && victory && quest.PrototypeId switch
                {
                    5364000 => attempt.AllChampionsAlive != false,
                    5364001 => attempt.Target.Stage.Boss,
                    5364002 => attempt.RareSquad,
                    5367002 => attempt.MaterialsWon > 0
                        || (attempt.MaterialsWon is null
                            && FactionWarsObjectives.MatchesLoot(quest, attempt.Target.Stage)),
                    _ => false,
                }).ToDictionary(quest => quest.PrototypeId);
            var confirmed = new List<int>();
            if (!keyUnverified && advancedUnverified.Count == 0) return "not applicable";
            // Quest claims and advanced quest state reach the client shortly after the finish
            // dismissal, but not always in the same memory observation.
            for (var attempts = 0; attempts < 4; attempts++)
            {
                // Up to four fresh quest reads 250 ms apart, stopping once nothing is left
                // unverified. A confirmed key quest is listed as 5362002.
                var quest = client.QuestRows();
                if (keyUnverified && FactionWarsBattle.CreditsKeyQuest(attempt.Quest, quest.Keys, spent))
                { confirmed.Add(5362002); keyUnverified = false; }
                foreach (var row in quest.Advanced)
                {
                    var fixedCredit = row.PrototypeId == 5367002
                        // This actual result total is a baseline credit. Do not let an authored
                        // victory multiplier turn a crisis from eight into twenty-four.
                        ? attempt.MaterialsWon.GetValueOrDefault() : 1L;
                    // An objective is credited when its progress matches fixedCredit, or, except
                    // for 5367002, the target multiplier when it exceeds 1. Example: with
                    // multiplier 3, a rise that matches a credit of 3 is accepted.
                    if (advancedUnverified.TryGetValue(row.PrototypeId, out var old)
                        && (FactionWarsObjectives.Credits(old, row, fixedCredit)
                            || (row.PrototypeId != 5367002 && attempt.Target.Multiplier > 1
                                && (FactionWarsObjectives.Credits(old, row, attempt.Target.Multiplier)))))
                    { advancedUnverified.Remove(row.PrototypeId); confirmed.Add(row.PrototypeId); }
                }
                if (!keyUnverified && advancedUnverified.Count == 0) break;
                Thread.Sleep(250);
            }
            // A key quest still unconfirmed is listed as 5362002 among the unverified IDs.
            var unverified = !keyUnverified ? advancedUnverified.Keys
                : advancedUnverified.Keys.Append(5362002);
            // Groups with no IDs are left out. Example: "confirmed 5362002; unverified 5364001".
            return string.Join("; ", new[] { ("confirmed", confirmed), ("unverified", unverified) }
                .Where(group => group.Item2.Any())
                .Select(group => $"{group.Item1} {string.Join(", ", group.Item2.Order())}"));
        }

        /// <summary>
        /// The outcome seen in the key stock and stage counters must agree with the finish result
        /// type, where 1 pairs with Victory, 2 with Defeat and 3 with Draw. A disagreement or no
        /// outcome gives null.
        /// </summary>
        private static FactionWarsSettlement? Reconcile(FactionWarsJournal.Attempt attempt,
            FactionWarsBattleObservation model, FactionWarsFinish finish)
        {
            var observed = FactionWarsBattle.Settle(attempt.Target, attempt.Baseline, model, DateTime.UtcNow);
            return (observed, finish.ResultType) switch
            {
                (FactionWarsSettlement.Victory, 1) => observed,
                (FactionWarsSettlement.Defeat, 2) => observed,
                (FactionWarsSettlement.Draw, 3) => observed,
                _ => null,
            };
        }

        /// <summary>
        /// The checked cast throws OverflowException when KeysBefore is beyond int range. Only the
        /// "start" step carries the activation ID.
        /// </summary>
        private FactionWarsStep EntryStep(FactionWarsBattleTarget target, string step,
            bool requireRare = false) => new(client.AccountId, step, day, target.Stage.StageId,
                checked((int)target.KeysBefore), target.StartKeys, target.VictoryKeys,
                ActivationId: step == "start" ? activation : null, RequireRare: requireRare,
                Multiplier: target.Multiplier);

        /// <summary>
        /// Cleanup steps carry no key figures. The battle ID and the target multiplier are sent
        /// only with "finish"; other steps use multiplier 1.
        /// </summary>
        private FactionWarsStep CleanupStep(FactionWarsJournal.Attempt attempt, string step) =>
            new(client.AccountId, step, attempt.Day, attempt.Target.Stage.StageId, 0, 0, 0,
                BattleId: step == "finish" ? attempt.Finish?.BattleId : null,
                Multiplier: step == "finish" ? attempt.Target.Multiplier : 1);

        /// <summary>
        /// Idle Bastion: the village context is present, with no team view, no finish, and none of
        /// the Crypt map, dialog, HUD or battle contexts.
        /// </summary>
        private static bool AtBastion(FactionWarsViews view)
            => view.Contexts.Contains("VillageContext") && view.TeamStageId is null
                && view.Finish is null && !view.Contexts.Any(context =>
                    context is "FractionWarsMapContext" or "FractionWarsDialogContext"
                        or "FractionWarsHUDContext" or "ClientBattleViewContext");
    }

    /// <summary>
    /// Game-facing IVisitClient built on PveActionClient, whose Memory, Slot, GameBase, Digest and
    /// Channel back every call.
    /// </summary>
    private sealed class Client(
        int pid, long accountId, DateTime? expected, BattleSquadAssignment[]? squads)
        : PveActionClient(pid, accountId, expected), FactionWarsCli.IVisitClient
    {
        /// <summary>
        /// Up to three reads, 100 ms apart, retried only when the reader rejects the sample with
        /// its exact "game state changed" message. Any other error, or the last rejection,
        /// propagates. Process identity is checked before and after each read.
        /// </summary>
        public FactionWarsBattleObservation Model()
        {
            var reader = new FactionWarsBattleReader(Memory);
            const int attempts = 3;
            for (var attempt = 0; ; attempt++)
            {
                if (!SameProcess()) throw new IOException("The Crypt client session changed.");
                try
                {
                    var model = reader.Read(Slot, GameBase, Digest,
                        DateTime.UtcNow, AccountId);
                    if (!SameProcess())
                        throw new IOException("The Crypt client session changed during the read.");
                    return model;
                }
                // ClientReader intentionally rejects a sample whose internal gates moved.
                // Take a bounded fresh sample; never settle a running battle from it.
                catch (IOException error) when (attempt < attempts - 1 && error.Message
                    == "Game state changed during the sample; discarded. Take a fresh sample.")
                {
                    Thread.Sleep(100);
                }
            }
        }

        public FactionWarsViews Views(bool readQuestDetails = false)
        {
            if (!SameProcess()) throw new IOException("The Crypt client session changed.");
            // Identity is checked before the read only; callers such as WaitFor get whatever this
            // single read returns.
            return new FactionWarsViewsReader(Memory, Locator).Read(Digest, readQuestDetails,
                readBattleDetails: true);
        }
        public FactionWarsCli.QuestRead QuestRows(bool includeConditions = false)
        {
            // A snapshot from a different launch yields empty quest rows carrying that snapshot's
            // quest error, so another session's quests are not used.
            var snapshot = Snapshot();
            if (snapshot.StartedUtc != StartedUtc)
                return new(null, Array.Empty<FactionWarsQuestProgress>(), null,
                    snapshot.QuestsError);
            return FactionWarsCli.ReadQuestRows(snapshot, Memory, Slot,
                Digest, AccountId, SameProcess, includeConditions);
        }

        public Action? PrepareSquad(int stageId)
            => PrepareSquad("faction-wars", stageId, squads);
        public void Submit(FactionWarsStep step)
        { ValidateIdentity(); Channel.FactionWarsStep(step); }
    }
}
