using System.Text.Json.Serialization;

namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    public ClassicArenaSection? ClassicArena { get; set; }

    public TagArenaSection? TagArena { get; set; }

    public LiveArenaSection? LiveArena { get; set; }

    /// <summary>The token refills waiting in the inbox, for every arena.</summary>
    public List<ArenaInboxItemState> ArenaInbox { get; set; } = [];

    /// <summary>The arena teams and what each hero wears (squad_gear).</summary>
    public SquadsSection Squads { get; set; } = new();

    /// <summary>Iron Twins Fortress; its keys are the account's resource 1101, each attempt costs 20
    /// energy (resource 1) and the Sunday refill 150 gems (resource 4).</summary>
    public IronTwinsSection? IronTwins { get; set; }

    /// <summary>The daily summon quest and the hero inventory it fills.</summary>
    public SummonSection? Summon { get; set; }

    /// <summary>The background runs whose report the Multi-Battle screen has open (rewards-ready).</summary>
    public List<string> MultibattleOpened { get; set; } = [];
}

public sealed class ArenaOpponentState
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Clan { get; set; }
    public int TeamPower { get; set; }
    public long Points { get; set; }

    /// <summary>The team's hero types; a Tag row holds three teams of these, in order.</summary>
    public List<int> HeroTypeIds { get; set; } = [];

    public List<List<int>>? Teams { get; set; }

    /// <summary>0 not fought, 1 defeated by this account, 2 won against it.</summary>
    public int Status { get; set; }
}

public sealed class ClassicArenaSection
{
    /// <summary>bastion, list, selected, running or result.</summary>
    public string Screen { get; set; } = "bastion";

    public int Tokens { get; set; }
    public List<ArenaOpponentState> Opponents { get; set; } = [];
    public bool? FreeRefresh { get; set; }

    /// <summary>The pages a refresh brings, in order.</summary>
    public List<List<ArenaOpponentState>> RefreshPages { get; set; } = [];

    /// <summary>How the coming fights end (win, loss or draw), taken in order; none left wins.</summary>
    public List<string> Outcomes { get; set; } = [];

    /// <summary>The Magisteel a won fight pays; 0 reports none.</summary>
    public int Magisteel { get; set; }

    /// <summary>The power of the own team a quest-team step reports.</summary>
    public int OwnTeamPower { get; set; }

    /// <summary>True while the arena opens on its recovery screen (left through the Bastion).</summary>
    public bool Recover { get; set; }

    public long OpponentId { get; set; }
    public string BattleId { get; set; } = "";
    public string Result { get; set; } = "none";
}

public sealed class TagArenaSection
{
    /// <summary>bastion, list, selection, active, reward or finished.</summary>
    public string Screen { get; set; } = "bastion";

    public int Tokens { get; set; }
    public List<ArenaOpponentState> Opponents { get; set; } = [];
    public bool? FreeRefresh { get; set; }
    public List<List<ArenaOpponentState>> RefreshPages { get; set; } = [];

    /// <summary>How the coming series end: "win" (2 rounds), "win3", "loss" (1 round) or "loss0".</summary>
    public List<string> Outcomes { get; set; } = [];

    public int OwnTeamPower { get; set; }
    public long OpponentId { get; set; }
    public string BattleId { get; set; } = "";
    public string Result { get; set; } = "empty";
    public int RoundsWon { get; set; } = -1;

    /// <summary>Token refills bought with gems in this reset; each buys 10 tokens.</summary>
    public int ShopPurchased { get; set; }
}

public sealed class LiveArenaSection
{
    /// <summary>bastion, lobby, draft, battle or finish.</summary>
    public string Screen { get; set; } = "bastion";

    public int Tokens { get; set; }
    public string MatchId { get; set; } = "";
    public int Revision { get; set; }
    public List<int> Picks { get; set; } = [];
    public List<int> Bans { get; set; } = [];
    public int Leader { get; set; }
    public bool Auto { get; set; }
    public bool WinStreakOffer { get; set; }
    public bool ChestOpen { get; set; }

    /// <summary>The rewards waiting in the lobby, by kind and id.</summary>
    public List<LiveArenaRewardState> Rewards { get; set; } = [];

    /// <summary>Token refills bought with gems in this reset; each buys 5 tokens.</summary>
    public int ShopPurchased { get; set; }
}

public sealed class LiveArenaRewardState
{
    public string Kind { get; set; } = "";
    public int Id { get; set; }
}

public sealed class ArenaInboxItemState
{
    public int Id { get; set; }

    /// <summary>5 or 10.</summary>
    public int Tokens { get; set; }

    public DateTime ExpiresUtc { get; set; }

    /// <summary>classic, tag or live.</summary>
    public string Arena { get; set; } = "classic";

    [JsonIgnore]
    public long ExpiresTicks => ExpiresUtc.ToUniversalTime().Ticks;
}

public sealed class SquadsSection
{
    /// <summary>The active team of each area (or "area:stageId"), hero ids in slot order.</summary>
    public Dictionary<string, List<int>> Teams { get; set; } = [];

    /// <summary>The saved team presets by id.</summary>
    public Dictionary<int, List<int>> Presets { get; set; } = [];

    /// <summary>Hero id to the artifact ids it wears.</summary>
    public Dictionary<int, List<int>> Gear { get; set; } = [];
}

public sealed class IronTwinsSection
{
    public int StageId { get; set; } = 15;

    /// <summary>bastion, stage-15, multi-battle, super-raids or rewards.</summary>
    public string Screen { get; set; } = "bastion";

    public bool SuperRaids { get; set; }

    /// <summary>The Iron Twins team: preset 0 or 1101..1115 and its heroes.</summary>
    public int PresetId { get; set; }

    public List<int> HeroIds { get; set; } = [];

    /// <summary>How the coming attempts end (win or loss), taken in order; none left wins.</summary>
    public List<string> Outcomes { get; set; } = [];

    /// <summary>Whether the game's Sunday key refill was bought today.</summary>
    public bool RefillBought { get; set; }

    /// <summary>How many inspections a started run stays running.</summary>
    public int RunInspections { get; set; }

    public IronTwinsRunState? Run { get; set; }
}

public sealed class IronTwinsRunState
{
    public string RunId { get; set; } = "";
    public int StageId { get; set; }

    /// <summary>running, complete, opened or collected.</summary>
    public string State { get; set; } = "running";

    public int InspectionsLeft { get; set; }
    public int Battles { get; set; }
    public int Victories { get; set; }
}

public sealed class SummonSection
{
    /// <summary>0: no daily summon quest today.</summary>
    public int QuestId { get; set; }

    public int CountCollected { get; set; }
    public int CountRequired { get; set; } = 3;
    public int Shards { get; set; }
    public int CollectionCount { get; set; }
    public int CollectionCapacity { get; set; }
    public int ReserveCount { get; set; }
    public int ReserveCapacity { get; set; }
    public bool SummonToReserve { get; set; }
}
