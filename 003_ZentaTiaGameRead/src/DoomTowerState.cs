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
}
/// <summary>One Doom Tower chamber and its state.</summary>
public sealed record DoomTowerRoom(
    int StageId, int ChamberNumber, int OpenStageId, int OpenStageFloor,
    bool? Unlocked, bool? Completed, string? CompletedAtUtc);
/// <summary>One visible Doom Tower difficulty in one Doom Tower dialog.</summary>
public sealed record DoomTowerDifficultyState(
    int DifficultyId, int? StageIndicatorStageId, int? StageIndicatorFloor,
    string RotationStartUtc, IReadOnlyList<DoomTowerFloor> Floors,
    IReadOnlyList<DoomTowerRoom>? Rooms);
