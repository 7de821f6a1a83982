/*
 * Picks one weekly clan boss attempt, Hydra or Chimera, from a rule, a game snapshot and a quest
 * observation, then checks each later step of that attempt against fresh snapshots. Select builds
 * a WeeklyClanBossTarget only if keys remain, the key and clan revisions agree, both resets lie
 * ahead, and one of the kind's prototypes has an untouched quest with the requested id. A
 * WeeklyClanBossStep wraps that target with the stage, hero list and battle id that its step name
 * needs. SameWeek, SquadApproved, Matches and Credited compare later observations with the stored
 * target, and a save counts only after exactly one key is spent and the quest reads complete.
 */
using System.Globalization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record WeeklyClanBossTarget(WeeklyClanBossKind Kind,
    long AccountId, long ClanId, int Difficulty, int PresetId, long Revision, long ResetTicks,
    long Keys, int PrototypeId, int QuestId, long DeadlineTicks, Guid AttemptId,
    int? OwnSpentKeys)
{
    /// <summary>
    /// 3155378975999999999 is DateTime.MaxValue.Ticks. The deadline must be a whole number of days,
    /// at least one. A null OwnSpentKeys passes, because null is not matched by "&lt; 0".
    /// </summary>
    public bool Valid => AccountId is > 0 and <= FrameJson.MaxWireInteger &&
        ClanId is > 0 and <= FrameJson.MaxWireInteger &&
        WeeklyClanBoss.ValidDifficulty(Kind, Difficulty) &&
        PresetId is >= 1 and <= 15 && Revision >= 0 &&
        ResetTicks is > 0 and <= 3155378975999999999L &&
        Keys is > 0 and <= 2147483647L && AttemptId != Guid.Empty &&
        WeeklyClanBoss.Owns(Kind, PrototypeId) && QuestId > 0 &&
        DeadlineTicks is >= TimeSpan.TicksPerDay and <= 3155378975999999999L &&
        DeadlineTicks % TimeSpan.TicksPerDay == 0 && OwnSpentKeys is not < 0;
}

public sealed record WeeklyClanBossStep(string Step, WeeklyClanBossTarget Target,
    int StageId = 0, string Heroes = "", Guid BattleId = default)
{
    /// <summary>
    /// Navigation steps carry no stage, heroes or battle id. "start" needs a parseable squad and no
    /// battle id, while "save" needs both. Any other step name is invalid.
    /// </summary>
    public bool Valid => Target is { Valid: true } && Step switch
    {
        "open-list" or "open-team" or "prepare" or "leave" => StageId == 0 && Heroes == "" && BattleId == Guid.Empty,
        "start" => StageId > 0 && WeeklyClanBoss.ParseHeroes(Target.Kind, Heroes) is not null && BattleId == Guid.Empty,
        "save" => StageId > 0 && WeeklyClanBoss.ParseHeroes(Target.Kind, Heroes) is not null && BattleId != Guid.Empty,
        _ => false,
    };
}

public static class WeeklyClanBoss
{
    /// <summary>
    /// Select walks these in array order and uses the first prototype whose quest matches.
    /// </summary>
    private static readonly int[] HydraPrototypes = [5363004, 5369000];
    private static readonly int[] ChimeraPrototypes = [5363005, 5369003];

    /// <summary>
    /// Hydra accepts 0–3 and Chimera 1–6. Any other kind fails.
    /// </summary>
    public static bool ValidDifficulty(WeeklyClanBossKind kind, int id) => kind switch
    {
        WeeklyClanBossKind.Hydra => id is >= 0 and <= 3,
        WeeklyClanBossKind.Chimera => id is >= 1 and <= 6,
        _ => false,
    };

    public static bool Owns(WeeklyClanBossKind kind, int id) => kind switch
    {
        WeeklyClanBossKind.Hydra => HydraPrototypes.Contains(id),
        WeeklyClanBossKind.Chimera => ChimeraPrototypes.Contains(id),
        _ => false,
    };

    /// <summary>
    /// Any kind other than Hydra takes the Chimera values here and in SquadSize.
    /// </summary>
    public static int Resource(WeeklyClanBossKind kind) =>
        kind == WeeklyClanBossKind.Hydra ? 1000 : 1050;

    public static int SquadSize(WeeklyClanBossKind kind) =>
        kind == WeeklyClanBossKind.Hydra ? 6 : 5;

    private static WeeklyClanBossState State(WeeklyClanBossSnapshot snapshot,
        WeeklyClanBossKind kind) => kind == WeeklyClanBossKind.Hydra ? snapshot.Hydra : snapshot.Chimera;

    /// <summary>
    /// Invariant culture keeps the form "12,34", the only form ParseHeroes accepts back.
    /// </summary>
    public static string EncodeHeroes(IEnumerable<int> heroes) =>
        string.Join(',', heroes.Select(id => id.ToString(CultureInfo.InvariantCulture)));

    public static int[]? ParseHeroes(WeeklyClanBossKind kind, string? text)
    {
        if (text is null || text.Length > 65) return null;
        var cells = text.Split(',');
        if (cells.Length != SquadSize(kind)) return null;
        var heroes = new int[cells.Length];
        var seen = new HashSet<int>();
        for (var i = 0; i < cells.Length; i++)
        {
            // The round-trip check rejects cells such as "05", "+5" or " 5". A repeated id, as in
            // "1,2,3,4,5,5", also fails.
            if (!int.TryParse(cells[i], out var id) || id <= 0 || !seen.Add(id) ||
                cells[i] != id.ToString(CultureInfo.InvariantCulture)) return null;
            heroes[i] = id;
        }
        return heroes;
    }

