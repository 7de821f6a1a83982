/*
 * Picks at most one configured dungeon stage to replay, reads the owed daily dungeon quests from a
 * quest snapshot, and checks afterwards whether a battle and its quest credit landed. Select
 * filters the rules by energy reserve, daily limit, held stages and passed state, then ranks the
 * surviving candidates by whether they match owed quests. ReadQuests yields DungeonQuestProgress
 * values, and Credits compares a before and after pair of them. Settled likewise compares the
 * stage's win, defeat and draw counters before and after one battle.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record DungeonReplayRule(int RegionId, int DifficultyId, int StageNumber);

public sealed record DungeonReplayTarget(DungeonStageObservation Stage, long EnergyBefore, int EnergyCost);

public sealed record DungeonQuestProgress(
    int PrototypeId, int QuestId, DateTime DeadlineUtc, long Collected, bool Complete);

/// <summary>
/// Pure configured-stage selection: repeated selection with unchanged input is idempotent.
/// </summary>
public static partial class DungeonReplay
{
    /// <summary>
    /// Gear is the one prototype that Matches, Owns and Shape treat as a loot quest rather than a
    /// threshold-region quest.
    /// </summary>
    public const int Gear = 5362003;
    public const int SandDevil = 5369001;
    public const int PhantomShogun = 5369004;

    /// <summary>
    /// Returns null when no rule survives. The sorts are stable, so ties keep rule order. Example:
    /// rules A (matches nothing) then B (matches an owed Gear quest) yields B, while a C that
    /// matches an owed threshold quest would beat B.
    /// </summary>
    public static DungeonReplayTarget? Select(
        DungeonBattleObservation model, bool enabled, IReadOnlyList<DungeonReplayRule> rules,
        int reserve, int dailyLimit, long reservedToday, IReadOnlySet<int> heldStages,
        IReadOnlyList<DungeonQuestProgress> quests)
    {
        // Rejects a disabled run, a negative reserve, a non-positive limit, a day already at or
        // over its limit, energy below the reserve, and energy beyond int range.
        if (!enabled || reserve < 0 || dailyLimit <= 0 || reservedToday < 0 || reservedToday >= dailyLimit
            || model.Energy < reserve || model.Energy > int.MaxValue) return null;
        var candidates = new List<DungeonReplayTarget>();
        foreach (var rule in rules)
        {
            if (!DungeonBattleReader.ValidStage(rule.RegionId, rule.DifficultyId, rule.StageNumber)) continue;
            // SingleOrDefault throws if two stages share region, difficulty and number; no match
            // gives null and the rule is skipped.
            var stage = model.Stages.SingleOrDefault(row => row.RegionId == rule.RegionId &&
                row.DifficultyId == rule.DifficultyId && row.Number == rule.StageNumber);
            if (stage is not { Passed: true, EnergyCost: > 0 and var cost }||heldStages.Contains(stage.StageId))continue;
            // Example: limit 100, reserved 90, energy 50, reserve 20. Cost 12 is dropped because
            // it exceeds 10, while cost 10 passes both checks (10 ≤ 10 and 10 ≤ 30).
            if (cost > dailyLimit - reservedToday || cost > model.Energy - reserve) continue;
            // EnergyBefore records the energy seen at selection time, for comparison after the
            // battle.
            candidates.Add(new(stage, model.Energy, cost));
        }
        // Candidates matching an owed threshold quest come first, then those matching any owed quest, otherwise
        // configuration order is kept.
        return candidates.OrderByDescending(candidate => quests.Any(quest =>
                !quest.Complete && quest.PrototypeId != Gear && Matches(quest.PrototypeId, candidate.Stage)))
            .ThenByDescending(candidate => quests.Any(quest => !quest.Complete && Matches(quest.PrototypeId, candidate.Stage)))
            .FirstOrDefault();
    }

    /// <summary>Gear matches a stage of a gear region that drops gear; a threshold quest matches a stage of its own
    /// region numbered 15 or higher.</summary>
    public static bool Matches(int prototype, DungeonStageObservation stage) => prototype == Gear
        ? DungeonBattleReader.IsGearRegion(stage.RegionId) && stage.DropsGear
        : DungeonQuestCondition.ThresholdRegion(prototype) == stage.RegionId && stage.Number >= 15;

    /// <summary>The quests replays work for: the gear quest and every threshold quest with a region.</summary>
    public static bool Owns(int prototype) =>
        prototype == Gear || DungeonQuestCondition.ThresholdRegion(prototype) is not null;

    public static IReadOnlyList<DungeonQuestProgress> ReadQuests(QuestsSnapshot? snapshot, DateTime now)
    {
        // A null snapshot, or one whose total disagrees with the listed quests, yields no quests
        // at all.
        if (snapshot is null || snapshot.TotalCount != snapshot.Quests.Count) return Array.Empty<DungeonQuestProgress>();
        // Any time of day maps to the start of the following day, and only quests with exactly
        // that deadline are kept.
        var deadline = now.Date.AddDays(1);
        // A prototype that appears more than once is dropped entirely. Survivors need a positive
        // id, state 20 or 30, exactly one interpreted objective with the listed area and required
        // count, and a passing Shape check. A quest is complete on state 30, a given prize,
        // objective completion state 9, or three collected.
        return snapshot.Quests.Where(row => row.CategoryId == 16 && Owns(row.PrototypeId))
            .Select(row => (Row: row, State: QuestStateObservation.FromReader(row)))
            .Where(row => row.State.TimeDeadlineUtc == deadline)
            .GroupBy(row => row.Row.PrototypeId).Where(group => group.Count() == 1).Select(group => group.Single())
            .Where(row => row.State.QuestId > 0 && row.State.StateId is 20 or 30 &&
                row.Row.Objectives is [{ Interpreted: true, AreaTypeId: 2, CountRequired: 3, CountCollected: >= 0 } objective]
                && Shape(row.Row.PrototypeId, objective))
            .Select(row => new DungeonQuestProgress(row.Row.PrototypeId, row.State.QuestId, deadline,
                row.Row.Objectives[0].CountCollected!.Value,
                row.State.StateId == 30 || row.State.PrizeGiven ||  row.Row.Objectives[0].CompletionStateId == 9 ||
                    row.Row.Objectives[0].CountCollected >= 3))
            .ToArray();
    }

    /// <summary>
    /// Gear requires a random-artifact loot objective with no region, stage, difficulty, loot type
    /// or gear filter. Other prototypes require a victory-only battle objective from stage 15,
    /// whose region equals the prototype's threshold region.
    /// </summary>
    static bool Shape(int prototype, QuestObjectiveData objective)
    {
        if (prototype == Gear) return objective is { Class: "QuestCompletionByLoot", RegionTypeId: null,
            StageOrFloorNumber: null, DifficultyId: null, Dungeon: { RandomArtifact: true, LootTypeId: null, HasGearFilter: false } };
        return objective is { Class: "QuestCompletionByBattle", StageOrFloorNumber: null, DifficultyId: null,
            Dungeon: { OnlyVictory: true, MinimumStage: 15 } } && objective.RegionTypeId == DungeonQuestCondition.ThresholdRegion(prototype);
    }

    public static bool Settled(DungeonReplayTarget target, long accountId, DungeonBattleObservation after, int result)
    {
        // Results 1, 2 and 3 mean win, defeat and draw; any other result, or a different account,
        // fails.
        if (accountId != after.AccountId || result is < 1 or > 3) return false;
        var prior = target.Stage;
        // Throws if the stage id appears twice; a missing row makes the result false.
        var row = after.Stages.SingleOrDefault(current => current.StageId == prior.StageId);
        // Exactly the counter for the result must rise by one. Example: with result 2 and prior
        // counts 4/1/0, the after counts must be 4/2/0.
        return row is { Passed: true } && row.RegionId == prior.RegionId && row.Wins - prior.Wins == (result == 1 ? 1 : 0) &&
            row.Defeats - prior.Defeats == (result == 2 ? 1 : 0) && row.Draws - prior.Draws == (result == 3 ? 1 : 0);
    }

    /// <summary>Whether the same quest advanced by the expected count, or reached the cap of three and completed.</summary>
    public static bool Credits(DungeonQuestProgress before, DungeonQuestProgress after, int expected)
    {
        // Fails when the quest was already done or at three, when expected is not positive, or
        // when the after value is not the same quest instance.
        if (before.Complete || before.Collected >= 3 || expected <= 0 || before.PrototypeId != after.PrototypeId ||
            before.QuestId != after.QuestId || before.DeadlineUtc != after.DeadlineUtc) return false;
        var projected = before.Collected + expected;
        // Since && binds before ||, the cap branch applies only when the projection reaches three.
        // Example: before 2 and expected 2 projects 4, which passes only if after is 3 and
        // complete; before 1 and expected 1 needs exactly 2.
        return after.Collected == projected || projected >= 3 && after.Collected == 3 && after.Complete;
    }
}
