namespace ZentaTia.GameRead;

public sealed record FactionWarsStagePrice(int ResourceId, int Amount);

/// <summary>
/// One Crypt stage. The counters and BestStars stay 0 for a stage without stats;
/// MaterialRewardIds is null when the reward list could not be read.
/// </summary>
public sealed record FactionWarsStageObservation(
    int StageId,
    int CryptId,
    int DifficultyId,
    int Number,
    int SquadCapacity,
    bool Boss,
    bool Passed,
    int Wins,
    int Defeats,
    int Draws,
    IReadOnlyList<FactionWarsStagePrice> StartPrice,
    IReadOnlyList<FactionWarsStagePrice> FinishPrice,
    IReadOnlyList<FactionWarsStagePrice> RepeatFinishPrice,
    int BestStars,
    IReadOnlyList<int>? MaterialRewardIds);
