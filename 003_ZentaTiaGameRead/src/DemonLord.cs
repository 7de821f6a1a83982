/*
 * Record shapes for Demon Lord chest damage tiers, per-difficulty reward revisions, and claimed
 * reward revisions.
 */
namespace ZentaTia.GameRead;

public sealed record DemonLordChest(
    int RangeId,
    long? MinDamage,
    int RewardTypeId);

public sealed record DemonLordRewardRevision(
    int DifficultyId,
    long Revision,
    int ChestCount);

public sealed record DemonLordClaimedReward(
    int DifficultyId,
    long Revision);
