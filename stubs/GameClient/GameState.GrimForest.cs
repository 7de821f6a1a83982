using System.Text.Json.Serialization;

namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    /// <summary>The account's Grim Forest; null for an account whose forest the memory does not
    /// show. Its Distorted Energy is the account's resource 10000, the redraw keys 10104 and 10204.</summary>
    public GrimForestSection? GrimForest { get; set; }

    /// <summary>The Cursed City area quest rewards area_quest claims, by kind and target (a Grim
    /// Forest target is a quest row).</summary>
    public List<AreaQuestState> AreaQuests { get; set; } = [];
}

/// <summary>
/// The Grim Forest of the current rotation: its two maps, the account's progress on them and what
/// the client shows (the map of one difficulty or the Bastion, a reward popup, the team dialog
/// with its roll overlay, a battle's finish dialog).
/// </summary>
public sealed class GrimForestSection
{
    public const int Energy = 10000;

    /// <summary>The rotation revision (the game's version code of the loaded maps).</summary>
    public long Rotation { get; set; } = 1;

    /// <summary>The rotation the account's progress belongs to; null: no user forest data.</summary>
    public long? Progress { get; set; } = 1;

    public bool FeatureEnabled { get; set; } = true;
    public int UnlockLevel { get; set; } = 1;

    /// <summary>The model's selected difficulty; null when none is selected.</summary>
    public int? Selected { get; set; } = 1;

    public List<GrimForestDifficultySection> Difficulties { get; set; } = [];

    /// <summary>map (the forest map with its HUD), bastion or other.</summary>
    public string Screen { get; set; } = "map";

    /// <summary>The difficulty the map shows.</summary>
    public int MapDifficulty { get; set; } = 1;

    /// <summary>Reward popups over the map, the first one visible; a close shows the next.</summary>
    public List<GrimForestPopupSection> Popups { get; set; } = [];

    /// <summary>The open team dialog; null when none is open.</summary>
    public GrimForestTeamSection? Team { get; set; }

    /// <summary>The finish dialog of the last fight; null when none is open.</summary>
    public GrimForestResultSection? Result { get; set; }

    /// <summary>How the coming fights end ("win" or "loss"), taken in order; none left wins.</summary>
    public List<string> Outcomes { get; set; } = [];

    /// <summary>The hero ids a draw offers, in display order.</summary>
    public List<int> HeroPool { get; set; } = [];

    /// <summary>The Vendor of the map's difficulty; null when this forest has none.</summary>
    public GrimForestVendorSection? Vendor { get; set; }

    /// <summary>The squad level-up shown over the map; null when none was shown.</summary>
    public GrimForestLevelUpSection? LevelUp { get; set; }

    public GrimForestDifficultySection? Difficulty(int id) => Difficulties.FirstOrDefault(d => d.Id == id);

    public bool NextFightWon()
    {
        if (Outcomes.Count == 0) return true;
        var outcome = Outcomes[0];
        Outcomes.RemoveAt(0);
        return outcome != "loss";
    }
}

public sealed class GrimForestDifficultySection
{
    public int Id { get; set; }

    /// <summary>Whether the monthly roster is set up (the user's decks); null: no decks data.</summary>
    public bool? DeckSetUp { get; set; } = true;

    /// <summary>False when the account's progress of this difficulty is not loaded.</summary>
    public bool HasProgress { get; set; } = true;

    public List<GrimForestSlotSection> Slots { get; set; } = [];

    /// <summary>Roaming area bosses: hero base type id to the slot it stands on.</summary>
    public Dictionary<int, int>? RoamingBosses { get; set; }

    /// <summary>The squad's level and trait cards; null before the squad has any.</summary>
    public GrimForestSquadSection? Squad { get; set; }

    public GrimForestSlotSection? Slot(int id) => Slots.FirstOrDefault(s => s.Id == id);
}

/// <summary>One map slot: its raw element (FoggyForestMapElementType), zone and links, how the map
/// shows it and the account's progress on it.</summary>
public sealed class GrimForestSlotSection
{
    public int Id { get; set; }
    public int Kind { get; set; }
    public int? StageId { get; set; }

    /// <summary>1 easy .. 4 extra hard.</summary>
    public int Zone { get; set; } = 1;

