using System.Text.Json.Serialization;
namespace ZentaTia.GameRead;
/// <summary>One passed or present Doom Tower floor.</summary>
public sealed record DoomTowerFloor(
    int StageId, int Floor, bool HasBoss,
    bool? Passed, string? PassedAtUtc, int? BossTypeId = null)
{
    /// <summary>UTC of the floor's own last battle.</summary>
    [JsonIgnore]
    public DateTime? LastBattleUtc { get; init; }

    /// <summary>The floor's own battle state, e.g. "returned"; null when not read.</summary>
    public string? Status { get; init; }

    public int? CompletedBattles { get; init; }

    /// <summary>UTC at which the floor's finish was triggered; null when none was.</summary>
    public DateTime? FinishTriggeredUtc { get; init; }
}
/// <summary>One Doom Tower chamber and its state.</summary>
public sealed record DoomTowerRoom(
    int StageId, int ChamberNumber, int OpenStageId, int OpenStageFloor,
    bool? Unlocked, bool? Completed, string? CompletedAtUtc);
/// <summary>One visible Doom Tower difficulty in one Doom Tower dialog.</summary>
public sealed record DoomTowerDifficultyState(
    int DifficultyId, int? StageIndicatorStageId, int? StageIndicatorFloor,
    string RotationStartUtc, IReadOnlyList<DoomTowerFloor> Floors,
    IReadOnlyList<DoomTowerRoom>? Rooms)
{
    /// <summary>The highest passed floor's stage, or null when no floor is passed.</summary>
    [JsonIgnore]
    public int? HighestStageId => Floors.Where(floor => floor.Passed == true).Max(floor => (int?)floor.StageId);
}
