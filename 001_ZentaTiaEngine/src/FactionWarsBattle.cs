/*
 * Chooses a Faction Wars crypt stage to replay within each crypt's daily key budget, then judges
 * the battle's outcome from snapshots taken before and after it. It also reads the daily
 * key-spending quest and checks that it was credited. Candidates filters the rules against fresh
 * availability, crypts already held, open key types, owned keys and passed stages, then sizes a
 * repeat multiplier and ranks the survivors by active quest objectives; Select takes the first.
 * Settle expects the target chosen from the same "before" snapshot, and CreditsKeyQuest compares
 * two ReadKeyQuest results taken around the spend.
 */
using System.Globalization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// A rule with DifficultyId 0 and StageNumber 0 picks the hardest passed stage of the crypt, and a
/// DailyKeyLimit of zero or less disables the rule.
/// </summary>
public sealed record FactionWarsCryptRule(int CryptId, int DifficultyId, int StageNumber, int DailyKeyLimit);

/// <summary>
/// StartKeys and VictoryKeys already include Multiplier, and Settle requires KeysBefore to still
/// match the key count when it runs.
/// </summary>
public sealed record FactionWarsBattleTarget(
    FactionWarsStageObservation Stage,
    long KeysBefore,
    int StartKeys,
    int VictoryKeys,
    int Multiplier = 1);

public sealed record FactionWarsKeyQuest(
    int QuestId,
    DateTime DeadlineUtc,
    long Collected,
    bool Complete);

public static class FactionWarsBattle
{
    public const int KeyQuestPrototypeId = 5362002;
    public const int CryptKeyResourceKindId = 500;
    public const int CryptKeyQuestCount = 12;
    public static FactionWarsBattleTarget? Select(
        FactionWarsBattleObservation model,
        bool enabled,
        IReadOnlyList<FactionWarsCryptRule> rules,
        IReadOnlyDictionary<int, int> settledKeys,
        IReadOnlySet<int> heldCrypts,
        DateTime nowUtc,
        IReadOnlyList<FactionWarsQuestProgress>? quests = null) =>
        Candidates(model, enabled, rules, settledKeys, heldCrypts, nowUtc, quests ?? []).FirstOrDefault();

