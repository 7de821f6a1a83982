namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// Lays the state's Demon Lord dialogs out on their view payloads as the GameRead readers walk
/// them: the team dialog (G/DemonLordTeamReader.cs) with its target, preset and five hero slots,
/// and the difficulty list (G/DemonLordRewardListReader.cs) with one row per boss and its prize
/// flag. The dialogs show while the state's open views name their context classes.
/// </summary>
public static class DemonLordMemory
{
    public const string TeamContext = "HeroesSelectionAllianceBossDialogContext", ListContext = "AllianceEnemiesDialogContext",
        ChestContext = "GachaChestOverlayContext", FinishContext = "QuickBattleFinishAllianceBossOverlayContext",
        VillageContext = "VillageContext";

    /// <summary>The view keys; no reader checks the chest overlay's, so it has none.</summary>
    public static readonly (int Key, string Context)[] Views =
        [(1032, VillageContext), (1071, ListContext), (1072, TeamContext), (0, ChestContext), (2212, FinishContext)];

    public static void Write(GameState state)
    {
        if (state.DemonLord is not { } section) return;
        var memory = state.Memory;
        var team = memory.ViewContext(TeamContext);
        var target = Object(memory, "State", 0x20);
        memory.Layout.Write(target + 16, section.Boss(section.Difficulty)?.StageId ?? 0);
        memory.Layout.Write(target + 20, section.Difficulty);
        memory.Layout.Write(team + 96, target);
        var presets = Object(memory, "Int32[]", 0x28);
        memory.Layout.Write(presets + 24, section.PresetId is null ? 0L : 1L);
        memory.Layout.Write(presets + 32, section.PresetId ?? 0);
        memory.Layout.Write(team + 304, presets);
        var slots = section.Heroes.Take(5).Select(hero =>
        {
            var avatar = Object(memory, "HeroAvatarContext", 0x140);
            memory.Layout.Write(avatar + 280, hero);
            memory.Layout.Write(avatar + 304, hero != 0 && hero == section.RareHeroId ? 3 : 1);
            var slot = Object(memory, "HeroSlotContext", 0xE0);
            memory.Layout.Write(slot + 208, hero);
            memory.Layout.Write(slot + 80, avatar);
            return slot;
        }).ToArray();
        var contextList = Object(memory, "ContextList`1", 0x80);
        memory.Layout.Write(contextList + 120, memory.List(slots));
        var squad = Object(memory, "HeroesSquadContext`1", 0xB0);
        memory.Layout.Write(squad + 168, contextList);
        memory.Layout.Write(team + 312, squad);

        var rows = section.Bosses.Select(boss =>
        {
            var prize = Object(memory, "BoolProperty", 0x30);
            memory.Layout.Write(prize + 33, (byte)(boss.HasPrize ? 1 : 0));
            var row = Object(memory, "AllianceEnemyItemContext", 0xE0);
            memory.Layout.Write(row + 0xB0, prize);
            memory.Layout.Write(row + 0xD8, (long)boss.Id);
            return row;
        }).ToArray();
        var source = Object(memory, "UserContextList`1", 0x80);
        memory.Layout.Write(source + 0x78, memory.List(rows));
        var battles = Object(memory, "AllianceEnemiesBattlesContext", 0xC8);
        memory.Layout.Write(battles + 0xA8, source);
        memory.Layout.Write(battles + 0xC0, section.EnemyType);
        memory.Layout.Write(memory.ViewContext(ListContext) + 0xC8, battles);
    }

    private static nint Object(StandInMemory memory, string type, int size) =>
        memory.Object(memory.Class(type, "Client.ViewModel"), size);
}
