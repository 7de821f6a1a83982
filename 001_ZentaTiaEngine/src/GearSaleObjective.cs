/*
 * Reads the quest snapshot to find the one daily sell quest that is due at the next UTC midnight
 * and reports its progress. Confirm then compares two such readings, taken before and after a
 * sale, to decide whether the quest credited the sold count. Either method returns null when the
 * data is partial, ambiguous or shaped unexpectedly.
 */
namespace ZentaTia.Engine;

using System.Linq;

using ZentaTia.GameRead;

/// <summary>Observes the daily sell quest which accepts sold gear as well as sold junk.</summary>
public static class GearSaleObjective
{
    public const int Prototype = 5366003;
    public const int Required = 5;
    public sealed record Progress(int QuestId, DateTime DeadlineUtc, long Collected, bool Complete);
    public sealed record Credit(int QuestId, long CountCollected, int CountRequired);

    public static Progress? Read(QuestsObservation? snapshot, DateTime utcNow)
    {
        // A total that disagrees with the row count means the list is partial, so nothing is read
        // from it.
        if (snapshot is null || snapshot.TotalCount != snapshot.Quests.Count) return null;
        DateTime today = utcNow.Date, deadline = today.AddDays(1);
        // Taking two rows is enough to tell one match from several; several matches are rejected
        // as ambiguous.
        QuestStateObservation[] rows = snapshot.Quests.Where(row => row is not null && row.CategoryId == 16
            && row.PrototypeId == Prototype && row.TimeDeadlineUtc == deadline).Take(2).ToArray();
        if (rows.Length != 1) return null;
        QuestStateObservation quest = rows[0];
        if (quest is null || quest.QuestId <= 0 || quest.StateId is not (20 or 30)) return null;
        IReadOnlyList<QuestObjectiveObservation>? objectives = quest.Objectives;
        if (objectives is null || objectives.Count != 1) return null;
        QuestObjectiveObservation objective = objectives[0];
        if (objective is null || objective.Class != "QuestCompletionByAction" || !objective.Interpreted
            || objective.Code != 25 || objective.CountRequired != Required
            || objective.CountCollected is not { } collectedValue || collectedValue is < 0 or > int.MaxValue)
            return null;
        long collected = collectedValue;
        // Any one signal marks completion, so a collected count of 5 while the state is still 20
        // counts as complete.
        bool complete = quest.StateId == 30 || quest.PrizeGiven
            || objective.CompletionStateId == 9 || collected >= Required;
        return new(quest.QuestId, deadline, collected, complete);
    }

    public static Credit? Confirm(Progress before, Progress after, int storageSold)
    {
        // Only a reading taken before completion can be credited, and both readings must share the
        // quest and the deadline.
        if (before.Complete || before.Collected is < 0 or >= Required || storageSold <= 0
            || before.QuestId != after.QuestId || before.DeadlineUtc != after.DeadlineUtc) return null;
        long expected = before.Collected + storageSold;
        // The quest acknowledgement can arrive before the whole-list verification, so a
        // positive overshoot is the observed already-credited non-gear part of one sale.
        if (after.Collected != expected && (expected <= Required || !after.Complete || after.Collected != Required))
            return null;
        // Clamped so an overshoot never reports more than Required.
        return new(before.QuestId, Math.Min(after.Collected, Required), Required);
    }
}