    public List<int> Connections { get; set; } = [];

    /// <summary>Hidden, Visible, Opened or Passed.</summary>
    public string State { get; set; } = "Hidden";

    /// <summary>The element a footprint reveals here (revealed element type, 7 a treasure hunt).</summary>
    public int Reveals { get; set; } = 7;

    /// <summary>The progress row: opened (completed), the revealed element, the drawn heroes.</summary>
    public bool Opened { get; set; }
    public int? Revealed { get; set; }
    public List<int>? Drawn { get; set; }

    [JsonIgnore]
    public bool HasRow => Opened || Revealed != null || Drawn != null;

    [JsonIgnore]
    public int StateValue => State switch
    {
        "Hidden" => 1,
        "Visible" => 2,
        "Opened" => 3,
        _ => 4,
    };
}

public sealed class GrimForestPopupSection
{
    /// <summary>61..63 a chest (with prizes), 65..70 an altar, boss or curio overlay.</summary>
    public int RewardType { get; set; }
    public int Prizes { get; set; }
}

/// <summary>The Vendor: whether its dialog is open, its offers and the offer whose purchase
/// confirmation (detail) is open.</summary>
public sealed class GrimForestVendorSection
{
    public bool Open { get; set; }
    public int? Detail { get; set; }
    public List<GrimForestOfferSection> Offers { get; set; } = [];
}

/// <summary>One offer: a Curio (type 0, paid in coins 10101/10201) or a chest (type 2, black market
/// item 23331..23333 or 23431..23433 by tier, paid in gold 10102/10202).</summary>
public sealed class GrimForestOfferSection
{
    public int ItemId { get; set; }
    public int BlackMarketItemId { get; set; }
    public int Type { get; set; }
    public bool Locked { get; set; }
    public bool Purchased { get; set; }
    public bool FullyUpgraded { get; set; }
    public int Count { get; set; }
    public int Limit { get; set; } = 1;
    public int Currency { get; set; }
    public int Price { get; set; }
}

/// <summary>A squad level-up of one difficulty: its overlay ("level-up"), then its card selection
/// ("selection"), then, once a card is taken, the overlay listed hidden ("closed").</summary>
public sealed class GrimForestLevelUpSection
{
    public int Difficulty { get; set; }
    public string Screen { get; set; } = "level-up";
}

/// <summary>A squad's level, its owned trait cards (card id to rank) and the cards offered for its
/// level.</summary>
public sealed class GrimForestSquadSection
{
    public int Level { get; set; } = 1;
    public Dictionary<int, int> Cards { get; set; } = [];
    public List<GrimForestCardSection> Offers { get; set; } = [];
}

/// <summary>One offered trait card: the rank it gives, its rarity (2..5) and its stat ids.</summary>
public sealed class GrimForestCardSection
{
    public int Id { get; set; }
    public int Rank { get; set; } = 1;
    public int Rarity { get; set; } = 2;
    public List<int> Stats { get; set; } = [];
}

/// <summary>The team dialog of one slot; the drawn heroes are the slot's progress row.</summary>
public sealed class GrimForestTeamSection
{
    public int Difficulty { get; set; }
    public int Slot { get; set; }
    public bool HadRolled { get; set; }
    public int RefreshCount { get; set; }
    public int Capacity { get; set; } = 5;
    public List<int> Deck { get; set; } = [];

    /// <summary>The squad's hero per backing slot (0 empty).</summary>
    public List<int> Squad { get; set; } = [];

    /// <summary>Whether the roll overlay of this slot shows.</summary>
    public bool Overlay { get; set; }
}

public sealed class GrimForestResultSection
{
    public string BattleSetupId { get; set; } = "";
    public int ResultType { get; set; }
    public int StageId { get; set; }
    public int Slot { get; set; }
    public int Difficulty { get; set; }
    public long Revision { get; set; }
}

/// <summary>One city area quest reward (city-stages, city-awakened or city-amius, difficulty 1 or
/// 2); claimed once its claim went through.</summary>
public sealed class AreaQuestState
{
    public string Kind { get; set; } = "city-stages";
    public int Difficulty { get; set; }
    public int TargetId { get; set; }
    public bool Claimed { get; set; }
}
