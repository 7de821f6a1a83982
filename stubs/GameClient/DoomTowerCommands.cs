using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// doom_tower, answered from the state's Doom Tower. Navigation opens a floor's or room's dialog; a
/// block start climbs the floors up to the next boss in the background (one gold key per first
/// pass, ending at the first loss or the last key); a boss or room fight shows its battle until the
/// next inspection brings its finish dialog; a silver set fights its 2x battles in the background
/// (two silver keys per win). Every run finishes at once and publishes its report in the background
/// slot. A step the client's place in the tower does not allow is NAV_PRECONDITION_UNMET.
/// </summary>
public sealed class DoomTowerCommands(GameState state, DoomTowerMemory memory)
{
    private const string Cmd = "doom_tower";

    public static void Register(CommandTable table, GameState state)
    {
        var memory = new DoomTowerMemory(state);
        state.Memory.OnRefresh(memory.Write);
        memory.ShowScreen();
        state.Memory.Refresh();
        table.Add(Cmd, new DoomTowerCommands(state, memory).Step);
    }

    private DoomTowerSection Tower => state.DoomTower ?? throw new Refusal("CAPABILITY_DISABLED",
        ErrorMessages.CapabilityDisabled("doom-tower", "this account's Doom Tower"));

    private byte[] Step(long id, JsonElement payload)
    {
        var step = CommandTable.Text(Cmd, payload, "step");
        int stageId = CommandTable.Int(Cmd, payload, "stageId"), difficulty = CommandTable.Int(Cmd, payload, "difficulty");
        int battles = CommandTable.Int(Cmd, payload, "battleCount");
        if (!DoomTowerBlock.IsStep(step))
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(Cmd, $"step '{step}' is not a Doom Tower step"));
        var tower = Tower;
        var reply = step switch
        {
            "tower-inspect" => Inspect(id, tower, stageId, difficulty),
            "tower-navigate" => Navigate(id, tower, step, Floor(tower, step, stageId, difficulty), stageId, difficulty),
            "tower-room-navigate" => NavigateRoom(id, tower, step, stageId, difficulty),
            "tower-start-block" => StartBlock(id, tower, step, stageId, difficulty),
            "tower-boss-start" => StartFight(id, tower, step, stageId, difficulty, room: false),
            "tower-room-start" => StartFight(id, tower, step, stageId, difficulty, room: true),
            "tower-finish-ack" => Leave(id, tower, step, "finish", "map", "acknowledged"),
            "tower-return" => Leave(id, tower, step, null, "village", "returned"),
            "tower-bastion" => Leave(id, tower, step, null, "village", "bastion"),
            _ => Silver(id, tower, step, stageId, difficulty, battles),
        };
        memory.ShowScreen();
        state.Memory.Refresh();
        return reply;
    }

    private static Refusal Unmet(string step, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet(step, detail));

    private long Keys(int resource) => (long)state.Account.Resources.GetValueOrDefault(resource);

    private void Spend(int resource, long amount) =>
        state.Account.Resources[resource] = state.Account.Resources.GetValueOrDefault(resource) - amount;

    /// <summary>The floor of a stage of the named difficulty, refused when it names none.</summary>
    private static int Floor(DoomTowerSection tower, string step, int stageId, int difficulty) =>
        tower.Difficulty(difficulty)?.FloorOf(stageId) is { } floor and > 0
            ? floor
            : throw Unmet(step, $"stage {stageId} is no floor of difficulty {difficulty}");

    /// <summary>The open dialog (or settings) must be the request's stage.</summary>
    private static void RequireDialog(DoomTowerSection tower, string step, int stageId, int difficulty, string screen = "dialog")
    {
        if (tower.Screen != screen || tower.ScreenStageId != stageId || tower.ScreenDifficulty != difficulty)
            throw Unmet(step, $"the {(screen == "dialog" ? "stage dialog" : "Auto Battles settings")} of stage {stageId} is not open");
    }

    private static void RequireIdleSlot(DoomTowerSection tower, string step)
    {
        if (tower.Background is { StateId: 1 } running)
            throw Unmet(step, $"background run {running.RunId} is still running");
    }

    private static byte[] Reply(long id, string step, string replyState, int stageId, int? difficulty,
        DoomTowerRunSection? run = null, bool? checkbox = null) => CommandTable.Success(id, w =>
    {
        w.WriteString("step", step);
        w.WriteString("state", replyState);
        if (run?.RunId is { } runId) w.WriteString("runId", runId); else w.WriteNull("runId");
        // A start reports the run as it began: running.
        if (run is null) w.WriteNull("stateId"); else w.WriteNumber("stateId", replyState == "started" ? 1 : run.StateId);
        w.WriteNumber("stageId", stageId);
        if (difficulty is { } d) w.WriteNumber("difficulty", d); else w.WriteNull("difficulty");
        if (run?.FirstStageId is { } first) w.WriteNumber("firstStageId", first); else w.WriteNull("firstStageId");
        if (run?.LastStageId is { } last && replyState != "started") w.WriteNumber("lastStageId", last); else w.WriteNull("lastStageId");
        if (run?.AutoClimb is { } auto) w.WriteBoolean("autoClimb", auto); else w.WriteNull("autoClimb");
        if (checkbox is { } selected) w.WriteBoolean("checkboxSelected", selected); else w.WriteNull("checkboxSelected");
    });

    /// <summary>Read-only. A fight on screen reaches its finish dialog here; a blind inspection
    /// reports wherever the client stands.</summary>
    private byte[] Inspect(long id, DoomTowerSection tower, int stageId, int difficulty)
    {
        if (tower.Screen == "battle") Resolve(tower);
        bool blind = stageId == 0 && difficulty == 0;
        bool here = blind || tower.ScreenStageId == stageId && tower.ScreenDifficulty == difficulty;
        var run = tower.Background;
        var (replyState, shown) = tower.Screen switch
        {
            "dialog" when here => ("dialog-open", null),
            "settings" when here => ("dialog-ready", null),
            "battle" => ("battle-view", null),
            "finish" => ("finish-dialog", null),
            _ when run is { StateId: 1 } => ("background-running", run),
            _ when run is { StateId: > 1, Collectable: not false } => ("background-complete", run),
            _ => ("idle", (DoomTowerRunSection?)null),
        };
        return blind
            ? Reply(id, "tower-inspect", replyState, tower.ScreenStageId, tower.ScreenDifficulty is var d and > 0 ? d : null, shown)
            : Reply(id, "tower-inspect", replyState, stageId, difficulty, shown);
    }

    /// <summary>A passed floor, or the next one to pass, opens its dialog.</summary>
    private byte[] Navigate(long id, DoomTowerSection tower, string step, int floor, int stageId, int difficulty)
    {
        if (tower.InBattle || tower.Screen == "settings") throw Unmet(step, $"the client is in the {tower.Screen} screen");
        if (floor > tower.Difficulty(difficulty)!.Passed + 1) throw Unmet(step, $"floor {floor} is not reached yet");
        (tower.Screen, tower.ScreenStageId, tower.ScreenDifficulty) = ("dialog", stageId, difficulty);
        return Reply(id, step, "dialog-open", stageId, difficulty);
    }

    private byte[] NavigateRoom(long id, DoomTowerSection tower, string step, int stageId, int difficulty)
    {
        var room = tower.Difficulty(difficulty)?.Room(stageId) ?? throw Unmet(step, $"stage {stageId} is no room of difficulty {difficulty}");
        if (room.Unlocked != true || room.Completed) throw Unmet(step, $"room {room.Chamber} is {(room.Completed ? "cleared" : "locked")}");
        if (tower.InBattle || tower.Screen == "settings") throw Unmet(step, $"the client is in the {tower.Screen} screen");
        (tower.Screen, tower.ScreenStageId, tower.ScreenDifficulty) = ("dialog", stageId, difficulty);
        return Reply(id, step, "dialog-open", stageId, difficulty);
    }

    /// <summary>The game-owned auto-climb from the dialog's floor to the floor before the next boss.</summary>
    private byte[] StartBlock(long id, DoomTowerSection tower, string step, int stageId, int difficulty)
    {
        int floor = Floor(tower, step, stageId, difficulty);
        var row = tower.Difficulty(difficulty)!;
        RequireDialog(tower, step, stageId, difficulty);
        RequireIdleSlot(tower, step);
        if (floor % 10 == 0) throw Unmet(step, $"floor {floor} is a boss floor");
        if (floor > row.Passed && Keys(DoomTowerSection.GoldKeys) < 1) throw Unmet(step, "no gold key is left");
        var run = new DoomTowerRunSection
        {
            StateId = 2, RunId = Guid.NewGuid().ToString("D"), Difficulty = difficulty, FirstStageId = stageId,
            CompletedBattles = 0, WonBattles = 0, AutoClimb = true, Collectable = true,
        };
        for (int f = floor; f % 10 != 0; f++)
        {
            bool firstPass = f > row.Passed;
            if (firstPass && Keys(DoomTowerSection.GoldKeys) < 1) break;
            run.CompletedBattles++;
            run.LastStageId = row.StageId(f);
            row.LastBattles[f] = DateTime.UtcNow;
            if (!tower.NextFightWon()) break;
            run.WonBattles++;
            if (!firstPass) continue;
            Spend(DoomTowerSection.GoldKeys, 1);
            row.Passed = f;
        }
        tower.Background = run;
        (tower.Screen, tower.ScreenStageId, tower.ScreenDifficulty) = ("map", 0, 0);
        return Reply(id, step, "started", stageId, difficulty, run);
    }

    /// <summary>A boss fight (a first pass costs a gold key, a repeat a silver key, each on victory)
    /// or a room fight (one silver key to enter, two back for the clear, nothing lost on a defeat).</summary>
    private byte[] StartFight(long id, DoomTowerSection tower, string step, int stageId, int difficulty, bool room)
    {
        var row = tower.Difficulty(difficulty) ?? throw Unmet(step, $"difficulty {difficulty} is not published");
        RequireDialog(tower, step, stageId, difficulty);
        RequireIdleSlot(tower, step);
        if (room)
        {
            if (Keys(DoomTowerSection.SilverKeys) < 1) throw Unmet(step, "the room's one silver key is missing");
        }
        else
        {
            int floor = Floor(tower, step, stageId, difficulty);
            if (floor % 10 != 0) throw Unmet(step, $"floor {floor} has no boss");
            var price = floor > row.Passed ? DoomTowerSection.GoldKeys : DoomTowerSection.SilverKeys;
            if (Keys(price) < 1) throw Unmet(step, $"no {(price == DoomTowerSection.GoldKeys ? "gold" : "silver")} key is left");
        }
        tower.Screen = "battle";
        return Reply(id, step, "battle-view", stageId, difficulty);
    }

    /// <summary>The fight on screen ends: its result is paid and its finish dialog shows.</summary>
    private void Resolve(DoomTowerSection tower)
    {
        var row = tower.Difficulty(tower.ScreenDifficulty)!;
        bool won = tower.NextFightWon();
        tower.Screen = "finish";
        if (row.Room(tower.ScreenStageId) is { } room)
        {
            if (!won) return;
            Spend(DoomTowerSection.SilverKeys, -1);
            room.Completed = true;
            return;
        }
        int floor = row.FloorOf(tower.ScreenStageId);
        row.LastBattles[floor] = DateTime.UtcNow;
        if (!won) return;
        if (floor > row.Passed)
        {
            Spend(DoomTowerSection.GoldKeys, 1);
            row.Passed = floor;
        }
        else Spend(DoomTowerSection.SilverKeys, 1);
    }

    /// <summary>Closes the finish dialog, or leaves the tower for the Bastion.</summary>
    private static byte[] Leave(long id, DoomTowerSection tower, string step, string? from, string to, string replyState)
    {
        if (from != null ? tower.Screen != from : tower.InBattle)
            throw Unmet(step, from != null ? "no finish dialog is open" : $"the client is in the {tower.Screen} screen");
        (tower.Screen, tower.ScreenStageId, tower.ScreenDifficulty, tower.Checkbox) = (to, 0, 0, false);
        return Reply(id, step, replyState, 0, null);
    }

    /// <summary>The Auto Battles settings of a passed boss floor's dialog: open, tick 2x, set the
    /// count, start the set in the background (each 2x battle won costs two silver keys, the set
    /// ends at its first loss), close.</summary>
    private byte[] Silver(long id, DoomTowerSection tower, string step, int stageId, int difficulty, int battles)
    {
        int floor = Floor(tower, step, stageId, difficulty);
        var row = tower.Difficulty(difficulty)!;
        if (step == "tower-silver-open")
        {
            RequireDialog(tower, step, stageId, difficulty);
            if (floor % 10 != 0 || floor > row.Passed) throw Unmet(step, $"floor {floor} is no passed boss floor");
            (tower.Screen, tower.Checkbox) = ("settings", false);
            return Reply(id, step, "dialog-ready", stageId, difficulty, checkbox: false);
        }
        RequireDialog(tower, step, stageId, difficulty, "settings");
        switch (step)
        {
            case "tower-silver-enable":
                tower.Checkbox = true;
                break;
            case "tower-silver-configure":
                if (!tower.Checkbox) throw Unmet(step, "the 2x Super Raid checkbox is not selected");
                tower.BattleCount = battles;
                break;
            case "tower-silver-start":
                RequireIdleSlot(tower, step);
                if (!tower.Checkbox || tower.BattleCount != battles) throw Unmet(step, $"the settings are not set to {battles} 2x battles");
                if (Keys(DoomTowerSection.SilverKeys) < 2) throw Unmet(step, "two silver keys are missing");
                var run = new DoomTowerRunSection
                {
                    StateId = 2, RunId = Guid.NewGuid().ToString("D"), Difficulty = difficulty, FirstStageId = stageId,
                    LastStageId = stageId, CompletedBattles = 0, WonBattles = 0, AutoClimb = false, Collectable = true,
                };
                for (int battle = 0; battle < battles && Keys(DoomTowerSection.SilverKeys) >= 2; battle++)
                {
                    run.CompletedBattles++;
                    row.LastBattles[floor] = DateTime.UtcNow;
                    if (!tower.NextFightWon()) break;
                    run.WonBattles++;
                    Spend(DoomTowerSection.SilverKeys, 2);
                }
                tower.Background = run;
                return Reply(id, step, "started", stageId, difficulty, run, true);
            case "tower-silver-close":
                tower.Screen = "dialog";
                return Reply(id, step, "dialog-open", stageId, difficulty, checkbox: tower.Checkbox);
        }
        return Reply(id, step, "dialog-ready", stageId, difficulty, checkbox: tower.Checkbox);
    }
}
