/*
 * Immutable record of one offer: ids, flags, purchase count and limit, optional chest tier, price.
 */
namespace ZentaTia.GameRead;

public sealed record GrimForestVendorOffer(
    int ItemId,
    int BlackMarketItemId,
    int DifficultyId,
    int ItemType,
    bool Locked,
    bool Purchased,
    bool FullyUpgraded,
    int PurchaseCount,
    int PurchaseLimit,
    int? ChestTier,
    GrimForestVendorPrice Price);
