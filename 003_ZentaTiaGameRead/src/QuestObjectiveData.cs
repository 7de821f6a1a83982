/*
 * Carries one quest objective's condition and progress fields as an immutable record. Sixteen
 * values come in through the constructor, and Deconstruct returns them in that same order. Six
 * typed condition objects, including the gear-ascension condition, can be attached only through
 * init in an object initializer or a with expression. System.Text.Json skips those six in both
 * directions, so a JSON round trip keeps the sixteen constructor values and drops every attached
 * condition.
 */
using System.Text.Json.Serialization;

namespace ZentaTia.GameRead;

/// <summary>
/// Quest objective condition and progress data.
/// </summary>
public sealed record QuestObjectiveData
{
    /// <summary>
    /// Each parameter is stored in the property of the same name. CompletionStateId and Interpreted
    /// are the only non-nullable parameters; every other one accepts null.
    /// </summary>
    public QuestObjectiveData(
        string? Class,
        int CompletionStateId,
        bool Interpreted,
        long? CountRequired,
        long? CountCollected,
        int? Code,
        int? AreaTypeId,
        int? RegionTypeId,
        int? StageOrFloorNumber,
        int? DifficultyId,
        bool? OnlyVictory,
        int? ResourceTypeId,
        int? ResourceKindId,
        int? PeriodicPrototypeId,
        long? CurrentPoints,
        long? NeedCollectPoints)
    {
        this.Class = Class;
        this.CompletionStateId = CompletionStateId;
        this.Interpreted = Interpreted;
        this.CountRequired = CountRequired;
        this.CountCollected = CountCollected;
        this.Code = Code;
        this.AreaTypeId = AreaTypeId;
        this.RegionTypeId = RegionTypeId;
        this.StageOrFloorNumber = StageOrFloorNumber;
        this.DifficultyId = DifficultyId;
        this.OnlyVictory = OnlyVictory;
        this.ResourceTypeId = ResourceTypeId;
        this.ResourceKindId = ResourceKindId;
        this.PeriodicPrototypeId = PeriodicPrototypeId;
        this.CurrentPoints = CurrentPoints;
        this.NeedCollectPoints = NeedCollectPoints;
    }

    public string? Class { get; init; }

    public int CompletionStateId { get; init; }

    public bool Interpreted { get; init; }

    public long? CountRequired { get; init; }

    public long? CountCollected { get; init; }

    public int? Code { get; init; }

    public int? AreaTypeId { get; init; }

    public int? RegionTypeId { get; init; }

    /// <summary>Stage id or floor number.</summary>
    public int? StageOrFloorNumber { get; init; }

    /// <summary>Difficulty id.</summary>
    public int? DifficultyId { get; init; }

    public bool? OnlyVictory { get; init; }

    /// <summary>Resource type id.</summary>
    public int? ResourceTypeId { get; init; }

    /// <summary>Resource kind id.</summary>
    public int? ResourceKindId { get; init; }

    public int? PeriodicPrototypeId { get; init; }

    public long? CurrentPoints { get; init; }

    public long? NeedCollectPoints { get; init; }

    /// <summary>
    /// This is not a constructor parameter, so a newly constructed instance holds null here until
    /// it is set with an initializer, as in new QuestObjectiveData(...) { FactionWars = c } or x
    /// with { FactionWars = c }. The five condition properties below work the same way.
    /// </summary>
    [JsonIgnore]
    public FactionWarsQuestCondition? FactionWars { get; init; }

    [JsonIgnore]
    public DungeonQuestCondition? Dungeon { get; init; }

    [JsonIgnore]
    public DemonLordQuestCondition? DemonLord { get; init; }

    [JsonIgnore]
    public ArenaQuestCondition? Arena { get; init; }

    [JsonIgnore]
    public ForgeQuestCondition? Forge { get; init; }

    [JsonIgnore]
    public GearAscensionQuestCondition? GearAscension { get; init; }

    /// <summary>
    /// Returns only the sixteen constructor values and leaves out the six condition properties.
    /// Record equality still compares those six, so two instances that deconstruct identically can
    /// be unequal.
    /// </summary>
    public void Deconstruct(
        out string? Class,
        out int CompletionStateId,
        out bool Interpreted,
        out long? CountRequired,
        out long? CountCollected,
        out int? Code,
        out int? AreaTypeId,
        out int? RegionTypeId,
        out int? StageOrFloorNumber,
        out int? DifficultyId,
        out bool? OnlyVictory,
        out int? ResourceTypeId,
        out int? ResourceKindId,
        out int? PeriodicPrototypeId,
        out long? CurrentPoints,
        out long? NeedCollectPoints)
    {
        Class = this.Class;
        CompletionStateId = this.CompletionStateId;
        Interpreted = this.Interpreted;
        CountRequired = this.CountRequired;
        CountCollected = this.CountCollected;
        Code = this.Code;
        AreaTypeId = this.AreaTypeId;
        RegionTypeId = this.RegionTypeId;
        StageOrFloorNumber = this.StageOrFloorNumber;
        DifficultyId = this.DifficultyId;
        OnlyVictory = this.OnlyVictory;
        ResourceTypeId = this.ResourceTypeId;
        ResourceKindId = this.ResourceKindId;
        PeriodicPrototypeId = this.PeriodicPrototypeId;
        CurrentPoints = this.CurrentPoints;
        NeedCollectPoints = this.NeedCollectPoints;
    }
}
