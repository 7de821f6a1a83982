/*
 * Reads daily quest snapshots for four arena battle objectives and one material-collection
 * objective, then compares a reading taken before a battle with one taken after to decide whether
 * the battle credited them. Read, ReadForArena and ReadMaterials reject partial snapshots and keep
 * only daily rows whose deadline is the next UTC midnight after utcNow. Each objective needs
 * exactly one such row before a Progress or MaterialProgress is built. Credits and
 * CreditsMaterials accept a pair of readings only when their identity fields match and the count
 * moved by the expected amount.
 */
namespace ZentaTia.Engine;

public static class ClassicArenaObjectives
{
    /// <summary>
    /// SameFaction through DifferentAffinities are four consecutive ids; Owns and ReadForArena rely
    /// on that, and ReadForArena maps offsets 0 to 3 onto them.
    /// </summary>
    public const int SameFaction = 5_365_000,
        SameAffinity = 5_365_001,
        HigherPower = 5_365_002,
        DifferentAffinities = 5_365_003,
        Materials = 5_367_003,
        MaterialGoal = 30,
        MagisteelResourceId = 601;

    private const int DailyCategoryId = 16,
        CurrentStateId = 20,
        CompleteStateId = 30,
        ObjectiveCompleteStateId = 9,
        ArenaAreaTypeId = 3,
        ArenaRegionTypeId = 301;

    /// <summary>
    /// This is 2^53 - 1, the largest integer a double-based JSON number holds without rounding;
    /// larger account ids and collected counts are rejected.
    /// </summary>
    private const long MaximumJsonInteger = 9_007_199_254_740_991;

    public static MaterialProgress? ReadMaterials(GameRead.QuestsObservation snapshot, DateTime utcNow)
    {
        // A total count that differs from the rows returned means the snapshot is partial, and a
        // missing row could hide a duplicate, so no reading is made.
        if (snapshot is null || snapshot.TotalCount != snapshot.Quests.Count) return null;
        // The deadline is the start of the next UTC day, so for utcNow at 14:00 it is 00:00 of the
        // following day.
        DateTime day = utcNow.Date, deadline = day.AddDays(1);
        // Take(2) is enough to tell one match from several, and any count other than one returns
        // null below.
        var rows = snapshot.Quests.Where(row => row is
            { CategoryId: DailyCategoryId, PrototypeId: Materials,
                TimeDeadlineUtc: { } quest } && quest == deadline).Take(2).ToArray();
        GameRead.QuestStateObservation state; GameRead.QuestObjectiveObservation objective; long collected;
        // The row must hold exactly one interpreted objective that requires MaterialGoal items and
        // has a collected count from 0 to int.MaxValue.
        if (!(rows.Length is 1 && (state = rows[0]) is not null && state.QuestId > 0
            && state.StateId is CurrentStateId or MaterialGoal
            && state.Objectives is { Count: 1 } && (objective = state.Objectives[0]) is { Interpreted: true }
            && objective.CountRequired is MaterialGoal && objective.CountCollected is { } value
            && (collected = value) >= 0 && collected <= int.MaxValue)) return null;
        // Only two objective classes count: a resource-gain objective must name magisteel, and a
        // loot objective must have no stage or difficulty, with area and region either absent or
        // the arena ones.
        bool exact = objective.Class switch
        {
            nameof(GameRead.QuestObjectiveClass.QuestCompletionByResourceGained) =>
                objective.ResourceTypeId is MagisteelResourceId,
            nameof(GameRead.QuestObjectiveClass.QuestCompletionByLoot) =>
                objective.AreaTypeId is null or ArenaAreaTypeId
                && objective.RegionTypeId is null or ArenaRegionTypeId
                && objective.StageOrFloorNumber is null && objective.DifficultyId is null,
            _ => false
        };
        // Any of the state, prize or objective-state signals marks the reading complete, so a
        // count below 30 can still be complete.
        return exact ? new(state.QuestId, deadline, objective.Class, collected,
            collected >= MaterialGoal || state.StateId == MaterialGoal
            || state.PrizeGiven || objective.CompletionStateId is ObjectiveCompleteStateId) : null;
    }

    public static bool CreditsMaterials(MaterialProgress before, MaterialProgress after, int magisteel, string result)
    {
        // Credit requires a win that granted magisteel, a quest that was incomplete with 0 to 29
        // collected, and the same quest, deadline and objective class in the later reading.
        if (magisteel <= 0 || result != "win" || before.Complete || before.Collected is < 0 or >= MaterialGoal
            || !before.Matches(after)) return false;
        long expected = before.Collected + magisteel;
        // Either the count rose by exactly magisteel, or it was capped at the goal: before 25 with
        // 8 gained expects 33, so a complete after reading of 30 also credits.
        return after.Collected == expected || expected > MaterialGoal && after.Complete && after.Collected == MaterialGoal;
    }

    public sealed record MaterialProgress(int QuestId, DateTime DeadlineUtc, string Objective,
        long Collected, bool Complete)
    {
        /// <summary>
        /// Only quest, deadline and objective class are compared; counts and completion are left to
        /// the caller.
        /// </summary>
        internal bool Matches(MaterialProgress other) => QuestId == other.QuestId
            && DeadlineUtc == other.DeadlineUtc && Objective == other.Objective;
    }
    public sealed record Target(long AccountId, int PrototypeId, int QuestId, DateTime DeadlineUtc,
        IReadOnlyList<int> PresetIds)
    {
        /// <summary>
        /// A HigherPower target must carry an empty preset list.
        /// </summary>
        internal bool Valid => ValidIdentity && Owns(PrototypeId) && ValidPresets(PresetIds)
            && (PrototypeId != HigherPower || PresetIds.Count == 0);
        /// <summary>
        /// The deadline must be a UTC midnight with nonzero ticks, the same form the readers
        /// compute.
        /// </summary>
        internal bool ValidIdentity => AccountId is > 0 and <= MaximumJsonInteger
            && QuestId > 0 && DeadlineUtc is { Kind: DateTimeKind.Utc, Ticks: > 0 }
            && DeadlineUtc.TimeOfDay == TimeSpan.Zero;
    }

