/*
 * Groups hard-coded numeric offsets and a digest string for one specific build layout.
 */
namespace ZentaTia.GameRead;

internal static class RaidBuildLayout
{
    /// <summary>
    /// Kept beside the offsets so they travel as one matched set.
    /// </summary>
    internal const string Digest =
        "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
    /// <summary>
    /// Values are hexadecimal; the small ones read as field offsets, while the two large Slot
    /// values are far beyond any field range.
    /// </summary>
    internal const int UserWrapper = 0x1F8;
    internal const int ServerTime = 0xD8;
    internal const int TimeTicks = 0x210;
    internal const int SharedModelManagerSlot = 0x52235D0;
    internal const int ArtifactStorageResolverSlot = 0x51E57F8;
    internal const int PveCurrentStage = 0x158;
    internal const int PrizeArtifacts = 0xB8;
    internal const int PrizeResources = 0x70;
    internal const int PrizeBlackMarketItems = 0xA0;
    internal const int PrizeFoggyForestPrizes = 0x140;
}
