/*
 * Immutable records describe a forest map's slots and their connections, each slot's completion
 * and revealed contents, and per-difficulty groupings of both; CompletedFor looks a slot id up in
 * the progress list.
 */
namespace ZentaTia.GameRead;

public sealed record GrimForestSlot(int SlotId, int ElementTypeId, IReadOnlyList<int> Connections)
{
    public int? ZoneValue { get; init; }
    public int? StageId { get; init; }
    public bool HasMainBossKey { get; init; }
    public int? RoamingBossHeroBaseTypeId { get; init; }
    public string? StableBossKey { get; init; }
}

public sealed record GrimForestSlotProgress(int SlotId, bool Completed, int? RevealedElementTypeId)
{
    public int? RevealedStageId { get; init; }
    public string? RevealedElementTypeName { get; init; }
    public int? RevealedMapElementTypeId { get; init; }
    public string? RevealedMapElementTypeName { get; init; }
    public bool IsRevealedAmbush { get; init; }
    public int? RolledHeroCount { get; init; }
    public bool? BonusRolledHeroPresent { get; init; }
    internal IReadOnlyList<int>? RolledHeroIds { get; init; }
    internal int? BonusRolledHeroId { get; init; }
}

public sealed record GrimForestDifficulty(
    int DifficultyId,
    IReadOnlyList<GrimForestSlot> Slots,
    IReadOnlyList<GrimForestSlotProgress> Progress)
{
    public IReadOnlyList<GrimForestRoamingBoss> RoamingBosses { get; init; }
    public bool? DeckSetUp { get; init; }
    public int? DeckCount { get; init; }

    /// <summary>
    /// Returns null only when Progress is null; otherwise the first progress entry with a matching
    /// SlotId decides, and a slot with no entry counts as not completed, so slot 7 missing from
    /// Progress gives false.
    /// </summary>
    public bool? CompletedFor(int slotId)
        => Progress is null ? null : Progress.FirstOrDefault(p => p.SlotId == slotId)?.Completed ?? false;
}
