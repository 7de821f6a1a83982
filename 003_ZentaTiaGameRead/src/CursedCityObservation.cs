/*
 * Immutable records hold one account's read-out city state: revision counters, optional feature
 * settings, stage and progress lists, and active stage conditions.
 */
using System.Collections.Generic;

namespace ZentaTia.GameRead;

/// <summary>
/// The last two lists are null unless a caller passes them.
/// </summary>
public sealed record CursedCityObservation(
    long AccountId,
    long RotationRevision,
    long ProgressRevision,
    int? SelectedDifficultyId,
    bool? FeatureEnabled,
    int? FeatureUnlockLevel,
    IReadOnlyList<CursedCityStage> Stages,
    IReadOnlyList<CursedCityDifficultyProgress> Difficulties,
    IReadOnlyList<CursedCityStageResult> StageResults,
    IReadOnlyList<CursedCityActiveCondition> ActiveConditions,
    IReadOnlyList<int> ActiveBarrierStageIds,
    bool IsFirstRotation,
    bool AllConditionsUsedAtLeastOnce,
    IReadOnlyList<int>? ClearedStageIds = null,
    IReadOnlyList<CursedCityQuestReward>? QuestRewards = null);

/// <summary>
/// Each entry pairs a stage id with a condition id.
/// </summary>
public sealed record CursedCityActiveCondition(
    int StageId,
    int ConditionId);
