/*
 * Builds Progress records from category 16 quests whose prototype has a fixed goal, then detects
 * credit earned by one fight by comparing records from before and after it. Read keeps a quest
 * only when it is the sole card for its prototype that ends at the next UTC midnight and its
 * single objective matches the shape that Matches expects. ReadCredits polls the supplied read
 * delegate, calling delay between attempts, until every baseline shows credit or the attempts run
 * out.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class DemonLordObjectives
{
    public const int Keys = 5362001, BossTurns = 5363000, Damage = 5363001, Debuffs = 5363002, Rare = 5363003;

    public static bool Owns(int prototypeId) => Goal(prototypeId) > 0;

    /// <summary>
    /// Zero means the prototype is not tracked, and both Owns and Progress.Valid rely on this
    /// table. A new prototype needs a goal here and a branch in Matches.
    /// </summary>
    private static long Goal(int prototypeId) => prototypeId switch
    {
        Keys => 2, BossTurns or Rare => 1, Damage => 8_000_000, Debuffs => 50, _ => 0
    };

    public static IReadOnlyList<Progress> Read(QuestsSnapshot snapshot, DateTime utcNow)
    {
        // A partial snapshot gives an empty list instead of one that may be missing a quest.
        if (snapshot.TotalCount != snapshot.Quests.Count) return [];
        // The deadline is midnight after utcNow's date: 14:30 on one day gives 00:00 on the next
        // day, and only quests ending at that moment are kept.
        var deadline = utcNow.Date.AddDays(1);
        var rows = snapshot.Quests
            .Where(quest => quest.CategoryId == 16 && Owns(quest.PrototypeId))
            .Select(quest => (Quest: quest, State: QuestStateObservation.FromReader(quest)))
            .Where(row => row.State.TimeDeadlineUtc == deadline)
            .GroupBy(row => row.State.PrototypeId);
        var output = new List<Progress>();
        foreach (var rivals in rows)
        {
            // Taking two is enough to tell one card from several, so duplicate cards drop that
            // prototype entirely.
            var cards = rivals.Take(2).ToArray();
            if (cards.Length != 1) continue;
            var (quest, state) = cards[0];
            if (state.StateId is not (20 or 30)) continue;
            if (quest.Objectives is not [{ Interpreted: true } objective]) continue;
            if (objective.CountRequired is not { } required
                || objective.CountCollected is not { } collected
                || !Matches(state.PrototypeId, objective)) continue;
            // Complete is set by state 30, a given prize, objective completion state 9, or
            // collected reaching required, for example 2 of 2 keys.
            var progress = new Progress(state.PrototypeId, state.QuestId, deadline, required,
                collected,
                state.StateId == 30 || state.PrizeGiven || objective.CompletionStateId == 9
                || collected >= required, objective.DemonLord?.BossDifficulty,
                objective.DemonLord?.BossRevision);
            // Valid also drops a quest whose required count differs from Goal.
            if (progress.Valid) output.Add(progress);
        }
        return output;
    }

    /// <summary>
    /// Keys must be a resource-spent objective for resource type 300 with no kind. Every other
    /// prototype must be a battle objective with no region, stage, difficulty or all-heroes rarity,
    /// and is then told apart by its area, damage and boss fields.
    /// </summary>
    private static bool Matches(int prototype, QuestObjectiveData? objective) =>
        prototype == Keys
            ? objective is { Class: "QuestCompletionByResourceSpent", ResourceTypeId: 300, ResourceKindId: null }
            : objective is
            {
                Class: "QuestCompletionByBattle", RegionTypeId: null, StageOrFloorNumber: null,
                DifficultyId: null, DemonLord.AllHeroesRarity: null
            } && (prototype == Damage
                ? objective.AreaTypeId is null or 4 && objective.DemonLord!.IsDamageObjective
                : objective.AreaTypeId == 4 && objective.DemonLord!.DamageAction is null
                  && (prototype == BossTurns
                      ? objective.DemonLord.OnlyVictory == false
                        && objective.DemonLord.BossTurns == 20 && objective.DemonLord.DebuffApplied is null
                        && objective.DemonLord.HeroRarity is null
                      : prototype == Debuffs
                          ? objective.DemonLord.OnlyVictory == false
                            && objective.DemonLord.BossTurns is null
                            && objective.DemonLord.DebuffApplied == true
                            && objective.DemonLord.HeroRarity is null
                          : prototype == Rare
                            && objective.DemonLord.BossTurns is null
                            && objective.DemonLord.DebuffApplied is null
                            && objective.DemonLord.HeroRarity == 3));

    /// <summary>
    /// Credit needs the same quest, deadline and boss data, an unfinished baseline, and a rise in
    /// collected. The step must be exactly 1 for counting goals and any rise for Debuffs. Damage
    /// must rise by exactly the fight's damage, or finish capped at the goal: 7,900,000 plus
    /// 1,000,000 dealt lands on 8,000,000.
    /// </summary>
    public static bool ObservedCredit(Progress before, Progress after, long fightDamage) =>
        before.Valid && after.Valid && !before.Complete
        && before.Collected < before.Required
        && before.PrototypeId == after.PrototypeId && before.QuestId == after.QuestId
        && before.DeadlineUtc == after.DeadlineUtc && after.Collected > before.Collected
        && before.BossDifficulty == after.BossDifficulty
        && before.BossRevision == after.BossRevision
        && (after.Collected - before.Collected) switch
        {
            _ when before.PrototypeId is Keys or BossTurns or Rare => after.Collected - before.Collected == 1,
            _ when before.PrototypeId == Damage => after.Collected - before.Collected == fightDamage
                || (after.Complete && after.Collected == before.Required
                    && after.Collected - before.Collected < fightDamage),
            _ when before.PrototypeId == Debuffs => after.Collected > before.Collected,
            _ => false
        };

    public static IReadOnlyDictionary<int, Progress> ReadCredits(
        IReadOnlyList<Progress> baselines,
        long fightDamage,
        Func<IReadOnlyList<Progress>> read,
        Action delay,
        int attempts = 5)
    {
        // Baseline prototype ids must be distinct or ToDictionary throws, and each credited
        // prototype is removed so a later read cannot add it twice.
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        var expected = baselines.ToDictionary(quest => quest.PrototypeId);
        var credits = new Dictionary<int, Progress>();
        for (var attempt = 0; attempt < attempts && expected.Count > 0; attempt++)
        {
            foreach (var after in read())
                if (expected.TryGetValue(after.PrototypeId, out var before)
                    && ObservedCredit(before, after, fightDamage))
                {
                    credits.Add(after.PrototypeId, after);
                    expected.Remove(after.PrototypeId);
                }
            // No delay happens after the final attempt or once every baseline is credited.
            if (expected.Count > 0 && attempt + 1 < attempts) delay();
        }
        return credits;
    }

    public sealed record Progress(int PrototypeId, int QuestId, DateTime DeadlineUtc, long Required,
        long Collected, bool Complete, int? BossDifficulty = null, long? BossRevision = null)
    {
        internal bool Valid => QuestId > 0 && DeadlineUtc.Kind == DateTimeKind.Utc
            && DeadlineUtc.TimeOfDay == TimeSpan.Zero && Required > 0
            && Required == DemonLordObjectives.Goal(PrototypeId) && Collected is >= 0
            and <= (1L << 53) - 1 && BossDifficulty is null or >= 0 and <= 5
            && BossRevision is null or >= 0 and <= (1L << 50);
        /// <summary>
        /// A null boss field matches any value from the fight.
        /// </summary>
        public bool MatchesFight(int difficulty, long revision) =>
            (BossDifficulty is null || BossDifficulty == difficulty)
            && (BossRevision is null || BossRevision == revision);
    }
}
