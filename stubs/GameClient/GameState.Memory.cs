using System.Text.Json.Serialization;

namespace ZentaTia.Stubs.GameClient;

/// <summary>The state sections the stand-in's memory lays out (Memory*.cs) beyond the account.</summary>
public sealed partial class GameState
{
    /// <summary>The memory laid out from this state (Memory.cs); handlers call Refresh() on it
    /// after a change.</summary>
    [JsonIgnore]
    public StandInMemory Memory { get; set; } = null!;

    /// <summary>The open views, in the view master's order (the arena dialogs follow their own
    /// sections and come last).</summary>
    public List<OpenViewState> OpenViews { get; set; } = [];

    /// <summary>The account's opened quests.</summary>
    public List<QuestState> Quests { get; set; } = [];

    /// <summary>The owned heroes.</summary>
    public List<RosterHeroState> Roster { get; set; } = [];
}

public sealed partial class AccountState
{
    /// <summary>The account's "um&lt;digits&gt;" key on its social data; null for none.</summary>
    public string? Key { get; set; }
}

/// <summary>An open view: its key, state, visibility (1 shown) and the class of its context.</summary>
public sealed class OpenViewState
{
    public int Key { get; set; }
    public int State { get; set; } = 1;
    public int Visibility { get; set; } = 1;
    public string Context { get; set; } = "";
}

public sealed class QuestState
{
    public int Id { get; set; }
    public int PrototypeId { get; set; }
    public int StateId { get; set; }
    public bool IsRead { get; set; }
    public bool IsForced { get; set; }
    public bool PrizeGiven { get; set; }
    public DateTime Opened { get; set; }
    public DateTime? Started { get; set; }
    public DateTime? Deadline { get; set; }
    public DateTime? Completed { get; set; }
    public int? PeriodicGroupId { get; set; }

    /// <summary>The prototype's category and advanced-daily type.</summary>
    public int CategoryId { get; set; }
    public int? AdvancedDailyTypeId { get; set; }

    /// <summary>Resource id to amount; empty for no prize.</summary>
    public Dictionary<int, double> Prize { get; set; } = [];

    public List<QuestObjectiveState> Objectives { get; set; } = [];
}

/// <summary>One objective (one completion of the quest) of the class its name gives.</summary>
public sealed class QuestObjectiveState
{
    public string Class { get; set; } = "QuestCompletionByBattle";
    public int StateId { get; set; }
    public long Required { get; set; }
    public long Collected { get; set; }
    public int? Code { get; set; }
    public int? AreaTypeId { get; set; }
    public int? RegionTypeId { get; set; }
    public int? StageOrFloorNumber { get; set; }
    public int? DifficultyId { get; set; }
    public bool? OnlyVictory { get; set; }
    public int? ResourceTypeId { get; set; }
    public int? ResourceKindId { get; set; }
}

public sealed class RosterHeroState
{
    public int Id { get; set; }
    public int TypeId { get; set; }
    public int Grade { get; set; }
    public int Level { get; set; }
    public bool Locked { get; set; }
    public bool InStorage { get; set; }
    public bool InBathhouse { get; set; }
    public int Marker { get; set; }
}
