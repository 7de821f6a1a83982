/*
 * Immutable records for a tower's rotation, difficulty, key and background-run state, with
 * nullable members for absent values.
 */
namespace ZentaTia.GameRead;

public sealed record DoomTowerState(
    int? StaticRotationId,
    int? UserRotationId,
    int? RegionTypeId,
    string? RotationLastUpdateUtc,
    string? UserRotationLastUpdateUtc,
    int? DurationMinutes,
    int? SelectedDifficultyId,
    int? MaxSeenDifficultyId,
    bool? AutoClimbMode,
    int? FeatureStatusId,
    int? UnlockLevel,
    int? StartGoldKeys,
    int? StartSilverKeys,
    IReadOnlyList<DoomTowerDifficultyState> Difficulties,
    DoomTowerBackground? Background,
    IReadOnlyList<string> Limitations,
    string? Error,
    string? KeyGrantPeriodUtc = null)
{
    /// <summary>
    /// Sets every nullable value to null, both lists to empty and Error to the cause;
    /// KeyGrantPeriodUtc keeps its null default.
    /// </summary>
    public static DoomTowerState Unknown(string cause) =>
        new(null, null, null, null, null, null, null, null, null, null, null, null, null,
            [], null, [], cause);
}

/// <summary>
/// Only StateId and RunId are required; Collectable defaults to null.
/// </summary>
public sealed record DoomTowerBackground(
    int StateId,
    string RunId,
    int? FirstStageId,
    int? LastStageId,
    int? CompletedBattles,
    int? WonBattles,
    bool? AutoClimb,
    bool? Collectable = null);
