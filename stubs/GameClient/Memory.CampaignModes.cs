namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// Lays the state's Cursed City screens out on their view payloads as G/CursedCityViewsReader.cs
/// walks them: the HUD (rotation, difficulty), the map with its 100 district items and the Amius
/// item, and the battle finish dialog with its battle setup. The other readers of these modes
/// (the city model, the Crypt and dungeon reads) admit only the real builds, so nothing more is
/// laid for them; their screens show as open views only.
/// </summary>
public sealed class CampaignModesMemory(GameState state)
{
    public const string MapContext = "CursedCityMapContext", HudContext = "CursedCityHUDContext",
        FinishContext = "BattleFinishCursedCityDialogContext";

    private StandInMemory Memory => state.Memory;

    public void Write()
    {
        if (state.CursedCity is not { } city) return;
        var layout = Memory.Layout;
        var hud = Memory.ViewContext(HudContext);
        var expired = Object("CursedCityExpired", 0x20);
        layout.Write(expired + 0x10, city.Rotation);
        layout.Write(hud + 0xC0, expired);
        layout.Write(hud + 0x70, IntProperty(city.Difficulty));

        var map = Memory.ViewContext(MapContext);
        layout.Write(map + 0x98, (byte)1);
        layout.Write(map + 0x9C, city.Difficulty);
        var items = Object("UserContextList`1", 0x80);
        layout.Write(items + 0x78, Memory.List(city.Stages(city.Difficulty).Select(stage => MapItem(city, stage)).ToArray()));
        layout.Write(map + 0x90, items);
        layout.Write(map + 0x88, MapItem(city, CursedCitySection.AmiusStage(city.Difficulty)));

        if (city.Finish is not { } finish) return;
        var dialog = Memory.ViewContext(FinishContext);
        var setup = Object("BattleSetup", 0x90);
        layout.Write(setup + 0x10, finish.BattleId);
        layout.Write(setup + 0x38, finish.StageId);
        layout.Write(setup + 0x80, (byte)1);
        layout.Write(setup + 0x88, city.Rotation);
        var result = Object("BattleResult", 0x20);
        layout.Write(result + 0x10, finish.Result);
        layout.Write(result + 0x18, setup);
        var dialogState = Object("BattleFinishDialogState", 0x28);
        layout.Write(dialogState + 0x10, result);
        layout.Write(dialog + 0x60, dialogState);
        layout.Write(dialog + 0xA8, IntProperty(finish.Result));
        layout.Write(dialog + 0x158, Stage(finish.StageId));
    }

    /// <summary>An item: kind +0x50 (3 key boss, 4 Amius, else 0), state +0x54 (0 closed, 1 open,
    /// 2 cleared), its Stage +0xB8 and, for a key boss, the key flag (BoolProperty) at key context
    /// +0x98 → +0x50.</summary>
    private nint MapItem(CursedCitySection city, int stageId)
    {
        var item = Object("CursedCityMapItemContext", 0xC0);
        bool keyBoss = city.KeyBosses.Contains(stageId);
        Memory.Layout.Write(item + 0x50, stageId / 10_000 == 1005 ? 4 : keyBoss ? 3 : 0);
        Memory.Layout.Write(item + 0x54, city.Cleared.Contains(stageId) ? 2 : city.Open.Contains(stageId) ? 1 : 0);
        Memory.Layout.Write(item + 0xB8, Stage(stageId));
        if (keyBoss)
        {
            var flag = Object("BoolProperty", 0x30);
            Memory.Layout.Write(flag + 33, (byte)1);
            var key = Object("CursedCityMainKeyContext", 0x60);
            Memory.Layout.Write(key + 0x50, flag);
            Memory.Layout.Write(item + 0x98, key);
        }
        return item;
    }

    private nint Stage(int stageId)
    {
        var stage = Memory.Object(Memory.Class("Stage", "SharedModel.Meta.Stages"), 0x20);
        Memory.Layout.Write(stage + 0x10, stageId);
        return stage;
    }

    /// <summary>An IntProperty wrapper, its value at +36.</summary>
    private nint IntProperty(int value)
    {
        var property = Object("IntProperty", 0x30);
        Memory.Layout.Write(property + 36, value);
        return property;
    }

    private nint Object(string type, int size) => Memory.Object(Memory.Class(type, "Client.ViewModel"), size);
}
