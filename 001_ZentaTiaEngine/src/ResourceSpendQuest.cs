using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>A quest whose one objective counts a resource spent, such as keys or energy.</summary>
public static class ResourceSpendQuest
{
    public sealed record Progress(int QuestId, DateTime DeadlineUtc, long Collected, bool Complete);

    /// <summary>
    /// The one open row of the prototype whose single objective counts <paramref name="resourceTypeId"/>
    /// up to <paramref name="target"/>; null when the list is partial, the row is absent or ambiguous,
    /// or its objective does not read as that count.
    /// </summary>
    public static Progress? Read(QuestsObservation? quests, DateTime utcNow, int prototype, int resourceTypeId, int target)
    {
        // A partial list could hide a second matching row.
        if (quests is null || quests.TotalCount != quests.Quests.Count) return null;
        var rows = quests.Quests.Where(row => row is not null && row.PrototypeId == prototype
            && row.TimeDeadlineUtc is { } deadline && deadline > utcNow).Take(2).ToArray();
        if (rows is not [{ QuestId: > 0, StateId: 20 or 30, TimeDeadlineUtc: { } due } quest]
            || quest.Objectives is not [{ Interpreted: true, CountCollected: >= 0 and var collected } objective]
            || objective.ResourceTypeId != resourceTypeId || objective.CountRequired != target)
            return null;
        // Any one sign of completion counts, including a tally that already reached the target.
        return new Progress(quest.QuestId, due, collected,
            quest.StateId == 30 || quest.PrizeGiven || objective.CompletionStateId == 9 || collected >= target);
    }

    /// <summary>
    /// True when the same quest, read before and after a spend of <paramref name="spent"/>, rose by exactly
    /// that spend, clamped at <paramref name="required"/>.
    /// </summary>
    public static bool Confirms(Progress before, Progress after, int spent, int required) =>
        !before.Complete && spent > 0 && before.QuestId == after.QuestId && before.DeadlineUtc == after.DeadlineUtc
        && after.Collected == Math.Min(before.Collected + spent, required);
}
