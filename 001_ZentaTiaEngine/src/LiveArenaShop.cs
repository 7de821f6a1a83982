using System.Text.Json;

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
    /// Buys at most one Live Arena token refill while fewer than <paramref name="limit"/> were bought
    /// in this reset. The quote is journaled as a pending file before the purchase and renamed to
    /// .confirmed once a later quote shows the exact refill. Returns null when the refill is
    /// confirmed, otherwise why nothing (more) was bought; a pending file left by an earlier run
    /// is settled first and holds spending while its evidence is not decisive.
    /// </summary>
    public static string? Refill(string root, long accountId, int limit,
        Func<TagArenaShop.Quote> inspect, Func<TagArenaShop.Quote, TagArenaShop.Quote> purchase,
        Action pause, Action delay, Action<string> log) {
        if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
        if (limit is < 1 or > TagArenaShop.MaxRefills) throw new ArgumentOutOfRangeException(nameof(limit));
        Directory.CreateDirectory(root);
        pause();
        var before = inspect();
        delay();
        foreach (var held in Directory.EnumerateFiles(root, accountId + ".live-shop-*.json")) {
            var stored = JsonSerializer.Deserialize<TagArenaShop.Quote>(File.ReadAllText(held), ActivityJson.StrictCamelCase)
                ?? throw new IOException($"{Unverified}: {Path.GetFileName(held)} is unreadable; evidence is retained.");
            if (Confirmed(stored, before)) Complete(held, stored, log);
            // An untouched quote or a later reset shows the held purchase never ran or belongs to a past day.
            else if (stored == before || stored.ResetId != before.ResetId) File.Move(held, held + ".released");
            else return $"{Unverified}: the held purchase of reset {stored.ResetId}, tier {stored.Purchased} has no decisive quote evidence; spending stays held.";
        }
        if (before.Tokens != 0) return $"LIVE_ARENA_SHOP_TOKENS_HELD: {before.Tokens} tokens remain; a refill is bought only with none.";
        if (before.Purchased >= limit) return $"LIVE_ARENA_SHOP_LIMIT_REACHED: {before.Purchased} of at most {limit} gem refills were bought in this reset.";
        if (before.Gems < before.Price) return $"LIVE_ARENA_SHOP_GEMS_INSUFFICIENT: {before.Gems} gems cannot cover the {before.Price}-gem refill.";
        var path = Path.Combine(root, $"{accountId}.live-shop-{before.ResetId}-{before.Purchased}.json");
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            file.Write(JsonSerializer.SerializeToUtf8Bytes(before, ActivityJson.StrictCamelCase));
            file.Flush(true);
        }
        pause();
        var after = purchase(before);
        delay();
        // The purchase reply itself may predate the debit, so a few fresh quotes may confirm it.
        for (var check = 0; check < 4 && !Confirmed(before, after); check++) {
            pause();
            after = inspect();
            delay();
        }
        if (!Confirmed(before, after))
            return $"{Unverified}: the quote after the {before.Price}-gem purchase does not show exactly one refill; the reservation stays held.";
        Complete(path, before, log);
        return null;
    }
    /// <summary>
    /// The log line is written only after the move succeeds, so a failed rename never records a
    /// refill.
    /// </summary>
    private static void Complete(string path, TagArenaShop.Quote before, Action<string> log) {
        File.Move(path, path + ".confirmed");
        log(ActionSummary.Format(new { kind = "live-arena-shop-refill", gems = before.Price, tokens = RefillTokens, resetId = before.ResetId }));
    }
}
