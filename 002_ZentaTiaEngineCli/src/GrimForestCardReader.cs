using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The trait card state of the level-up surfaces: the difficulty the open overlay belongs to and,
/// per difficulty, the squad level with its owned cards and pending offers. Unavailable carries
/// only its cause.
/// </summary>
internal sealed record GrimForestCardObservation(
    bool Available,
    string? Cause,
    int? OverlayDifficultyId,
    IReadOnlyList<GrimForestCardProgress> Progress);

/// <summary>
/// Reads the trait card leg of a daily observation. Like the other Grim Forest readers it admits
/// only the catalogued build. The level-up overlay (FoggyForestLevelUpOverlayContext, or its
/// FoggyForestLevelUpCardSelectionOverlayContext) is found among the open views, its difficulty an
/// IntProperty at +112; it stays listed, hidden, once its card is taken, so the readback still
/// names its difficulty. Per difficulty (UserFoggyForestDifficultyData +64, null before the squad
/// has any) UserFoggyForestSquadData holds the squad level +16, the owned cards +24 (id +16, rank
/// +20) and the offers +32 (id +16, nullable rank +20 and rarity +28, stat ids +40).
/// </summary>
internal sealed class GrimForestCardReader
{
    public const string LevelUpClass = "FoggyForestLevelUpOverlayContext";
    public const string SelectionClass = "FoggyForestLevelUpCardSelectionOverlayContext";
    private const int MaxCards = 64;

    private readonly IReadMemory _mem;
    private readonly IClassLocator _locator;

    public GrimForestCardReader(IReadMemory memory, IClassLocator locator)
    {
        _mem = memory;
        _locator = locator;
    }

    public GrimForestCardObservation Read(long root, string digest)
    {
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("GRIM_FOREST_CARDS_BUILD_UNSUPPORTED: trait card layout is not admitted.");
        var sample = new SampleGuard(_mem);
        var overlays = ArenaReader.ReadViews(sample, _locator)
            .Where(view => view.ContextClass is LevelUpClass or SelectionClass).ToArray();
        if (overlays.Length > 1)
            throw new IOException($"GRIM_FOREST_CARDS_OVERLAY_AMBIGUOUS: {overlays.Length} level-up overlays are listed.");
        int? overlayDifficulty = overlays is [var overlay]
            ? SemanticWalk.IntProperty(sample, Walk.Typed(sample, overlay.Context + 32, overlay.ContextClass) + 112)
            : null;
        var user = Walk.UserWrapper(sample, Walk.ResolveApp(sample, root).Item2, null);
        var stage = Walk.Typed(sample, Walk.Typed(sample, user + 64, "StageWrapper") + 48, "UpdatableUserStageData");
        var forest = Walk.Typed(sample, stage + 152, "UserFoggyForestData");
        var progress = new List<GrimForestCardProgress>();
        foreach (var (difficulty, map) in GrimForestReader.ReadDifficulties(sample, forest + 24,
                     "UserFoggyForestDifficultyData").OrderBy(row => row.Key))
        {
            if (Walk.Int64(sample, map + 64) == 0)
                continue;
            var squad = Walk.Typed(sample, map + 64, "UserFoggyForestSquadData");
            var owned = GrimForestVendorReader.ReadList(sample, squad + 24, "UserFoggyForestTraitCard", MaxCards)
                .Select(card => new GrimForestOwnedCard(Walk.Int32(sample, card + 16), Walk.Int32(sample, card + 20)));
            var offers = GrimForestVendorReader.ReadList(sample, squad + 32, "FoggyForestTraitCardOffer", MaxCards)
                .Select(offer =>
                {
                    var (stats, count) = Walk.ListOf(sample, Walk.Typed(sample, offer + 40, "List`1"), MaxCards);
                    return new GrimForestCardOffer(Walk.Int32(sample, offer + 16),
                        SemanticWalk.NullableInt32(sample, offer + 20), SemanticWalk.NullableInt32(sample, offer + 28),
                        Enumerable.Range(0, count).Select(index => Walk.Int32(sample, stats + 0x20 + 4 * index)).ToArray());
                });
            progress.Add(new(difficulty, Walk.Int32(sample, squad + 16), owned.ToArray(), offers.ToArray()));
        }
        sample.Verify();
        return new(true, null, overlayDifficulty, progress);
    }

    public static GrimForestCardObservation LegUnavailable(string cause) =>
        new(false, cause, null, Array.Empty<GrimForestCardProgress>());
}
