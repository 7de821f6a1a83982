namespace ZentaTia.GameRead;

/// <summary>
/// Encapsulates conditions for <see cref="NewQuestType.Forge"/>: quests that require crafting an item
/// matching specific filter criteria.
/// </summary>
/// <remarks>
/// The nullable parameters use <see langword="null"/> when the condition does not filter that dimension.
/// </remarks>
public sealed record ForgeQuestCondition(
    int? SetId,
    int? RarityId,
    int? KindId,
    int? RankId,
    int? StatId,
    bool RankCanBeHigher,
    int? CharmId,
    bool HasAdditionalConditions);

/// <summary>
/// Encapsulates conditions for <see cref="NewQuestType.Arena"/>: winning a battle against a specific faction.
/// </summary>
public sealed record ArenaQuestCondition(
    bool? SameFaction,
    bool? SameAffinity,
    bool? HigherPower,
    bool? DifferentAffinities,
    int? TeamSize,
    int? FixedFaction);

/// <summary>
/// Encapsulates conditions for <see cref="NewQuestType.DemonLord"/>: quests against a named Demon Lord encounter.
/// </summary>
/// <param name="DamageAction">1 for damage objectives.</param>
/// <param name="OnlyVictory">Whether only victory counts toward the objective.</param>
/// <param name="BossTurns">Demon lord turn limit. Null for no limit.</param>
/// <param name="DebuffApplied">Whether the demon lord debuff was applied.</param>
/// <param name="HeroRarity">Minimum hero rarity.</param>
/// <param name="AllHeroesRarity">Rarity that all heroes must meet.</param>
/// <param name="BossDifficulty">Difficulty of the encounter.</param>
/// <param name="BossRevision">Revision of the encounter.</param>
public sealed record DemonLordQuestCondition(
    int? DamageAction,
    bool? OnlyVictory,
    int? BossTurns,
    bool? DebuffApplied,
    int? HeroRarity,
    int? AllHeroesRarity,
    int? BossDifficulty = null,
    long? BossRevision = null)
{
    /// <summary>
    /// <see langword="true"/> when this condition represents a damage objective quest.
    /// </summary>
    /// <remarks>
    /// Damage objectives have <see cref="DamageAction"/> equal to 1 while the turn limit, debuff and
    /// rarity conditions are all absent.
    /// </remarks>
    public bool IsDamageObjective => DamageAction == 1
        && BossTurns == null
        && DebuffApplied == null
        && HeroRarity == null
        && AllHeroesRarity == null;
}

/// <summary>
/// Encapsulates conditions for <see cref="NewQuestType.Dungeon"/>: quests that require clearing a specific
/// dungeon region.
/// </summary>
/// <param name="OnlyVictory">Whether only completed runs count.</param>
/// <param name="MinimumStage">Minimum stage to progress per run.</param>
/// <param name="NeedsArtifact">Whether the quest requires an artifact.</param>
/// <param name="RandomArtifact">Whether any artifact type in the region is acceptable.</param>
/// <param name="LootTypeId">The loot type the quest counts.</param>
/// <param name="HasGearFilter">Whether the quest filters the gear it counts.</param>
public sealed record DungeonQuestCondition(
    bool? OnlyVictory,
    int? MinimumStage,
    bool? NeedsArtifact,
    bool? RandomArtifact,
    int? LootTypeId,
    bool HasGearFilter)
{
    /// <summary>Prototype ID for the Gear dungeon quest variant.</summary>
    public const int Gear = 5362003;

    /// <summary>Prototype ID for the Sand Devil variant (region 216).</summary>
    public const int SandDevil = 5369001;

    /// <summary>Prototype ID for the Phantom Shogun variant (region 217).</summary>
    public const int PhantomShogun = 5369004;

    /// <summary>Prototype ID for the Sand Devil Raid 12 special variant.</summary>
    public const int SandDevilRaid12 = 5369007;

    /// <summary>Prototype ID for the Phantom Shogun Raid 12 special variant.</summary>
    public const int PhantomShogunRaid12 = 5369008;

    /// <summary>
    /// Returns the base region ID associated with the special threshold prototypes, or <see langword="null"/>
    /// for any other prototype.
    /// </summary>
    /// <remarks>
    /// Sand Devil variants (5369001, 5369007) → 216.
    /// Phantom Shogun variants (5369004, 5369008) → 217.
    /// </remarks>
    public static int? ThresholdRegion(int prototype) => prototype switch
    {
        SandDevil or SandDevilRaid12 => 216,
        PhantomShogun or PhantomShogunRaid12 => 217,
        _ => null,
    };
}
