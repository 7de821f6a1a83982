/*
 * Picks today's single matching quest out of a game snapshot, checks whether a glyph purchase
 * quote is affordable against the catalog, and then settles a submitted purchase by comparing the
 * receipt, the quest and the wallet with what was reserved before submitting. ReadQuest produces
 * the Quest that Reconcile consumes, and Reconcile needs the reservation stored on the target
 * step.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class GlyphApply
{
    public const int Prototype = 5364003;

    public static Quest? ReadQuest(QuestsSnapshot snapshot, DateTime now)
    {
        // A partial snapshot could hide a second matching row, so nothing is read from it.
        if (snapshot.TotalCount != snapshot.Quests.Count) return null;
        // The deadline is the midnight after now's date, e.g. any time on one day gives 00:00 of
        // the next, and rows must match it exactly.
        var deadline = now.Date.AddDays(1);
        var rows = snapshot.Quests
            .Where(row => row.CategoryId == 16 && row.PrototypeId == Prototype)
            .Select(QuestStateObservation.FromReader)
            .Where(row => row.TimeDeadlineUtc == deadline)
            .Take(2)
            .ToArray();
        // Exactly one row must match; Take(2) is enough to tell one match from duplicates.
        if (rows is not [{ } row]) return null;
        var objectives = row.Objectives;
        if (row.QuestId <= 0 || row.StateId is not (20 or 30) || objectives is not { Count: 1 } || objectives[0] is not { Class: "QuestCompletionByAction", Interpreted: true, Code: 23, CountRequired: 3, CountCollected: long count and >= 0 and <= 3 })
            return null;
        // Any one of these signals marks the quest complete, including a count that has already
        // reached 3.
        var atOwner = row.StateId == 30 || row.PrizeGiven || objectives[0].CompletionStateId == 9 || count == 3;
        return new Quest(row.QuestId, deadline, (int)count, atOwner);
    }

    /// <summary>
    /// The quote must equal the catalog's permanent stock and price exactly, with no time-limited
    /// stock, and the quoted silver must cover the price.
    /// </summary>
    public static bool Affordable(GlyphQuote quote, GlyphCatalogEntry material)
        => quote.Valid
            && !material.HasTimeLimitedStock
            && quote.Stock == material.PermanentStock
            && quote.Price == material.Silver
            && quote.Price <= quote.Silver;

    public static Settlement Reconcile(GlyphStep target, GlyphReceipt receipt, Quest? quest, GlyphWallet wallet)
    {
        var reservation = target.Reservation;
        // Pending when there is no reservation, the receipt targets another step or quote, or the
        // quest no longer has the reserved ID and deadline.
        if (reservation is null || receipt.Target != target with { Step = "inspect" } || receipt.Quote != reservation.Quote || wallet.HasTimeLimitedStock || quest is null || quest.Id != reservation.QuestId || quest.Deadline.Ticks != reservation.Deadline)
            return Settlement.Pending;
        // Refused only when the receipt failed and nothing moved: the quest count and the wallet
        // still equal the values from before the purchase.
        if (receipt.State == "failed" && !quest.Complete && quest.Count == reservation.Before && wallet.Stock == reservation.Quote.Stock && wallet.Silver == reservation.Quote.Silver)
            return Settlement.Refused;
        // Exactly one unit and one price must be gone, e.g. stock 4, silver 1000 and price 250
        // must become 3 and 750.
        if (wallet.Stock != reservation.Quote.Stock - 1 || wallet.Silver != reservation.Quote.Silver - reservation.Quote.Price)
            return Settlement.Pending;
        return receipt.State switch
        {
            "unchanged" when !quest.Complete && quest.Count == reservation.Before => Settlement.Spent,
            "improved" when receipt.ResultRevision > reservation.Quote.Revision && quest.Count == reservation.Before + 1 && quest.Complete == (quest.Count == 3) => Settlement.Credited,
            _ => Settlement.Pending,
        };
    }

    public enum Settlement { Pending, Credited, Spent, Refused }
    public sealed record Quest(int Id, DateTime Deadline, int Count, bool Complete);
}