    /// <summary>
    /// Ids must be distinct and between 101 and 115, so the 15-id limit can never be exceeded.
    /// </summary>
    internal static bool ValidPresets(IReadOnlyList<int> ids) => ids.Count <= 15
        && ids.All(id => id is >= 101 and <= 115) && ids.Distinct().Count() == ids.Count;
    public static bool Owns(int prototypeId) => prototypeId is >= SameFaction and <= DifferentAffinities;

    /// <summary>
    /// Passes the classic arena area and region, with SameFaction as the first of the four
    /// prototypes.
    /// </summary>
    public static IReadOnlyList<Progress> Read(GameRead.QuestsSnapshot snapshot, DateTime utcNow) =>
        ReadForArena(snapshot, utcNow, ArenaAreaTypeId,
            ArenaRegionTypeId, SameFaction);

    internal static IReadOnlyList<Progress> ReadForArena(GameRead.QuestsSnapshot snapshot,
        DateTime utcNow, int area, int region, int firstPrototype)
    {
        if (snapshot.TotalCount != snapshot.Quests.Count) return Array.Empty<Progress>();
        var deadline = utcNow.Date.AddDays(1);
        // The prototype window runs from firstPrototype to firstPrototype + 3 inclusive, and
        // grouping lets each objective be judged on its own.
        var rows = from row in snapshot.Quests
            where row.CategoryId == DailyCategoryId
                && row.PrototypeId >= firstPrototype
                && row.PrototypeId <= firstPrototype + 3
            let state = GameRead.QuestStateObservation.FromReader(row)
            where state.TimeDeadlineUtc == deadline
            group (row, state) by state.PrototypeId;
        var result = new List<Progress>();
        foreach (var grouped in rows)
        {
            // Two rows for one prototype make it ambiguous, so only that prototype is skipped.
            var rowsForPrototype = grouped.Take(2).ToArray();
            if (rowsForPrototype is not [var row])
                continue;
            var (questRow, state) = row;
            if (state.QuestId <= 0
                || state.StateId is not (CurrentStateId
                    or CompleteStateId))
                continue;
            // The row needs one interpreted battle objective requiring one battle, a count within
            // the JSON range, team size absent or 4, no fixed faction, the given area, and a
            // region that is absent or matches.
            if (questRow is not
                {
                    Objectives: [{
                        Interpreted: true,
                        Class: nameof(GameRead.QuestObjectiveClass.QuestCompletionByBattle),
                        StageOrFloorNumber: null,
                        DifficultyId: null,
                        CountRequired: 1,
                        CountCollected: >= 0
                            and <= MaximumJsonInteger
                            and { } collected,
                        Arena: { TeamSize: null or 4, FixedFaction: null } arena
                    } objective]
                } || objective.AreaTypeId != area
                || objective.RegionTypeId is { } objectiveRegion && objectiveRegion != region)
            {
                continue;
            }
            // The offset is rebased onto SameFaction, so firstPrototype + 2 selects HigherPower,
            // which also needs a victory-only objective and a non-null power; each case requires
            // its own arena flag and rules out the others.
            var allow = (state.PrototypeId - firstPrototype + SameFaction) switch
            {
                SameFaction => arena is
                    { SameFaction: true, SameAffinity: not true,
                        HigherPower: null, DifferentAffinities: not true },
                SameAffinity => arena is
                    { SameFaction: not true, SameAffinity: true,
                        HigherPower: null, DifferentAffinities: not true },
                HigherPower => objective.OnlyVictory == true
                    && arena is { SameFaction: not true, SameAffinity: not true,
                        HigherPower: not null, DifferentAffinities: not true },
                DifferentAffinities => arena is
                    { SameFaction: not true, SameAffinity: not true,
                        HigherPower: null, DifferentAffinities: true },
                _ => false
            };
            if (!allow) continue;
            // A collected count of one or more marks the objective complete, as do a complete
            // state, a given prize or objective state 9.
            result.Add(new(state.PrototypeId, state.QuestId, deadline, collected,
                state.StateId == CompleteStateId || state.PrizeGiven
                || objective.CompletionStateId is ObjectiveCompleteStateId
                || collected >= 1, objective.OnlyVictory == true));
        }
        return result;
    }

    /// <summary>
    /// Credit covers only the step from an incomplete zero count to exactly one on the same
    /// prototype, quest and deadline; a victory-only objective also needs a "win" result.
    /// </summary>
    public static bool Credits(Progress before, Progress after, string result) =>
        !before.Complete && before.Collected == 0 && before.PrototypeId == after.PrototypeId
        && before.QuestId == after.QuestId
        && before.DeadlineUtc == after.DeadlineUtc && after.Collected is 1
        && before.RequiresWin == after.RequiresWin && (!before.RequiresWin || result == "win");

    /// <summary>
    /// RequiresWin carries the objective's victory-only flag and defaults to false.
    /// </summary>
    public sealed record Progress(int PrototypeId, int QuestId, DateTime DeadlineUtc,
        long Collected, bool Complete, bool RequiresWin = false);
}
