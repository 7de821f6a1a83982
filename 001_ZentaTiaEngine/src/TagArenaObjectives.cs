/*
 * Finds Tag Arena quests in quest snapshots and decides whether the change between two readings
 * counts as credit. Matchup quests are the four prototypes from SameFaction to DifferentAffinities
 * and are read through the imported classic arena reader. A matchup is credited when an incomplete
 * quest goes from 0 to 1 collected and its identity, deadline and win requirement are unchanged.
 * The series quest must appear exactly once and carry the next UTC midnight as its deadline.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

using static ClassicArenaObjectives;

public static class TagArenaObjectives
{
    public const int Series = 5_362_004, SeriesRequired = 5;
    public const int SameFaction = 5_365_004, SameAffinity = 5_365_005, HigherPower = 5_365_006, DifferentAffinities = 5_365_007;

    public static bool OwnsMatchup(int prototype) => prototype is >= SameFaction and <= DifferentAffinities;

    /// <summary>
    /// HigherPower targets must carry no presets. Other matchup targets may have none or three.
    /// </summary>
    internal static bool ValidTarget(Target target) =>
        target.ValidIdentity && OwnsMatchup(target.PrototypeId) && ValidPresets(target.PresetIds) && (target.PrototypeId != HigherPower || target.PresetIds.Count == 0);

    /// <summary>
    /// The count must be 0 or 3, and the list must also pass the classic arena preset check.
    /// </summary>
    internal static bool ValidPresets(IReadOnlyList<int> presets) => presets.Count is 0 or 3 && ClassicArenaObjectives.ValidPresets(presets);

    public static IReadOnlyList<Progress> ReadMatchups(QuestsSnapshot snapshot, DateTime utcNow) => ReadForArena(snapshot, utcNow, 6, 601, SameFaction);

    public static bool CreditsMatchup(Progress before, Progress after) =>
        OwnsMatchup(before.PrototypeId) && !before.Complete && before.Collected == 0 && before.PrototypeId == after.PrototypeId && before.QuestId == after.QuestId &&
        before.DeadlineUtc == after.DeadlineUtc && after.Collected == 1 && before.RequiresWin == after.RequiresWin;

    public static SeriesProgress? ReadSeries(QuestsObservation snapshot, DateTime utcNow)
    {
        // A partial snapshot, where TotalCount differs from the rows present, yields null.
        if (snapshot is null || snapshot.TotalCount != snapshot.Quests.Count) return null;
        var deadline = utcNow.Date.AddDays(1);
        // Take(2) lets the single-element pattern below reject duplicate series rows.
        var candidates = snapshot.Quests.Where(row => row is { CategoryId: 16, PrototypeId: Series } && row.TimeDeadlineUtc == deadline).Take(2).ToArray();
        // The row needs exactly one interpreted resource-spent objective that requires 5 and has 0
        // to 5 collected.
        if (candidates is not [{ QuestId: > 0, StateId: 20 or 30, Objectives: [{ Class: "QuestCompletionByResourceSpent", Interpreted: true, ResourceTypeId: 6, ResourceKindId: null, CountRequired: 5, CountCollected: >= 0 and <= 5 } objective] } row])
            return null;
        // The quest counts as complete if any one of the state, prize, objective-completion or
        // count-of-5 conditions holds.
        return new(row.QuestId, deadline, objective.CountCollected!.Value, row.StateId == 30 || row.PrizeGiven || objective.CompletionStateId == 9 || objective.CountCollected == 5);
    }

    public static bool CreditsSeries(SeriesProgress before, SeriesProgress after) =>
        !before.Complete && before.Collected is >= 0 and < 5 && before.QuestId == after.QuestId && before.DeadlineUtc == after.DeadlineUtc && after.Collected == before.Collected + 1;

    public sealed record SeriesProgress(int QuestId, DateTime DeadlineUtc, long Collected, bool Complete);
}