    public static IReadOnlyList<FactionWarsBattleTarget> Candidates(
        FactionWarsBattleObservation model,
        bool enabled,
        IReadOnlyList<FactionWarsCryptRule> rules,
        IReadOnlyDictionary<int, int> settledKeys,
        IReadOnlySet<int> heldCrypts,
        DateTime nowUtc,
        IReadOnlyList<FactionWarsQuestProgress> quests)
    {
        // A disabled feature or stale availability yields no candidates at all.
        if (!enabled || !Current(model.Availability, nowUtc)) return [];
        var result = new List<FactionWarsBattleTarget>();
        foreach (var rule in rules)
        {
            if (rule.DailyKeyLimit <= 0) continue;
            if (heldCrypts.Contains(rule.CryptId)) continue;
            // The crypt id also serves as the resource type id of its keys, and a null open-key
            // list excludes every rule.
            if (model.Availability.OpenKeyResourceTypeIds?.Contains(rule.CryptId) != true) continue;
            var available = model.Keys.SingleOrDefault(key => key.ResourceTypeId == rule.CryptId)?.Amount;
            var stages = model.Stages.Where(stage => stage.CryptId == rule.CryptId && stage.Passed);
            var stage = rule is
            {
                DifficultyId: 0,
                StageNumber: 0
            }
                ? stages.OrderByDescending(stage => stage.DifficultyId).ThenByDescending(stage => stage.Number).FirstOrDefault()
                : stages.SingleOrDefault(stage => stage.DifficultyId == rule.DifficultyId && stage.Number == rule.StageNumber);
            // The crypt is skipped if it has no key row or the amount exceeds int range, or if
            // either price list holds anything other than nothing or a single positive price in
            // this crypt's keys.
            if (available is not (>= 0 and <= int.MaxValue) || stage?.Passed != true ||
                !TrySingleCryptPrice(stage.StartPrice, rule.CryptId, out var startCost) ||
                !TrySingleCryptPrice(stage.RepeatFinishPrice, rule.CryptId, out var finishCost))
            {
                continue;
            }
            var pairCost = (long)startCost + finishCost;
            var done = settledKeys.GetValueOrDefault(rule.CryptId);
            // Difficulty 2 allows three runs at once and others two, but only if the boosted cost
            // fits the whole daily limit: with start 1 and finish 1 the pair costs 2, so a limit
            // of 6 gives multiplier 3 (cost 6), while a limit of 5 falls back to 1.
            var boost = stage.DifficultyId == 2 ? 3 : 2;
            var multiplier = pairCost * boost <= rule.DailyKeyLimit
                ? boost
                : 1;
            var boostedCost = pairCost * multiplier;
            // The budget is the smaller of the keys owned and what is left of today's limit; with
            // 4 owned, limit 6 and 3 settled it is 3, so a boosted cost of 6 is skipped.
            var remaining = Math.Min(available.Value, (long)rule.DailyKeyLimit - done);
            if (pairCost <= 0 || done < 0 || boostedCost > remaining) continue;
            result.Add(new(stage, available.Value, startCost * multiplier, (int)boostedCost, multiplier));
        }
        var boss = FactionWarsObjectives.Active(quests, 5364001);
        var survival = FactionWarsObjectives.Active(quests, 5364000);
        var loot = quests.SingleOrDefault(quest => quest.PrototypeId == 5367002 && !quest.Complete);
        // Boss stages rank first while the boss objective is active, then stages matching an open
        // loot quest, then three-star stages and the lowest difficulty and number during survival.
        // Remaining ties keep rule order because LINQ ordering is stable.
        return result.OrderByDescending(candidate => boss && candidate.Stage.Boss)
            .ThenByDescending(candidate => loot is not null && FactionWarsObjectives.MatchesLoot(loot, candidate.Stage))
            .ThenByDescending(candidate => survival && candidate.Stage.BestStars == 3)
            .ThenBy(candidate => survival ? candidate.Stage.DifficultyId : 0)
            .ThenBy(candidate => survival ? candidate.Stage.Number : 0)
            .ToArray();
    }

    public static FactionWarsSettlement Settle(
        FactionWarsBattleTarget target,
        FactionWarsBattleObservation before,
        FactionWarsBattleObservation after,
        DateTime nowUtc)
    {
        // A different account, a stale "after" availability or a day change means the outcome
        // cannot be attributed.
        if (before.AccountId != after.AccountId || !Current(after.Availability, nowUtc) ||
            before.Availability.DayUtc != after.Availability.DayUtc)
        {
            return FactionWarsSettlement.Unverified;
        }
        var beforeStage = before.Stages.SingleOrDefault(row => row.StageId == target.Stage.StageId);
        var afterStage = after.Stages.SingleOrDefault(row => row.StageId == target.Stage.StageId);
        var beforeKeys = before.Keys.SingleOrDefault(row => row.ResourceTypeId == target.Stage.CryptId)?.Amount;
        var afterKeys = after.Keys.SingleOrDefault(row => row.ResourceTypeId == target.Stage.CryptId)?.Amount;
        // The "before" stage counters and keys must equal those recorded at selection, and both
        // snapshots must show the stage and key row.
        if (beforeStage?.CryptId != target.Stage.CryptId || beforeStage?.Wins != target.Stage.Wins ||
            beforeStage?.Defeats != target.Stage.Defeats || beforeStage?.Draws != target.Stage.Draws ||
            beforeKeys != target.KeysBefore || afterStage?.CryptId != target.Stage.CryptId || afterKeys is not { } finishedKeys)
        {
            return FactionWarsSettlement.Unverified;
        }
        var winDelta = (long)afterStage.Wins - target.Stage.Wins;
        var defeatDelta = (long)afterStage.Defeats - target.Stage.Defeats;
        var drawDelta = (long)afterStage.Draws - target.Stage.Draws;
        // Positive when keys were consumed between selection and the "after" snapshot.
        var keyPairDelta = target.KeysBefore - finishedKeys;
        // With multiplier 3, start 1 and finish 1: three wins with 6 keys spent is Victory, and
        // three wins with only 3 spent is Pending until the finish price is charged. No new result
        // with 0, start or full keys spent is also Pending.
        return (winDelta, defeatDelta, drawDelta, keyPairDelta) switch
        {
            (0, 0, 0, var keys) when keys is 0 || keys == target.StartKeys || keys == target.VictoryKeys => FactionWarsSettlement.Pending,
            (var wins, 0, 0, var keys) when wins == target.Multiplier && keys == target.VictoryKeys => FactionWarsSettlement.Victory,
            (0, 1, 0, var keys) when keys == target.StartKeys => FactionWarsSettlement.Defeat,
            (0, 0, 1, var keys) when keys == target.StartKeys => FactionWarsSettlement.Draw,
            (var wins, 0, 0, var keys) when wins == target.Multiplier && keys == target.StartKeys => FactionWarsSettlement.Pending,
            _ => FactionWarsSettlement.Unverified
        };
    }

