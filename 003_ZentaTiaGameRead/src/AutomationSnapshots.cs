/*
 * Immutable records describing one read of the game's shops: the magic shop with its items and
 * their price entries, plus count tallies for the black market and for offers. ShopsSnapshot
 * bundles the three parts, MagicShopObservation holds its items, and each item holds its price
 * entries. The three hand-written records pair a constructor with a Deconstruct in the same order,
 * so they can be built and taken apart like positional records while their properties stay
 * init-only for use with `with`.
 */
using System.Collections.Generic;

namespace ZentaTia.GameRead;

public sealed record ShopPriceEntry(
    int ResourceKey,
    long Amount);

/// <summary>
/// Record equality calls the PriceEntries list's own Equals, which for List&lt;T&gt; and arrays
/// compares by reference, so two items with equal but separate price lists are not equal.
/// </summary>
public sealed record MagicShopItemObservation(
    int Id,
    int TypeId,
    bool IsRare,
    IReadOnlyList<ShopPriceEntry> PriceEntries);

public sealed record MagicShopObservation(
    int SlotCount,
    long LastRefreshTimeUtcTicks,
    int TotalItemCount,
    int PurchasedItemCount,
    IReadOnlyList<MagicShopItemObservation> Items);

public sealed record BlackMarketCounts
{
    public int ItemsCount { get; init; }
    public int GainedCount { get; init; }
    public int SpentCount { get; init; }

    /// <summary>
    /// Values are stored without checks, so zero or negative counts pass through unchanged.
    /// </summary>
    public BlackMarketCounts(int ItemsCount, int GainedCount, int SpentCount)
    {
        this.ItemsCount = ItemsCount;
        this.GainedCount = GainedCount;
        this.SpentCount = SpentCount;
    }

    /// <summary>
    /// Outputs follow constructor order, which allows a tuple-style assignment such as var (items,
    /// gained, spent) = counts.
    /// </summary>
    public void Deconstruct(out int ItemsCount, out int GainedCount, out int SpentCount)
    {
        ItemsCount = this.ItemsCount;
        GainedCount = this.GainedCount;
        SpentCount = this.SpentCount;
    }
}

public sealed record OffersCounts
{
    public int LastOfferId { get; init; }
    public int OpenOfferCount { get; init; }
    public int GiveOfferCount { get; init; }
    public int StaticOfferCount { get; init; }

    public OffersCounts(int LastOfferId, int OpenOfferCount, int GiveOfferCount, int StaticOfferCount)
    {
        this.LastOfferId = LastOfferId;
        this.OpenOfferCount = OpenOfferCount;
        this.GiveOfferCount = GiveOfferCount;
        this.StaticOfferCount = StaticOfferCount;
    }

    public void Deconstruct(out int LastOfferId, out int OpenOfferCount, out int GiveOfferCount, out int StaticOfferCount)
    {
        LastOfferId = this.LastOfferId;
        OpenOfferCount = this.OpenOfferCount;
        GiveOfferCount = this.GiveOfferCount;
        StaticOfferCount = this.StaticOfferCount;
    }
}

public sealed record ShopsSnapshot
{
    public MagicShopObservation MagicShop { get; init; }
    public BlackMarketCounts BlackMarket { get; init; }
    public OffersCounts Offers { get; init; }

    /// <summary>
    /// Each reference is stored as given with no null check, so any part may be null if a caller
    /// passes null.
    /// </summary>
    public ShopsSnapshot(
        MagicShopObservation MagicShop,
        BlackMarketCounts BlackMarket,
        OffersCounts Offers)
    {
        this.MagicShop = MagicShop;
        this.BlackMarket = BlackMarket;
        this.Offers = Offers;
    }

    public void Deconstruct(
        out MagicShopObservation MagicShop,
        out BlackMarketCounts BlackMarket,
        out OffersCounts Offers)
    {
        MagicShop = this.MagicShop;
        BlackMarket = this.BlackMarket;
        Offers = this.Offers;
    }
}
