namespace ZentaTia.GameRead;

/// <summary>
/// Reads the Foggy Forest roll overlay once and publishes observation-only facts.
///
/// Exactly one visible FoggyForestRollHeroesOverlayContext must exist. Typed fields are read:
/// VisibleSelf+32 -> overlay, +112 difficulty, +120 forest slot id, +128 drawn hero ids list.
/// No game method (Roll, Close) is called. Drawn hero ids are validated and held internal.
/// </summary>
public sealed class GrimForestRollOverlayReader
{
    private readonly IReadMemory memory;
    private readonly IClassLocator locator;

    public const string ContextClass = GrimForestTeamDialogReader.RollOverlayClass;
    public const int OverlayViewKey = 2520;
    private const int MinSlot = 1;
    private const int MaxSlot = 403;
    private const int MaxRolledHeroes = 256;

    private static readonly IReadOnlyList<string> ReadLimitations =
    [
        "HERO_IDS_INTERNAL: drawn hero ids are validated and held internal to GameRead; only the phase is published.",
        "NO_METHOD_CALLED: no game method (Roll, Close) is invoked by this reader.",
        "BINDING_ONLY: difficulty and slot name the overlay's own target; matching it to a dialog is the caller's check.",
    ];

    public GrimForestRollOverlayReader(IReadMemory memory, IClassLocator locator)
    {
        this.memory = memory;
        this.locator = locator;
    }

    /// <summary>Reads with its own fresh sample and view enumeration.</summary>
    public GrimForestRollOverlayObservation Read(string digest)
    {
        // Every offset below belongs to the one admitted build, so the gate comes before any read.
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_ROLL_OVERLAY_BUILD_UNSUPPORTED: the roll overlay layout is not admitted for this build.");
        }

        var sample = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(sample, locator);
        return ReadFromViews(sample, views, sharedViews: null);
    }

    /// <summary>
    /// Runner path: reuses ONE view list (<see cref="GrimForestOpenViews"/>) shared with the
    /// sibling Foggy Forest leg readers.
    /// </summary>
    public GrimForestRollOverlayObservation Read(string digest, GrimForestOpenViews openViews)
    {
        ArgumentNullException.ThrowIfNull(openViews);
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_ROLL_OVERLAY_BUILD_UNSUPPORTED: the roll overlay layout is not admitted for this build.");
        }

        return ReadFromViews(new SampleGuard(memory), openViews.Views, openViews);
    }

    private static GrimForestRollOverlayObservation ReadFromViews(
        SampleGuard sample,
        IReadOnlyList<ArenaReader.OpenView> views,
        GrimForestOpenViews? sharedViews)
    {
        var candidates = views
            .Where(view => view.Visibility == 1
                           && view.ContextClass == ContextClass)
            .ToArray();

        // Absence and ambiguity return Unavailable rather than throwing; callers tell a proven
        // absence by the GRIM_FOREST_ROLL_OVERLAY_ABSENT prefix.
        if (candidates.Length == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_ROLL_OVERLAY_ABSENT: no visible {ContextClass} among {views.Count} open views.");
        }

        if (candidates.Length != 1)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_ROLL_OVERLAY_AMBIGUOUS: {candidates.Length} visible {ContextClass} views.");
        }

        var view = candidates[0];
        var overlay = Walk.Typed(sample, view.Context + 32, ContextClass);
        var difficulty = SemanticWalk.IntProperty(sample, overlay + 112);
        if (difficulty != 1 && difficulty != 2)
        {
            throw new IOException(
                $"GRIM_FOREST_ROLL_OVERLAY_DIFFICULTY_UNKNOWN: {difficulty} is outside {{1,2}}.");
        }

        var forestSlotId = Walk.Int32(sample, overlay + 120);
        if (forestSlotId < MinSlot || forestSlotId > MaxSlot)
        {
            throw new IOException(
                $"GRIM_FOREST_ROLL_OVERLAY_SLOT_UNKNOWN: {forestSlotId} is outside {MinSlot}..{MaxSlot}.");
        }

        var heroIds = GrimForestDrawEvidence.ReadHeroIds(
            sample,
            overlay + 128,
            MaxRolledHeroes,
            "GRIM_FOREST_ROLL_OVERLAY");

        sample.Verify();
        sharedViews?.Verify();

        return new GrimForestRollOverlayObservation(
            Available: true,
            Cause: null,
            ViewKey: view.Key,
            DifficultyId: difficulty,
            ForestSlotId: forestSlotId,
            Phase: heroIds is { Count: > 0 }
                ? GrimForestRollOverlayObservation.EvidencePhase.Selected
                : GrimForestRollOverlayObservation.EvidencePhase.Rolling,
            Limitations: ReadLimitations);
    }

    private static GrimForestRollOverlayObservation Unavailable(string cause)
        => new(
            Available: false,
            Cause: cause,
            ViewKey: null,
            DifficultyId: null,
            ForestSlotId: null,
            Phase: null,
            Limitations: ReadLimitations);
}
