/*
 * Identifies one roaming boss by hero base type, slot, and key.
 */
namespace ZentaTia.GameRead;

public sealed record GrimForestRoamingBoss(int HeroBaseTypeId, int SlotId, string BossKey);
