/*
 * Reads one daily mastery quest from a game snapshot, approves a single node unlock against it,
 * and later checks whether that unlock settled. ReadQuest yields a Quest, Approve turns it and a
 * matching quote into a "submit" step with a reservation, and Settled compares a reply, the
 * refreshed hero wallet and a re-read Quest against that reservation. Each stage rejects any
 * mismatch by returning null or false.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class MasteryUnlock
{
    public const int Prototype = 5366000;

    public sealed record Quest(int Id, DateTime Deadline, int Kind, int Count, int Required, bool Complete);

    public static Quest? ReadQuest(QuestsSnapshot snapshot, DateTime now)
    {
        // A partial snapshot could hide a second matching quest, so it yields no quest.
        if (snapshot.TotalCount != snapshot.Quests.Count)
        {
            return null;
        }

        // The deadline is the midnight after now's date; now at 10:30 on a day gives 00:00 the
        // next day, which must equal the row's deadline exactly.
        DateTime local = now.Date;
        DateTime deadline = local.AddDays(1);
        // Taking two rows is enough for the pattern below to reject duplicates.
        QuestStateObservation[] rows = [.. snapshot.Quests
            .Where(row => row.CategoryId == 16 && row.PrototypeId == Prototype)
            .Select(QuestStateObservation.FromReader)
            .Where(row => row.TimeDeadlineUtc == deadline)
            .Take(2)];
        // Counts must fit in int so the later casts keep their value.
        if (rows is not [{ QuestId: > 0 } row] || row.StateId is not (20 or 30)
            || row.Objectives is not [{ Interpreted: true, Code: { } code, CountRequired: { } required, CountCollected: { } count } objective]
            || required is <= 0 or > int.MaxValue || count is < 0 or > int.MaxValue)
        {
            return null;
        }

        // Kind 2 accepts any counts; the other kinds need a single-step objective with at most one
        // collected.
        int kind = objective switch
        {
            { Class: "QuestCompletionByMastery", Code: 2 } => 2,
            { Class: "QuestCompletionByMastery", Code: 3, CountRequired: 1, CountCollected: <= 1 } => 3,
            { Class: "QuestCompletionByHero", Code: 8, CountRequired: 1, CountCollected: <= 1 } => 8,
            { Class: "QuestCompletionByAction", Code: 26, CountRequired: 1, CountCollected: <= 1 } => 26,
            _ => 0
        };
        return kind == 0 ? null
            : new(row.QuestId, deadline, kind, (int)count, (int)required,
                row.StateId == 30 || row.PrizeGiven || (objective.CompletionStateId == 9 || count >= required));
    }

    public static MasteryStep? Approve(long accountId, MasteryApproval approval, Quest quest, MasteryCatalog catalog, MasteryUnlockQuote quote)
    {
        HeroMasteryWallet? hero = catalog.Hero;
        // The quote must describe the hero's current nodes and scrolls and the node's price, so a
        // stale quote is refused.
        if (!approval.Valid || quest.Complete || hero is null || hero.HeroId != approval.HeroId
            || hero.OpenedNodes.Contains(approval.NodeId)
            || catalog.Nodes.SingleOrDefault(node => node.Id == approval.NodeId) is not { } node || !quote.Valid
            || quote.HeroTypeId != hero.HeroTypeId || quote.ResetCount != hero.ResetCount
            || quote.Opened != MasteryUnlockQuote.EncodeNodes(hero.OpenedNodes)
            || quote.Scrolls != MasteryScrolls.From(hero.Scrolls) || quote.Price != MasteryScrolls.From(node.Scrolls))
        {
            return null;
        }

        // The reservation keeps the quest's current count as the baseline that Settled measures
        // against.
        MasteryStep step = new("submit", accountId, approval,
            new(quest.Id, quest.Deadline.Ticks, quest.Kind, quest.Count, quest.Required, Guid.NewGuid(), quote));
        return step.Valid ? step : null;
    }

    public static bool Settled(MasteryStep target, MasteryReply reply, HeroMasteryWallet? hero, Quest? quest)
    {
        // The reply must echo this exact step, changed only to "inspect".
        if (target.Reservation is not { } bind || reply.Target != target with { Step = "inspect" }
            || reply.State != "succeeded" || reply.Quote != bind.Quote || hero is null
            || hero.HeroId != target.Approval.HeroId || hero.HeroTypeId != bind.Quote.HeroTypeId
            || hero.ResetCount != bind.Quote.ResetCount || !hero.OpenedNodes.Contains(target.Approval.NodeId)
            || MasteryUnlockQuote.EncodeNodes(hero.OpenedNodes.Where(node => node != target.Approval.NodeId))
                != bind.Quote.Opened || MasteryScrolls.From(hero.Scrolls) != bind.Quote.Scrolls.Subtract(bind.Quote.Price)
            || quest is not { Complete: true } settled || settled.Id != bind.QuestId
            || settled.Deadline.Ticks != bind.Deadline || settled.Kind != bind.Kind || settled.Required != bind.Required)
        {
            return false;
        }

        // For kind 2, a baseline of 4 and a price total of 3 need a count of 7, or the required
        // count.
        return bind.Kind == 2
            ? settled.Count == bind.Before + bind.Quote.Price.Total || settled.Count == bind.Required
            : settled.Count == bind.Before + 1;
    }
}
