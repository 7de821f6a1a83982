/*
 * Reads PvE stage data from game memory. It covers static stage regions and the user's per-stage
 * stats objects, both keyed by int id, plus the result counters and stars inside one stats object
 * and resource price maps. Each dictionary is fetched as raw entry bytes and decoded at fixed
 * offsets within a fixed stride, skipping entries whose leading int is negative. Duplicate ids or
 * values outside the accepted ranges throw IOException instead of yielding partial data.
 */
using System.Buffers.Binary;
namespace ZentaTia.GameRead;

internal readonly record struct PveStageStats(bool Passed, int Wins, int Defeats, int Draws, int Stars);

internal static class PveStageMemory
{
    internal const string Digest = "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106";
    /// <summary>
    /// Takes the stage data object at offset 72 of the checked static data and reads the dictionary
    /// at its offset 112, capped at 256 entries.
    /// </summary>
    internal static Dictionary<int, long> Regions(IReadMemory sample, long gameBase, string? digest = null) =>
        ObjectEntries(sample, Walk.Typed(sample, StaticData(sample, gameBase, digest) + 72, "StaticStageData") + 112, 256);
    internal static long StaticData(IReadMemory sample, long gameBase, string? digest = null)
    {
        var model = Walk.SharedModelStatics(sample, gameBase, digest);
        var data = Walk.Pointer(sample, model + 8);
        var klass = Walk.ClassOf(sample, data);
        return klass is "StaticData" or "ClientStaticData" ? data : throw new IOException("PvE static data class mismatch.");
    }
    /// <summary>
    /// Walks app, user wrapper, stage wrapper and updatable stage data, then reads up to 8192
    /// id-to-object entries.
    /// </summary>
    internal static Dictionary<int, long> StageStats(IReadMemory sample, long slot, string? digest = null)
    {
        var app = Walk.ResolveApp(sample, slot).Game;
        var user = Walk.UserWrapper(sample, app, digest);
        var stage = Walk.Typed(sample, user + 64, "StageWrapper");
        var updatable = Walk.Typed(sample, stage + 48, "UpdatableUserStageData");
        return ObjectEntries(sample, updatable + 24, 8192);
    }
    internal static PveStageStats Counters(IReadMemory sample, long stats)
    {
        // A zero address means the stage has no stats, so every flag and counter is false or zero.
        if (stats == 0) return default;
        Walk.TypedObject(sample, stats, "StageStats");
        var dictionary = Walk.Int64(sample, stats + 40);
        // Entries use a 16-byte stride with the key at offset 8 and the value at 12. A null
        // dictionary gives no entries, so Wins, Defeats and Draws stay zero.
        var entries = dictionary == 0 ? [] : Entries(sample, Walk.TypedObject(sample, dictionary, "Dictionary`2"), 8, 16);
        var counters = new Dictionary<int, int>();
        for (var offset = 0; offset < entries.Length; offset += 16)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(entries.AsSpan(offset)) < 0) continue;
            var kind = BinaryPrimitives.ReadInt32LittleEndian(entries.AsSpan(offset + 8));
            var value = BinaryPrimitives.ReadInt32LittleEndian(entries.AsSpan(offset + 12));
            // Only kinds 1 to 3 are allowed. For example, entries {1:4, 3:1} give Wins 4, Defeats
            // 0 and Draws 1.
            if (kind is < 1 or > 3 || value < 0 || !counters.TryAdd(kind, value)) throw new IOException("Invalid PvE result counter.");
        }
        // Stars outside 0 to 3 are reported as 0 rather than rejected.
        var last = Walk.Int32(sample, stats + 36);
        return new(SemanticWalk.Bool(sample, stats + 16), counters.GetValueOrDefault(1), counters.GetValueOrDefault(2), counters.GetValueOrDefault(3),
            last is >= 0 and <= 3 ? last : 0);
    }
    internal static Dictionary<int, int> ResourceAmounts(IReadMemory sample, long field)
    {
        var resources = Walk.Int64(sample, field);
        if (resources == 0) return [];
        var dictionary = Walk.Typed(sample, Walk.TypedObject(sample, resources, "Resources") + 16, "Dictionary`2");
        // At most 32 entries, 24 bytes each: key at offset 8, double amount at 16.
        Span<byte> raw = Entries(sample, dictionary, 32, 24);
        var values = new Dictionary<int, int>();
        for (var offset = 0; offset < raw.Length; offset += 24)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(raw[offset..]) < 0) continue;
            var id = BinaryPrimitives.ReadInt32LittleEndian(raw[(offset + 8)..]);
            var amount = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(raw[(offset + 16)..]));
            // Amounts must be whole, finite and within int range. For example, 150.0 becomes 150,
            // while 150.5, NaN, -1 or 3e9 throw.
            if (id <= 0 || !double.IsFinite(amount) || amount < 0 || amount > int.MaxValue || amount != Math.Truncate(amount) || !values.TryAdd(id, (int)amount))
                throw new IOException($"Invalid PvE price for resource {id}.");
        }
        return values;
    }
    internal static Dictionary<int, long> ObjectEntries(IReadMemory sample, long field, int limit)
    {
        Span<byte> raw = Entries(sample, Walk.Typed(sample, field, "Dictionary`2"), limit, 24);
        var values = new Dictionary<int, long>();
        for (var offset = 0; offset < raw.Length; offset += 24)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(raw[offset..]) < 0) continue;
            var id = BinaryPrimitives.ReadInt32LittleEndian(raw[(offset + 8)..]);
            var value = BinaryPrimitives.ReadInt64LittleEndian(raw[(offset + 16)..]);
            // Unlike Counters, any key value is accepted here; only a repeated key throws.
            if (!values.TryAdd(id, value)) throw new IOException($"Duplicate PvE dictionary entry {id}.");
        }
        return values;
    }
    private static byte[] Entries(IReadMemory sample, long dictionary, int limit, int stride)
    {
        // Gets the entry array and count, bounded by limit, and returns the raw bytes of those
        // entries at the given stride.
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, limit);
        return SemanticWalk.EntryBytes(sample, entries, count, stride);
    }
}
