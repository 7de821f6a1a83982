namespace ZentaTia.Stubs.GameClient;

public sealed partial class GameState
{
    /// <summary>The account's Cursed City; null for an account that shows none. Its keys are the
    /// account's resource 1301.</summary>
    public CursedCitySection? CursedCity { get; set; }

    /// <summary>The Faction Wars Crypts; each Crypt's keys are the account's resource of the Crypt's id
    /// (501..516).</summary>
    public StagedModeSection? FactionWars { get; set; }

    /// <summary>The dungeons (keeps); their battles spend energy (resource 1).</summary>
    public StagedModeSection? Dungeons { get; set; }

    /// <summary>The potion mixes the client knows, by attempt id.</summary>
    public PotionMixSection? PotionMix { get; set; }
}

/// <summary>
/// One Cursed City rotation as its map shows it: per difficulty 100 district stages (regions
/// 1001..1004, 25 each, id region*10000 + difficulty*1000 + number) and the Amius stage of region
/// 1005. A stage is closed unless listed open or cleared; a key boss is a double boss granting an
/// Eclipse key. The screen is bastion, map, notice (the Eclipse Tower unlock notice over the map),
/// team (on TeamStageId) or finish.
/// </summary>
public sealed class CursedCitySection
{
    public const int Keys = 1301;

    public long Rotation { get; set; }
    public int Difficulty { get; set; } = 1;
    public string Screen { get; set; } = "bastion";
    public List<int> Open { get; set; } = [];
    public List<int> Cleared { get; set; } = [];
    public List<int> KeyBosses { get; set; } = [];
    public int TeamStageId { get; set; }
    public BattleFinishState? Finish { get; set; }

    /// <summary>What the next started battle ends in: 1 victory, 2 defeat, 3 draw.</summary>
    public int FightResult { get; set; } = 1;

    public static int AmiusStage(int difficulty) => 1005_0000 + difficulty * 1000 + 1;

    public IEnumerable<int> Stages(int difficulty) =>
        Enumerable.Range(0, 100).Select(at => (1001 + at / 25) * 10_000 + difficulty * 1000 + at % 25 + 1);
}

/// <summary>
/// A staged mode whose battles the client resolves at once: the stages it offers with their
/// counters, the screen (bastion, map, team on StageId, finish) and the result of the next battle.
/// </summary>
public sealed class StagedModeSection
{
    public string Screen { get; set; } = "bastion";
    public int StageId { get; set; }
    public Dictionary<int, StageCountersState> Stages { get; set; } = [];
    public BattleFinishState? Finish { get; set; }
    public int FightResult { get; set; } = 1;
}

public sealed class StageCountersState
{
    public int Wins { get; set; }
    public int Defeats { get; set; }
    public int Draws { get; set; }
}

/// <summary>A shown battle result: its battle, stage and result (1 victory, 2 defeat, 3 draw).</summary>
public sealed class BattleFinishState
{
    public Guid BattleId { get; set; }
    public int StageId { get; set; }
    public int Result { get; set; } = 1;
}

/// <summary>Each known mix attempt's command state (pending, busy, succeeded, failed); an attempt
/// not listed is absent.</summary>
public sealed class PotionMixSection
{
    public Dictionary<Guid, string> Attempts { get; set; } = [];
}