    public static WeeklyClanBossTarget? Select(long accountId, WeeklyClanBossKind kind,
        WeeklyClanBossRule rule, WeeklyClanBossSnapshot model, QuestsObservation? quests,
        int questId, DateTime utcNow)
    {
        if (!rule.Enabled || !rule.Valid(kind) || !model.ClanId.HasValue ||
            model.ClanId.Value <= 0) return null;
        var state = State(model, kind);
        // SingleOrDefault throws if two rows share the difficulty and gives null if none does.
        // Hydra also needs known used heroes, because SquadApproved checks them.
        if (!state.Keys.HasValue || state.Keys.Value <= 0 ||
            state.KeyRefreshRevision is not >= 0 ||
            state.KeyRefreshRevision != state.ClanRevision ||
            state.NextKeyRefreshUtc is not { } keyReset ||
            keyReset <= utcNow || state.ClanRefreshUtc is not { } clanReset ||
            clanReset <= utcNow || state.MaxUnlockedDifficulty is not { } maxDifficulty ||
            maxDifficulty < rule.Difficulty ||
            state.Difficulties.SingleOrDefault(row => row.Id == rule.Difficulty) is not { } selected ||
            kind == WeeklyClanBossKind.Hydra && state.UsedHeroIds is null) return null;
        foreach (var prototype in kind == WeeklyClanBossKind.Hydra ? HydraPrototypes : ChimeraPrototypes)
        {
            var progress = ResourceSpendQuest.Read(quests, utcNow, prototype,
                Resource(kind), 1);
            // Only a quest with nothing collected yet, and the caller's quest id, starts an
            // attempt.
            if (progress is { Complete: false, Collected: 0 } && progress.QuestId == questId)
            {
                // The key refresh revision becomes Revision, and each selection gets a fresh
                // attempt id.
                var target = new WeeklyClanBossTarget(kind, accountId, model.ClanId!.Value,
                    rule.Difficulty, rule.PresetId, state.KeyRefreshRevision!.Value,
                    keyReset.Ticks, state.Keys.Value, prototype, questId, progress.DeadlineUtc.Ticks,
                    Guid.NewGuid(), selected.OwnSpentKeys);
                // A target that fails Valid returns null without trying the remaining prototypes.
                return target.Valid ? target : null;
            }
        }
        return null;
    }

    public static bool SameWeek(WeeklyClanBossTarget target, WeeklyClanBossSnapshot model)
    {
        var state = State(model, target.Kind);
        // A null NextKeyRefreshUtc never equals ResetTicks, so an unread reset fails.
        return model.ClanId == target.ClanId &&
            state.KeyRefreshRevision == target.Revision &&
            state.ClanRevision == target.Revision &&
            state.NextKeyRefreshUtc?.Ticks == target.ResetTicks;
    }

    public static bool SquadApproved(WeeklyClanBossTarget target,
        WeeklyClanBossSquad squad, WeeklyClanBossSnapshot model)
    {
        // The heroes are re-encoded and parsed, so the squad size, uniqueness and positive ids are
        // all enforced.
        if (squad.Kind != target.Kind || squad.Difficulty != target.Difficulty ||
            squad.PresetId != target.PresetId || squad.StageId <= 0 ||
            ParseHeroes(target.Kind, EncodeHeroes(squad.Heroes)) is null) return false;
        if (target.Kind == WeeklyClanBossKind.Chimera) return true;
        // Hydra heroes must avoid every used id; an unknown used set rejects the squad.
        return model.Hydra.UsedHeroIds is { } used &&
            squad.Heroes.All(id => !used.Contains(id));
    }

    /// <summary>
    /// A saved battle is credited once the same week shows exactly one key spent (and one more on
    /// the difficulty, where the game counts it) and the target quest reads complete at 1/1 with
    /// the recorded deadline.
    /// </summary>
    public static bool Credited(WeeklyClanBossStep save, WeeklyClanBossSnapshot model,
        QuestsObservation? quests, DateTime utcNow)
    {
        if (save is not { Valid: true, Step: "save" } || !SameWeek(save.Target, model)) return false;
        var target = save.Target;
        var state = State(model, target.Kind);
        // This is null when the snapshot has no row for the target's difficulty.
        var own = state.Difficulties.SingleOrDefault(row => row.Id == target.Difficulty)?.OwnSpentKeys;
        // Keys 3 at selection must now read 2. If OwnSpentKeys was 4 the row must read 5; if it
        // was null the row check is skipped.
        return state.Keys == target.Keys - 1 &&
            (target.OwnSpentKeys is not { } spentBefore || own == spentBefore + 1) &&
            ResourceSpendQuest.Read(quests, utcNow, target.PrototypeId, Resource(target.Kind), 1) is
                { Complete: true, Collected: 1 } quest &&
            quest.QuestId == target.QuestId && quest.DeadlineUtc.Ticks == target.DeadlineTicks;
    }

    /// <summary>
    /// Revision is compared only when observed. Heroes are compared as encoded strings, so order
    /// matters.
    /// </summary>
    public static bool Matches(WeeklyClanBossStep? start, WeeklyClanBossBattle? observed) =>
        start is { Valid: true, Step: "start" } && observed is not null &&
        observed.BattleId != Guid.Empty && observed.Kind == start.Target.Kind &&
        observed.AccountId == start.Target.AccountId &&
        observed.Difficulty == start.Target.Difficulty &&
        observed.StageId == start.StageId &&
        (observed.Revision is null || observed.Revision == start.Target.Revision) &&
        EncodeHeroes(observed.Heroes) == start.Heroes;
}
