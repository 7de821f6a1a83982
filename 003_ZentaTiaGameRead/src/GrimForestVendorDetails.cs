/*
 * Immutable record of an item's difficulty, optional chest tier and price.
 */
namespace ZentaTia.GameRead;

public sealed record GrimForestVendorDetails(
    int ItemId,
    int DifficultyId,
    int? ChestTier,
    GrimForestVendorPrice Price);
