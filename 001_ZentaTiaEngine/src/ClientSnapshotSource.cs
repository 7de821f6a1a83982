/*
 * Samples one client process from outside, each call reading afresh: it checks that the process
 * still exists, opens its memory, requires exactly one mapped GameAssembly.dll and hashes its
 * file, then finds the AppModel root before reading the account, views, quests and arena families.
 * The root comes either from the warm ClientReadSession or from a full signature scan. That
 * session is the only state kept between calls: it is cleared when revalidation fails, stored only
 * after an account read succeeds, and can also be seeded by Adopt. Profile and portrait requests
 * reuse it only when the caller names the same process start time.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Reads one client pid from outside the process: identity, the GameAssembly.dll build, the single
/// AppModel root, the account, the open views, the quests and the arena families. Each call is one
/// fresh sample; only the root of a validated read is kept for later reads of the same process
/// generation.
/// </summary>
public sealed class ClientSnapshotSource(int pid)
{
    /// <summary>
    /// Matched case-insensitively, both among the mapped modules and among the module files.
    /// </summary>
    private const string GameModule = "GameAssembly.dll";
    private readonly ProfileObservation profiles = new();
    /// <summary>
    /// The warm root of the last successful read; null before any read, or after a revalidation
    /// failed.
    /// </summary>
    private ClientReadSession? session;

    public SnapshotRouter.SnapshotOutcome Serve() => Read(roster: false);

    /// <summary>A snapshot with the owned roster read on top, for the admitted build only.</summary>
    public SnapshotRouter.SnapshotOutcome ServeRoster() => Read(roster: true);

    /// <summary>The validated root of the generation that started at <paramref name="startedUtc"/>, or null before one was read.</summary>
    public ClientResolutionState? Resolution(DateTime startedUtc) =>
        session is { } warm && warm.StartedUtc == startedUtc ? warm.Resolution() : null;

    /// <summary>
    /// Seeds the read session with another host's validated root when it names this pid, process start
    /// and build and its anchor still resolves to the AppModel, so the next read only revalidates.
    /// </summary>
    public bool Adopt(ClientResolutionState handoff)
    {
        // Memory is opened before the checks, because both the creation time and the anchor check
        // need it.
        using var memory = new ProcessMemory(pid);
        // The candidate count is set to 1, since no scan was run for an adopted root.
        var adopted = new ClientReadSession(pid, handoff.ProcessStartedUtc, handoff.AnchorSlot, handoff.Digest, 1);
        // Checks run from cheapest to dearest: pid, then process creation time, then file digest,
        // then whether the anchor still resolves to the AppModel. The first mismatch returns false
        // and leaves session untouched.
        if (handoff.Pid != pid || DateTime.FromFileTimeUtc(memory.CreationTimeFileTime()) != handoff.ProcessStartedUtc ||
            ClientReadSession.DigestOf(GameAssemblyPath()) != handoff.Digest || adopted.ValidAnchor(memory) is null)
            return false;
        // Class addresses are restored only after every check passed, so a rejected handoff leaves
        // no metadata behind.
        adopted.Metadata.Restore(handoff.Metadata.Select(entry => (entry.Name, entry.Namespace, entry.Address)));
        session = adopted;
        return true;
    }

    public byte[] ServeProfile(DateTime? startedUtc, NameValueCollection query) =>
        Answer("PROFILE_UNAVAILABLE", () => profiles.Read(pid, startedUtc, Warm(startedUtc), query));

    public byte[] ServeHeroPortraits(DateTime? startedUtc, NameValueCollection query) =>
        Answer("HERO_PORTRAITS_UNAVAILABLE", () => profiles.ReadHeroPortraits(pid, startedUtc, Warm(startedUtc), query));

    /// <summary>
    /// A null startedUtc never equals the session's start time, so callers that give no start time
    /// always read cold.
    /// </summary>
    private ClientReadSession? Warm(DateTime? startedUtc) =>
        session is { } warm && warm.StartedUtc == startedUtc ? warm : null;

    /// <summary>The reader's own codes are the exception texts; anything else is the family's unavailable code.</summary>
    private static byte[] Answer(string unavailable, Func<byte[]> read)
    {
        try { return read(); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or Win32Exception)
        {
            // A message made only of capitals and underscores counts as a code, e.g. "ABC_DEF".
            // "Read failed" has lowercase letters and becomes the family's unavailable code.
            // Digits also disqualify, so "CODE_2" is not passed through.
            bool named = error.Message.Length > 0 && error.Message.All(c => c is '_' or >= 'A' and <= 'Z');
            // Only InvalidDataException gets the query-grammar sentence; every other caught type
            // says the client could not be read.
            return SnapshotServer.Error(named ? error.Message : unavailable,
                error is InvalidDataException ? "The request does not match this endpoint's query grammar." : "The client could not be read for this request.");
        }
    }

    private SnapshotRouter.SnapshotOutcome Read(bool roster)
    {
        // No process with this pid, or one that already exited, is gone rather than unreadable.
        using (var handle = ProcessGate.OpenQueryLimited(pid, out int openError))
        {
            // An invalid handle means gone only for that one open error code. Any other open
            // failure falls through to Observe, which reports it as unreadable rather than gone.
            if (handle.IsInvalid ? openError == 87 : ProcessGate.HasExited(handle))
                return new(true, null);
        }
        var state = Observe(roster);
        return new(false, new SnapshotRouter.ServeSnapshot(DateTime.UtcNow, state));
    }

    private ClientObservation Observe(bool roster)
    {
        // A memory-open failure yields a Blocked observation with readable false and no start
        // time.
        ProcessMemory memory;
        try { memory = new ProcessMemory(pid); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return Blocked(null, "", "discovery-only", "Process memory is not readable: " + error.Message, false, "", 0, 0, []);
        }
        using (memory)
        {
            // The creation time identifies the process generation, and every session comparison
            // below uses it.
            DateTime started = DateTime.FromFileTimeUtc(memory.CreationTimeFileTime());
            string image = memory.ImagePath();
            string version = ProductVersion(image);
            var modules = memory.Modules();
            var game = modules.Where(module => module.Name.Equals(GameModule, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Early in start-up the module is not mapped yet; that is transient.
            if (game.Length != 1)
                return Blocked(started, image, "layout-unavailable", $"{GameModule} is mapped {game.Length} times.", true, version, 0, 0, modules);
            var gameModule = game[0];
            // DigestOf rehashes only when the file's length or write time changed.
            string digest = ClientReadSession.DigestOf(GameAssemblyPath());

            // Any change of start time or build, or an anchor that no longer resolves, forces a
            // full rescan.
            if (session is not { } warm || warm.StartedUtc != started || warm.Digest != digest || warm.ValidAnchor(memory) is null)
            {
                // Cleared first, so a rescan that blocks does not leave the stale session for
                // Resolution or Warm.
                session = null;
                var slots = new HashSet<long>();
                // The HashSet drops duplicate slots reported from more than one chunk.
                memory.ScanModuleChunks(gameModule.Base, gameModule.Size, (address, bytes) =>
                {
                    foreach (var slot in SignatureScanner.FindSlots(bytes, address, gameModule.Base, gameModule.Size))
                        slots.Add(slot);
                });
                // For example, 5 candidates with 1 valid root continue; 0 or 2 roots block with
                // "found 0 of 5 candidates".
                var roots = slots.Where(new AccountReader(memory).IsAppModelSlot).ToArray();
                // Exactly one root must resolve; none is a singleton not yet built, several are ambiguous.
                if (roots.Length != 1)
                    return Blocked(started, image, "layout-unavailable", $"Expected one AppModel root, found {roots.Length} of {slots.Count} candidates.",
                        true, version, slots.Count, roots.Length, modules, digest);
                // Only a local so far: session is updated after the account read succeeds.
                warm = new ClientReadSession(pid, started, roots[0], digest, slots.Count);
            }

            AccountState account;
            // Only IOException becomes a Blocked result here; other exception types propagate to
            // the caller.
            try { account = new AccountReader(memory).Read(warm.AnchorSlot, true, digest); }
            catch (IOException error)
            {
                return Blocked(started, image, "state-read-failed", error.Message, true, version, warm.AnchorCandidates, 1, modules, digest);
            }
            // Stored now, because the root has just produced a readable account.
            session = warm;

            // The locator shares warm.Metadata, so the classes it finds are cached in the session,
            // reused by later reads and exported through Resolution.
            var locator = new ClassLocator(memory, warm.Metadata);
            // Each sub-reader's result is layered onto the account record with a with-expression,
            // keeping the other members.
            account = account with { DoomTower = DoomTowerReader.Read(memory, locator, digest, account.AccountId) };
            account = account with { DemonLord = new AllianceBossReader(memory).Read(warm.AnchorSlot, gameModule.Base, digest, DateTime.UtcNow, account.AccountId, account.DemonLordKeyStock) };
            account = account with { PlaytimeRewards = new PlaytimeRewardsReader(memory).Read(warm.AnchorSlot, digest, account.AccountId) };
            account = account with { MarketStock = new MarketStockReader(memory).Read(warm.AnchorSlot, gameModule.Base, digest, account.AccountId) };
            IReadOnlyList<ArenaReader.OpenView>? openViews = null;
            // On failure, openViews stays null and viewsError holds the read's sentence.
            string? viewsError = Try(() => openViews = ArenaReader.ReadViews(memory, locator));
            var (layout, layoutError) = Layout(digest);
            QuestsObservation? quests = null;
            // A layout error short-circuits the quest read through ??. Layout returns either a
            // manifest or an error, so layout is non-null whenever layoutError is null.
            string? questsError = layoutError ?? Try(() => quests = QuestsObservation.FromReader(
                new QuestsReader(memory).Read(warm.AnchorSlot, layout!, digest, false, false, false, account.AccountId, false, false, false)));
            // The layout error takes precedence over the views error, and an empty view list
            // stands in for unread views.
            var arena = Arena(memory, locator, warm.AnchorSlot, layout, layoutError ?? viewsError, digest, account.AccountId, openViews ?? []);
            var views = openViews is null ? null : ArenaReader.ToViewIdentities(openViews);
            const string status = "candidate-state-validated", detail = "Account state validated from one AppModel root.";
            var state = new ClientObservation(pid, started, image, version, false, false, false, true, true, status, detail,
                digest, warm.AnchorCandidates, 1, account, arena, questsError, quests, viewsError, views,
                CapabilityReport.Compose(status, detail, viewsError, views, questsError, quests is not null, arena, true), modules)
            {
                Roster = null,
            };
            // The roster is read only on request, layered onto the finished observation.
            if (!roster)
                return state;
            // The callback compares the creation time again, so the roster reader can tell whether
            // it is still reading the same process generation.
            long created = memory.CreationTimeFileTime();
            return RosterReadResult.ReadAdmitted(memory, warm.AnchorSlot, digest, account.AccountId,
                () => memory.CreationTimeFileTime() == created).Apply(state);
        }
    }

    /// <summary>An observation that read no account; every leg reports the blocking status.</summary>
    private ClientObservation Blocked(DateTime? started, string image, string status, string detail, bool readable,
        string version, int candidates, int roots, IReadOnlyList<ModuleInfo> modules, string digest = "") =>
        new(pid, started, image, version, false, false, false, true, readable, status, detail, digest, candidates, roots,
            null!, null!, "Quests were not read: " + status + ".", null!, "Views were not read: " + status + ".", null!,
            CapabilityReport.Compose(status, detail, null, null, null, false, null, true), modules)
        {
            Roster = null!,
        };

    /// <summary>The arena families of the open views; each family fails on its own.</summary>
    private static ArenaObservation Arena(ProcessMemory memory, ClassLocator locator, long slot, LayoutManifest? layout,
        string? unavailable, string digest, long accountId, IReadOnlyList<ArenaReader.OpenView> views)
    {
        // One unavailable sentence is copied into every arena family and live leg.
        if (layout is null || unavailable is not null)
            return new ArenaObservation(unavailable, null!, unavailable, null!, unavailable, null!, unavailable, null!, unavailable, null!)
            {
                LiveLobby = null!, LiveLobbyError = unavailable!, LiveMatch = null!, LiveMatchError = unavailable!,
            };
        ArenaListSnapshot? list = null;
        TagSquads? squads = null;
        LiveDraft? draft = null;
        BattleFinish? finish = null;
        LiveArenaLobby? lobby = null;
        LiveArenaMatchObservation? match = null;
        // The list is read once; its Tag flag decides whether it fills the classic slot or the tag
        // slot.
        string? listError = Try(() => list = ArenaReader.ReadArenaList(memory, layout, views));
        // Arguments are evaluated left to right, so each Try runs before the local it fills is
        // read. For example, a tag list gives the classic slot NotOpenClassic and a null list; a
        // list error goes to both slots.
        return new ArenaObservation(
            listError ?? (list is { Tag: false } ? null : CapabilityReport.NotOpenClassic), list is { Tag: false } ? list : null!,
            listError ?? (list is { Tag: true } ? null : CapabilityReport.NotOpenTag), list is { Tag: true } ? list : null!,
            Try(() => squads = ArenaReader.ReadTagSquads(memory, layout, views)), squads!,
            Try(() => draft = ArenaReader.ReadLiveDraft(memory, slot, layout, digest)), draft!,
            Try(() => finish = ArenaReader.ReadBattleFinish(memory, layout, views)), finish!)
        {
            // Initializers run after the constructor call, so the same Try-then-read order holds
            // here.
            LiveLobbyError = Try(() => lobby = LiveArenaLobbyReader.Read(memory, locator, slot, layout, digest, accountId, views))!,
            LiveLobby = lobby!,
            LiveMatchError = Try(() => match = LiveArenaMatchReader.Read(memory, locator, slot, layout, digest, accountId, views))!,
            LiveMatch = match!,
        };
    }

    /// <summary>Null when the read succeeded, else the read's failure sentence.</summary>
    private static string? Try(Action read)
    {
        // Only IOException becomes a sentence; other exceptions propagate.
        try { read(); return null; }
        catch (IOException error) { return error.Message; }
    }

    /// <summary>The deployed layout manifest validated against this build, or the sentence why there is none.</summary>
    private static (LayoutManifest? Layout, string? Error) Layout(string digest)
    {
        try
        {
            // The first candidate path that exists is used; with none, the manifest is disabled
            // with a fixed sentence.
            var path = LayoutManifest.CandidatePaths(null).FirstOrDefault(File.Exists);
            if (path is null)
                return (null, CapabilityReport.ManifestDisabledPrefix + " no layouts/arena-manifest.json is deployed.");
            var layout = LayoutManifest.LoadCached(path);
            layout.ValidateGameAssembly(digest);
            return (layout, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A build-unsupported message passes through unchanged; every other failure gets the
            // manifest-disabled prefix.
            return (null, error.Message.StartsWith(CapabilityReport.BuildUnsupportedPrefix, StringComparison.Ordinal)
                ? error.Message
                : CapabilityReport.ManifestDisabledPrefix + " " + error.Message);
        }
    }

    private static string ProductVersion(string image)
    {
        // An unreadable image or a missing product version both yield an empty string.
        try { return FileVersionInfo.GetVersionInfo(image).ProductVersion ?? ""; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>The file of the mapped GameAssembly.dll, whose digest names the build.</summary>
    private string GameAssemblyPath()
    {
        // Single throws unless exactly one matching module or distinct file path is found. On
        // Linux, Distinct collapses the several mapped segments of the same file into one path.
        if (OperatingSystem.IsWindows())
        {
            using var process = Process.GetProcessById(pid);
            return process.Modules.Cast<ProcessModule>()
                .Single(module => module.ModuleName.Equals(GameModule, StringComparison.OrdinalIgnoreCase)).FileName;
        }
        // start-end perms offset dev inode path, for the mappings of the module's file.
        return File.ReadLines($"/proc/{pid}/maps")
            .Select(line => line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length == 6 && fields[5].StartsWith('/')
                && Path.GetFileName(fields[5]).Equals(GameModule, StringComparison.OrdinalIgnoreCase))
            .Select(fields => fields[5]).Distinct(StringComparer.Ordinal).Single();
    }
}
