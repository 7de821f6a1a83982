/*
 * Reads the tile grid of the one visible map view out of process memory and returns it as an
 * observation record. Both Read overloads first reject any build whose digest differs from
 * ResourceCatalog.BuildSha256, then build one SampleGuard that every later walk shares.
 * ReadFromViews picks the single matching view, follows a fixed offset chain to the tile list and
 * decodes each tile through the three name tables. The guard, and any shared view set, is verified
 * before a result is returned and before the absent or ambiguous errors are thrown. A state, kind
 * or zone value missing from its table fails the whole read.
 */
using System.Diagnostics.CodeAnalysis;


namespace ZentaTia.GameRead;

/// <summary>
/// One FoggyForestMapItemContext grid slot as read from the live map.
/// </summary>
[SuppressMessage("", "CA1819",
    Justification = "the observation record owns its read-only sequence; the reader allocates one fresh")]
public sealed record GrimForestMapTile(
    int Id, int Difficulty, int Slot,
    int StateValue, string StateName,
    int KindValue, string KindName,
    int ZoneValue, string ZoneName,
    int ReceiverElementTypeValue, string ReceiverElementTypeName);

/// <summary>One pinned read of the live Grim Forest map.</summary>
[SuppressMessage("", "CA1819",
    Justification = "the observation record owns its read-only sequence; the reader allocates one fresh")]
public sealed record GrimForestMapViewObservation(
    int ViewKey, int ViewState, IReadOnlyList<GrimForestMapTile> Tiles);

/// <summary>
/// Reads the live Grim Forest slot map from the single visible map view. Tiles are read
/// fresh on every call; the context-class gate rejects any other view.
/// </summary>
public sealed class GrimForestMapViewReader(IReadMemory memory, IClassLocator locator)
{
    /// <summary>
    /// Views are matched on this exact context class name. The same name is also the type expected
    /// at the first walked pointer.
    /// </summary>
    public const string ContextClass = "FoggyForestMapContext";

    // a grid holds a small tile set; the bound surfaces a link defect
    private const int MaxTiles = 512;


    /// <summary>
    /// Reads the open views itself, so there is no shared view set to verify afterwards.
    /// </summary>
    public GrimForestMapViewObservation Read(string digest)
    {
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("GRIM_FOREST_MAP_VIEW_BUILD_UNSUPPORTED: the map view layout is not admitted for this build.");
        var sample = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(sample, locator);
        return ReadFromViews(sample, views, null);
    }


    /// <summary>
    /// Reuses views that were already read instead of reading them again. That shared set is
    /// verified along with this read's own guard.
    /// </summary>
    public GrimForestMapViewObservation Read(string digest, GrimForestOpenViews openViews)
    {
        ArgumentNullException.ThrowIfNull(openViews);
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("GRIM_FOREST_MAP_VIEW_BUILD_UNSUPPORTED: the map view layout is not admitted for this build.");
        var sample = new SampleGuard(memory);
        return ReadFromViews(sample, openViews.Views, openViews);
    }


