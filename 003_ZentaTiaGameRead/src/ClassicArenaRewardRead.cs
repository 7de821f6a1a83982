/*
 * Holds models and helpers that read game state from another process's memory.
 * ClassicArenaLevelGate.Decide turns a user level, a static requirement and optional override
 * inputs into an eligibility result, and returns an unknown result when participation or a needed
 * override can't be proven. ClassLocator finds an Il2CppClass address in three steps: it scans
 * memory for the class name as a NUL-bounded string, finds qwords that point at that string, and
 * then checks each candidate's name and namespace. Confirmed hits go into a shared
 * ClassMetadataCache, and misses are remembered only inside that locator. FieldScanner reads an
 * object's raw bytes as 8-byte words, keeps those that look like aligned pointers, and tests each
 * one for a class, property or List`1 shape, skipping candidates that fail with IOException.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Live clock/range facts for the Classic Arena event. Every member is independently nullable:
/// 0x418..0x43F may legitimately be present while the public 0x3B0..0x3B8 DateTimes are all-zero,
/// and a scheduled 0x400 start remains represented by the game rather than guessed here.
/// </summary>
public sealed record ClassicArenaClockEvidence(
    string Source,
    DateTime? StartUtc,
    DateTime? FinishUtc,
    DateTime? ServerLastUtc,
    long? ServerTickCount,
    string? Note);

/// <summary>A pure, harness-testable projection of the Classic Arena level predicate. Never throws; unknown stays unknown.</summary>
public sealed record ClassicArenaLevelGate(
    bool? Eligible,
    int? EffectiveRequired,
    string Source,
    bool? Participation,
    int? OverrideLevel,
    string? CauseCode,
    string? Cause,
    IReadOnlyList<string> Warnings,
    ClassicArenaClockEvidence? Clock,
    string Predicate)
{
    /// <summary>
    /// Leaves Eligible and EffectiveRequired null and labels the source "unknown". The warnings are
    /// copied into a new array, or an empty one when null.
    /// </summary>
    public static ClassicArenaLevelGate Unknown(string code, string cause, IReadOnlyList<string>? warnings = null, int? overrideLevel = null, bool? participation = null, ClassicArenaClockEvidence? clock = null)
        => new(null, null, SourceUnknown, participation, overrideLevel, code, cause, warnings?.ToArray() ?? [], clock, PredicateText);

    /// <summary>
    /// Mirrors static predicate 00aa64ec for signed required levels: a participating account with
    /// an override greater than zero uses the AB vtable slot at +0x2C; otherwise it uses Condition+0x38.
    /// </summary>
    public static ClassicArenaLevelGate Decide(
        int userLevel,
        int staticRequired,
        bool? participation,
        int? overrideLevel,
        IReadOnlyList<string>? warnings = null,
        ClassicArenaClockEvidence? clock = null)
    {
        // ToArray copies the warnings, so the result doesn't share the caller's list, and a null
        // list becomes an empty array.
        var w = warnings?.ToArray() ?? [];
        // Without proof of participation, neither the override nor the static path can be chosen,
        // so the result stays unknown and keeps whatever override was given.
        if (participation is null)
            return Unknown("AB_PARTICIPATION_UNKNOWN", "The AB 0x154 participation input could not be proven, so the AB override cannot be ruled in or out.", w, overrideLevel, null, clock);
        if (participation.Value && overrideLevel is null)
            return Unknown("AB_OVERRIDE_UNKNOWN", "The account participates in AB test 0x154, but its Classic override level could not be read.", w, null, true, clock);

        // A participant whose override is 0 or negative falls back to the static value. For
        // example, participation true, override 0 and static 25 gives required 25 with source
        // "static".
        var useAb = participation.Value && overrideLevel is > 0;
        var required = useAb ? overrideLevel!.Value : staticRequired;
        var source = useAb ? SourceAb : SourceStatic;
        // Example: user level 30, participating, override 40 gives required 40, source "ab" and
        // not eligible. A static -1 denies at any level. A negative required can only come from
        // the static path, because the override is used only when it is above zero.
        var eligible = required >= 0 && userLevel >= required;
        var negative = required < 0 ? "STATIC_REQUIRED_NEGATIVE" : null;
        var negativeCause = required < 0 ? $"required level is {required}; the compiled game predicate denies when required < 0." : null;
        return new(eligible, required, source, participation, overrideLevel, negative, negativeCause, w, clock, PredicateText);
    }

    public const string GateId = "classic-arena-level";
    public const string SourceStatic = "static", SourceAb = "ab", SourceUnknown = "unknown";
    public const string PredicateText = "required = participating(AbTestTypeId 0x154) && Classic override > 0 ? FeatureUnlockBehaviour.UnlockArena (+0x2C) : Area.Condition.UserLevelRequired (-1 when absent); eligible = required >= 0 && userLevel >= required (signed). This is the Classic level gate only, not overall UnlockEligible or action readiness.";
}

/// <summary>Remembers confirmed VTable -> Il2CppClass addresses for one exact game process.</summary>
public sealed class ClassMetadataCache
{
    /// <summary>
    /// These counters add up across every scan that shares this cache. Clear and Restore don't
    /// reset them.
    /// </summary>
    internal int ScanCount { get; private set; }
    internal double ScanTotalMs { get; private set; }
    internal double ScanStringMs { get; private set; }
    internal double ScanPointerMs { get; private set; }
    internal int ScanStringHits { get; private set; }
    internal int ScanHolders { get; private set; }

    /// <summary>
    /// Called from Scan on both its found and not-found return paths, once per scan. Cache hits and
    /// remembered misses never reach it.
    /// </summary>
    internal void CountScan(double milliseconds, double stringMilliseconds, double pointerMilliseconds, int stringHits, int holders)
    {
        ScanCount++;
        ScanTotalMs += milliseconds;
        ScanStringMs += stringMilliseconds;
        ScanPointerMs += pointerMilliseconds;
        ScanStringHits += stringHits;
        ScanHolders += holders;
    }
    /// <summary>
    /// The key joins name and namespace with '|', the same form ClassLocator builds for its miss
    /// set.
    /// </summary>
    readonly Dictionary<string, long> entries = new();
    public long? Find(string name, string expectedNamespace) =>
        entries.TryGetValue(name + "|" + expectedNamespace, out var found) ? found : null;
    internal void Remember(string name, string expectedNamespace, long klass) =>
        entries[name + "|" + expectedNamespace] = klass;
    internal void Clear() => entries.Clear();
    /// <summary>
    /// Splits each key at its first '|' to rebuild the name and namespace pair.
    /// </summary>
    internal IEnumerable<(string Name, string ExpectedNamespace, long Klass)> Entries()
    {
        foreach (var (key, klass) in entries)
        {
            var separator = key.IndexOf('|');
            yield return (key[..separator], key[(separator + 1)..], klass);
        }
    }

    /// <summary>
    /// Replaces every entry with the restored set and leaves the scan counters as they are.
    /// </summary>
    internal void Restore(IEnumerable<(string Name, string ExpectedNamespace, long Klass)> restored)
    {
        entries.Clear();
        foreach (var (name, ns, klass) in restored) Remember(name, ns, klass);
    }
}

/// <summary>Locates a class by the C string beginning at the fixed name pointer inside Il2CppClass.</summary>
public sealed class ClassLocator : IClassLocator
{
    private readonly IScanMemory memory;
    readonly ClassMetadataCache? warmCache;

    public ClassLocator(IScanMemory memory) : this(memory, new ClassMetadataCache()) { }

    public ClassLocator(IScanMemory memory, ClassMetadataCache? warmCache)
    { this.memory = memory; this.warmCache = warmCache; }

    /// <summary>
    /// Misses are remembered per locator, not in the shared cache. A new ClassLocator over the same
    /// cache will scan again for a class that was missing before.
    /// </summary>
    readonly HashSet<string> snapshotMisses = [];

    public long Find(string name, string expectedNamespace)
    {
        // A cache hit returns at once and isn't counted as a scan.
        if (warmCache is not null && warmCache.Find(name, expectedNamespace) is { } cached) return cached;
        var key = name + "|" + expectedNamespace;
        // A name and namespace pair that already failed returns 0 without another scan.
        if (snapshotMisses.Contains(key)) return 0;
        var found = Scan(name, expectedNamespace);
        if (found != 0) warmCache?.Remember(name, expectedNamespace, found);
        else snapshotMisses.Add(key);
        return found;
    }

    private long Scan(string name, string expectedNamespace)
    {
        var total = System.Diagnostics.Stopwatch.StartNew();
        try
        {
        // The pattern is a NUL, the ASCII name, then a NUL, so "Foo" matches only a whole C string
        // and not the start of "FooBar". The stored address skips the leading NUL.
        var pattern = new byte[name.Length + 2];
        pattern[0] = 0;
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(pattern, 1);
        pattern[^1] = 0;
        var strings = new HashSet<long>();
        var stringScan = System.Diagnostics.Stopwatch.StartNew();
        memory.ScanRegionSpans(false, delegate(long address, ReadOnlySpan<byte> bytes)
        {
            var index = bytes.IndexOf(pattern);
            if (index < 0) return;
            // Finds every occurrence in the span. Each search resumes one byte after the last
            // match, and each hit records address + index + 1, the name's first character.
            lock (strings) while (index >= 0) { strings.Add(address + index + 1); var next = bytes[(index + 1)..].IndexOf(pattern); index = next < 0 ? -1 : index + 1 + next; }
        });
        stringScan.Stop();
        var pointerScan = System.Diagnostics.Stopwatch.StartNew();
        // Turns the string addresses into the addresses of 8-byte values equal to any of them,
        // which are the possible name-pointer slots.
        var holders = memory.FindQwords(strings);
        pointerScan.Stop();
        foreach (var candidate in holders)
        {
            // The name pointer is taken to sit at +0x10 inside Il2CppClass, so subtracting 0x10
            // gives the candidate class start. The namespace pointer is then read from +0x18.
            var klass = candidate - 0x10;
            try
            {
                // Rejects holders whose class name doesn't read back as the searched name, such as
                // unrelated pointers to the same string.
                if (Walk.ClassName(memory, klass) != name) continue;
                if (Walk.CString(memory, Walk.Int64(memory, klass + 0x18)) == expectedNamespace) { warmCache?.CountScan(total.Elapsed.TotalMilliseconds, stringScan.Elapsed.TotalMilliseconds, pointerScan.Elapsed.TotalMilliseconds, strings.Count, holders.Count); return klass; }
            }
            catch (IOException) { }
        }
        // Returns 0 when no candidate has both the right name and the right namespace, and Find
        // then records the miss.
        warmCache?.CountScan(total.Elapsed.TotalMilliseconds, stringScan.Elapsed.TotalMilliseconds, pointerScan.Elapsed.TotalMilliseconds, strings.Count, holders.Count); return 0;
        }
        finally { total.Stop(); }
    }
}

/// <summary>Finds recognizable pointers stored in an object's raw fields without assuming another field layout.</summary>
public sealed class FieldScanner
{
    IReadMemory memory;
    public FieldScanner(IReadMemory memory)
    {
        this.memory = memory;
    }
    public const long DefaultStart = 0x10;
    public const long DefaultEnd = 0x240;

    public IReadOnlyList<(long Offset, long Address)> ScanByClass(long obj, string targetClass, long start = DefaultStart, long end = DefaultEnd, int max = 8)
    {
        var found = new List<(long, long)>();
        // The checked cast throws OverflowException if the window exceeds int range. The default
        // window is 0x230 bytes, or 70 words.
        var data = memory.Read(obj + start, checked((int)(end - start)));
        for (var o = 0; o + 8 <= data.Length; o += 8)
        {
            var p = BitConverter.ToInt64(data, o);
            // Skips words below 0x10000, at or above 0x0000800000000000, or not a multiple of 8.
            // These checks also reject every negative value.
            if (p < 0x10000 || p >= 0x0000800000000000 || (p & 7) != 0) continue;
            // Offsets are reported relative to obj (start + o). The scan stops once max matches
            // are found.
            try { if (Walk.ClassOf(memory, p) == targetClass) { found.Add((start + o, p)); if (found.Count >= max) break; } }
            catch (IOException) { }
        }
        return found;
    }

    /// <summary>Returns the one field pointing to a targetClass; if more than one matches, prefers the exact observed offset when given and otherwise refuses to guess.</summary>
    public long TypedField(long obj, string targetClass, string what, long start = DefaultStart, long end = DefaultEnd, long preferredOffset = -1)
    {
        // This uses the default max of 8, so at most 8 matches are counted or listed.
        var fields = ScanByClass(obj, targetClass, start, end);
        if (fields.Count == 0) throw new IOException($"{what}: no field pointing to {targetClass} in 0x{start:X}..0x{end:X}.");
        if (fields.Count > 1)
        {
            // Ambiguity is settled only by an exact offset match. Otherwise the method throws and
            // names every matching offset.
            if (preferredOffset >= 0)
            {
                var chosen = fields.FirstOrDefault(m => m.Offset == preferredOffset);
                if (chosen.Offset == preferredOffset) return chosen.Address;
            }
            throw new IOException($"{what}: ambiguous, {fields.Count} fields point to {targetClass} ({string.Join(", ", fields.Select(m => "0x" + m.Offset.ToString("X")))}).");
        }
        return fields[0].Address;
    }

    /// <summary>Some holders store a pointer to the object instead of the object itself. Accept only fields whose
    /// target has an observed class and exactly the expected public property-bag address at a caller-provided offset.</summary>
    public (long Offset, long Address) ScanForTabHolder(long obj, string tabClass, long propertyOffset, string what, long start = DefaultStart, long end = DefaultEnd)
    {
        // Unlike TypedField, this returns the first qualifying word in offset order and doesn't
        // check whether others also match.
        var data = memory.Read(obj + start, checked((int)(end - start)));
        for (var o = 0; o + 8 <= data.Length; o += 8)
        {
            var p = BitConverter.ToInt64(data, o);
            if (p < 0x10000 || p >= 0x0000800000000000 || (p & 7) != 0) continue;
            // Reads the property at p + propertyOffset as tabClass. An IOException on this
            // candidate moves on to the next word.
            try { var tab = Walk.Typed(memory, p + propertyOffset, tabClass); return (start + o, tab); }
            catch (IOException) { }
        }
        throw new IOException($"{what}: no field leads to a {tabClass} in 0x{start:X}..0x{end:X}.");
    }

    /// <summary>Finds the one List`1 in an object whose count is plausible and one of whose elements has the expected class.</summary>
    public (long Offset, long Items, int Count) ScanForList(long obj, int minCount, int maxCount, string? elementClass, string what, long start = DefaultStart, long end = DefaultEnd)
    {
        var data = memory.Read(obj + start, checked((int)(end - start)));
        for (var o = 0; o + 8 <= data.Length; o += 8)
        {
            var p = BitConverter.ToInt64(data, o);
            if (p < 0x10000 || p >= 0x0000800000000000 || (p & 7) != 0) continue;
            try
            {
                // The word must point to a List`1. The list read is bounded by maxCount, and lists
                // shorter than minCount are skipped.
                var (items, count) = Walk.ListOf(memory, Walk.TypedObject(memory, p, "List`1"), maxCount);
                if (count < minCount) continue;
                if (elementClass != null)
                {
                    var matched = false;
                    for (var i = 0; i < count && !matched; i++)
                        matched = Walk.ClassOf(memory, Walk.Pointer(memory, items + 0x20 + (long)i * 8)) == elementClass;
                    if (!matched) continue;
                }
                // The first list to pass both checks wins, even if later fields would also
                // qualify.
                return (start + o, items, count);
            }
            catch (IOException) { }
        }
        throw new IOException($"{what}: no List`1 field with {minCount}..{maxCount} items in 0x{start:X}..0x{end:X}.");
    }
}
