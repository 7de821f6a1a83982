/*
 * Supplies two static lookups for resource data: BuildSha256, read once from a text file in the
 * application's layouts folder, and Names, a fixed table from runtime resource type ids to
 * localization keys. Map joins an id-to-amount dictionary with Names to produce ResourceBalance
 * rows sorted by id. Both properties are set by static initializers when the class is first used,
 * so the file is read at most once per process and later edits to it are not seen.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZentaTia.GameRead;

/// <summary>
/// Runtime ResourceTypeId -> localization-key mapping.
/// </summary>
public static class ResourceCatalog
{
    /// <summary>
    /// Returns the file's contents only when they are exactly 64 lowercase hexadecimal characters,
    /// optionally followed by carriage returns or line feeds. Any other content, a missing file, or
    /// an I/O or access error yields null.
    /// </summary>
    private static string? ReadBuildProfile()
    {
        // Only IOException and UnauthorizedAccessException are caught. FileNotFoundException and
        // DirectoryNotFoundException derive from IOException, so a missing file or folder also
        // returns null.
        try
        {
            using FileStream stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "layouts",
                "raid-action-profile.sha256"));
            // The 67-byte buffer holds 64 hex characters, room for a trailing CR LF, and one spare
            // byte. If that spare byte gets filled, the file is longer than any accepted form.
            Span<byte> raw = stackalloc byte[64 + 3];
            // ReadAtLeast keeps reading until the buffer is full or the stream ends. With
            // throwOnEndOfStream false, a short file returns the bytes it has instead of throwing.
            int read = stream.ReadAtLeast(raw, raw.Length, throwOnEndOfStream: false);
            // A full read means at least 67 bytes, too long to be 64 hex characters plus a line
            // ending, so the file is rejected without reading further.
            if (read == raw.Length)
                return null;

            // Only the bytes actually read are decoded, and trailing CR and LF are stripped. For
            // example, a 66-byte file of 64 hex characters plus CR LF becomes a 64-character
            // string.
            string value = Encoding.ASCII.GetString(raw[..read]).TrimEnd('\r', '\n');
            // Uppercase hex, inner whitespace or any other length fails here: a 63-character
            // value, or one containing 'A', returns null.
            return value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ? value : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The error itself is not reported, so callers see the same result as for malformed
            // content.
            return null;
        }
    }

    /// <summary>
    /// Falls back to an empty string so the property is never null. Static initializers run in
    /// textual order, so this read happens before Names is built.
    /// </summary>
    public static string BuildSha256 { get; } = ReadBuildProfile() ?? "";

    /// <summary>
    /// Wrapped in ReadOnlyDictionary so callers cannot add or change entries through the returned
    /// interface. Ids are sparse and grouped in ranges, and the initializer does not list them in
    /// numeric order. Map sorts its output, so the order here does not matter. A repeated key in
    /// this indexer initializer would overwrite the earlier entry rather than throw.
    /// </summary>
    public static IReadOnlyDictionary<int, string> Names { get; } = new ReadOnlyDictionary<int, string>(
        new Dictionary<int, string>
        {
            [1] = "Energy",
            [2] = "Silver",
            [3] = "Token",
            [4] = "Gem",
            [5] = "Arena3X3ShopCurrency",
            [6] = "Arena3x3Token",
            [7] = "LiveArenaToken",

            [101] = "Orb_MagicLow",
            [102] = "Orb_MagicMid",
            [103] = "Orb_MagicHigh",
            [111] = "Orb_ForceLow",
            [112] = "Orb_ForceMid",
            [113] = "Orb_ForceHigh",
            [121] = "Orb_SpiritLow",
            [122] = "Orb_SpiritMid",
            [123] = "Orb_SpiritHigh",
            [131] = "Orb_VoidLow",
            [132] = "Orb_VoidMid",
            [133] = "Orb_VoidHigh",
            [141] = "Orb_ArcaneLow",
            [142] = "Orb_ArcaneMid",
            [143] = "Orb_ArcaneHigh",

            [201] = "Medal_Bronze",
            [202] = "Medal_Silver",
            [203] = "Medal_Gold",

            [300] = "AllianceBossKey",
            [400] = "AutoBattleTicket",
            [501] = "FractionWarKey_BannerLords",
            [502] = "FractionWarKey_HighElves",
            [503] = "FractionWarKey_SacredOrder",
            [504] = "FractionWarKey_CovenOfMagic",
            [505] = "FractionWarKey_OgrynTribes",
            [506] = "FractionWarKey_LizardMen",
            [507] = "FractionWarKey_Skinwalkers",
            [508] = "FractionWarKey_Orcs",
            [509] = "FractionWarKey_Demonspawn",
            [510] = "FractionWarKey_UndeadHordes",
            [511] = "FractionWarKey_DarkElves",
            [512] = "FractionWarKey_KnightsRevenant",
            [513] = "FractionWarKey_Barbarians",
            [514] = "FractionWarKey_SylvanWatchers",
            [515] = "FractionWarKey_Samurai",
            [516] = "FractionWarKey_Dwarves",

            [601] = "Forge_Magisteel",
            [602] = "Forge_Corehammer",
            [611] = "Forge_SoulstoneRare",
            [612] = "Forge_SoulstoneEpic",
            [613] = "Forge_SoulstoneLeg",
            [621] = "Forge_BloodstoneRare",
            [622] = "Forge_BloodstoneEpic",
            [623] = "Forge_BloodstoneLeg",
            [631] = "Forge_NetherSpiderEggsRare",
            [632] = "Forge_NetherSpiderEggsEpic",
            [633] = "Forge_NetherSpiderEggsLeg",
            [641] = "Forge_ScarabClawsRare",
            [642] = "Forge_ScarabClawsEpic",
            [643] = "Forge_ScarabClawsLeg",
            [651] = "Forge_MagmaDragonCoresRare",
            [652] = "Forge_MagmaDragonCoresEpic",
            [653] = "Forge_MagmaDragonCoresLeg",
            [661] = "Forge_FrostSpiderSpinesRare",
            [662] = "Forge_FrostSpiderSpinesEpic",
            [663] = "Forge_FrostSpiderSpinesLeg",
            [671] = "Forge_DragonBoneRare",
            [672] = "Forge_DragonBoneEpic",
            [673] = "Forge_DragonBoneLeg",
            [681] = "Forge_GriffinFeatherRare",
            [682] = "Forge_GriffinFeatherEpic",
            [683] = "Forge_GriffinFeatherLeg",
            [684] = "Forge_DreadhornPlatesRare",
            [685] = "Forge_DreadhornPlatesEpic",
            [686] = "Forge_DreadhornPlatesLeg",
            [687] = "Forge_FaeSpheresRare",
            [688] = "Forge_FaeSpheresEpic",
            [689] = "Forge_FaeSpheresLeg",
            [697] = "Forge_InstinctStonesRare",
            [698] = "Forge_InstinctStonesEpic",
            [699] = "Forge_InstinctStonesLeg",
            [6900] = "Forge_BolsterStonesRare",
            [6901] = "Forge_BolsterStonesEpic",
            [6902] = "Forge_BolsterStonesLeg",
            [6910] = "Forge_DefiantChunksRare",
            [6911] = "Forge_DefiantChunksEpic",
            [6912] = "Forge_DefiantChunksLeg",
            [6920] = "Forge_RighteousChunksRare",
            [6921] = "Forge_RighteousChunksEpic",
            [6922] = "Forge_RighteousChunksLeg",
            [6923] = "Forge_MonsterHunterChunksRare",
            [6924] = "Forge_MonsterHunterChunksEpic",
            [6925] = "Forge_MonsterHunterChunksLeg",

            [700] = "DoomTowerGoldKey",
            [701] = "DoomTowerSilverKey",
            [800] = "AllianceCoin",
            [900] = "LifeToken",
            [1000] = "AllianceHydraKey",
            [1050] = "AllianceChimeraKey",

            [1101] = "DoubleAscend_FortressKey",
            [1111] = "DoubleAscend_MortalSoulCoin",
            [1112] = "DoubleAscend_ImmortalSoulCoin",
            [1113] = "DoubleAscend_EternalSoulCoin",
            [1121] = "DoubleAscend_ImmortalSoulEssence",
            [1122] = "DoubleAscend_EternalSoulEssence",
            [1201] = "LiveArenaMedal_Bronze",
            [1202] = "LiveArenaMedal_Silver",
            [1203] = "LiveArenaMedal_Gold",
            [1301] = "CursedCity_Key",
            [1302] = "CursedCity_QuestPoint_Normal",
            [1303] = "CursedCity_QuestPoint_Hard",
            [2001] = "UsaPromoTicket",
            [3000] = "MythicalDust",
            [3100] = "BrokenHeroPart",
            [4000] = "Meteor",
            [4100] = "RelicCraftMaterial_Chimera_Rare",
            [4101] = "RelicCraftMaterial_Chimera_Epic",
            [4102] = "RelicCraftMaterial_Chimera_Legendary",
            [4103] = "RelicCraftMaterial_Chimera_Mythical",
            [4110] = "RelicCraftMaterial_Event_Alice_Rare",
            [4111] = "RelicCraftMaterial_Event_Alice_Epic",
            [4112] = "RelicCraftMaterial_Event_Alice_Legendary",
            [4113] = "RelicCraftMaterial_Event_Alice_Mythical",
            [4120] = "RelicCraftMaterial_Alliance_Rare",
            [4121] = "RelicCraftMaterial_Alliance_Epic",
            [4122] = "RelicCraftMaterial_Alliance_Legendary",
            [4123] = "RelicCraftMaterial_Alliance_Mythical",
            [4130] = "RelicCraftMaterial_LiveArena_Rare",
            [4131] = "RelicCraftMaterial_LiveArena_Epic",
            [4132] = "RelicCraftMaterial_LiveArena_Legendary",
            [4133] = "RelicCraftMaterial_LiveArena_Mythical",
            [4140] = "RelicCraftMaterial_FactionWars_Rare",
            [4141] = "RelicCraftMaterial_FactionWars_Epic",
            [4142] = "RelicCraftMaterial_FactionWars_Legendary",
            [4143] = "RelicCraftMaterial_FactionWars_Mythical",
            [4150] = "RelicCraftMaterial_DemonInvasion_Rare",
            [4151] = "RelicCraftMaterial_DemonInvasion_Epic",
            [4152] = "RelicCraftMaterial_DemonInvasion_Legendary",
            [4153] = "RelicCraftMaterial_DemonInvasion_Mythical",
            [4160] = "RelicCraftMaterial_Summer_Rare",
            [4161] = "RelicCraftMaterial_Summer_Epic",
            [4162] = "RelicCraftMaterial_Summer_Legendary",
            [4163] = "RelicCraftMaterial_Summer_Mythical",
            [4170] = "RelicCraftMaterial_ForgePass_Rare",
            [4171] = "RelicCraftMaterial_ForgePass_Epic",
            [4172] = "RelicCraftMaterial_ForgePass_Legendary",
            [4173] = "RelicCraftMaterial_ForgePass_Mythical",
            [4180] = "RelicCraftMaterial_Forest_Rare",
            [4181] = "RelicCraftMaterial_Forest_Epic",
            [4182] = "RelicCraftMaterial_Forest_Legendary",
            [4183] = "RelicCraftMaterial_Forest_Mythical",
            [4190] = "RelicCraftMaterial_Winter_Rare",
            [4191] = "RelicCraftMaterial_Winter_Epic",
            [4192] = "RelicCraftMaterial_Winter_Legendary",
            [4193] = "RelicCraftMaterial_Winter_Mythical",
            [4200] = "RelicCraftMaterial_Faction_Rare",
            [4201] = "RelicCraftMaterial_Faction_Epic",
            [4202] = "RelicCraftMaterial_Faction_Legendary",
            [4203] = "RelicCraftMaterial_Faction_Mythical",

            [7001] = "Orb_ArtifactLow",
            [7002] = "Orb_ArtifactMid",
            [7003] = "Orb_ArtifactHigh",
            [7011] = "Orb_AccessoryLow",
            [7012] = "Orb_AccessoryMid",
            [7013] = "Orb_AccessoryHigh",
            [8000] = "PlariumPoint",
            [8100] = "ParticleSummon",
            [9100] = "Siege_Stone",
            [9101] = "Siege_Mana",
            [9102] = "Siege_DefenseScroll",
            [9103] = "Siege_BattleScroll",
            [9104] = "Siege_RematchScroll",

            [10000] = "FoggyForest_Energy",
            [10101] = "FoggyForest_Normal_Coin",
            [10102] = "FoggyForest_Normal_Gold",
            [10103] = "FoggyForest_Normal_MainBossKey",
            [10104] = "FoggyForest_Normal_RollRefresh",
            [10105] = "FoggyForest_Normal_TreasureHuntPart",
            [10201] = "FoggyForest_Hard_Coin",
            [10202] = "FoggyForest_Hard_Gold",
            [10203] = "FoggyForest_Hard_MainBossKey",
            [10204] = "FoggyForest_Hard_RollRefresh",
            [10205] = "FoggyForest_Hard_TreasureHuntPart",
            [10300] = "PlariumTicket_Silver",
            [10301] = "PlariumTicket_Gold",
            [10400] = "LiveArenaWinStreakTicket",

            [11000] = "ChampionJourney_Key",
            [11001] = "ChampionJourney_RerunKey",
            [11200] = "Academy_DivideCoin",
        });

    /// <summary>
    /// With named true, the result has one row for every catalog id and every id in values. With
    /// named false, it has only the ids in values, and every Name is null. An id missing from
    /// values gets amount 0, while an id present with a null amount keeps null, so the two cases
    /// stay distinct.
    /// </summary>
    public static IReadOnlyList<ResourceBalance> Map(
        IReadOnlyDictionary<int, long?> values,
        bool named = true)
    {
        // Union removes duplicates, so an id found in both sources yields one row. Ids in values
        // but not in Names are kept and get a null Name from GetValueOrDefault.
        IEnumerable<int> ids = named
            ? Names.Keys.Union(values.Keys)
            : values.Keys;

        // For example, named true with values {2: 500, 99999: null} gives (1, "Energy", 0) and (2,
        // "Silver", 500), and 99999 comes last as (99999, null, null), after 11200. ToArray runs
        // the query once, so the returned list never re-reads values or Names.
        return ids
            .OrderBy(id => id)
            .Select(id => new ResourceBalance(
                id,
                named ? Names.GetValueOrDefault(id) : null,
                values.TryGetValue(id, out long? amount) ? amount : 0))
            .ToArray();
    }
}
