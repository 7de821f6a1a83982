/*
 * Drives and reports one game account's Cursed City daily activity by reading the client's memory
 * through a validated snapshot and sending navigation, battle and quest-claim steps over an engine
 * channel. Inspect prints the raw reads, Observe builds a per-difficulty status summary for the
 * snapshot server, and Run/RunVisit carry out one visit. A visit reads the account policy, settles
 * earlier results, may claim one quest reward, and otherwise picks and fights at most one stage
 * before leaving the city screens. A per-account JSON ledger records each attempt before the
 * battle starts. Later visits reconcile that ledger against model and map reads, so a result seen
 * only after a restart is still credited.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class CursedCityDailyCli
{
    /// <summary>
    /// One ledger row per target (rotation, difficulty, stage). Day, Defeats and Skipped are daily
    /// counters that Current resets when the UTC day changes. Pending marks a started attempt whose
    /// outcome has not been read back. BeforeFailures and KeysBefore capture the failure count and
    /// key balance at reservation, and FinishId and DismissRequested follow the finish screen.
    /// ClearQuest and AwaitingQuestCredit follow a clear quest that may still need credit.
    /// </summary>
    private sealed record Attempt(CursedCityTarget Target, DateOnly Day, int Defeats,
        bool Skipped, bool Pending, int? BeforeFailures, int? KeysBefore, Guid? FinishId,
        bool DismissRequested, CursedCityClearQuest.Progress? ClearQuest = null,
        bool AwaitingQuestCredit = false);

    /// <summary>
    /// Stores attempts in "&lt;accountId&gt;.attempts.json" under the directory and also reads that
    /// account's settings file. Only Current, ExpireOldRotations and ReadHeld load the file. Held,
    /// VictoryAwaitingReadback, VictoriesAwaitingReadback, Reconcile and ReconcileMap use whatever
    /// is already in memory, so a visit must call ExpireOldRotations before them, as Visit.Run
    /// does.
    /// </summary>
    private sealed class Ledger(string directory, long accountId)
    {
        /// <summary>
        /// Uses the UTC date, so daily skips and defeat counts lapse at UTC midnight and not at
        /// local midnight.
        /// </summary>
        private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);
        private readonly string file = Path.Combine(directory, accountId + ".attempts.json");
        /// <summary>
        /// Keyed by target. Load rejects duplicates, so each target has at most one row.
        /// </summary>
        private readonly Dictionary<CursedCityTarget, Attempt> attempts = [];
        /// <summary>
        /// Set after a successful parse, so the file is read once per Ledger. From then on the
        /// dictionary is the working copy, and Save mirrors it to disk.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// A settings field missing from the file takes these defaults. PrioritizeEclipseKeys is
        /// nullable so an absent value can fall back to AmiusEnabled.
        /// </summary>
        private sealed record StoredPolicy(long AccountId, bool Enabled = false,
            bool AmiusEnabled = false, bool DoubleBossEnabled = false, bool CobblemarketEnabled = true,
            bool DeadriseEnabled = true, bool PlagueholmeEnabled = true, bool SoulcrossEnabled = true,
            int PreferredDifficulty = 2, bool? PrioritizeEclipseKeys = null);

        public CursedCityPolicy ReadPolicy()
        {
            var path = Path.Combine(directory, accountId + ".settings.json");
            // With no settings file the policy is disabled. The other values match StoredPolicy's
            // defaults, except that eclipse-key priority is false.
            if (!File.Exists(path)) return new CursedCityPolicy(false,false,false,true,true,true,true,2,false);
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A file whose accountId is missing or belongs to another account is rejected instead
            // of being applied to this account.
            if (!document.RootElement.TryGetProperty("accountId", out var id) || id.GetInt64() != accountId)
                throw new IOException("Cursed City policy belongs to another account or has no account identity.");
            var stored = JsonSerializer.Deserialize<StoredPolicy>(document.RootElement, ActivityJson.StrictCamelCase)!;
            // Only difficulties 1 and 2 are accepted. An explicit JSON null for
            // prioritizeEclipseKeys is rejected. An absent property also deserialises to null, but
            // it passes and falls back below. For example, {"accountId":7,"amiusEnabled":true}
            // yields priority true.
            if (stored.PreferredDifficulty is not (1 or 2) ||
                (stored.PrioritizeEclipseKeys is null &&
                 document.RootElement.TryGetProperty("prioritizeEclipseKeys", out _)))
                throw new IOException("Invalid Cursed City run priority.");
            return new CursedCityPolicy(stored.Enabled, stored.AmiusEnabled, stored.DoubleBossEnabled,
                stored.CobblemarketEnabled, stored.DeadriseEnabled, stored.PlagueholmeEnabled,
                stored.SoulcrossEnabled, stored.PreferredDifficulty,
                stored.PrioritizeEclipseKeys ?? stored.AmiusEnabled);
        }

        /// <summary>
        /// Any invalid row aborts the load with an IOException, which IsUnavailable treats as an
        /// unavailable read. A row fails if its rotation is below 1, its difficulty is not 1 or 2,
        /// its stage is below 1, its defeats are negative, or its target is a duplicate. A file
        /// holding JSON null also fails.
        /// </summary>
        private void Load()
        {
            if (loaded) return;
            if (File.Exists(file))
                foreach (var row in JsonSerializer.Deserialize<Attempt[]>(File.ReadAllText(file),
                    ActivityJson.StrictCamelCase)
                    ?? throw new IOException("Cursed City attempts are unreadable."))
                    if (row.Target.Rotation < 1 || row.Target.Difficulty is not (1 or 2) ||
                        row.Target.StageId < 1 || row.Defeats < 0 || !attempts.TryAdd(row.Target, row))
                        throw new IOException("Cursed City attempts contain an invalid or duplicate target.");
            loaded = true;
        }

        /// <summary>
        /// Returns the stored row, or a fresh one if the target has none. A row from an earlier day
        /// keeps Pending, FinishId and the quest fields but restarts Defeats and Skipped for today.
        /// The result is not stored here; callers persist it through Update.
        /// </summary>
        private Attempt Current(CursedCityTarget target)
        {
            Load();
            var row = attempts.GetValueOrDefault(target) ?? new(target, Today, 0, false, false, null, null, null, false);
            return row.Day == Today ? row : row with { Day = Today, Defeats = 0, Skipped = false };
        }

        /// <summary>
        /// Writes a temporary file first and then moves it over the ledger, so an interrupted write
        /// leaves the previous ledger whole. CreateDirectory comes first because the root may not
        /// exist yet.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(directory);
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(attempts.Values.ToArray(), ActivityJson.StrictCamelCase));
            File.Move(temp, file, true);
        }

        /// <summary>
        /// Every change rewrites the whole ledger at once, so the disk matches memory before the
        /// next game step is sent.
        /// </summary>
        private void Update(Attempt row) { attempts[row.Target] = row; Save(); }

        /// <summary>
        /// Drops every row of another rotation, including pending ones, and writes only when
        /// something was removed.
        /// </summary>
        public void ExpireOldRotations(long rotation)
        {
            Load();
            var stale = attempts.Keys.Where(target => target.Rotation != rotation).ToArray();
            foreach (var target in stale) attempts.Remove(target);
            if (stale.Length > 0) Save();
        }

        /// <summary>
        /// A target is held if it is pending on any day, or if today it was skipped or lost twice.
        /// For example, two defeats today hold the stage. On the next UTC day the row's old Day
        /// releases it unless it is still Pending.
        /// </summary>
        public HashSet<CursedCityTarget> Held(long rotation) => attempts.Values
            .Where(row => row.Target.Rotation == rotation &&
                          (row.Pending || row.Day == Today && (row.Skipped || row.Defeats >= 2)))
            .Select(row => row.Target).ToHashSet();

        /// <summary>
        /// Loads first, for callers such as Observe that use a fresh Ledger and call nothing else.
        /// </summary>
        public HashSet<CursedCityTarget> ReadHeld(long rotation) { Load(); return Held(rotation); }

        /// <summary>
        /// Holds the target for the rest of the UTC day through Held's Skipped test.
        /// </summary>
        public void Skip(CursedCityTarget target) =>
            Update(Current(target) with { Skipped = true });

        /// <summary>
        /// Called just before a start is submitted. Clearing FinishId and the dismissal flag lets
        /// the next finish screen match this new battle, so a crash after the start still leaves a
        /// pending row for Reconcile.
        /// </summary>
        public void Reserve(CursedCityTarget target, int? priorFailures, int? keys,
            CursedCityClearQuest.Progress? quest) =>
            Update(Current(target) with { Pending = true, BeforeFailures = priorFailures,
                KeysBefore = keys, FinishId = null, DismissRequested = false, ClearQuest = quest,
                AwaitingQuestCredit = false });

        /// <summary>
        /// A start refused at once is not a raid. The pending mark is dropped and the stage is
        /// skipped for the day instead.
        /// </summary>
        public void Refused(CursedCityTarget target) =>
            Update(Current(target) with { Pending = false, Skipped = true });

        /// <summary>
        /// Goes through Current, so the ledger is loaded and a missing row yields null.
        /// </summary>
        public int? KeysBefore(CursedCityTarget target) => Current(target).KeysBefore;

        /// <summary>
        /// Reads the stored row directly, without the day reset. It matches only the same battle id
        /// while that battle is still pending or awaiting quest credit.
        /// </summary>
        public Attempt? VictoryAwaitingReadback(CursedCityTarget target, Guid battleId)
        {
            var attempt = attempts.GetValueOrDefault(target);
            return attempt is not null && attempt.FinishId == battleId &&
                   (attempt.Pending || attempt.AwaitingQuestCredit) ? attempt : null;
        }

        /// <summary>
        /// Rows of this rotation whose finish screen was seen but whose clear or quest credit is
        /// not yet settled. Visit.Run reads each of them back before doing anything else.
        /// </summary>
        public Attempt[] VictoriesAwaitingReadback(long rotation) =>
            attempts.Values.Where(row =>
                row.Target.Rotation == rotation && row.FinishId is not null &&
                (row.Pending || row.AwaitingQuestCredit)).ToArray();

        /// <summary>
        /// Returns false when this battle's dismissal was already requested, so a repeated finish
        /// screen does not send a second dismissal. A Defeat or Draw for a battle other than the
        /// recorded one ends a pending attempt and counts one defeat; a pending row with no
        /// FinishId counts, since null differs from the id. A Victory keeps the row pending for
        /// readback, and sets AwaitingQuestCredit only if a clear quest was captured. Seeing the
        /// same battle again after RefuseDismissal adds no second defeat.
        /// </summary>
        public bool ObserveFinish(CursedCityTarget target, CursedCityFinishView finish)
        {
            var current = Current(target);
            if (current.FinishId == finish.BattleId && current.DismissRequested) return false;
            var abandoned = current.Pending &&
                current.FinishId != finish.BattleId &&
                finish.Result is CursedCityBattleResults.Defeat or CursedCityBattleResults.Draw;
            var clearPending = finish.Result is CursedCityBattleResults.Victory &&
                               current.Pending &&
                               (current.FinishId is null || current.FinishId == finish.BattleId);
            Update(current with { FinishId = finish.BattleId, DismissRequested = true,
                Defeats = current.Defeats + (abandoned ? 1 : 0), Pending = clearPending,
                AwaitingQuestCredit = clearPending && current.ClearQuest is not null });
            return true;
        }

        /// <summary>
        /// Clears the dismissal flag only for the matching battle, so the next visit can retry the
        /// dismissal of that same finish screen.
        /// </summary>
        public void RefuseDismissal(CursedCityTarget target, Guid battleId)
        {
            var current = Current(target);
            if (current.FinishId == battleId) Update(current with { DismissRequested = false });
        }

        /// <summary>
        /// Returns false, without writing, when the row is already settled with the same credit
        /// flag. Visit.Run uses the true result to end a visit that settled something.
        /// </summary>
        public bool FinishReadback(Attempt row, bool awaitingQuestCredit)
        {
            if (!row.Pending && row.AwaitingQuestCredit == awaitingQuestCredit) return false;
            Update(row with { Pending = false, AwaitingQuestCredit = awaitingQuestCredit });
            return true;
        }

        /// <summary>
        /// Only pending rows without a finish id are considered, meaning the start was sent but no
        /// finish screen was seen. A stage now cleared in the model releases the row. Otherwise, a
        /// failure count above the one captured at reservation releases it and adds a defeat; for
        /// example, 3 before and 4 now. With no captured count, or no stage results (null compares
        /// as not greater), the row stays pending.
        /// </summary>
        public void Reconcile(CursedCityObservation city)
        {
            foreach (var row in attempts.Values.Where(row =>
                         row.Pending && row.Target.Rotation == city.ProgressRevision &&
                         row.FinishId is null).ToArray())
            {
                if (city.ClearedStageIds?.Contains(row.Target.StageId) == true)
                    Update(row with { Pending = false });
                else if (row.BeforeFailures is { } before && CountFailures(city, row.Target) > before)
                {
                    var current = Current(row.Target);
                    Update(current with { Pending = false, Defeats = current.Defeats + 1 });
                }
            }
        }

        /// <summary>
        /// A stage the visible map shows as cleared settles its pending row. Quest credit is still
        /// awaited only when a finish screen was recorded and a clear quest was captured.
        /// </summary>
        public void ReconcileMap(long rotation, CursedCityMap map)
        {
            foreach (var stage in map.Stages.Where(stage => stage.State == CursedCityStageState.Cleared))
            {
                var target = new CursedCityTarget(rotation, map.Difficulty, stage.Id);
                var row = attempts.GetValueOrDefault(target);
                if (row?.Pending == true) FinishReadback(row,
                    row.FinishId is not null && row.ClearQuest is not null);
            }
        }
    }

    /// <summary>
    /// Bounds each navigation or dismissal wait in Poll.
    /// </summary>
    private static readonly TimeSpan TransitionTimeout = TimeSpan.FromSeconds(18);
    /// <summary>
    /// Bounds the wait for a battle's finish screen. Poll also keys its slower 2.5 s sleep on this
    /// exact value.
    /// </summary>
    private static readonly TimeSpan FightTimeout = TimeSpan.FromMinutes(11);

    /// <summary>
    /// A one-shot diagnostic dump that returns 0 on success and 1 on an expected read failure. A
    /// null accountId accepts whichever account the snapshot validated, and the team is read only
    /// while the team screen is open.
    /// </summary>
    internal static int Inspect(int pid, long? accountId)
    {
        try
        {
            using var client = new Client(pid, accountId, null);
            var (city, keys, level) = client.ReadModel();
            var views = client.ReadViews();
            var team = views.Contexts.Contains("HeroesSelectionCursedCityDialogContext") ?
                client.ReadTeam() : null;
            Console.WriteLine(JsonSerializer.Serialize(
                new { City = city, Keys = keys, Level = level, Views = views, Team = team },
                ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception error) when (IsUnavailable(error))
        {
            Console.Error.WriteLine("CURSED_CITY_READ_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    internal static byte[] Observe(ClientSnapshotSource source, DateTime? started, int pid,
        long accountId, string? directory, bool includeQuests = false)
    {
        // Answer only once the observer has validated this exact process instance.
        if (started is null || source.Resolution(started.Value) is null)
            return SnapshotServer.Error("CURSED_CITY_STATUS_NOT_WARM",
                "Waiting for the observer's first validated read.");
        try
        {
            using var client = new Client(pid, accountId, started, source);
            var (city, keys, level) = client.ReadModel();
            // Model clear counts count as current only when progress has caught up with a positive
            // rotation. Otherwise the summary reports them as null instead of mixing rotations.
            bool ready = city.RotationRevision > 0 &&
                         city.RotationRevision == city.ProgressRevision;
            CursedCityMapView? visible = null;
            // The map view is optional. An IOException leaves it null, and the counts below fall
            // back to the model.
            try { visible = client.ReadViews().Map; } catch (IOException) { }
            // Holds are local records: the map is still published when they
            // cannot be read.
            HashSet<CursedCityTarget>? held = null;
            try { if (directory is not null) held = new Ledger(directory, accountId).ReadHeld(city.RotationRevision); }
            catch (Exception error) when (IsUnavailable(error)) { }
            HashSet<int>? victories = ready ? city.ClearedStageIds?.ToHashSet() : null;
            HashSet<int>? keyStages = city.ActiveBarrierStageIds?.ToHashSet();
            // Builds one entry for each difficulty, 1 and 2. Counts come from the visible map when
            // it shows this difficulty and the current rotation, and from the model otherwise. For
            // example, with no map, a ready model and 3 of this difficulty's stages among the
            // cleared ids, cleared is 3; when not ready it is null.
            var difficulties = new[] { 1, 2 }.Select(difficulty =>
            {
                var stages = city.Stages.Where(x => x.DifficultyId == difficulty).ToArray();
                var map = visible is not null && visible.Difficulty == difficulty &&
                          visible.Rotation == city.RotationRevision ? visible : null;
                // SingleOrDefault throws InvalidOperationException if two stages share region type
                // 1005, and the catch below reports that as unavailable.
                var eclipse = stages.SingleOrDefault(x => x.RegionTypeId == 1005);
                return new
                {
                    difficulty, total = stages.Length,
                    cleared = map?.Items.Count(item => item.State == CursedCityMapItemStates.Victory) ??
                              (victories is null ? (int?)null :
                                  stages.Count(stage => victories.Contains(stage.StageId))),
                    open = map?.Items.Count(item => item.State == CursedCityMapItemStates.Active),
                    // Without a visible map, fall back to the model's own barrier relation.
                    eclipseKeys = map?.Items.Count(item => item.GrantsEclipseKey && item.State == CursedCityMapItemStates.Victory) ??
                        (victories is null || keyStages is null ? (int?)null :
                         stages.Count(stage => keyStages.Contains(stage.StageId) && victories.Contains(stage.StageId))),
                    amiusCleared = map?.Items.Any(item => item.Kind == CursedCityMapItemKinds.Boss && item.State == CursedCityMapItemStates.Victory) ??
                        (victories is null || eclipse is null ? (bool?)null : victories.Contains(eclipse.StageId)),
                    held = held?.Count(target => target.Difficulty == difficulty)
                };
            }).ToArray();
            // The summary without quests. With quests, the same fields are copied into a second
            // object that adds questRewardsReady.
            var summary = new { accountId, city.RotationRevision, keys, difficulties };
            if (!includeQuests) return JsonSerializer.SerializeToUtf8Bytes(summary, ActivityJson.StrictCamelCase);
            // True only when progress is current, the feature is enabled and unlocked at this
            // level, a ledger directory exists, and at least one claimable reward has no
            // reservation file yet.
            bool questRewardsReady = ready && city.FeatureEnabled == true &&
                city.FeatureUnlockLevel is { } featureLevel && level >= featureLevel &&
                directory is not null && AvailableRewards(city, directory).Any();
            return JsonSerializer.SerializeToUtf8Bytes(new
            {
                summary.accountId, summary.RotationRevision, summary.keys, summary.difficulties,
                questRewardsReady
            }, ActivityJson.StrictCamelCase);
        }
        catch (Exception error) when (IsUnavailable(error))
        {
            return SnapshotServer.Error("CURSED_CITY_STATUS_UNAVAILABLE", error.Message);
        }
    }

    /// <summary>
    /// The directory comes from an environment variable, and without it the run is blocked. Ctrl+C
    /// is turned into a flag that the visit checks between steps instead of ending the process, and
    /// the handler is removed in finally. Single throws when more than one squad is given, and that
    /// is reported as blocked.
    /// </summary>
    internal static int Run(DesktopActionRequest request, TextWriter? output = null)
    {
        var log = output ?? Console.Out;
        bool cancelled = false;
        ConsoleCancelEventHandler handler = (_, args) => { args.Cancel = true; cancelled = true; };
        Console.CancelKeyPress += handler;
        try
        {
            var directory = Environment.GetEnvironmentVariable("IXLERIX_CURSED_CITY_ROOT");
            if (string.IsNullOrEmpty(directory)) return Report(log, "blocked", "Cursed City policy directory is unavailable.");
            using var client = new Client(request.Pid, request.AccountId, request.StartedUtc);
            return RunVisit(client, directory, log, () => cancelled || ActionPause.Requested(request.AccountId), request.BattleSquads?.Single());
        }
        catch (Exception error) when (IsUnavailable(error)) { return Report(log, "blocked", error.Message); }
        finally { Console.CancelKeyPress -= handler; }
    }

    /// <summary>
    /// Takes IClient, so a visit can run against any implementation of the reads and steps. The
    /// ledger is bound to the client's validated account.
    /// </summary>
    internal static int RunVisit(IClient client, string directory, TextWriter log,
        Func<bool> cancelled, BattleSquadAssignment? squad = null) =>
        new Visit(client, new Ledger(directory, client.AccountId), directory, log, cancelled, squad).Run();

    /// <summary>
    /// Exit code 3 means blocked. Every other status, including held, noop, advanced, settled and
    /// quest-pending, exits with 0.
    /// </summary>
    private static int Report(TextWriter log, string status, string message)
    {
        log.WriteLine("cursed-city: status=" + status + " " + message);
        return status == "blocked" ? 3 : 0;
    }

    /// <summary>
    /// These exception types mark expected read, channel or data failures, which callers turn into
    /// blocked or unavailable results. Any other exception propagates.
    /// </summary>
    private static bool IsUnavailable(Exception error) =>
        error is IOException or InvalidOperationException or UnauthorizedAccessException or
            ChannelException or System.ComponentModel.Win32Exception or JsonException or
            ArgumentException;

    internal interface IClient
    {
        long AccountId { get; }
        bool IsSameProcess();
        (CursedCityObservation City, int? ActiveKeys, int? AccountLevel) ReadModel();
        CursedCityClearQuest.Progress? ReadClearQuest();
        CursedCityViews ReadViews();
        CursedCityTeamObservation ReadTeam();
        /// <summary>
        /// The default does nothing, so an implementation without squad preparation uses the team
        /// already on screen.
        /// </summary>
        void PrepareSquad(int stageId, BattleSquadAssignment squad) { }
        void Submit(string operation, CursedCityTarget target, int[]? squad, string battleId);
        string QuestStep(AreaQuestClaim.Target target, string step);
    }

    /// <summary>
    /// Binds to one process and account that the snapshot source has already validated. Every later
    /// read and step rechecks the process creation time and account id, so pid reuse or an account
    /// switch throws instead of acting on the wrong client.
    /// </summary>
    private sealed class Client : IClient, IDisposable
    {
        private readonly int pid;
        private readonly ClientSnapshotSource source;
        /// <summary>
        /// started holds the validated start time as a file time, so IsSameProcess can compare it
        /// with the process creation time.
        /// </summary>
        private readonly long started, slot, gameBase;
        private readonly string digest;
        private readonly ProcessMemory memory;
        private readonly ClassLocator locator;
        /// <summary>
        /// Opened on the first step that needs it and then reused, and disposed with the client.
        /// </summary>
        private EngineChannel? channel;

        public long AccountId { get; }

        public Client(int pid, long? accountId, DateTime? expected, ClientSnapshotSource? source = null)
        {
            this.pid = pid;
            this.source = source ?? ActionSources.For(pid);
            var sample = SnapshotPoll.Read(() =>
                this.source.Serve().Snapshot?.State ??
                    throw new IOException("No fresh client snapshot is available."));
            // Rejects the snapshot if it has any of these problems: it is not validated; its start
            // time differs from the expected one; it reports no positive account; its account
            // differs from the requested one; or its assembly hash differs from the catalog's
            // build hash.
            if (sample.Status != "candidate-state-validated" || sample.StartedUtc is not { } rawStart ||
                (expected is { } requested && requested != rawStart) ||
                sample.Account is not { AccountId: > 0 } reported ||
                (accountId is { } requestedAccount && reported.AccountId != requestedAccount) ||
                sample.GameAssemblySha256 != ResourceCatalog.BuildSha256)
                throw new IOException("The validated snapshot does not match the Cursed City account, process or admitted build.");
            AccountId = reported.AccountId;
            // The AppModel root resolution must belong to this same pid and start time before its
            // anchor slot is used.
            var resolution = this.source.Resolution(rawStart);
            if (resolution is null || resolution.Pid != pid || resolution.ProcessStartedUtc != rawStart)
                throw new IOException("The client has no current validated AppModel root.");
            started = rawStart.ToFileTimeUtc();
            slot = resolution.AnchorSlot;
            digest = sample.GameAssemblySha256;
            // Single throws if GameAssembly.dll is not among the snapshot's modules.
            gameBase = sample.Modules.Single(module => module.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase)).Base;
            var metadata = new ClassMetadataCache();
            GrimForestDailyCli.SeedMetadataCache(metadata, resolution.Metadata);
            memory = new ProcessMemory(pid);
            locator = new ClassLocator(memory, metadata);
        }

        /// <summary>
        /// A reused pid has a different creation time, so this comparison detects a replaced
        /// process.
        /// </summary>
        public bool IsSameProcess() => memory.CreationTimeFileTime() == started;

        /// <summary>
        /// The guard before every read and step: it throws InvalidOperationException if the process
        /// or the logged-in account changed.
        /// </summary>
        private AccountState ReadAccount()
        {
            if (!IsSameProcess()) throw new InvalidOperationException("The Cursed City client process changed.");
            var account = new AccountReader(memory).Read(slot, false, digest);
            if (account.AccountId != AccountId)
                throw new InvalidOperationException("The Cursed City client account changed.");
            return account;
        }

        /// <summary>
        /// Tries the capture up to three times. Attempts 0 and 1 sleep 100 ms after a torn-sample
        /// IOException, and attempt 2's exception propagates.
        /// </summary>
        public (CursedCityObservation City, int? ActiveKeys, int? AccountLevel) ReadModel()
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return CaptureModel(); }
                // Retry a read torn by a concurrent game-state change.
                catch (IOException error) when (attempt < 2 &&
                    error.Message.StartsWith("Game state changed during the sample", StringComparison.Ordinal))
                { Thread.Sleep(100); }
            }
        }

        private (CursedCityObservation City, int? ActiveKeys, int? AccountLevel) CaptureModel()
        {
            // The city is read before the account check, so the ReadAccount call after it rejects
            // a city read from a changed process.
            var city = new CursedCityReader(memory).Read(slot, gameBase, digest);
            var account = ReadAccount();
            if (city.AccountId != AccountId)
                throw new IOException("The Cursed City model account changed.");
            // SingleOrDefault throws if resource type 1301 appears twice. If it is absent, keys
            // stay null.
            long? keys = account.ResourceBalances
                .SingleOrDefault(row => row.ResourceTypeId == 1301)?.Amount;
            // A negative or out-of-range balance becomes null and is treated as unreadable, not as
            // zero keys.
            return (city, keys is >= 0 and <= int.MaxValue ? (int)keys.Value : null, account.Level);
        }

        public CursedCityViews ReadViews()
        {
            var views = new CursedCityViewsReader(memory, locator).Read(digest);
            // The account check runs after the view read, so views read from a replaced process or
            // account are discarded by the exception.
            ReadAccount();
            return views;
        }

        public CursedCityTeamObservation ReadTeam() => new CursedCityTeamReader(memory, locator).Read(digest);

        public CursedCityClearQuest.Progress? ReadClearQuest()
        {
            // Returns null, meaning no evidence, when no manifest is available or the process has
            // changed.
            var manifest = ArenaManifestLeg.TryLoad().Manifest;
            if (manifest is null || !IsSameProcess()) return null;
            // This local shadows the started field. It marks the UTC instant the quest read began.
            var started = DateTime.UtcNow;
            var quests = new QuestsReader(memory).Read(slot, manifest, digest, false, false, false,
                AccountId);
            // Only a read fully contained in one UTC day counts.
            if (!IsSameProcess() || started.Date != DateTime.UtcNow.Date) return null;
            return CursedCityClearQuest.Read(quests, started);
        }

        public void PrepareSquad(int stageId, BattleSquadAssignment squad)
        {
            // Passed to the preparation routine as a callback, so the account is rechecked between
            // its steps.
            void Validate() => ReadAccount();
            Validate();
            channel ??= EngineChannel.Open(pid);

            // The trailing call runs the preparation routine at once.
            ArenaSquadGear.PreparePveTeam(pid, AccountId, "cursed-city", stageId, squad, channel,
                () => SnapshotPoll.Read(
                    () => source.Serve().Snapshot?.State ??
                        throw new IOException("The Cursed City snapshot is unavailable.")),
                Validate, Console.WriteLine)();
        }

        public void Submit(string operation, CursedCityTarget target, int[]? squad, string battleId)
        {
            ReadAccount();
            channel ??= EngineChannel.Open(pid);
            // Each step is preceded by the account check, so a step is never sent to a changed
            // process or account.
            channel.CursedCityStep(AccountId, operation, target, squad, battleId);
        }

        public string QuestStep(AreaQuestClaim.Target target, string step)
        {
            // Bind receives a factory that rechecks the account and opens the shared channel only
            // when a quest step needs it.
            var bound = AreaQuestClaim.Bind(() =>
            {
                ReadAccount();
                return channel ??= EngineChannel.Open(pid);
            });
            return target.Step(bound, step);
        }

        public void Dispose()
        {
            channel?.Dispose();
            memory.Dispose();
        }
    }

    /// <summary>
    /// Carries out one visit. Every return goes through Report or Leave, which write the status
    /// line and give the exit code. A visit ends after at most one battle, one quest claim or one
    /// settled readback.
    /// </summary>
    private sealed class Visit(IClient client, Ledger ledger, string directory, TextWriter log,
        Func<bool> cancelled, BattleSquadAssignment? squad)
    {
        public int Run()
        {
            var policy = ledger.ReadPolicy();
            if (!policy.Enabled) return Report(log, "noop", "Cursed City is off for this account.");
            var views = client.ReadViews();
            // An open finish screen is handled before anything else, because the map and other
            // steps cannot go on behind it.
            if (views.Finish is { } finishScreen) return Finish(finishScreen);
            var (city, keys, level) = client.ReadModel();
            // Difficulty 0 and stage 0 make this a city-wide target for navigation that is not
            // tied to a stage.
            var home = new CursedCityTarget(city.RotationRevision, 0, 0);
            if (home.Rotation < 1 || city.ProgressRevision != home.Rotation)
                return Leave(views, home, "blocked", "Waiting for current-rotation Cursed City progress.");
            if (city.FeatureEnabled != true || city.FeatureUnlockLevel is not { } minimumLevel ||
                level < minimumLevel)
                return Leave(views, home, "blocked", "Cursed City access is unavailable for this account.");
            // Expiring first also loads the ledger, which Reconcile and VictoriesAwaitingReadback
            // need because they do not load it themselves.
            ledger.ExpireOldRotations(home.Rotation);
            ledger.Reconcile(city);
            bool credited = false;
            foreach (var row in ledger.VictoriesAwaitingReadback(home.Rotation))
                credited |= ReadBackVictory(row, (city, keys, level));
            // A visit that settled an earlier victory stops here, and the next visit starts from
            // the updated ledger.
            if (credited) return Leave(views, home, "settled", "Read back an owned Cursed City victory.");
            // Separates zero keys from an unreadable balance in the message.
            string reserve = keys == 0 ? "No Cursed City keys are available." : "Cursed City keys are unreadable.";
            var questDifficulties = AvailableRewards(city, directory)
                .Select(reward => reward.Difficulty).ToHashSet();
            // The pattern binds first, so this reads as no usable keys and Amius off and no quest
            // rewards. For example, keys 0, Amius disabled and no claimable rewards give noop.
            if ((keys is null or <= 0 && !policy.AmiusEnabled && questDifficulties.Count == 0))
                return Leave(views, home, "noop", reserve);
            var difficulties = policy.DifficultyOrder();
            // Without keys, only difficulties with a quest reward or a verified available Amius
            // encounter remain.
            if (keys is null or <= 0)
            {
                var held = ledger.Held(home.Rotation);
                difficulties = difficulties.Where(difficulty => questDifficulties.Contains(difficulty) ||
                    (policy.AmiusEnabled && HasAvailableAmius(city, views.Map, difficulty, held))).ToArray();
                if (difficulties.Length == 0) return Leave(views, home, "noop", reserve + " No eligible Amius encounter was verified.");
            }
            // An open team screen is closed without acting, so the next visit starts again from a
            // fresh map read.
            if (views.Contexts.Contains("HeroesSelectionCursedCityDialogContext"))
                return Leave(views, home, "advanced", "Returned from a team screen to recheck the map.");
            // The unlock overlay has to be dismissed before the map can be used. Null means the
            // dismissal was not confirmed.
            var notice = CloseNotice(views, home);
            if (notice is null) return Report(log, "blocked", "Eclipse Tower unlock notice dismissal was unconfirmed.");
            views = notice;
            if (views.Map is null)
            {
                // Entry counts only when the map shows the current rotation.
                var entered = Navigate("enter", home, candidate => candidate.Map?.Rotation == home.Rotation);
                if (entered is null) return Report(log, "blocked", "Cursed City map entry was unconfirmed.");
                views = entered;
            }
            foreach (int difficulty in difficulties)
            {
                if (cancelled()) return Report(log, "blocked", "Cursed City visit was interrupted.");
                // The notice can reappear after any transition, so it is checked again on every
                // pass.
                notice = CloseNotice(views, home);
                if (notice?.Map is null) return Report(log, "blocked", "Waiting for a readable Cursed City map after the unlock notice.");
                views = notice;
                if (views.Map?.Difficulty != difficulty)
                {
                    var target = home with { Difficulty = difficulty };
                    // Switching counts only when the map shows both the wanted difficulty and the
                    // current rotation.
                    var switched = Navigate("difficulty", target,
                        candidate => candidate.Map is { } map && map.Difficulty == difficulty &&
                                     map.Rotation == home.Rotation);
                    if (switched is null) return Leave(client.ReadViews(), home, "blocked", $"Difficulty {difficulty} was unconfirmed.");
                    views = switched;
                }
                notice = CloseNotice(views, home);
                if (notice?.Map is not { } visible)
                    return Report(log, "blocked", "Waiting for a readable Cursed City map after switching difficulty.");
                views = notice;
                if (visible.Rotation != home.Rotation)
                    return Leave(views, home, "blocked", "The Cursed City rotation changed during navigation.");
                // At most one reward is claimed per visit, and the visit then leaves whatever the
                // outcome.
                if (questDifficulties.Contains(difficulty) &&
                    TryClaimQuest(home.Rotation, difficulty) is (var claim, var outcome))
                    return Leave(client.ReadViews(), home, outcome == AreaQuestClaim.Outcome.Collected ?
                        "advanced" : "quest-pending",
                        $"Quest reward ({claim.Kind}, difficulty {difficulty}, goal {claim.Id}) " +
                        (outcome == AreaQuestClaim.Outcome.Collected ? "collected." : "awaits readback."));
                // Joins the visible map with the model's stage graph, and settles pending rows the
                // map already shows as cleared before holds are computed.
                var map = ProjectMap(visible, city.Stages);
                ledger.ReconcileMap(home.Rotation, map);
                var held = ledger.Held(home.Rotation);
                // The first eligible target is fought, and the visit ends in Fight.
                var eligible = CursedCityProgression.Select(policy, home.Rotation,
                    keys, [map], held);
                if (eligible.Count > 0)
                    return Fight(eligible[0], map.Stages.Single(stage => stage.Id == eligible[0].StageId), keys);
                // Logged only when this difficulty has nothing to run, before the loop moves on to
                // the next one.
                log.WriteLine($"cursed-city-map: difficulty={difficulty} cleared={map.Stages.Count(s => s.State == CursedCityStageState.Cleared)} " +
                              $"eclipseKeys={map.Stages.Count(s => s.GrantsEclipseKey && s.State == CursedCityStageState.Cleared)} " +
                              $"open={map.Stages.Count(s => s.State == CursedCityStageState.Open)} held={held.Count(target => target.Difficulty == difficulty)}");
            }
            return Leave(views, home, "noop", "No open, enabled and unheld stage can run on either difficulty.");
        }

        /// <summary>
        /// Returns the first reward with a non-default outcome together with its target, or null
        /// when the model has moved on or no reward produced an outcome.
        /// </summary>
        private (AreaQuestClaim.Target Target, AreaQuestClaim.Outcome Outcome)? TryClaimQuest(long rotation, int difficulty)
        {
            // Claim only while the live model is on this rotation and, when
            // selected, on this difficulty.
            var models = client.ReadModel();
            if (models.City.RotationRevision != rotation || models.City.ProgressRevision != rotation ||
                models.City.SelectedDifficultyId is { } selected && selected != difficulty)
                return null;
            foreach (var reward in AvailableRewards(models.City, directory).Where(row => row.Difficulty == difficulty))
            {
                var target = QuestTarget(models.City, reward);
                // The claim routine gets these in order: the step sender; a check that the live
                // model shows this exact reward as claimed; a condition to continue that fails on
                // cancellation, a pause request or a disabled policy; the cancel check; and a 250
                // ms wait.
                var outcome = AreaQuestClaim.Run(
                    directory,
                    target,
                    step => client.QuestStep(target, step),
                    () =>
                    {
                        var now = client.ReadModel().City;
                        return now.RotationRevision == rotation && now.ProgressRevision == rotation &&
                               now.QuestRewards?.Any(row => row.Difficulty == difficulty &&
                                   row.Kind == reward.Kind && row.Required == reward.Required &&
                                   row.Claimed) == true;
                    },
                    () => !cancelled() && !ActionPause.Requested(client.AccountId) &&
                          ledger.ReadPolicy().Enabled,
                    cancelled,
                    () => Thread.Sleep(250),
                    log);
                if (outcome != default)
                    return (target, outcome);
            }
            return null;
        }

        /// <summary>
        /// Opens the team screen, checks identity and awakening limits, and reserves the attempt
        /// before submitting the start. An unconfirmed screen or team read skips the stage for the
        /// UTC day instead of blocking later visits.
        /// </summary>
        private int Fight(CursedCityTarget target, CursedCityEncounter stage, int? keysBefore)
        {
            var teamView = Navigate("open", target,
                screen => screen.Contexts.Contains("HeroesSelectionCursedCityDialogContext"));
            if (teamView is null)
            {
                ledger.Skip(target);
                return Leave(client.ReadViews(), target, "advanced", $"Stage {target.StageId} team screen was unconfirmed.");
            }
            CursedCityTeamObservation team;
            try
            {
                if (squad is not null)
                    client.PrepareSquad(target.StageId, squad);
                team = ReadTeam();
            }
            catch (Exception error) when (IsUnavailable(error))
            {
                ledger.Skip(target);
                return Leave(teamView, target, "advanced",
                    $"Stage {target.StageId} team read was unavailable. {error.Message}");
            }
            // A mismatched team screen blocks without skipping, because the stage itself is not
            // known to be at fault.
            if (!team.Available || team.CurrentUserId != client.AccountId ||
                team.StageId != target.StageId || team.DifficultyId != target.Difficulty ||
                team.SelectedHeroIds is not { } preselected)
                return Leave(teamView, target, "blocked",
                    $"Stage {target.StageId} team identity is unconfirmed. {team.Cause}");
            // An awakened boss needs a positive requirement read from the screen. A preselected
            // team must reach the required total, and an unread current total fails. For example,
            // required 10 and current 8 skips the stage.
            int? minimumAwakened = team.RequiredDoubleAscendGradeTotal;
            if (stage.Kind == CursedCityStageKind.AwakenedBoss && minimumAwakened is not > 0 ||
                preselected.Count > 0 && minimumAwakened is { } required &&
                !(team.CurrentDoubleAscendGradeTotal >= required))
            {
                // Skip a stage whose awakening requirement the team does not
                // verifiably meet.
                ledger.Skip(target);
                return Leave(teamView, target, "advanced",
                    $"Stage {target.StageId} has no verified squad meeting its restrictions and awakening total ({minimumAwakened?.ToString() ?? "unread"}).");
            }
            // The policy is read again just before dispatch, so a stage disabled during the visit
            // is not started.
            if (cancelled() || !ledger.ReadPolicy().Allows(stage))
                return Leave(teamView, target, "blocked", $"Stage {target.StageId} is no longer enabled for dispatch.");
            var before = client.ReadModel();
            // Non-boss stages need at least one key in the fresh model. A boss stage is allowed
            // with none.
            if (before.City.RotationRevision != target.Rotation || before.City.ProgressRevision != target.Rotation ||
                (stage.Kind != CursedCityStageKind.Boss && before.ActiveKeys is not > 0))
                return Leave(teamView, target, "blocked", $"Stage {target.StageId} rotation or key balance changed before start.");
            if (before.City.ClearedStageIds?.Contains(target.StageId) == true)
                return Leave(teamView, target, "advanced", $"Stage {target.StageId} is already cleared.");
            // Only an incomplete clear quest is stored, because only that can receive credit from
            // this battle.
            var clearQuest = ReadClearQuest();
            // The reservation is written before the start is sent, so a result that is never seen
            // still leaves a pending row for Reconcile or ReconcileMap.
            ledger.Reserve(target, CountFailures(before.City, target),
                before.ActiveKeys ?? keysBefore, clearQuest is { Complete: false } ? clearQuest : null);
            // With no preselected heroes, the log calls the team champion-power.
            string selection = preselected.Count == 0 ? "champion-power" : "preselected";
            log.WriteLine($"cursed-city-start: rotation={target.Rotation} difficulty={target.Difficulty} stage={target.StageId} " +
                          $"team={selection} preselectedCount={preselected.Count} minimumAwakening={minimumAwakened ?? 0}");
            if (!Submit("start", target, [.. preselected]))
            {
                // A synchronous refusal is not an accepted raid.
                ledger.Refused(target);
                return Leave(client.ReadViews(), target, "advanced",
                    $"Raid refused stage {target.StageId} before start.");
            }
            // If no finish screen appears in time, or a finish for another target appears, the run
            // reports held and leaves the row pending for a later readback.
            var result = Poll(FightTimeout, next => next.Finish is not null)?.Finish;
            return result is not null && Matches(result, target)
                ? Finish(result)
                : Report(log, "held", $"Stage {target.StageId} start outcome remains unverified.");
        }

        /// <summary>
        /// Makes up to five reads, 400 ms apart, while not cancelled. IOExceptions are ignored only
        /// while the process is unchanged. The last read is unguarded, so its exception or
        /// unavailable team reaches Fight.
        /// </summary>
        private CursedCityTeamObservation ReadTeam()
        {
            for (int attempt = 0; attempt < 5 && !cancelled(); attempt++)
            {
                try
                {
                    var team = client.ReadTeam();
                    if (team.Available) return team;
                }
                catch (IOException) when (client.IsSameProcess())
                {
                }
                Thread.Sleep(400);
            }
            return client.ReadTeam();
        }
        private int Finish(CursedCityFinishView finish)
        {
            var target = new CursedCityTarget(finish.Rotation, finish.Difficulty, finish.StageId);
            // The finish is recorded before the dismissal is sent, so a crash or retry cannot send
            // the same dismissal twice.
            if (!ledger.ObserveFinish(target, finish))
                return Report(log, "held", $"Battle {finish.BattleId:D} already has a dismissal request awaiting readback.");
            if (!Submit("finish", target, null, finish.BattleId.ToString("D")))
            {
                ledger.RefuseDismissal(target, finish.BattleId);
                return Report(log, "blocked", $"Raid refused the result dismissal for stage {target.StageId}.");
            }
            // The dismissal counts once the finish dialog is gone and the map, the Bastion or the
            // unlock overlay shows.
            var closed = Poll(TransitionTimeout, views => !views.Contexts.Contains("BattleFinishCursedCityDialogContext") &&
                                                              (views.Map is not null || IsBastion(views) ||
                                                               views.Contexts.Contains("CursedCityMainBossUnlockedOverlayContext")));
            if (closed is null) return Report(log, "held", $"Stage {finish.StageId} finish dismissal awaits readback.");
            closed = CloseNotice(closed, target);
            if (closed is null)
                return Report(log, "blocked", "Eclipse Tower unlock notice dismissal was unconfirmed.");
            var models = client.ReadModel();
            var visible = closed.Map;
            // A clear is confirmed by either a victory marker for this stage on a matching map or
            // the model's cleared ids under current progress.
            bool cleared = visible?.Rotation == target.Rotation && visible.Difficulty == target.Difficulty &&
                visible.Items.Any(item => item.StageId == target.StageId &&
                                          item.State == CursedCityMapItemStates.Victory) ||
                models.City.ProgressRevision == target.Rotation &&
                models.City.ClearedStageIds?.Contains(target.StageId) == true;
            string outcome = finish.Result switch
            {
                CursedCityBattleResults.Victory =>
                    cleared ? "Victory" : "Victory shown; clear awaiting model readback",
                CursedCityBattleResults.Defeat => "Defeat",
                _ => "Draw"
            };
            int? before = ledger.KeysBefore(target);
            // Quest credit is read back only for a victory whose row still awaits readback for
            // this battle.
            if (finish.Result == CursedCityBattleResults.Victory &&
                ledger.VictoryAwaitingReadback(target, finish.BattleId) is { } pending)
                ReadBackVictory(pending, models, cleared);
            // The key change is reported only when both the balance before and after are readable.
            string keys = models.ActiveKeys is not { } after || before is not { } prior
                ? "" : $" Keys {prior} → {after}.";
            return Leave(closed, target, "advanced",
                $"Stage {target.StageId} ({(target.Difficulty == CursedCityDifficulties.Hard ? "Hard" : "Normal")}) {outcome}.{keys}");
        }

        /// <summary>
        /// Returns true when the ledger row changed. Nothing happens if the rotation moved. A row
        /// still pending, or with no quest credit awaited, also needs the clear shown on the map or
        /// in the model.
        /// </summary>
        private bool ReadBackVictory(Attempt attempt,
            (CursedCityObservation City, int? ActiveKeys, int? AccountLevel) model,
            bool clearedInMap = false)
        {
            var target = attempt.Target;
            if (model.City.RotationRevision != target.Rotation ||
                model.City.ProgressRevision != target.Rotation ||
                (!clearedInMap && model.City.ClearedStageIds?.Contains(target.StageId) != true &&
                 (attempt.Pending || attempt.AwaitingQuestCredit == false))) return false;
            var before = attempt.ClearQuest;
            // Credit stays possible only if the captured quest's deadline is the next UTC
            // midnight, that is, a quest captured today.
            bool possible = before?.DeadlineUtc == DateTime.UtcNow.Date.AddDays(1);
            CursedCityClearQuest.Progress? credited = null;
            var stage = model.City.Stages.SingleOrDefault(stage =>
                stage.StageId == target.StageId && stage.DifficultyId == target.Difficulty);
            // Quest progress is checked only for the region-type-1005 stage, or when exactly one
            // key was spent; for example, 4 keys before and 3 now.
            if (possible && stage is not null &&
                (stage.RegionTypeId == 1005 ||
                 attempt.KeysBefore is > 0 && model.ActiveKeys == attempt.KeysBefore - 1))
            {
                var after = ReadClearQuest();
                if (CursedCityClearQuest.Credits(before, after)) credited = after;
                // Waiting ends once credit is seen, or once the quest changed identity or deadline
                // or advanced by more than one. Otherwise the row keeps awaiting credit for a
                // later visit.
                if (credited is not null || after is not null && (after.QuestId != before!.QuestId ||
                    after.DeadlineUtc != before.DeadlineUtc || after.Collected > before.Collected + 1))
                    possible = false;
            }
            bool settled = ledger.FinishReadback(attempt, possible);
            if (credited is not null)
                log.WriteLine($"cursed-city-quest: prototype=5368000 quest={credited.QuestId} " +
                              $"battle={attempt.FinishId:D} progress={credited.Collected}/2");
            return settled;
        }

        // Missing or transient quest state counts as absent evidence only.
        private CursedCityClearQuest.Progress? ReadClearQuest()
        {
            try { return client.ReadClearQuest(); }
            catch (Exception error) when (IsUnavailable(error)) { return null; }
        }

        /// <summary>
        /// Tries to return to the Bastion only while a city screen is visible. If that return
        /// fails, or the rotation is below 1, the run is blocked whatever status was asked for.
        /// </summary>
        private int Leave(CursedCityViews views, CursedCityTarget target, string status, string reason)
        {
            if (views.Contexts.Any(context => context is "CursedCityMapContext" or "CursedCityHUDContext" or
                "HeroesSelectionCursedCityDialogContext" or "CursedCityMainBossUnlockedOverlayContext"))
            {
                bool bastion = target.Rotation >= 1 && Navigate("leave",
                    target with { Difficulty = 0, StageId = 0 }, IsBastion) is not null;
                if (!bastion) return Report(log, "blocked", reason + " Cursed City return to Bastion was unconfirmed.");
            }
            return Report(log, status, reason);
        }

        /// <summary>
        /// Polls only when the step was sent or its refusal was not definitive. Otherwise it
        /// returns null at once.
        /// </summary>
        private CursedCityViews? Navigate(string operation, CursedCityTarget target,
            Func<CursedCityViews, bool> arrived) =>
            Submit(operation, target) ? Poll(TransitionTimeout, arrived) : null;

        private CursedCityViews? CloseNotice(CursedCityViews views, CursedCityTarget target)
        {
            // Returns the views unchanged when there is no overlay, and null when the dismissal
            // was not confirmed.
            if (!views.Contexts.Contains("CursedCityMainBossUnlockedOverlayContext")) return views;
            return Navigate("notice", target with { StageId = 0, Difficulty = 0 },
                next => !next.Contexts.Contains("CursedCityMainBossUnlockedOverlayContext") &&
                        (next.Map is not null || IsBastion(next)));
        }

        private bool Submit(string operation, CursedCityTarget target, int[]? squad = null,
            string battleId = "")
        {
            // Nothing is sent once cancelled, and callers treat that like a refusal.
            if (cancelled()) return false;
            try { client.Submit(operation, target, squad, battleId); }
            catch (ChannelException error)
            {
                log.WriteLine($"cursed-city-step: operation={operation} " +
                              $"stage={target.StageId} {error.Code} {error.Message}");
                // These codes mean the step was certainly rejected. Any other channel error is
                // treated as possibly accepted, so the caller polls for its effect. Other
                // exceptions propagate.
                return error.Code is not ("NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED" or
                    "PAYLOAD_INVALID" or "UNKNOWN_COMMAND" or "VERSION_MISMATCH");
            }
            return true;
        }

        /// <summary>
        /// Returns the first matching views, or null on timeout or cancellation. An IOException
        /// from a replaced process propagates.
        /// </summary>
        private CursedCityViews? Poll(TimeSpan timeout, Func<CursedCityViews, bool> matches)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!cancelled() && stopwatch.Elapsed < timeout)
            {
                try
                {
                    var currentViews = client.ReadViews();
                    if (matches(currentViews)) return currentViews;
                }
                // A same-process read can tear during a transition; keep
                // polling within the caller's budget.
                catch (IOException) when (client.IsSameProcess()) { }
                // The fight wait polls every 2.5 s and transitions every 0.4 s.
                Thread.Sleep(timeout == FightTimeout ? 2500 : 400);
            }
            return null;
        }
    }

    /// <summary>
    /// A reward with a reservation file from AreaQuestClaim is left out, so a claim already started
    /// is not begun again.
    /// </summary>
    private static IEnumerable<CursedCityQuestReward> AvailableRewards(CursedCityObservation city,
        string directory) =>
        (city.QuestRewards ?? []).Where(row =>
            row.Claimable && !File.Exists(QuestTarget(city, row).Reservation(directory)));

    /// <summary>
    /// An unknown quest kind throws ArgumentOutOfRangeException, which IsUnavailable reports as
    /// unavailable.
    /// </summary>
    private static AreaQuestClaim.Target QuestTarget(CursedCityObservation city,
        CursedCityQuestReward reward) => new(
            city.AccountId,
            city.RotationRevision,
            reward.Kind switch
            {
                CursedCityQuestKind.Stages => "city-stages",
                CursedCityQuestKind.Awakened => "city-awakened",
                CursedCityQuestKind.Amius => "city-amius",
                _ => throw new ArgumentOutOfRangeException(nameof(reward))
            },
            reward.Difficulty,
            reward.Required);

    /// <summary>
    /// The Bastion counts only when the village is showing and no city screen, dialog or overlay
    /// remains on top of it.
    /// </summary>
    private static bool IsBastion(CursedCityViews views) =>
        views.Contexts.Contains("VillageContext") && !views.Contexts.Any(context =>
            context is "CursedCityMapContext" or "CursedCityHUDContext" or
                "HeroesSelectionCursedCityDialogContext" or "BattleFinishCursedCityDialogContext" or
                "CursedCityMainBossUnlockedOverlayContext");

    /// <summary>
    /// Guards Finish against a finish screen from a different target after a start.
    /// </summary>
    private static bool Matches(CursedCityFinishView finish, CursedCityTarget target) =>
        finish.Rotation == target.Rotation && finish.StageId == target.StageId &&
        finish.Difficulty == target.Difficulty;

    private static bool HasAvailableAmius(CursedCityObservation city, CursedCityMapView? visible,
        int difficulty, IReadOnlySet<CursedCityTarget> held)
    {
        // Holds and eligibility are checked against the model's current rotation.
        long rotation = city.RotationRevision;
        if (visible is { } view && view.Difficulty == difficulty && view.Rotation == rotation)
            // A visible active boss on the current map is the attempt eligibility.
            return view.Items.Any(item => item is { Kind: CursedCityMapItemKinds.Boss, State: CursedCityMapItemStates.Active } &&
                                          !held.Contains(new CursedCityTarget(
                                              rotation, difficulty,
                                              item.StageId)));
        // Without the map, only an uncleared, unheld Eclipse stage behind all
        // three cleared barrier stages allows a key-free attempt.
        if (city.ClearedStageIds is not { } cleared || city.ActiveBarrierStageIds is not { } barriers)
            return false;
        // Requires one Eclipse stage of region type 1005; SingleOrDefault throws if there are
        // several. Exactly three cleared barrier stages are also needed.
        var stages = city.Stages.Where(stage => stage.DifficultyId == difficulty).ToArray();
        var eclipse = stages.SingleOrDefault(stage => stage.RegionTypeId == 1005);
        return eclipse is not null && !cleared.Contains(eclipse.StageId) &&
            !held.Contains(new CursedCityTarget(rotation, difficulty, eclipse.StageId)) &&
            stages.Count(stage => barriers.Contains(stage.StageId) && cleared.Contains(stage.StageId)) == 3;
    }

    /// <summary>
    /// Turns the visible map into the selection model. Kind and state are cast by numeric value,
    /// and related stages come from the model graph. A stage missing there gets no relations, and a
    /// duplicate stage id at this difficulty makes ToDictionary throw.
    /// </summary>
    private static CursedCityMap ProjectMap(CursedCityMapView map,
        IReadOnlyList<CursedCityStage> graph)
    {
        var edges = graph.Where(stage => stage.DifficultyId == map.Difficulty)
            .ToDictionary(stage => stage.StageId);
        return new CursedCityMap(map.Difficulty,
            map.Items.Any(item => item.Kind == CursedCityMapItemKinds.Boss && item.State == CursedCityMapItemStates.Active),
            [..map.Items.Select(item => new CursedCityEncounter(item.StageId, item.RegionId,
                (CursedCityStageKind)item.Kind, (CursedCityStageState)item.State,
                item.GrantsEclipseKey, edges.GetValueOrDefault(item.StageId)?.RelatedStageIds ??
                Array.Empty<int>()))]);
    }

    /// <summary>
    /// Returns null when the model has no stage results; otherwise it sums every defeat and draw
    /// count across the stage's conditions. For example, results of 2 defeats and 1 draw give 3,
    /// and no matching rows give 0.
    /// </summary>
    private static int? CountFailures(CursedCityObservation city, CursedCityTarget target) =>
        city.StageResults?.Where(row => row.StageId == target.StageId)
            .SelectMany(row => row.Conditions)
            .SelectMany(condition => condition.Results)
            .Where(result => result.BattleResultTypeId is CursedCityBattleResults.Defeat
                or CursedCityBattleResults.Draw)
            .Sum(result => result.Count);
}
