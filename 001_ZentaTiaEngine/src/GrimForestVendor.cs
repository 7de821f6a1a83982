/*
 * Picks one vendor offer from a game-state sample, submits its purchase, then polls fresh samples
 * until the change shows up. Purchase selects a target from the initial sample, selects again from
 * a new observation, and only proceeds if both picks agree. Before submitting, it records a hold
 * holding the pre-purchase balance. Later polls, or later Read calls, drop the hold once the
 * balance has fallen by the price and the offer's purchase count has risen by one. While an item
 * is held, Select skips it, and holds can be saved and restored between runs.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static class GrimForestVendor
{
    public enum PurchaseOutcome { Refused, Purchased, Uncertain }
    /// <summary>
    /// Dispatched has the same value as Submitted, so a submit callback returning either counts as
    /// sent.
    /// </summary>
    public enum Submission { Refused, Submitted, Unknown, Dispatched = Submitted }

    /// <summary>
    /// AccountId, ProcessStartTicks, Rotation and DifficultyId form the scope that holds and scope
    /// checks compare; Balances maps currency id to amount.
    /// </summary>
    public sealed record Sample(
        long AccountId,
        long ProcessStartTicks,
        long Rotation,
        int DifficultyId,
        GrimForestVendorObservation Vendor,
        IReadOnlyDictionary<int, long> Balances);

    public sealed class PurchaseHolds
    {
        /// <summary>
        /// The value is the offer as it was targeted plus the balance before submission, which
        /// later evidence is measured against.
        /// </summary>
        private readonly Dictionary<(long Account, long Start, long Rotation, int Difficulty, int Item), (GrimForestVendorOffer Offer, long Balance)>
            pending = [];

        internal IReadOnlySet<int> Read(Sample sample)
        {
            var scope = (sample.AccountId, sample.ProcessStartTicks, sample.Rotation, sample.DifficultyId);
            var items = new HashSet<int>();
            // Iterates over a copy because matching entries are removed inside the loop, and
            // removing from a Dictionary while enumerating it throws.
            foreach (var entry in pending.ToArray())
            {
                if ((entry.Key.Account, entry.Key.Start, entry.Key.Rotation, entry.Key.Difficulty) != scope) continue;
                // A hold confirmed by this sample is dropped; otherwise its item is reported as
                // held, and holds from other scopes are neither touched nor reported.
                if (HasPurchaseEvidence(sample, entry.Value.Offer, entry.Value.Balance)) pending.Remove(entry.Key);
                else items.Add(entry.Key.Item);
            }
            return items;
        }

        /// <summary>
        /// Add throws on a duplicate key; Purchase reaches this only for an item Select did not see
        /// as held in the same sample.
        /// </summary>
        internal void Set(Sample sample, GrimForestVendorOffer offer, long balance) =>
            pending.Add(Key(sample, offer), (offer, balance));

        internal void Clear(Sample sample, GrimForestVendorOffer offer) => pending.Remove(Key(sample, offer));

        /// <summary>One hold as a ledger keeps it between runs: its scope, offer and balance.</summary>
        public sealed record Hold(long Account, long Start, long Rotation, int Difficulty, GrimForestVendorOffer Offer, long Balance);

        public Hold[] Saved => [.. pending.Select(entry => new Hold(entry.Key.Account, entry.Key.Start,
            entry.Key.Rotation, entry.Key.Difficulty, entry.Value.Offer, entry.Value.Balance))];

        public void Restore(IEnumerable<Hold> holds)
        {
            // Indexer assignment overwrites, so a duplicate or already-pending hold keeps the last
            // value instead of throwing.
            foreach (var hold in holds)
                pending[(hold.Account, hold.Start, hold.Rotation, hold.Difficulty, hold.Offer.ItemId)] = (hold.Offer, hold.Balance);
        }

        private static (long, long, long, int, int) Key(Sample sample, GrimForestVendorOffer offer) =>
            (sample.AccountId, sample.ProcessStartTicks, sample.Rotation, sample.DifficultyId, offer.ItemId);
    }

    public static PurchaseOutcome Purchase(
        Sample initial,
        PurchaseHolds holds,
        Func<Sample?> observe,
        Func<Sample, GrimForestVendorOffer, Submission> submit,
        Func<bool> cancelled,
        Action delay,
        bool goldEnabled = true,
        bool coinsEnabled = true)
    {
        // These checks refuse before any observation or hold is made: positive account and start
        // ticks, non-negative rotation, not cancelled, offers present.
        if (initial.AccountId <= 0 || initial.ProcessStartTicks <= 0 || initial.Rotation < 0 ||
            cancelled() || initial.Vendor.Offers is not { } offers)
            return PurchaseOutcome.Refused;

        var target = Select(initial.DifficultyId, offers, initial.Balances, holds.Read(initial), goldEnabled, coinsEnabled);
        if (target is not { Price: { } target_price } || !MatchesDetails(initial.Vendor, target)) return PurchaseOutcome.Refused;

        var before = observe();
        if (before is null || !SameScope(initial, before)) return PurchaseOutcome.Refused;
        // Record equality compares every offer field, so any change between the two samples
        // refuses the purchase.
        if (before.Vendor.Offers is not { } confirmedOffers ||
            Select(before.DifficultyId, confirmedOffers, before.Balances, holds.Read(before), goldEnabled, coinsEnabled) != target ||
            !MatchesDetails(before.Vendor, target) ||
            cancelled())
            return PurchaseOutcome.Refused;

        // Select's eligibility check already required this currency in before.Balances, so the
        // lookup finds it.
        var balance = before.Balances[target_price.CurrencyId];
        // The hold is set before submitting, so an Uncertain outcome leaves the item excluded from
        // selection until evidence appears.
        holds.Set(before, target, balance);
        var submission = submit(before, target);
        // Only Refused clears the hold; Submitted or Unknown keep it through polling.
        if (submission == Submission.Refused)
        {
            holds.Clear(before, target);
            return PurchaseOutcome.Refused;
        }

        // At most six observations with five delays between them; cancellation ends the loop and
        // returns Uncertain with the hold kept.
        for (var attempt = 0; attempt < 6 && !cancelled(); attempt++)
        {
            var after = observe();
            if (after is not null && SameScope(before, after) && HasPurchaseEvidence(after, target, balance))
            {
                holds.Clear(before, target);
                return PurchaseOutcome.Purchased;
            }

            if (attempt < 5) delay();
        }

        return PurchaseOutcome.Uncertain;
    }

    /// <summary>
    /// For example, a balance of 500 and a price of 120 must read 380. There must be exactly one
    /// offer with the item id, its identity fields must be unchanged, and its count must be one
    /// higher. A chest must also be marked purchased, while a curio need not be.
    /// </summary>
    private static bool HasPurchaseEvidence(Sample after, GrimForestVendorOffer target, long balance) =>
        target.Price is { } price &&
        after.Vendor is { Chest: null, Curio: null, Offers: { } afterOffers } &&
        after.Balances.TryGetValue(price.CurrencyId, out var afterBalance) &&
        afterBalance == balance - price.Amount &&
        afterOffers.Where(offer => offer.ItemId == target.ItemId).ToArray() is [var current] &&
        current.DifficultyId == target.DifficultyId &&
        current.ItemType == target.ItemType &&
        current.ChestTier == target.ChestTier &&
        current.BlackMarketItemId == target.BlackMarketItemId &&
        current.PurchaseCount == target.PurchaseCount + 1 &&
        (target.ItemType == GrimForestVendorItemType.Curio || current.Purchased);

    private static bool SameScope(Sample expected, Sample actual) =>
        expected.AccountId == actual.AccountId &&
        expected.ProcessStartTicks == actual.ProcessStartTicks &&
        expected.Rotation == actual.Rotation &&
        expected.DifficultyId == actual.DifficultyId;

    /// <summary>
    /// An offer matches only if its own kind of detail equals it and the other kind is null; any
    /// other item type never matches.
    /// </summary>
    private static bool MatchesDetails(GrimForestVendorObservation vendor, GrimForestVendorOffer offer)
    {
        var details = new GrimForestVendorDetails(offer.ItemId, offer.DifficultyId, offer.ChestTier, offer.Price);
        return offer.ItemType switch
        {
            GrimForestVendorItemType.Chest => vendor.Curio is null && vendor.Chest == details,
            GrimForestVendorItemType.Curio => vendor.Chest is null && vendor.Curio == details,
            _ => false,
        };
    }

    /// <summary>
    /// Only difficulties 1 and 2 map to currencies. Any offer of another difficulty, a non-positive
    /// item id or a repeated id refuses the whole list.
    /// </summary>
    public static GrimForestVendorOffer? Select(int difficultyId, IReadOnlyList<GrimForestVendorOffer> offers, IReadOnlyDictionary<int, long> balances, IReadOnlySet<int> heldItems, bool goldEnabled = true, bool coinsEnabled = true)
    {
        var (coins, goldCurrency) = difficultyId switch
        {
            1 => (10101, 10102),
            2 => (10201, 10202),
            _ => (0, 0),
        };

        // The client's purchase callback finds one offer, so the purchase RPCs do too.
        if (coins == 0 || offers.Any(offer => offer.DifficultyId != difficultyId || offer.ItemId <= 0) || offers.Select(offer => offer.ItemId).Distinct().Count() != offers.Count) return null;
        var chests = offers.Where(offer => offer.ItemType == GrimForestVendorItemType.Chest)
            .OrderByDescending(offer => offer.ChestTier)
            .ToArray();
        // This needs chest tiers to be exactly 2, 1, 0 after sorting. It takes the highest-tier
        // unpurchased chest; if tier 2 is bought, tier 1 is tried. If that chest fails its checks,
        // selection falls to curios, not the next chest.
        if (goldEnabled && chests.Select(offer => offer.ChestTier).SequenceEqual([2, 1, 0]) &&
            chests.FirstOrDefault(offer => !offer.Purchased) is { } first &&
            first.PurchaseLimit == 1 && first.PurchaseCount == 0 &&
            Eligible(first, goldCurrency))
            return first;

        // Curios are tried in list order, and the first eligible one wins.
        return coinsEnabled
            ? offers.FirstOrDefault(offer => offer.ItemType == GrimForestVendorItemType.Curio && Eligible(offer, coins))
            : null;

        // A balance equal to the price is enough.
        bool Eligible(GrimForestVendorOffer offer, int currency) =>
            !heldItems.Contains(offer.ItemId) && !offer.Locked && !offer.Purchased && !offer.FullyUpgraded &&
            offer.PurchaseCount >= 0 && offer.PurchaseLimit > offer.PurchaseCount &&
            offer.Price is { Amount: > 0 } price && price.CurrencyId == currency &&
            balances.TryGetValue(currency, out var balance) && balance >= price.Amount;
    }
}
