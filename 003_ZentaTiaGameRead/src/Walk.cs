/*
 * Walks another process's object graph through an IReadMemory reader, following 64-bit pointers
 * and checking each object's class name before relying on it. Every pointer read goes through
 * Validate. Class names come from a metadata string whose address sits at offset 16 of a class
 * pointer, optionally cached per reader. ResolveApp, UserWrapper and SharedModelStatics build on
 * these helpers to reach the app model objects, and every failed check surfaces as an IOException.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text;

namespace ZentaTia.GameRead;

public sealed record RaidTeamPresets(IReadOnlyList<RaidTeamPreset> Teams, IReadOnlyList<int> CurrentHeroIds, IReadOnlyDictionary<int, int> HeroTypes);

public sealed record SquadGearValidation(int Champions, int Items, IReadOnlyList<string> Issues, IReadOnlyDictionary<int, int> HeroTypes);

internal static class Walk
{
    /// <summary>
    /// Caps the shared cache at 8192 entries; later names are still read, just no longer stored.
    /// </summary>
    private const int ClassNameCacheLimit = 8192;
    internal const string Raid1200Sha256 = "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
    internal const string InvalidPointerMessage = "Invalid candidate pointer.";
    /// <summary>
    /// Picks one of two fixed offsets from gameBase by comparing the digest with Raid1200Sha256,
    /// confirms the class name there, then reads the pointer at offset 184 of that class.
    /// </summary>
    internal static long SharedModelStatics(IReadMemory memory, long gameBase, string digest)
    {
        var klass = Pointer(memory, gameBase + (digest == Raid1200Sha256 ? 86128080 : 83666008));
        if (ClassName(memory, klass) != "SharedModelManager")
            throw new IOException("SharedModelManager class mismatch.");
        return Pointer(memory, klass + 184);
    }
    /// <summary>
    /// A matching digest tries only offset 504. Otherwise each candidate offset is tried, and
    /// exactly one distinct UserWrapper must result, so two fields pointing to the same object
    /// count once. A non-null, non-matching digest leaves out 504.
    /// </summary>
    internal static long UserWrapper(IReadMemory memory, long app, string? gameAssemblyDigest = null)
    {
        if (gameAssemblyDigest == Raid1200Sha256) return Typed(memory, app + 504, "UserWrapper");
        var distinct = new HashSet<long>();
        foreach (var offset in gameAssemblyDigest is null ? stackalloc long[] { 464, 472, 504 } : stackalloc long[] { 464, 472 })
        {
            try { distinct.Add(Typed(memory, app + offset, "UserWrapper")); }
            catch (IOException) { }
        }
        // Zero hits or two differing wrappers both fail here rather than picking one.
        if (distinct.Count != 1) throw new IOException($"AppModel UserWrapper layout unresolved: expected one typed wrapper, found {distinct.Count}.");
        return distinct.Single();
    }
    internal static void Validate(long value)
    {
        // Rejects values below 0x10000, at or above 0x0000800000000000, or not 8-byte aligned;
        // 0x10004, for example, fails only the alignment test.
        if (value < 0x10000 || value >= 0x0000800000000000 || (value & 7) != 0) throw new IOException(InvalidPointerMessage);
    }
    internal static long Pointer(IReadMemory m, long address) { var value = Int64(m, address); Validate(value); return value; }
    internal static long Int64(IReadMemory m, long address) => m.ReadInt64(address);
    internal static int Int32(IReadMemory m, long address) => m.ReadInt32(address);
    internal static long KlassOf(IReadMemory m, long obj) => Pointer(m, obj);
    internal static string ClassName(IReadMemory m, long klass)
    {
        var cache = (m as IClassNameCachedMemory)?.ClassNameCache;
        if (cache is not null && cache.TryGetValue(klass, out var cached)) return cached;
        var value = CString(m, Int64(m, klass + 16));
        // Only non-empty printable-ASCII names up to 127 characters are cached, so a garbled read
        // is not remembered for later lookups.
        if (cache is not null && cache.Count < ClassNameCacheLimit && IsCacheableClassName(value)) cache.TryAdd(klass, value);
        return value;
    }
    private static bool IsCacheableClassName(string name)
    {
        if (name.Length is 0 or > 127) return false;
        foreach (var c in name) if (c < 32 || c >= 127) return false;
        return true;
    }
    internal static string ClassOf(IReadMemory m, long obj) => ClassName(m, KlassOf(m, obj));
    internal static long Typed(IReadMemory m, long field, string expected)
    {
        var obj = Pointer(m, field);
        var actual = ClassOf(m, obj);
        if (actual != expected) throw new IOException($"Expected {expected}, found {actual}.");
        return obj;
    }
    internal static long TypedObject(IReadMemory m, long obj, string expected)
    {
        var actual = ClassOf(m, obj);
        if (actual != expected) throw new IOException($"Expected {expected}, found {actual}.");
        return obj;
    }
    internal static string CString(IReadMemory m, long address)
    {
        // Same range test as Validate but without alignment, since a string may start at any byte.
        if (address < 0x10000 || address >= 0x0000800000000000) throw new IOException("Invalid metadata string address.");
        Span<byte> buffer = stackalloc byte[128];
        m.ReadInto(address, buffer);
        var end = buffer.IndexOf((byte)0);
        // A name with no terminator in the first 128 bytes is rejected rather than cut short.
        if (end < 0) throw new IOException("Unterminated class metadata name.");
        return Encoding.UTF8.GetString(buffer[..end]);
    }
    internal static string ManagedText(IReadMemory m, long strObj, int minLen, int maxLen)
    {
        // Length is at offset 16 and UTF-16 data starts at 20; a length of 300 needs 600 bytes,
        // over 512, so a pooled array is rented and returned in finally.
        var len = Int32(m, strObj + 16);
        if (len < minLen || len > maxLen) throw new IOException($"Managed string length {len} outside {minLen}..{maxLen}.");
        if (len == 0) return "";
        var byteLength = checked(len * 2);
        if (byteLength <= 512) { Span<byte> inline = stackalloc byte[byteLength]; m.ReadInto(strObj + 20, inline); return Encoding.Unicode.GetString(inline); }
        var borrowed = ArrayPool<byte>.Shared.Rent(byteLength);
        try { Span<byte> buffer = borrowed.AsSpan(0, byteLength); m.ReadInto(strObj + 20, buffer); return Encoding.Unicode.GetString(buffer); }
        finally { ArrayPool<byte>.Shared.Return(borrowed); }
    }
    internal static (long Items, int Count) ListOf(IReadMemory m, long list, int max = int.MaxValue)
    {
        var count = Int32(m, list + 24);
        if (count < 0 || count > max) throw new IOException($"List count {count} outside 0..{max}.");
        // An empty list yields an item pointer of 0 without reading offset 16, so callers must not
        // follow it when Count is 0.
        return (count == 0 ? 0 : Pointer(m, list + 16), count);
    }
    internal static (long App, long Game) ResolveApp(IReadMemory m, long slot)
    {
        // The slot holds a class pointer whose name must be AppModel and whose string at offset 24
        // must be "Client.Model"; its pointer at 88 must be a SingleInstance`1 class, and the
        // typed AppModel object is read at offset 8 past that class's pointer at 184.
        var app = Pointer(m, slot);
        if (ClassName(m, app) != "AppModel" || CString(m, Int64(m, app + 24)) != "Client.Model") throw new IOException("AppModel identity check failed.");
        var bytes = Pointer(m, app + 88);
        if (ClassName(m, bytes) != "SingleInstance`1") throw new IOException("Singleton parent mismatch.");
        var game = Typed(m, Pointer(m, bytes + 184) + 8, "AppModel");
        return (app, game);
    }
}
