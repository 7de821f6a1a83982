/*
 * Reads the visible map and battle-finish dialogs from process memory through one SampleGuard that
 * every sub-read shares, and verifies that sample only after the whole result is built. Read keeps
 * views that are visible and active, then Find resolves each context class to at most one view at
 * its expected key. ReadMap needs both the map and HUD contexts and cross-checks them. ReadFinish
 * ties the dialog to its battle setup. Any mismatch throws IOException with a coded prefix instead
 * of returning partial data.
 */
namespace ZentaTia.GameRead;

public sealed record CursedCityMapView(long Rotation, int Difficulty, IReadOnlyList<CursedCityMapItem> Items);
public sealed record CursedCityFinishView(Guid BattleId, long Rotation, int Difficulty, int StageId, int Result);
public sealed record CursedCityViews(IReadOnlyList<string> Contexts, CursedCityMapView? Map, CursedCityFinishView? Finish);
/// <summary>
/// Read-only, uniquely visible map and result dialogs. Every field is a
/// memberwise sub-read checked against the frame; no battle is invoked.
/// </summary>
public sealed class CursedCityViewsReader
{
    public const string MapClass = "CursedCityMapContext";
    public const string HudClass = "CursedCityHUDContext";
    public const string FinishClass = "BattleFinishCursedCityDialogContext";
    public const string UnlockedClass = "CursedCityMainBossUnlockedOverlayContext";
    private IReadMemory _memory; private IClassLocator _locator;
    public CursedCityViewsReader(IReadMemory memory, IClassLocator locator)
    { _memory = memory; _locator = locator; }
    public CursedCityViews Read(string digest)
    {
        // The offsets below belong to one build digest, so any other digest is refused before
        // memory is read.
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("CURSED_CITY_BUILD_UNSUPPORTED: the view layout is not admitted for this build.");
        var sample = new SampleGuard(_memory);
        var views = ArenaReader.ReadViews(sample, _locator).Where(view => view is
        { Visibility: 1, State: 1 }).ToArray();
        // An absent class returns null, making that view optional. A duplicate or a different key
        // throws. The typed context pointer sits at offset 0x20 of the view's context.
        long? Find(string context, int key)
        {
            var found = views.Where(view => view.ContextClass == context).ToArray();
            if (found.Length == 0) return null;
            if (found.Length != 1 || found[0].Key != key)
                throw new IOException($"CURSED_CITY_VIEW_AMBIGUOUS: {context} is not uniquely visible at view {key}.");
            return Walk.Typed(sample, found[0].Context + 0x20, context);
        }
        var map = Find(MapClass, 1185);
        var hud = Find(HudClass, 1175);
        var finish = Find(FinishClass, 1179);
        var contexts = views.Select(view => view.ContextClass).ToArray();
        // The map view needs both the map and the HUD. If either is missing, Map is null rather
        // than an error.
        var viewMap = map is null || hud is null ? null : ReadMap(sample, map.Value, hud.Value);
        var viewFinish = finish is null ? null : ReadFinish(sample, finish.Value);
        var result = new CursedCityViews(contexts, viewMap, viewFinish);
        // Verify runs after all reads, so one check covers every value in the result.
        sample.Verify();
        return result;
    }
    private static CursedCityMapView ReadMap(IReadMemory sample, long map, long hud)
    {
        // Rotation comes through the HUD's expiry object. Difficulty must be 1 or 2 and equal the
        // map's nullable difficulty, so a frame where the two disagree throws.
        var expired = Walk.Typed(sample, hud + 0xc0, "CursedCityExpired");
        var rotation = Walk.Int64(sample, expired + 0x10);
        var difficulty = SemanticWalk.IntProperty(sample, hud + 0x70);
        if (rotation <= 0 || (difficulty != 1 && difficulty != 2)
            || SemanticWalk.NullableInt32(sample, map + 0x98) != difficulty)
            throw new IOException("CURSED_CITY_MAP_TRANSITION: the map and HUD do not agree on the active rotation and difficulty.");
        var sourceList = Walk.Typed(sample, map + 0x90, "UserContextList`1");
        var list = Walk.Typed(sample, sourceList + 0x78, "List`1");
        var (items, count) = Walk.ListOf(sample, list, 100);
        // ListOf is capped at 100, and any smaller count is reported as not loaded.
        if (count != 100) throw new IOException($"CURSED_CITY_MAP_NOT_READY: {count} of 100 district stages are loaded.");
        // Capacity count + 1 holds the 100 list items plus the extra item at map + 0x88. Elements
        // start at items + 0x20, 8 bytes apart: index 3 is at items + 0x38.
        var rows = new List<CursedCityMapItem>(count + 1);
        for (var index = 0; index < count; index++)
            rows.Add(ReadMapItem(sample, Walk.Typed(sample, items + 0x20 + 8 * index, "CursedCityMapItemContext"), difficulty));
        rows.Add(ReadMapItem(sample, Walk.Typed(sample, map + 0x88, "CursedCityMapItemContext"), difficulty));
        // All 101 stage ids must be distinct.
        if (rows.Select(item => item.StageId).Distinct().Count() != rows.Count
            || rows.Count(item => item is { RegionId: 1005, Kind: 4 }) != 1)
            throw new IOException("CURSED_CITY_MAP_INVALID: duplicate stages or an ambiguous Amius stage.");
        return new CursedCityMapView(rotation, difficulty, rows);
    }
    private static CursedCityMapItem ReadMapItem(IReadMemory sample, long item, int difficulty)
    {
        var region = Walk.Int32(sample, item + 0x50);
        var kind = Walk.Int32(sample, item + 0x54);
        var stage = Walk.Typed(sample, item + 0xb8, "Stage");
        var stageId = Walk.Int32(sample, stage + 0x10);
        // The region is derived from the stage id: 10051234 / 10000 = 1005. The check needs 1001
        // to 1005, a region field of 0 to 4 and a kind of 0 to 2. Parsed region 1005 must coincide
        // with region field 4, and the decoded difficulty must equal the map's.
        var parsedRegion = stageId / 10_000;
        if (stageId < 1 || parsedRegion is < 1001 or > 1005
            || region is < 0 or > 4 || kind is < 0 or > 2
            || parsedRegion == 1005 != (region == 4) || CursedCityReader.DecodeStageDifficulty(stageId) != difficulty)
            throw new IOException("CURSED_CITY_MAP_ITEM_INVALID: a stage is unreadable or disagrees with the visible map.");
        // The boss flag is read only for region 3. Other regions get false without dereferencing
        // the key context.
        var boss = region == 3 && SemanticWalk.BoolProperty(sample, Walk.Typed(
            sample, item + 0x98, "CursedCityMainKeyContext") + 0x50);
        return new CursedCityMapItem(stageId, parsedRegion, region, kind, boss);
    }
    private static CursedCityFinishView ReadFinish(IReadMemory sample, long dialog)
    {
        var result = Walk.Typed(sample, dialog + 0x60, "BattleFinishDialogState");
        var battleResult = Walk.Typed(sample, result + 0x10, "BattleResult");
        var setup = Walk.Typed(sample, battleResult + 0x18, "BattleSetup");
        var stage = Walk.Typed(sample, dialog + 0x158, "Stage");
        // The battle id is built from the 16 raw bytes at setup + 0x10.
        var battleId = new Guid(sample.Read(setup + 0x10, 16));
        var stageId = Walk.Int32(sample, setup + 0x38);
        var rotation = SemanticWalk.NullableInt64(sample, setup + 0x80);
        var difficulty = CursedCityReader.DecodeStageDifficulty(stageId);
        var completed = SemanticWalk.IntProperty(sample, dialog + 0xa8);
        var resultValue = Walk.Int32(sample, result + 0x24);
        // The Guid must be non-empty, the rotation present and positive, completion 1 to 3 and the
        // raw result 0 or 20. Both stage ids and the battle result's completion must also match
        // the dialog, or the read throws.
        if (battleId == Guid.Empty || rotation is null or <= 0 || completed is < 1 or > 3
            || (resultValue != 0 && resultValue != 20)
            || Walk.Int32(sample, stage + 0x10) != stageId
            || Walk.Int32(sample, battleResult + 0x10) != completed)
            throw new IOException("CURSED_CITY_FINISH_UNCORRELATED: the shown result does not match its battle setup.");
        // Result carries the dialog's completion value, not the raw resultValue.
        return new CursedCityFinishView(battleId, rotation.Value,
            difficulty, stageId, completed);
    }
}
