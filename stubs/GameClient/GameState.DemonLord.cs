namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    /// <summary>The account's Demon Lord (clan boss) dialogs and boss rows; null for an account
    /// that shows none. Its keys are the account's resource 300.</summary>
    public DemonLordSection? DemonLord { get; set; }
}

/// <summary>
/// The team the Demon Lord team dialog holds and one row per difficulty: its stage, revision, the
/// account's own attack on it and its chest reward. Which dialog shows is the state's open views
/// (DemonLordMemory's context classes).
/// </summary>
public sealed class DemonLordSection
{
    public const int Keys = 300;

    /// <summary>The difficulty the team dialog (and a finish) is open on.</summary>
    public int Difficulty { get; set; }

    /// <summary>The team dialog's five slots (0: empty), its saved preset and its hero of rarity 3.</summary>
    public List<int> Heroes { get; set; } = [];
    public int? PresetId { get; set; }
    public int? RareHeroId { get; set; }

    /// <summary>The enemy type the list shows (1: Demon Lord).</summary>
    public int EnemyType { get; set; } = 1;

    public List<DemonLordBossSection> Bosses { get; set; } = [];

    public DemonLordBossSection? Boss(int difficulty) => Bosses.FirstOrDefault(boss => boss.Id == difficulty);
}

public sealed class DemonLordBossSection
{
    /// <summary>Difficulty 0..5.</summary>
    public int Id { get; set; }
    public int StageId { get; set; }
    public long Revision { get; set; }

    /// <summary>The account's own attack: keys spent and damage given; the damage one more fight adds.</summary>
    public int SpentKeys { get; set; }
    public long Damage { get; set; }
    public long FightDamage { get; set; }

    /// <summary>The revision of the chest reward waiting (null: none), its chest count, and the
    /// revision last claimed.</summary>
    public long? Chest { get; set; }
    public int ChestCount { get; set; } = 1;
    public long? Claimed { get; set; }

    public bool HasPrize => Chest is { } chest && Claimed != chest;
}