    public static FactionWarsKeyQuest? ReadKeyQuest(QuestsObservation? quests, DateTime nowUtc)
    {
        // A partial quest list, where TotalCount differs from the rows present, is not trusted.
        if (quests is null || quests.TotalCount != quests.Quests.Count) return null;
        // The quest must expire at the next midnight after nowUtc's date.
        var deadline = nowUtc.Date.AddDays(1);
        var matches = quests.Quests
            .Where(row => row is { CategoryId: 16, PrototypeId: KeyQuestPrototypeId, TimeDeadlineUtc: var value } && value == deadline)
            .Take(2)
            .ToArray();
        // Taking two rows is enough to reject duplicate matches.
        if (matches.Length != 1) return null;
        var quest = matches[0];
        // State 30 also counts as complete below.
        if (quest.QuestId <= 0 || quest.StateId is not (20 or 30) || quest.Objectives?.Count != 1) return null;
        var objective = quest.Objectives[0];
        if (objective is not
            {
                Class: "QuestCompletionByResourceSpent",
                Interpreted: true,
                ResourceTypeId: null,
                ResourceKindId: CryptKeyResourceKindId,
                CountRequired: CryptKeyQuestCount,
                CountCollected: >= 0 and var collected
            })
        {
            return null;
        }
        // Any one signal marks completion: state 30, prize given, objective state 9 or the count
        // reaching 12.
        var complete = quest.StateId == 30 || quest.PrizeGiven || objective.CompletionStateId is 9 || collected >= CryptKeyQuestCount;
        return new(quest.QuestId, deadline, collected, complete);
    }

    /// <summary>
    /// For the same quest and deadline, the count must rise by exactly the keys spent. If that
    /// would pass 12, the quest must instead show complete at exactly 12: before 10, spent 3, after
    /// complete at 12.
    /// </summary>
    public static bool CreditsKeyQuest(FactionWarsKeyQuest? before, FactionWarsKeyQuest? after, int spent) =>
        before is { Complete: false, Collected: < CryptKeyQuestCount } &&
        after is not null && spent > 0 && before.QuestId == after.QuestId && before.DeadlineUtc == after.DeadlineUtc &&
        ((before.Collected + spent) is var expected &&
         (after.Collected == expected || after.Complete && expected >= CryptKeyQuestCount && after.Collected == CryptKeyQuestCount));

    /// <summary>
    /// DayUtc must equal nowUtc's date as yyyy-MM-dd, and ValidUntilUtc must parse to a time still
    /// in the future.
    /// </summary>
    private static bool Current(FactionWarsAvailability availability, DateTime nowUtc) =>
        availability.Error is null && availability.DayUtc == nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) &&
        DateTimeOffset.TryParse(availability.ValidUntilUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var deadline) && deadline > nowUtc;

    private static bool TrySingleCryptPrice(
        IReadOnlyList<FactionWarsStagePrice> prices,
        int cryptId,
        out int cost)
    {
        cost = 0;
        // An empty price list means the step is free and reads as success with cost 0.
        if (prices.Count == 0) return true;
        if (prices is not [{ Amount: > 0 } price] || price.ResourceId != cryptId) return false;
        cost = price.Amount;
        return true;
    }
}
