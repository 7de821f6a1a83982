namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    /// <summary>The daily login (loyalty) program; null for an account without one (unavailable).</summary>
    public LoyaltySection? Loyalty { get; set; }

    public ShopSection? Shop { get; set; }

    public PlaytimeSection? Playtime { get; set; }

    /// <summary>The gem mine; the mined gems land in the account's resource 4.</summary>
    public GemMineSection? GemMine { get; set; }

    /// <summary>The offer popups showing over the client, closed one per close_offers close.</summary>
    public List<string> Offers { get; set; } = [];

    /// <summary>Whether the Quests menu is open (quest_claim_all's menu steps).</summary>
    public bool QuestMenuOpen { get; set; }

    public MarketSection? Market { get; set; }

    public TavernSection? Tavern { get; set; }

    /// <summary>The weekly arena rewards by mode (classic, tag).</summary>
    public Dictionary<string, ArenaWeeklySection> ArenaWeekly { get; set; } = [];

    public ArtifactSection? Artifacts { get; set; }

    /// <summary>The gear the last fights dropped, as the sell overlay presents it until sold or
    /// acknowledged; a sale pays into the account's silver (resource 2).</summary>
    public List<GearItemSection> Gear { get; set; } = [];

    public CampaignSection? Campaign { get; set; }
}

public sealed class LoyaltySection
{
    public int ProgramTypeId { get; set; }
    public int DayId { get; set; }
    public int DayNumber { get; set; }
    public int ClaimCount { get; set; }
    public bool Claimable { get; set; }
    public bool OverlayOpen { get; set; }
    public int ServerDay { get; set; }
}

/// <summary>The shop's reward rows in their wire shape (ShopRewardsWire).</summary>
public sealed class ShopSection
{
    public int ServerDay { get; set; }
    public List<ShopGive> Gives { get; set; } = [];
    public List<ShopStatic> Statics { get; set; } = [];
    public List<ShopDef> Defs { get; set; } = [];
}

public sealed class ShopRows
{
    public List<int> Ready { get; set; } = [];
    public List<int> Taken { get; set; } = [];
    public int TakenCount { get; set; }
    public int Other { get; set; }
}

public sealed class ShopGive
{
    public int Id { get; set; }
    public int PromoId { get; set; }
    public int StateId { get; set; }
    public bool Free { get; set; }
    public bool Avail { get; set; }
    public bool Instant { get; set; }
    public string Gap { get; set; } = "";
    public ShopRows Retention { get; set; } = new();
    public ShopRows Progress { get; set; } = new();
}

public sealed class ShopStatic
{
    public int Id { get; set; }
    public int PromoId { get; set; }
    public int StateId { get; set; }
    public int Purchases { get; set; }
    public ShopRows Retention { get; set; } = new();
    public ShopRows Progress { get; set; } = new();
}

public sealed class ShopDef
{
    public int PromoId { get; set; }
    public bool Free { get; set; }
    public int Avail { get; set; }
    public bool Instant { get; set; }
    public bool Owned { get; set; }
    public string Gap { get; set; } = "";
}

/// <summary>Minutes played today and the rewards by id with the minutes each needs.</summary>
public sealed class PlaytimeSection
{
    public int PlaytimeRegular { get; set; }
    public int PlaytimePlarium { get; set; }
    public Dictionary<int, int> Regular { get; set; } = [];
    public Dictionary<int, int> Plarium { get; set; } = [];
    public List<int> ReceivedRegular { get; set; } = [];
    public List<int> ReceivedPlarium { get; set; } = [];
    public bool MenuOpen { get; set; }
    public bool RewardsOpen { get; set; }
}

public sealed class GemMineSection
{
    public int Produced { get; set; }
    public long CollectedAtTicks { get; set; }
}

/// <summary>The Market's shard board of one revision; a bought offer waits for its one receipt.</summary>
public sealed class MarketSection
{
    public long Revision { get; set; }

    /// <summary>The board is showing its expired window (a visit refreshes it).</summary>
    public bool Expired { get; set; }

