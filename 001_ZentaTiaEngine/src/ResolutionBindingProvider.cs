using System.Collections.Generic;
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// The file modifier limits this record and the three below it to this source file, so only code in
/// this file can build or read them.
/// </summary>
file sealed record DoomTowerSilverResolution(
    int? RegionTypeId,
    IReadOnlyList<DoomTowerSilverBossType> RegionBossTypes,
    IReadOnlyList<DoomTowerSilverTarget> Targets,
    int? ReceiverPriority,
    string NotResolvableReason);

file sealed record DoomTowerSilverBossType(
    int HeroTypeId,
    IReadOnlyList<int> Floors);

/// <summary>
/// Difficulties holds one entry per difficulty. The Day fields are nullable and set apart from
/// Eligible, so a target can carry a flag without a day placement.
/// </summary>
file sealed record DoomTowerSilverTarget(
    int HeroTypeId,
    int Priority,
    IReadOnlyList<DoomTowerSilverTargetDifficulty> Difficulties,
    bool Eligible,
    int? DayDifficultyId,
    int? DayFloor,
    int? DayStageId);

file sealed record DoomTowerSilverTargetDifficulty(
    int DifficultyId,
    int? Floor,
    int? StageId,
    string BlockedReason);

public sealed record DraftMemberValidation(
    ResolutionElement Element,
    bool Validated,
    string Code,
    string Message);

/// <summary>
/// Members pairs each element with its own validation result, kept beside the overall Enabled flag
/// and cause.
/// </summary>
public sealed record DraftCapabilityReport(
    string Capability,
    IReadOnlyList<DraftMemberValidation> Members,
    bool Enabled,
    string CauseCode,
    string CauseMessage);
