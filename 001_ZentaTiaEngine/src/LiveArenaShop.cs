namespace ZentaTia.Engine;
internal static class LiveArenaShop {
    private const int RefillTokens = 5;
    private const string Unverified = "LIVE_ARENA_SHOP_PURCHASE_UNVERIFIED";
    /// <summary>
    /// Example: with 500 gems and a price of 150, the after quote must show 350 gems, the same
    /// offer and reset, one more purchase, and exactly 5 tokens.
    /// </summary>
    private static bool Confirmed(TagArenaShop.Quote before, TagArenaShop.Quote after)
        => after.OfferId == before.OfferId
            && after.ResetId == before.ResetId
            && after.Purchased == before.Purchased + 1
            && after.Tokens == RefillTokens
            && after.Gems == before.Gems - before.Price;
    /// <summary>
    /// The log line is written only after the move succeeds, so a failed rename never records a
    /// refill.
    /// </summary>
    private static void Complete(string path, TagArenaShop.Quote before, Action<string> log) {
        File.Move(path, path + ".confirmed");
        log(ActionSummary.Format(new { kind = "live-arena-shop-refill", gems = before.Price, tokens = RefillTokens, resetId = before.ResetId }));
    }
}
