namespace ZentaTia.GameRead;

/// <summary>
/// Условие задания «Фракционные войны».
/// </summary>
public sealed record FactionWarsQuestCondition(
    int? TargetTypeId,
    int? TargetKindId,
    bool? OnlyVictory,
    bool? WithNoLosses,
    bool? ExcludeRevivedHeroes,
    int? UserHeroRarity,
    int? UserHeroesRarity,
    bool? IfKilledEnemy,
    bool? StageHasBoss,
    int[] ResourceTypeIds);
