using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

public sealed record GlyphGear(
    int Id,
    int Revision,
    int Rank,
    IReadOnlyList<(int StatId, bool Active)> UnenchantedSubstats);

/// <summary>
/// Reads Glyph catalog, stock and wallet data through IReadMemory. Each public method builds its
/// own SampleGuard over that memory and checks the build digest and account ID before any Glyph
/// read. It calls Verify on the guard after all reads and before returning.
/// </summary>
public sealed class GlyphCatalogReader
{
    private readonly IReadMemory _memory;

    public GlyphCatalogReader(IReadMemory memory) => _memory = memory;

    /// <summary>
    /// Returns stock counts for 54 material IDs, 9 families times ranks 1-6, keyed by ID, and a
    /// material with no inventory row maps to 0. Only one digest passes here, while Read and
    /// ReadWallet accept two.
    /// </summary>
    public IReadOnlyDictionary<int, int> ReadStandardStock(
        long slot,
        string digest,
        long accountId)
    {
        if (digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("Glyph inventory requires the admitted build.");
        var sample = new SampleGuard(_memory);
        // The account is re-read through the same guard and compared with the caller's accountId,
        // so data from a different account throws instead of being returned.
        var account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
            throw new IOException("The Glyph inventory account changed.");
        var inventory = Inventory(sample, slot, digest);
        var rows = new Dictionary<int, int>();
        for (var family = 0; family < 9; family++)
            for (var rank = 1; rank <= 6; rank++)
            {
                // For example, family 2 and rank 3 give 7000 + 20 + 3 = 7023. Family 0 and rank 1
                // give 7001, and family 8 and rank 6 give 7086. Because rank stays below 10, IDs
                // never collide, so Add cannot throw.
                var material = 7000 + 10 * family + rank;
                rows.Add(material, ReadStock(
                    sample,
                    inventory.GetValueOrDefault(material)).Count);
            }
        // Verify runs after the last read and before the dictionary is returned.
        sample.Verify();
        return rows;
    }

    /// <summary>
    /// Builds one entry per offer in the static catalog list, joins it with the account's stock for
    /// that material, and returns the entries sorted by material ID. Offers in 7301-7309 and offers
    /// without power-up data are skipped. Any other malformed or repeated offer throws.
    /// </summary>
    public IReadOnlyList<GlyphCatalogEntry> Read(
        long slot,
        long gameBase,
        string digest,
        long accountId)
    {
        if (digest != "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106"
            && digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("Glyph catalog requires the admitted build.");
        var sample = new SampleGuard(_memory);
        var account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
            throw new IOException("The Glyph catalog account changed.");
        var sharedConfiguration = PveStageMemory.StaticData(sample, gameBase, digest);
        var typeData = Walk.Typed(sample, sharedConfiguration + 80, "StaticBlackMarketData");
        var catalog = Walk.Typed(sample, typeData + 16, "List`1");
        var (items, count) = Walk.ListOf(sample, catalog, 8192);
        var inventory = Inventory(sample, slot, digest);
        var rows = new Dictionary<int, GlyphCatalogEntry>();
        for (var index = 0; index < count; index++)
        {
            // The element at index i is read from items + 32 + 8 * i, so index 3 is at items + 56.
            var offer = Walk.Typed(sample, items + 32 + 8L * index, "BlackMarketItem");
            var materialId = Walk.Int32(sample, offer + 16);
            // Material IDs 7301-7309 are not plain Glyph rows.
            if (materialId is >= 7301 and <= 7309)
                continue;
            var power = Walk.Int64(sample, offer + 120);
            // A zero pointer means the offer has no power-up data, so the offer is skipped rather
            // than treated as an error.
            if (power == 0)
                continue;
            power = Walk.TypedObject(sample, power, "PowerUpData");
            var rank = Walk.Int32(sample, power + 16);
            var stat = Walk.Int32(sample, power + 20);
            var exclusive = SemanticWalk.Bool(sample, power + 24);
            // The roll bounds are raw 64-bit patterns reinterpreted as doubles, which is why both
            // are checked with IsFinite below.
            var minimum = BitConverter.Int64BitsToDouble(Walk.Int64(sample, power + 32));
            var maximum = BitConverter.Int64BitsToDouble(Walk.Int64(sample, power + 40));
            var prices = PveStageMemory.ResourceAmounts(sample, power + 64);
            // An entry is kept only with a positive material and stat, rank 1-6, a finite range
            // with 0 < minimum <= maximum, and exactly one price, in resource type 2 with a
            // positive amount. The message lists every price found.
            if (materialId <= 0 || rank is < 1 or > 6 || stat <= 0 ||
                !double.IsFinite(minimum) || !double.IsFinite(maximum) ||
                minimum <= 0 || maximum < minimum || prices.Count != 1 ||
                prices.GetValueOrDefault(2) <= 0)
                throw new IOException(
                    $"Glyph {materialId} has invalid rank {rank}, stat {stat}, roll {minimum:R}–{maximum:R}, or price {
                        string.Join(", ", prices.Select(
                            row => $"{row.Key}={row.Value}"))}.");
            var stock = ReadStock(sample, inventory.GetValueOrDefault(materialId));
            // TryAdd turns a repeated material ID into an error instead of keeping the first
            // offer.
            if (!rows.TryAdd(materialId, new GlyphCatalogEntry(
                    materialId,
                    rank,
                    stat,
                    exclusive,
                    minimum,
                    maximum,
                    stock.Count,
                    stock.Readable,
                    prices[2])))
                throw new IOException("The Glyph catalog contains a duplicate material ID.");
        }
        sample.Verify();
        return rows.Values.OrderBy(row => row.MaterialId).ToArray();
    }

    /// <summary>
    /// Returns one material's stock and the account's balance of resource type 2, the type catalog
    /// prices must use. The balance is null when no such row exists, and SingleOrDefault throws if
    /// there are two.
    /// </summary>
    public GlyphWallet ReadWallet(
        long slot,
        string digest,
        long accountId,
        int materialId)
    {
        // && binds tighter than ||, so this throws when the digest matches neither value, or when
        // materialId is not positive whatever the digest.
        if (digest != "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106"
            && digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db"
            || materialId <= 0)
            throw new IOException("The Glyph wallet target is unavailable.");
        var sample = new SampleGuard(_memory);
        var account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
            throw new IOException("The Glyph wallet account changed.");
        var (stock, readable) = ReadStock(
            sample,
            Inventory(sample, slot, digest).GetValueOrDefault(materialId));
        var gold = account.ResourceBalances.SingleOrDefault(
            row => row.ResourceTypeId == 2)?.Amount;
        sample.Verify();
        return new GlyphWallet(stock, gold, readable);
    }

    private static Dictionary<int, long> Inventory(
        IReadMemory sample,
        long slot,
        string digest)
    {
        var app = Walk.ResolveApp(sample, slot).Item2;
        var wrapper = Walk.UserWrapper(sample, app, digest);
        var value = Walk.Typed(sample, wrapper + 56, "BlackMarketWrapper");
        var data = Walk.Pointer(sample, value + 24);
        var type = Walk.ClassOf(sample, data);
        // Either class name is accepted; its entries are then read from data + 16.
        if (type is not ("UserBlackMarketData" or "UpdatableBlackMarketData"))
            throw new IOException("The Glyph inventory class changed.");
        return PveStageMemory.ObjectEntries(sample, data + 16, 4096);
    }

    /// <summary>
    /// Readable is true only when the box's pointer at offset 24 leads to a list with at least one
    /// item. A positive count can therefore come with Readable false.
    /// </summary>
    private static (int Count, bool Readable) ReadStock(
        IReadMemory sample,
        long pointer)
    {
        // A material without an inventory row has no stock.
        if (pointer == 0)
            return (0, false);
        var box = Walk.TypedObject(sample, pointer, "BmiBox");
        var count = Walk.Int32(sample, box + 16);
        var values = Walk.Int64(sample, box + 24);
        // A negative count fails the whole call instead of being clamped to zero.
        if (count < 0)
            throw new IOException("The Glyph inventory contains a negative balance.");
        return (
            count,
            values != 0 &&
            Walk.ListOf(sample, Walk.TypedObject(sample, values, "List`1"), 4096).Item2 > 0);
    }

}

public sealed record GrimForestOwnedCard(int Id, int Rank);

public sealed record GrimForestCardOffer(
    int Id,
    int? Rank,
    int? Rarity,
    IReadOnlyList<int> StatIds);

/// <summary>
/// Pairs a difficulty and level with the owned cards and the cards on offer. An offer's Rank and
/// Rarity may be null.
/// </summary>
public sealed record GrimForestCardProgress(
    int DifficultyId,
    int Level,
    IReadOnlyList<GrimForestOwnedCard> OwnedCards,
    IReadOnlyList<GrimForestCardOffer> Offers);
