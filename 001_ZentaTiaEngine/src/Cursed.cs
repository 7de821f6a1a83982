/*
 * Decides which Cursed City stages a policy permits and in what difficulty order, and reads the
 * daily clear quest's progress from a quests snapshot. Read is taken before and after a run, and
 * Credits compares the two to tell whether that run counted.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record CursedCityPolicy(bool Enabled = false, bool AmiusEnabled = false, bool DoubleBossEnabled = false,
    bool CobblemarketEnabled = true, bool DeadriseEnabled = true, bool PlagueholmeEnabled = true,
    bool SoulcrossEnabled = true, int PreferredDifficulty = 2, bool PrioritizeEclipseKeys = false)
{
    public const int KeysResourceId = 1301, DailyKeys = 8;
    /// <summary>
    /// Preferred difficulty comes first, then its complement to 3; for example 2 gives [2, 1].
    /// </summary>
    public int[] DifficultyOrder() => [PreferredDifficulty, 3 - PreferredDifficulty];
    /// <summary>
    /// A disabled policy rejects every stage. Amius must also be in district 1005, double bosses
    /// need both their flag and an allowed district, and unknown kinds are rejected.
    /// </summary>
    public bool Allows(CursedCityEncounter stage) => Enabled && stage.Kind switch
    {
        CursedCityStageKind.Amius => stage.District == 1005 && AmiusEnabled,
        CursedCityStageKind.DoubleBoss => DoubleBossEnabled && AllowsDistrict(stage.District),
        CursedCityStageKind.Standard or CursedCityStageKind.Awakened or CursedCityStageKind.Boss => AllowsDistrict(stage.District),
        _ => false
    };
    /// <summary>
    /// Districts outside 1001 to 1004 are never allowed.
    /// </summary>
    bool AllowsDistrict(int district) => district switch
    {
        1001 => CobblemarketEnabled,
        1002 => DeadriseEnabled,
        1003 => PlagueholmeEnabled,
        1004 => SoulcrossEnabled,
        _ => false
    };
}
public readonly record struct CursedCityTarget(long Rotation, int Difficulty, int StageId);
public sealed record CursedCityEncounter(int Id, int District, CursedCityStageKind Kind,
    CursedCityStageState State, bool GrantsEclipseKey, IReadOnlyList<int> AdjacentStageIds);
public static class CursedCityClearQuest
{
    public const int PrototypeId = 5368000;
    public sealed record Progress(int QuestId, DateTime DeadlineUtc, long Collected, bool Complete);

    public static Progress? Read(QuestsSnapshot snapshot, DateTime utcNow)
    {
        // A partial snapshot yields null instead of a possibly wrong reading.
        if (snapshot.TotalCount != snapshot.Quests.Count) return null;
        DateTime day = utcNow.Date;
        // Only quests expiring at the next UTC midnight count; at 14:00 on a day, that is 00:00
        // the following day.
        DateTime deadline = day.AddDays(1);
        // Taking two is enough to spot a duplicate match, which the check below rejects.
        QuestStateObservation[] rows = [.. snapshot.Quests
            .Where(row => row.CategoryId == 16 && row.PrototypeId == PrototypeId)
            .Select(QuestStateObservation.FromReader)
            .Where(row => row.TimeDeadlineUtc == deadline)
            .Take(2)];
        if (rows is not [{ } row] || row.QuestId <= 0 || row.StateId is not (20 or 30) ||
            row.Objectives is not [var obj] ||
            obj is not { Class: "QuestCompletionByBattle", Interpreted: true,
                AreaTypeId: 10, RegionTypeId: null, DifficultyId: null,
                StageOrFloorNumber: null, OnlyVictory: true, CountRequired: 2,
            CountCollected: >= 0 and <= 2 and var collected }) return null;
        // Completion holds if the quest state is 30, the prize was given, the objective state is
        // 9, or both wins are collected.
        return new(row.QuestId, deadline, collected,
            row.StateId == 30 || row.PrizeGiven ||
            obj.CompletionStateId == 9 || collected == 2);
    }

    /// <summary>
    /// Credits only a step of exactly one on the same quest and deadline: 1 to 2 is credited, 0 to
    /// 2 is not.
    /// </summary>
    public static bool Credits(Progress? before, Progress? after)
        => before is { Complete: false, Collected: 0 or 1 } &&
            after is not null && before.QuestId == after.QuestId &&
            before.DeadlineUtc == after.DeadlineUtc &&
            after.Collected == before.Collected + 1;
}
