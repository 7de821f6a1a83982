namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    /// <summary>The Forge (forge_craft); null for an account whose Forge the memory does not show.</summary>
    public ForgeSection? Forge { get; set; }

    /// <summary>The account's stored gear that gear_ascension ascends and glyph_apply enchants.</summary>
    public List<StoredGearSection> StoredGear { get; set; } = [];

    /// <summary>The ascension prices: a gear item's next level costs the row of its kind (kind 7 and
    /// up: accessory), rank and that level.</summary>
    public List<AscensionPriceSection> AscensionPrices { get; set; } = [];

    /// <summary>The stat glyphs by material id (7001..7089), with their stock and silver price.</summary>
    public Dictionary<int, GlyphSection> Glyphs { get; set; } = [];

    public MasterySection? Mastery { get; set; }

    /// <summary>The account's clan for weekly_clan_boss; null outside a clan.</summary>
    public WeeklyClanBossSection? WeeklyClanBoss { get; set; }

    /// <summary>By quest id: the condition fields of the quest's first objective, at the fixed
    /// offsets the condition readers take (G/QuestsReader.cs), e.g. the Forge set +24, rarity +32,
    /// charm +68; the arena flags +102, +104, +106, +216, team size +68.</summary>
    public Dictionary<int, QuestConditionSection> QuestConditions { get; set; } = [];
}

/// <summary>Nullable ints (presence byte, value at +4) and nullable flags (presence byte, value
/// byte) by offset.</summary>
public sealed class QuestConditionSection
{
    public Dictionary<int, int> Ints { get; set; } = [];
    public Dictionary<int, bool> Flags { get; set; } = [];
}

/// <summary>
/// The Forge's static data (recipe id to price, the Relic rule), the charm stocks, the rarity the
/// next craft comes out at, and each craft by its attempt id. Prices and Relic materials are paid
/// from the account's resources.
/// </summary>
public sealed class ForgeSection
{
    public Dictionary<int, Dictionary<int, int>> Recipes { get; set; } = [];
    public int RelicSlots { get; set; } = 4;
    public int RelicUnits { get; set; } = 25;
    public Dictionary<int, int> Charms { get; set; } = [];
    public int Rarity { get; set; } = 4;
    public int NextResultId { get; set; } = 1;
    public Dictionary<string, ForgeCraftSection> Crafts { get; set; } = [];
}

public sealed class ForgeCraftSection
{
    public int ArtifactId { get; set; }
    public int SetId { get; set; }
    public int RarityId { get; set; }
    public int Rank { get; set; }
    public int RelicResultId { get; set; }
}

public sealed class StoredGearSection
{
    public int Id { get; set; }
    public int Revision { get; set; }

    /// <summary>The ascension level, 0..rank.</summary>
    public int Level { get; set; }

    public int Kind { get; set; }
    public int Rank { get; set; }
    public List<SubstatSection> Substats { get; set; } = [];

    /// <summary>The glyph applications by attempt id, with the revision each left.</summary>
    public Dictionary<string, int> Applied { get; set; } = [];
}

public sealed class SubstatSection
{
    public int StatId { get; set; }
    public bool Absolute { get; set; }
    public bool Glyph { get; set; }
}

public sealed class AscensionPriceSection
{
    public bool Accessory { get; set; }
    public int Rank { get; set; }
    public int ToLevel { get; set; }
    public int ResourceId { get; set; }
    public int Units { get; set; }
}

public sealed class GlyphSection
{
    public int StatId { get; set; }
    public bool Absolute { get; set; }
    public int Stock { get; set; }
    public int Price { get; set; }
}

/// <summary>The Mastery catalog (node id to its parents and [bronze, silver, gold] price) and the
/// champions' masteries by hero id.</summary>
public sealed class MasterySection
{
    public Dictionary<int, MasteryNodeSection> Nodes { get; set; } = [];
    public Dictionary<int, MasteryHeroSection> Heroes { get; set; } = [];
}

public sealed class MasteryNodeSection
{
    public List<int> Parents { get; set; } = [];
    public int[] Price { get; set; } = [0, 0, 0];
}

public sealed class MasteryHeroSection
{
    public int TypeId { get; set; }
    public int ResetCount { get; set; }
    public List<int> Opened { get; set; } = [];
    public int[] Scrolls { get; set; } = [0, 0, 0];

    /// <summary>The unlocks by attempt id.</summary>
    public Dictionary<string, int> Unlocks { get; set; } = [];
}

/// <summary>The clan, and the battles started against its Hydra (keys: resource 1000) and Chimera
/// (resource 1050), by attempt id.</summary>
public sealed class WeeklyClanBossSection
{
    public long ClanId { get; set; }
    public Dictionary<string, int> Battles { get; set; } = [];
}
