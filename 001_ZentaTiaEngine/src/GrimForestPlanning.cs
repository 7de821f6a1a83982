/*
 * Records for planning map encounters: a target ties difficulty and slot to a boss key, a
 * candidate carries a slot's map details and eligibility, and a selection reports the chosen
 * candidate by tier with collectible, held and blocked alternatives.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record GrimForestTarget(int DifficultyId, int SlotId, string BossKey)
{
    /// <summary>
    /// A null bossKey becomes "slot:{slotId}", the same fallback ResolveBossKey uses.
    /// </summary>
    public static GrimForestTarget ForSlot(int difficultyId, int slotId, string? bossKey = null) =>
        new(difficultyId, slotId, bossKey ?? $"slot:{slotId}");

    public static GrimForestTarget ForRoamingBoss(int difficultyId, int slotId, int heroBaseTypeId) =>
        new(difficultyId, slotId, GrimForestElementDecode.RoamingBossKey(heroBaseTypeId));

    /// <summary>
    /// Type 7 always gives "main-boss", type 13 defers to StableBossKey with the roaming hero id,
    /// and any other type gives the slot key, e.g. type 4 in slot 3 yields "slot:3".
    /// </summary>
    public static string ResolveBossKey(int mapElementType, int slotId, int? roamingBossHeroBaseTypeId) =>
        mapElementType == 7
            ? "main-boss"
            : mapElementType == 13
                ? GrimForestElementDecode.StableBossKey(13, roamingBossHeroBaseTypeId)
                : $"slot:{slotId}";
}

public sealed record GrimForestMapCandidate(
    int DifficultyId,
    int SlotId,
    int MapElementType,
    GrimForestEncounterFamily Family,
    GrimForestZone Zone,
    GrimForestTarget Target,
    GrimForestEligibilityResult Eligibility,
    bool IsFrontierExpanding = false,
    bool OpenTeamUncertainHeld = false,
    bool CollectUncertainHeld = false,
    int? RevealedElementTypeId = null);

public sealed record GrimForestMapSelection(
    GrimForestMapSelectionTier Tier,
    GrimForestMapCandidate? Selected,
    GrimForestMapCandidate? PendingCollectible,
    GrimForestMapCandidate? HeldOpenTeam,
    GrimForestMapCandidate? TopBlocked);
