/*
 * Immutable records hold quest rewards, difficulty progress and stage results, where a stage
 * counts as won once any of its conditions has a won battle result.
 */
namespace ZentaTia.GameRead;

public sealed record CursedCityQuestReward(
    int Difficulty,
    CursedCityQuestKind Kind,
    int Required,
    bool Complete,
    bool Claimed)
{
    /// <summary>
    /// Claimable only while complete and not yet claimed.
    /// </summary>
    public bool Claimable => Complete && !Claimed;
}

public sealed record CursedCityBattleResult(
    int BattleResultTypeId,
    int Count);

public sealed record CursedCityConditionResult(
    int ConditionId,
    IReadOnlyList<CursedCityBattleResult> Results)
{
    /// <summary>
    /// Needs an entry with type id 1 and a positive count; an empty list gives false.
    /// </summary>
    public bool HasObservedVictory => Results.Any(result => result.BattleResultTypeId == 1 && result.Count > 0);
}

public sealed record CursedCityStageResult(
    int StageId,
    IReadOnlyList<CursedCityConditionResult> Conditions)
{
    /// <summary>
    /// Any condition suffices; no conditions means false.
    /// </summary>
    public bool HasObservedVictory => Conditions.Any(condition => condition.HasObservedVictory);
}

public sealed record CursedCityDifficultyProgress(
    int DifficultyId,
    bool? SeenMainBossUnlock);