    public List<MarketOffer> Offers { get; set; } = [];
    public bool Open { get; set; }
    public int? Receipt { get; set; }
}

public sealed class MarketOffer
{
    public int ItemId { get; set; }

    /// <summary>1 Mystery, 2 Ancient.</summary>
    public int Kind { get; set; }

    public int Silver { get; set; }
    public bool Bought { get; set; }
}

/// <summary>The daily tavern quest (feed three level 1 champions) and the brews at hand.</summary>
public sealed class TavernSection
{
    public int QuestId { get; set; }
    public int CountCollected { get; set; }
    public int CountRequired { get; set; } = 3;
    public int Brews { get; set; }
    public List<TavernHero> Heroes { get; set; } = [];
}

public sealed class TavernHero
{
    public int Id { get; set; }
    public int TypeId { get; set; }
    public int Level { get; set; } = 1;
    public int Affinity { get; set; }
}

public sealed class ArenaWeeklySection
{
    /// <summary>The week's reward waits to be claimed.</summary>
    public bool Ready { get; set; }

    /// <summary>What the claim collects, and what was collected this week (0: nothing yet).</summary>
    public int Amount { get; set; }
    public int Collected { get; set; }
}

/// <summary>The artifact quests (the daily +4 roll and the accessory one) and the gear they roll.</summary>
public sealed class ArtifactSection
{
    public List<ArtifactQuest> Quests { get; set; } = [];
    public List<ArtifactPiece> Pieces { get; set; } = [];
    public int FailedUpgrades { get; set; }
}

public sealed class ArtifactQuest
{
    public int Id { get; set; }
    public bool Accessory { get; set; }
    public int CountCollected { get; set; }
    public int CountRequired { get; set; } = 4;
}

public sealed class ArtifactPiece
{
    public int Id { get; set; }
    public int Revision { get; set; }
    public int Level { get; set; }
    public int RankId { get; set; }
    public bool Accessory { get; set; }
    public long SilverCost { get; set; }
}

/// <summary>One dropped item, in the wire shape of a gear_sell item.</summary>
public sealed class GearItemSection
{
    public int Id { get; set; }
    public int Revision { get; set; }
    public int InboxItemId { get; set; }
    public string Location { get; set; } = "storage";
    public int KindId { get; set; }
    public int RankId { get; set; }
    public int RarityId { get; set; }
    public int SetKindId { get; set; }
    public int RequiredFraction { get; set; }
    public int Level { get; set; }
    public int AscendLevel { get; set; } = -1;
    public bool IsActivated { get; set; }
    public bool IsEquipped { get; set; }
    public int SellPrice { get; set; }
    public GearStatSection Primary { get; set; } = new();
    public List<GearStatSection> Secondaries { get; set; } = [];
}

public sealed class GearStatSection
{
    public int Kind { get; set; }
    public bool Absolute { get; set; }
}

/// <summary>
/// The Campaign daily quest on its selected stage, the saved team (of the state's roster), and
/// where the client stands: bastion, team-selection, settings, background-ready, or a background
/// run's background-complete, rewards-pending and collected. Energy is the account's resource 1.
/// </summary>
public sealed class CampaignSection
{
    public int QuestId { get; set; }
    public string ResetId { get; set; } = "";
    public int CountCollected { get; set; }
    public int CountRequired { get; set; }
    public int StageId { get; set; }
    public int EnergyCost { get; set; }
    public List<int> HeroIds { get; set; } = [];

    /// <summary>How the coming battles end ("win" or "loss"), taken in order; none left wins.</summary>
    public List<string> Outcomes { get; set; } = [];

    public string Screen { get; set; } = "bastion";
    public List<int> QueuedHeroIds { get; set; } = [];
    public int BattleLimit { get; set; }
    public bool StopOnLoss { get; set; }
    public bool StopOnMaxLevel { get; set; }
    public bool SuperRaids { get; set; }
    public string BattleId { get; set; } = "";
    public string BattleResult { get; set; } = "none";
    public bool AtBastion { get; set; } = true;
}
