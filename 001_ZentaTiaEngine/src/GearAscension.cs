/*
 * Plans and checks one gear-ascension step tied to a daily quest. ReadQuest picks the one matching
 * quest from a complete snapshot. Approve checks an approval, that quest, a gear readback and the
 * catalog price, then builds a step. Settled checks later readbacks, the balance and the re-read
 * quest against that step. Approve needs a quest with zero progress, and Settled needs that same
 * quest at count 1 and complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record GearAscensionStep(
    long AccountId,
    int GearId,
    int? QuestId = null,
    long? Deadline = null,
    GearAscensionQuote? Quote = null
) {
    /// <summary>
    /// With no quote, the quest and deadline must also be absent. With a quote, the deadline must
    /// be a whole number of days in ticks, at least one day, and the balance must cover the units.
    /// </summary>
    public bool Valid => AccountId is > 0 and <= FrameJson.MaxWireInteger &&
                         GearId > 0 && (Quote is null
        ? !QuestId.HasValue && !Deadline.HasValue
        : QuestId is > 0 &&
          Deadline is >= TimeSpan.TicksPerDay and <= 3155378975999999999L &&
          Deadline.Value % TimeSpan.TicksPerDay == 0 &&
          Quote is { Valid: true } && Quote.Balance >= Quote.Units);
}

public sealed record GearAscensionReadback(
    int GearId,
    int Revision,
    int Level,
    int Kind,
    int Rank,
    GearAscensionQuote? Quote
);

public static class GearAscension {
    public const int Prototype = 5366004;

    public static Quest? ReadQuest(QuestsSnapshot snapshot, DateTime now) {
        // A partial snapshot returns null, because without every row it cannot show that only one
        // quest matches.
        if (snapshot.TotalCount != snapshot.Quests.Count)
            return null;
        // The deadline is the midnight after now's date, so 14:30 on any day gives 00:00 of the
        // next day, and only an exact match counts.
        var reset = now.Date;
        var deadline = reset.AddDays(1);
        var rows = snapshot.Quests.Where(row =>
                row.CategoryId == 16 &&
                row.PrototypeId == Prototype &&
                QuestStateObservation.FromReader(row) is
                    { TimeDeadlineUtc: { } questDeadline } &&
                questDeadline == deadline)
            .Take(2)
            .ToArray();
        // Take(2) keeps enough rows to spot a duplicate, so zero or two matches both give null.
        if (rows.Length != 1 || rows[0] is not
            { QuestId: > 0, StateId: 20 or 30 } quest ||
            quest.Objectives is not { Count: 1 } objectives ||
            objectives[0] is not
            {
                Class: "QuestCompletionByArtifact",
                Code: 3,
                Interpreted: true,
                CountRequired: 1,
                CountCollected: >= 0 and <= 1 and var count,
                GearAscension:
                {
                    AccessoryOnly: null,
                    ArtifactOnly: null,
                    AscendLevel: null,
                    AscendLevelOrHigher: null,
                    DifferentArtifacts: null,
                },
            })
            return null;
        // Complete is true if the state is 30, the prize was given, the objective's completion
        // state is 9, or the count is already 1.
        return new Quest(
            quest.QuestId,
            deadline,
            count,
            quest.StateId == 30 || quest.PrizeGiven ||
                objectives[0].CompletionStateId == 9 || count == 1);
    }

    public static GearAscensionStep? Approve(
        long accountId,
        GearAscensionApproval approval,
        Quest? quest,
        GearAscensionReadback item,
        GearAscensionCatalog catalog) {
        // The quote must match the current revision and level, its units must not exceed MaxOrbs,
        // and the level must be below the rank.
        if (!approval.Valid || quest is not { Count: 0, Complete: false } ||
            item.GearId != approval.GearId ||
            item.Quote is not { Valid: true } quote ||
            quote.Units > approval.MaxOrbs ||
            quote.Revision != item.Revision || quote.Level != item.Level ||
            item.Level >= item.Rank)
            return null;
        // Kind 7 or above selects accessory prices. SingleOrDefault throws if more than one row
        // matches.
        var price = catalog.Prices.SingleOrDefault(row =>
            row.Rank == item.Rank && row.Accessory == (item.Kind >= 7) &&
            row.ToLevel == item.Level + 1);
        // The price must list exactly one resource, and its amount must equal the quoted units.
        if (price is not { Affordable: true, Price: { Count: 1 } } ||
            price.Price.GetValueOrDefault(quote.ResourceId) != quote.Units) {
            return null;
        }
        var step = new GearAscensionStep(
            accountId,
            item.GearId,
            quest.QuestId,
            quest.Deadline.Ticks,
            quote);
        // The final Valid check still rejects a step whose balance is below its units or whose
        // account id is out of range.
        return step.Valid ? step : null;
    }

    public static bool Settled(
        GearAscensionStep target,
        GearAscensionReadback before,
        GearAscensionReadback after,
        Quest? quest,
        long? balance) {
        // The level must rise by exactly one and the revision must advance. The balance must drop
        // by exactly the units, so a balance of 50 with 20 units must read 30.
        return target.Quote is { } quote &&
               before.GearId == target.GearId && after.GearId == target.GearId &&
               before.Rank == after.Rank && before.Kind == after.Kind &&
               before.Quote == quote && after.Level == quote.Level + 1 &&
               after.Revision > quote.Revision &&
               balance == quote.Balance - quote.Units &&
               quest is { Count: 1, Complete: true } &&
               quest.QuestId == target.QuestId &&
               quest.Deadline.Ticks == target.Deadline;
    }

    public sealed record Quest(int QuestId, DateTime Deadline, long Count, bool Complete);
}
