using System.Text.Json.Serialization;

namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    /// <summary>The account's Doom Tower; null for an account whose tower the memory does not show.
    /// Its keys are the account's resources 700 (gold) and 701 (silver).</summary>
    public DoomTowerSection? DoomTower { get; set; }
}

/// <summary>
/// The Doom Tower of the current rotation: two difficulties of 120 floors (a boss on every tenth),
/// their secret rooms, the one background run slot and where the client stands in the tower. A
/// stage id is the difficulty's base plus the floor (a room: base + 800 + its chamber).
/// </summary>
public sealed class DoomTowerSection
{
    public const int Floors = 120;
    public const int GoldKeys = 700;
    public const int SilverKeys = 701;

    public int StaticRotationId { get; set; }
    public int UserRotationId { get; set; }
    public int RegionTypeId { get; set; }
    public string? KeyGrantPeriodUtc { get; set; }

    public List<DoomTowerDifficultySection> Difficulties { get; set; } = [];
    public DoomTowerRunSection? Background { get; set; }

    /// <summary>How the coming fights end ("win" or "loss"), taken in order; a fight with none
    /// left wins.</summary>
    public List<string> Outcomes { get; set; } = [];

    /// <summary>village, map, dialog, settings, battle or finish.</summary>
    public string Screen { get; set; } = "village";

    /// <summary>The stage and difficulty of the open dialog, fight or finish; 0 on the map.</summary>
    public int ScreenStageId { get; set; }
    public int ScreenDifficulty { get; set; }

    /// <summary>The 2x Super Raid checkbox of the open Auto Battles settings, and its battle count.</summary>
    public bool Checkbox { get; set; }
    public int BattleCount { get; set; }

    [JsonIgnore]
    public bool InBattle => Screen is "battle" or "finish";

    public DoomTowerDifficultySection? Difficulty(int id) => Difficulties.FirstOrDefault(d => d.Id == id);

    /// <summary>The next fight's result, taken off the list.</summary>
    public bool NextFightWon()
    {
        if (Outcomes.Count == 0) return true;
        var outcome = Outcomes[0];
        Outcomes.RemoveAt(0);
        return outcome != "loss";
    }
}

public sealed class DoomTowerDifficultySection
{
    /// <summary>1 Normal, 2 Hard.</summary>
    public int Id { get; set; }

    /// <summary>A multiple of 1000: floor f is stage StageBase + f.</summary>
    public int StageBase { get; set; }

    public string? RotationStartUtc { get; set; }

    /// <summary>Floors 1..Passed are passed in this rotation.</summary>
    public int Passed { get; set; }

    /// <summary>The boss hero type of floors 10, 20 ... 120, in order; a missing one publishes none.</summary>
    public List<int> BossTypes { get; set; } = [];

    /// <summary>Floor to the UTC time of its last battle.</summary>
    public Dictionary<int, DateTime> LastBattles { get; set; } = [];

    /// <summary>Floor to its own battle record; a floor without one shows none.</summary>
    public Dictionary<int, DoomTowerFloorSection> FloorBattles { get; set; } = [];

    public List<DoomTowerRoomSection> Rooms { get; set; } = [];

    public int StageId(int floor) => StageBase + floor;

    /// <summary>The floor of one of this difficulty's stages, or 0.</summary>
    public int FloorOf(int stageId) => stageId - StageBase is var floor and >= 1 and <= DoomTowerSection.Floors ? floor : 0;

    public DoomTowerRoomSection? Room(int stageId) => Rooms.FirstOrDefault(room => StageBase + 800 + room.Chamber == stageId);

    public int? BossType(int floor) => floor % 10 == 0 && floor / 10 - 1 < BossTypes.Count ? BossTypes[floor / 10 - 1] : null;
}

public sealed class DoomTowerFloorSection
{
    /// <summary>The floor's battle state, e.g. "returned".</summary>
    public string? Status { get; set; }
    public int CompletedBattles { get; set; }
    public DateTime? FinishTriggeredUtc { get; set; }
}

public sealed class DoomTowerRoomSection
{
    public int Chamber { get; set; }

    /// <summary>The floor whose pass opens the room.</summary>
    public int OpenFloor { get; set; }

    public bool Unlocked { get; set; }
    public bool Completed { get; set; }
}

/// <summary>The background run slot: state 1 running, 2 finished with its report published.</summary>
public sealed class DoomTowerRunSection
{
    public int StateId { get; set; }
    public string? RunId { get; set; }
    public int Difficulty { get; set; }
    public int? FirstStageId { get; set; }
    public int? LastStageId { get; set; }
    public int? CompletedBattles { get; set; }
    public int? WonBattles { get; set; }
    public bool? AutoClimb { get; set; }

    /// <summary>False once its rewards are picked up.</summary>
    public bool? Collectable { get; set; }
}
