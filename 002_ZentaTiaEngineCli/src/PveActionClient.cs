/*
 * Serves as a base class for PvE macros that ties every engine step to one pid, process start
 * time, account and pinned build. The constructor takes one validated snapshot and requires a
 * matching AppModel resolution for the same pid and start time. It then keeps the GameAssembly.dll
 * base, anchor slot, digest, a metadata-seeded class locator and an open process-memory handle.
 * Subclasses use Snapshot and ValidateIdentity as guards and reach the game through the lazily
 * opened Channel. Dispose releases both the channel and the memory handle.
 */
using System;
using System.IO;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Small validation-first bridge for standalone PvE macros. Every engine step
/// observes an exact pid, process-creation time, admitted build, account, and AppModel root.</summary>
internal class PveActionClient : IDisposable
{
    private readonly int pid;
    private readonly ClientSnapshotSource source;
    private EngineChannel? channel;

    public long AccountId { get; }
    public DateTime StartedUtc { get; }
    protected long Slot { get; }
    protected long GameBase { get; }
    protected string Digest { get; }
    protected ProcessMemory Memory { get; }
    protected ClassLocator Locator { get; }

    /// <summary>
    /// When expectedStart is given, a different start time is treated as a changed session; a
    /// snapshot with no start time is always rejected.
    /// </summary>
    protected PveActionClient(int pid, long accountId, DateTime? expectedStart = null)
    {
        this.pid = pid;
        AccountId = accountId;
        source = ActionSources.For(pid);
        ClientObservation observation = Snapshot();
        if (observation.StartedUtc is not { } started || expectedStart is { } expected && started != expected)
            throw new IOException("The PvE client session changed.");
        ClientResolutionState resolution = source.Resolution(started)
            ?? throw new IOException("The client has no validated AppModel root for this process session.");
        if (resolution.Pid != pid || resolution.ProcessStartedUtc != started)
            throw new IOException("The client has no validated AppModel root for this process session.");
        StartedUtc = started;
        // Single throws unless exactly one module named GameAssembly.dll, ignoring case, is
        // present.
        GameBase = observation.Modules.Single(module => module.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase)).Base;
        Slot = resolution.AnchorSlot;
        Digest = observation.GameAssemblySha256;
        ClassMetadataCache metadata = new();
        GrimForestDailyCli.SeedMetadataCache(metadata, resolution.Metadata);
        Memory = new ProcessMemory(pid);
        Locator = new ClassLocator(Memory, metadata);
    }

    /// <summary>
    /// Compares the process creation time as a UTC FILETIME with the recorded start, so a different
    /// process reusing the pid does not match.
    /// </summary>
    public bool SameProcess() => Memory.CreationTimeFileTime() == StartedUtc.ToFileTimeUtc();

    /// <summary>Fresh live snapshot restricted to the same account and game assembly digest the
    /// native engine was opened against.</summary>
    protected ClientObservation Snapshot()
    {
        // A missing snapshot throws inside the read delegate rather than returning null.
        ClientObservation observation = SnapshotPoll.Read(() =>
            source.Serve().Snapshot?.State ?? throw new IOException("No fresh client snapshot is available."),
            null, 4, 500, null);
        // Every snapshot must be validated and must match the account and pinned build; the start
        // time is checked separately in ValidateIdentity.
        if (observation is null
            || observation.Status != "candidate-state-validated"
            || observation.Account?.AccountId != AccountId
            || observation.GameAssemblySha256 != ActionBuild.PinnedDigest)
            throw new IOException("The validated PvE snapshot does not match the account or admitted build.");
        return observation;
    }

    /// <summary>Process/session identity check against a fresh validated snapshot.</summary>
    protected void ValidateIdentity()
    {
        // The process creation time is compared before any snapshot is read, and a mismatch on
        // either check throws.
        if (!SameProcess() || Snapshot().StartedUtc != StartedUtc)
            throw new IOException("The PvE client session changed.");
    }

    /// <summary>
    /// The channel opens on first use and stays open for later steps until Dispose.
    /// </summary>
    protected EngineChannel Channel => channel ??= EngineChannel.Open(pid);

    protected Action? PrepareSquad(string area, int stageId, BattleSquadAssignment[]? squads)
    {
        if (squads is null) return null;
        // The region comes from integer division, so a stage id of 123456 gives region 12; the
        // first squad with that region is used, and none gives null.
        int regionId = stageId / 10000;
        BattleSquadAssignment? assignment = squads.FirstOrDefault(entry => entry.RegionId == regionId);
        return assignment == null ? null : PrepareSquad(area, stageId, assignment);
    }

    protected Action? PrepareSquad(string area, int stageId, BattleSquadAssignment squad)
    {
        // Snapshot and ValidateIdentity are handed over as callbacks so the team preparation can
        // revalidate between its own steps.
        return ArenaSquadGear.PreparePveTeam(pid, AccountId, area, stageId, squad,
            Channel, Snapshot, ValidateIdentity, Console.WriteLine);
    }

    public void CloseOffers()
    {
        ValidateIdentity();
        // Identity is checked once before the channel is first used, then passed as the guard for
        // each popup close.
        Channel.CloseOfferPopups(ValidateIdentity, Console.WriteLine);
    }

    public void Dispose()
    {
        // The channel is null when no step ever used it.
        channel?.Dispose();
        Memory.Dispose();
    }
}
