/*
 * Runs one sale pass over gear reported through the caller's step delegate: inspect, classify
 * every item with the sell rules, submit the selectable ids, then re-inspect until the silver
 * balance and an empty item list confirm the sale. The delegate is called with a verb ("inspect",
 * "sell" or "acknowledge") and storage and inbox id arrays, and each reply's account id is checked
 * against accountId. validateIdentity runs before the first inspection, before selling and before
 * every reconciliation inspection. Receipts that don't match, and reconciliations that don't
 * settle, throw ChannelException instead of selling again. After a confirmed sale, optional quest
 * progress is read and any credit is only logged.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

/// Exact post-action sale contract for executor-owned item lists. Unknown,
/// stale, locked, activated, equipped, set, pet, or malformed observations are
/// reported with separate outcomes instead of being guessed.
public static class PostFightGearSell
{
    public const int MaxBatchCount = 128;
    internal const int InspectBatchCount = 64;
    /// <summary>
    /// Twice MaxBatchCount, so 256.
    /// </summary>
    internal const int MaxPendingCount = MaxBatchCount * 2;

    /// <param name="accountId">Account whose screened identity is authoritative.</param>
    public static RunSummary Run(
        long accountId,
        RslXtenderSellRules rules,
        Func<string, int[], int[], Observation> step,
        Action validateIdentity,
        Action delay,
        Action<string>? log = null,
        bool inspectOnly = false,
        int observationAttempts = 20,
        Func<bool>? shouldPause = null,
        Func<GearSaleObjective.Progress?>? readAdvancedQuest = null,
        int initialInspectAttempts = 1)
    {
        // Preconditions: a positive account and at least one attempt for each retry budget;
        // otherwise ArgumentOutOfRangeException is thrown before any step call.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(accountId, 0L);
        ArgumentOutOfRangeException.ThrowIfLessThan(observationAttempts, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(initialInspectAttempts, 1);
        var observation = Inspect();
        // The sell action returns after opening its overlay. From a path that
        // just slid that overlay away, its first download can still be drawing;
        // a settled immediate reply distinguishes that from an empty tab.
        for (int attempt = 1; observation.Items.Count == 0 && attempt < initialInspectAttempts;
             attempt++)
        {
            // With the default of 1 this body never runs; with 3, an empty first reply gets up to
            // two more delayed inspections.
            delay();
            observation = Inspect();
        }
        // An empty list returns "no-gear" without acknowledging and without logging a summary.
        if (observation.Items.Count == 0)
        {
            return new RunSummary(
                "no-gear", 0, 0, 0, 0L, observation.SilverBalance,
                Array.Empty<ItemOutcome>());
        }
        var outcomes = new List<ItemOutcome>(observation.Items.Count);
        var storageIds = new List<int>();
        var inboxIds = new List<int>();
        // Kept lists collect every addressable item, including those chosen for sale, and are what
        // the acknowledge step receives.
        var keptStorageIds = new List<int>();
        var keptInboxIds = new List<int>();
        foreach (var item in observation.Items)
        {
            // Storage items are addressed by Id and inbox items by InboxItemId, each only when
            // positive; any other location lands in no list.
            if (item.Location == "storage" && item.Id > 0)
                keptStorageIds.Add(item.Id);
            else if (item.Location == "inbox" && item.InboxItemId > 0)
                keptInboxIds.Add(item.InboxItemId);
            var decision = rules.Evaluate(item);
            bool selectable = decision.Sell &&
                ((item.Location == "storage" && item.Id > 0) ||
                 (item.Location == "inbox" && item.InboxItemId > 0));
            // When the rules want a sale but the item has no usable id, "unsupported-location"
            // replaces the rule's reason and the item counts as kept.
            string reason = selectable
                ? decision.Reason
                : decision.Sell ? "unsupported-location" : decision.Reason;
            if (selectable)
            {
                if (item.Location == "inbox") inboxIds.Add(item.InboxItemId);
                else storageIds.Add(item.Id);
            }
            outcomes.Add(new ItemOutcome(
                item.Id, item.InboxItemId, item.Location, item.RankId,
                item.RarityId, item.KindId,
                item.SetKindId, item.RequiredFraction,
                RslXtenderSellRules.FormatSlot(item.KindId),
                RslXtenderSellRules.FormatRarity(item.RarityId),
                RslXtenderSellRules.FormatStat(
                    item.Primary.Kind, item.Primary.Absolute),
                item.Secondaries.Select(s => RslXtenderSellRules.FormatStat(
                    s.Kind, s.Absolute)).ToArray(),
                item.SellPrice, selectable, reason));
        }
        // Sold and kept always add up to outcomes.Count.
        var kept = outcomes.Count(o => !o.Sold);
        var sold = outcomes.Count(o => o.Sold);
        // Inspect-only runs never acknowledge; otherwise, with nothing to sell, every addressable
        // item is acknowledged and the run reports "kept-all".
        if (inspectOnly || sold == 0)
        {
            if (!inspectOnly)
                step("acknowledge", keptStorageIds.ToArray(),
                    keptInboxIds.ToArray());
            var keptSummary = new RunSummary(
                inspectOnly ? "inspected" : "kept-all", outcomes.Count, 0,
                kept, 0L, observation.SilverBalance, outcomes);
            EmitSummary(log, keptSummary);
            return keptSummary;
        }
        // Quest progress is snapshotted only when storage items are submitted, so inbox-only sales
        // never look for quest credit.
        var before = storageIds.Count > 0 ? Poll() : null;
        validateIdentity();
        // The pause check comes after identity validation but before any sell step; the paused
        // summary counts all items as kept and carries no outcomes.
        if (shouldPause?.Invoke() == true)
        {
            var paused = new RunSummary(
                "paused", outcomes.Count, 0, outcomes.Count, 0L,
                observation.SilverBalance, Array.Empty<ItemOutcome>());
            EmitSummary(log, paused);
            return paused;
        }
        // Captured once so the receipt check and every reconciliation use the same arrays in the
        // same order.
        var submittedStorageIds = storageIds.ToArray();
        var submittedInboxIds = inboxIds.ToArray();
        var pre = step("sell", submittedStorageIds, submittedInboxIds);
        // The receipt must echo the account, promise a positive gain and repeat both id sequences
        // in identical order; any mismatch throws without retrying.
        if (pre.AccountId != accountId || pre.ExpectedSilverGain <= 0 ||
            !pre.SubmittedStorageIds.SequenceEqual(submittedStorageIds) ||
            !pre.SubmittedInboxItemIds.SequenceEqual(submittedInboxIds))
        {
            throw new ChannelException(
                "STEP_OUTCOME_AMBIGUOUS",
                "Post-fight gear sale receipt differed from the selected items; reconcile before selling again.",
                false);
        }
        for (int attempt = 0; attempt < observationAttempts; attempt++)
        {
            validateIdentity();
            var reconciled = step("inspect", submittedStorageIds, submittedInboxIds);
            // Any account change mid-reconciliation throws.
            if (reconciled.AccountId != accountId)
            {
                throw new ChannelException(
                    "STEP_OUTCOME_AMBIGUOUS",
                    "Account identity changed during post-fight gear sale reconciliation.",
                    false);
            }
            // Earnings are measured from the receipt's balance, not the first inspection: with
            // 1000 there and 300 expected, an empty list at 1300 confirms, while 1250 keeps
            // polling.
            long earned = reconciled.SilverBalance - pre.SilverBalance;
            if (reconciled.Items.Count == 0 && earned >= pre.ExpectedSilverGain)
            {
                // The kept ids sent here still come from the first inspection.
                step("acknowledge", keptStorageIds.ToArray(), keptInboxIds.ToArray());
                var summary = new RunSummary(
                    "sold", outcomes.Count, sold, kept,
                    earned,
                    reconciled.SilverBalance, outcomes);
                GearSaleObjective.Credit? credit = null;
                // Credit is sought only when a snapshot was taken and its objective was not
                // already complete.
                if (before is not null && !before.Complete)
                {
                    // Up to four reads with a delay after each of the first three; a null read
                    // just waits for the next one.
                    for (int read = 0; read < 4; read++)
                    {
                        var after = Poll();
                        if (after is not null)
                        {
                            credit = GearSaleObjective.Confirm(
                                before, after, submittedStorageIds.Length);
                            // Stops once credit is confirmed, or once quest id, deadline or
                            // collected count has changed, since further reads won't match the
                            // snapshot.
                            if (credit is not null || after.QuestId != before.QuestId ||
                                after.DeadlineUtc != before.DeadlineUtc ||
                                after.Collected != before.Collected) break;
                        }
                        if (read < 3) delay();
                    }
                }
                EmitSummary(log, summary, credit);
                return summary;
            }
            // No delay follows the last attempt; falling out of the loop throws.
            if (attempt + 1 < observationAttempts) delay();
        }
        throw new ChannelException(
            "STEP_OUTCOME_AMBIGUOUS",
            $"Post-fight gear sale did not reconcile after {observationAttempts} inspections; nothing was replayed.",
            false);

        /// <summary>Foreground-composed title progress. Failures never make the
        /// completed sale retry or hide its actual silver reward; the next screened
        /// lifecycle cycle may still observe an incomplete cached objective.</summary>
        GearSaleObjective.Progress? Poll()
        {
            // Returns null when no reader was supplied.
            try { return readAdvancedQuest?.Invoke(); }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ChannelException)
            {
                // Only IO, access and channel failures are swallowed; any other exception
                // propagates out of Run.
                log?.Invoke(
                    $"Advanced gear sale counter unavailable ({ex.Message}).");
                return null;
            }
        }

        Observation Inspect()
        {
            validateIdentity();
            // Empty id arrays request an unfiltered inspection.
            var observed = step("inspect", Array.Empty<int>(), Array.Empty<int>());
            if (observed.AccountId != accountId)
            {
                throw new ChannelException(
                    "CHANNEL_FAULT", "gear_sell inspect returned a different account.", false);
            }
            return observed;
        }
    }

    private static void EmitSummary(
        Action<string>? log, RunSummary summary,
        GearSaleObjective.Credit? credit = null)
    {
        // Without a logger, no summary text is built.
        if (log is null) return;
        // Credit is attached only on the sold path; every other call leaves advancedQuest null.
        log(ActionSummary.Format(new {
            kind = "post-fight-gear",
            state = summary.State,
            examined = summary.Examined,
            sold = summary.Sold,
            kept = summary.Kept,
            silverEarned = summary.SilverEarned,
            silverBalance = summary.SilverBalance,
            advancedQuest = credit,
            items = summary.Items.Select(item => new {
                id = item.Id,
                inboxItemId = item.InboxItemId,
                location = item.Location,
                rankId = item.RankId,
                rarityId = item.RarityId,
                kindId = item.KindId,
                setKindId = item.SetKindId,
                requiredFraction = item.RequiredFraction,
                slot = item.Slot,
                rarity = item.Rarity,
                primary = item.Primary,
                secondaries = item.Secondaries,
                sellPrice = item.SellPrice,
                sold = item.Sold,
                reason = item.Reason
            })
        }));
    }

    public sealed record GearStat(int Kind, bool Absolute);
    public sealed record GearItem(
        int Id, int Revision, int InboxItemId, string Location,
        int KindId, int RankId, int RarityId, int SetKindId,
        int RequiredFraction,
        int Level, int AscendLevel, bool IsActivated, bool IsEquipped,
        int SellPrice, GearStat Primary, IReadOnlyList<GearStat> Secondaries);
    /// <summary>
    /// The same shape answers every verb; the check on receipts reads only its account, expected
    /// gain and echoed id lists.
    /// </summary>
    public sealed record Observation(string Step, long AccountId,
        long SilverBalance, long ExpectedSilverGain,
        IReadOnlyList<int> SubmittedStorageIds,
        IReadOnlyList<int> SubmittedInboxItemIds, IReadOnlyList<GearItem> Items);
    public sealed record ItemOutcome(int Id, int InboxItemId, string Location,
        int RankId, int RarityId, int KindId, int SetKindId,
        int RequiredFraction, string Slot, string Rarity,
        string Primary, IReadOnlyList<string> Secondaries, int SellPrice,
        bool Sold, string Reason);
    /// <summary>
    /// State is one of "no-gear", "inspected", "kept-all", "paused" or "sold".
    /// </summary>
    public sealed record RunSummary(string State, int Examined, int Sold,
        int Kept, long SilverEarned, long SilverBalance,
        IReadOnlyList<ItemOutcome> Items);
}
