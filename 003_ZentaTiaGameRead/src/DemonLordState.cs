/*
 * Records model a boss state with per-difficulty entries, while reward revisions and claimed
 * rewards stay out of JSON and are compared to count unclaimed chests.
 */
using System.Text.Json.Serialization;

namespace ZentaTia.GameRead;

public sealed record DemonLordState(
    string? StartTimeUtc,
    string? NextRefreshTimeUtc,
    string? BossPeriodTimeUtc,
    int? MaxUnlockedId,
    int? MaxBossKeys,
    IReadOnlyList<DemonLordDifficulty> Difficulties,
    string? Error)
{
    public string? NextKeyAtUtc { get; set; }

    [JsonIgnore]
    public IReadOnlyList<DemonLordRewardRevision> RewardRevisions { get; init; } = Array.Empty<DemonLordRewardRevision>();

    [JsonIgnore]
    public IReadOnlyList<DemonLordClaimedReward> ClaimedRewards { get; init; } = Array.Empty<DemonLordClaimedReward>();

    /// <summary>
    /// Counts revisions lacking a claim with the same difficulty id and revision, or gives null
    /// once Error is set; revisions (1,5),(2,3) with claim (1,5) give 1.
    /// </summary>
    public int? PendingChestDifficultyCount =>
        Error is not null
            ? null
            : RewardRevisions.Count(reward => !ClaimedRewards.Any(claim =>
                claim.DifficultyId == reward.DifficultyId && claim.Revision == reward.Revision));

    /// <summary>
    /// Every field except Error is null or empty, so the pending count reads null.
    /// </summary>
    public static DemonLordState Unknown(string cause) =>
        new(null, null, null, null, null, Array.Empty<DemonLordDifficulty>(), cause);
}

public sealed record DemonLordDifficulty(
    int DifficultyId,
    long HealthLeft,
    long DamageTaken,
    long Revision,
    int Element,
    DemonLordAttackInfo? OwnAttack,
    IReadOnlyList<DemonLordChest> Chests);

public sealed record DemonLordAttackInfo(long GivenDamage, int SpentKeys, int TotalPower, int HeroCount);