    private static GrimForestMapViewObservation ReadFromViews(
        SampleGuard sample, IReadOnlyList<ArenaReader.OpenView> views, GrimForestOpenViews? sharedViews)
    {
        // Only views with Visibility equal to 1 count. Hidden copies of the map context are
        // ignored here, not treated as ambiguous.
        var candidates = views.Where(view => view.Visibility == 1 && view.ContextClass == ContextClass).ToArray();
        if (candidates.Length == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            throw new IOException($"GRIM_FOREST_MAP_VIEW_ABSENT: no visible {ContextClass} among {views.Count} open views.");
        }
        if (candidates.Length != 1)
        {
            sample.Verify();
            sharedViews?.Verify();
            throw new IOException($"GRIM_FOREST_MAP_VIEW_AMBIGUOUS: {candidates.Length} visible {ContextClass} views.");
        }

        var view = candidates[0];
        // The chain is view context +32, then map context +144 (a UserContextList`1), then +120 (a
        // List`1). Each hop checks the type name of the object it lands on.
        var ctx = Walk.Typed(sample, view.Context + 32L, ContextClass);

        var itemContexts = Walk.Typed(sample, ctx + 144L, "UserContextList`1");
        var tileList = Walk.Typed(sample, itemContexts + 120L, "List`1");
        // A list longer than MaxTiles is not accepted, so tileCount never exceeds 512.
        var (tileData, tileCount) = Walk.ListOf(sample, tileList, MaxTiles);

        var tiles = new List<GrimForestMapTile>(tileCount);
        for (var index = 0; index < tileCount; index++)
        {
            // Element slots start 32 bytes into the backing array and are 8 bytes each. For
            // example, index 3 is read from tileData + 56.
            var tile = Walk.Typed(sample, tileData + 32L + index * 8, "FoggyForestMapItemContext");
            // Id, kind, zone and state go through SemanticWalk.IntProperty. Difficulty, slot and
            // the receiver element type are read as raw Int32 fields at +208, +212 and +240.
            var id = SemanticWalk.IntProperty(sample, tile + 104L);
            var kind = SemanticWalk.IntProperty(sample, tile + 112L);
            var zone = SemanticWalk.IntProperty(sample, tile + 120L);
            var state = SemanticWalk.IntProperty(sample, tile + 128L);
            var receiverElementType = Walk.Int32(sample, tile + 240L);
            // The receiver element type is named with KindName, the same table used for the tile
            // kind.
            tiles.Add(new GrimForestMapTile(
                id,
                Walk.Int32(sample, tile + 208L),
                Walk.Int32(sample, tile + 212L),
                state, StateName(state),
                kind, KindName(kind),
                zone, ZoneName(zone),
                receiverElementType, KindName(receiverElementType)));
        }

        // Verification comes after all tiles are decoded. The observation is built only once both
        // checks have run.
        sample.Verify();
        sharedViews?.Verify();
        return new GrimForestMapViewObservation(view.Key, view.State, tiles);
    }

    /// <summary>
    /// Only values 1 to 4 are named. Anything else throws, including 0.
    /// </summary>
    private static string StateName(int value) => value switch
    {
        1 => "Hidden",
        2 => "Visible",
        3 => "Opened",
        4 => "Passed",
        _ => throw new IOException($"GRIM_FOREST_MAP_VIEW_STATE_UNKNOWN: {value} is outside FoggyForestSlotState {{1..4}}.")
    };

    /// <summary>
    /// Values 0 to 18 and 100 to 101 are named. Any gap, such as 19 or 99, throws.
    /// </summary>
    private static string KindName(int value) => value switch
    {
        0 => "Unknown",
        1 => "SimpleEnemy",
        2 => "SideBoss",
        3 => "GoldenGoblin",
        4 => "SkullEnemy",
        5 => "SkullBoss",
        6 => "MythicalBoss",
        7 => "MainBoss",
        8 => "EmptyStage",
        9 => "SmallChest",
        10 => "MediumChest",
        11 => "BigChest",
        12 => "CurioChest",
        13 => "Minion",
        14 => "CurioAltar",
        15 => "HeroAltar",
        16 => "RefreshAltar",
        17 => "Mimic",
        18 => "Hidden",
        100 => "Chest",
        101 => "Altar",
        _ => throw new IOException($"GRIM_FOREST_MAP_VIEW_KIND_UNKNOWN: {value} is outside FoggyForestMapElementType.")
    };

    /// <summary>
    /// Zone 0 maps to "None", not to an error. Values above 4 throw.
    /// </summary>
    private static string ZoneName(int value) => value switch
    {
        0 => "None",
        1 => "Easy",
        2 => "Middle",
        3 => "Hard",
        4 => "ExtraHard",
        _ => throw new IOException($"GRIM_FOREST_MAP_VIEW_ZONE_UNKNOWN: {value} is outside FoggyForestZoneType {{0..4}}.")
    };
}
