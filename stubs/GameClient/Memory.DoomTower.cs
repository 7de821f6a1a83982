/*
 * Write looks up the DoomTowerWrapper singleton on its first call, and only once the state has a
 * tower does it go further. Lay then builds the background, difficulty, floor and room objects a
 * single time, and each call rewrites their fields from the state before publishing the singleton.
 * ShowScreen does not depend on Write: it swaps the tower's entries in the open-view list for
 * those of the current screen.
 */
namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// Lays the state's Doom Tower out in memory as G/DoomTowerReader.cs walks it: the DoomTowerWrapper
/// singleton (Client.Model; its instance is published only for an account with a tower) and under
/// it the difficulty, floor, room and background objects, laid once and rewritten in place on every
/// refresh. Where the client stands in the tower shows as its open views.
/// </summary>
public sealed class DoomTowerMemory(GameState state)
{
    /// <summary>The views the tower's screens show, by key.</summary>
    private static readonly Dictionary<string, int> Views = new()
    {
        ["VillageContext"] = 1, ["DoomTowerMapContext"] = 1601, ["HeroesSelectionDoomTowerDialogContext"] = 1602,
        ["HeroesSelectionDoomTowerSecretChamberDialogContext"] = 1603, ["AutoBattleSettingsOverlayContext"] = 1604,
        ["BattleViewContext"] = 2001, ["BattleHUDContext"] = 2002, ["BattleFinishDoomTowerDialogContext"] = 2003,
    };

    private readonly List<(DoomTowerDifficultySection Row, nint[] Floors, nint[] Rooms)> _rows = [];
    private nint _class, _tower, _run;

    private StandInMemory Memory => state.Memory;

    /// <summary>The open views of the tower screen: every tower view is replaced by the current ones.</summary>
    public void ShowScreen()
    {
        if (state.DoomTower is not { } tower) return;
        bool room = tower.Difficulty(tower.ScreenDifficulty)?.Room(tower.ScreenStageId) is not null;
        string dialog = room ? "HeroesSelectionDoomTowerSecretChamberDialogContext" : "HeroesSelectionDoomTowerDialogContext";
        string[] shown = tower.Screen switch
        {
            "village" => ["VillageContext"],
            "map" => ["DoomTowerMapContext"],
            "dialog" => ["DoomTowerMapContext", dialog],
            "settings" => ["DoomTowerMapContext", dialog, "AutoBattleSettingsOverlayContext"],
            "battle" => ["BattleViewContext", "BattleHUDContext"],
            _ => ["BattleFinishDoomTowerDialogContext"],
        };
        state.OpenViews.RemoveAll(view => Views.ContainsKey(view.Context));
        state.OpenViews.AddRange(shown.Select(context => new OpenViewState { Key = Views[context], Context = context }));
    }

    public void Write()
    {
        if (_class == 0) (_class, _tower) = Memory.Singleton("DoomTowerWrapper", "Client.Model", 0x40);
        if (state.DoomTower is not { } tower) return;
        if (_run == 0) Lay(tower);
        var layout = Memory.Layout;
        layout.Write(_tower + 0x10, state.Account.Id);
        layout.Write(_tower + 0x18, tower.StaticRotationId);
        layout.Write(_tower + 0x1C, tower.UserRotationId);
        layout.Write(_tower + 0x20, tower.RegionTypeId);
        layout.Write(_tower + 0x28, Text(tower.KeyGrantPeriodUtc));
        foreach (var (row, floors, rooms) in _rows)
        {
            for (int floor = 1; floor <= floors.Length; floor++)
            {
                var block = floors[floor - 1];
                layout.Write(block + 0x10, row.StageId(floor));
                layout.Write(block + 0x14, floor);
                layout.Write(block + 0x18, row.BossType(floor) ?? 0);
                layout.Write(block + 0x1C, (byte)(floor % 10 == 0 ? 1 : 0));
                layout.Write(block + 0x1D, Flag(floor <= row.Passed));
                layout.Write(block + 0x20, row.LastBattles.TryGetValue(floor, out var last) ? last.ToUniversalTime().Ticks : 0L);
                var battle = row.FloorBattles.GetValueOrDefault(floor);
                layout.Write(block + 0x28, Text(battle?.Status));
                layout.Write(block + 0x30, battle?.CompletedBattles ?? 0);
                layout.Write(block + 0x38, battle?.FinishTriggeredUtc?.ToUniversalTime().Ticks ?? 0L);
            }
            for (int index = 0; index < rooms.Length; index++)
            {
                var room = row.Rooms[index];
                layout.Write(rooms[index] + 0x10, row.StageBase + 800 + room.Chamber);
                layout.Write(rooms[index] + 0x14, room.Chamber);
                layout.Write(rooms[index] + 0x18, row.StageId(room.OpenFloor));
                layout.Write(rooms[index] + 0x1C, room.OpenFloor);
                layout.Write(rooms[index] + 0x20, Flag(room.Unlocked));
                layout.Write(rooms[index] + 0x21, Flag(room.Completed));
            }
        }
        if (tower.Background is { } run)
        {
            layout.Write(_run + 0x10, run.StateId);
            layout.Write(_run + 0x14, run.FirstStageId ?? 0);
            layout.Write(_run + 0x18, run.LastStageId ?? 0);
            layout.Write(_run + 0x1C, run.CompletedBattles ?? 0);
            layout.Write(_run + 0x20, run.WonBattles ?? 0);
            layout.Write(_run + 0x24, run.AutoClimb is { } auto ? Flag(auto) : (byte)0);
            layout.Write(_run + 0x25, run.Collectable is { } collectable ? Flag(collectable) : (byte)0);
            layout.Write(_run + 0x28, Text(run.RunId));
        }
        layout.Write(_tower + 0x38, tower.Background is null ? 0 : _run);
        Memory.Publish(_class, _tower);
    }

    private void Lay(DoomTowerSection tower)
    {
        _run = Object("DoomTowerBackgroundData", 0x30);
        var difficulties = tower.Difficulties.Select(row =>
        {
            var difficulty = Object("DoomTowerDifficultyData", 0x30);
            Memory.Layout.Write(difficulty + 0x10, row.Id);
            Memory.Layout.Write(difficulty + 0x18, Text(row.RotationStartUtc));
            var floors = Enumerable.Range(0, DoomTowerSection.Floors).Select(_ => Object("DoomTowerFloorData", 0x40)).ToArray();
            var rooms = row.Rooms.Select(_ => Object("DoomTowerRoomData", 0x28)).ToArray();
            Memory.Layout.Write(difficulty + 0x20, Memory.List(floors));
            Memory.Layout.Write(difficulty + 0x28, Memory.List(rooms));
            _rows.Add((row, floors, rooms));
            return difficulty;
        }).ToArray();
        Memory.Layout.Write(_tower + 0x30, Memory.List(difficulties));
    }

    private static byte Flag(bool value) => (byte)(value ? 2 : 1);

    private nint Object(string type, int size) => Memory.Object(Memory.Class(type, "Client.Model"), size);

    private nint Text(string? text) => text is null ? 0 : Memory.Text(text);
}
