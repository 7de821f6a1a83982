using System.Buffers.Binary;

namespace ZentaTia.GameRead;

public sealed class RoutingGraphReader
{
    private readonly IReadMemory _memory;
    private readonly IClassLocator _locator;
    public const int RowCap = 2048;
    public const int MaxParentDepth = 512;
    public const int MaxReads = 16384;
    public const int MaxBranchItems = 64;
    public const int MaxBranchCapacity = 256;
    public const int MaxBranchReads = 1024;
    public const int HomeRootKey = 1032;
    public const int HomeTopKey = 1033;
    public const int EntryStride = 24;
    public const int EntryKeyOffset = 8;
    public const int EntryValueOffset = 16;
    private const string EntryLayout =
        "Entry[24]{hash:0x0,next:0x4,key:0x8,value:0x10}";
    private const string BranchLayout =
        "TokensChain._list[0x10] List<T>{items:0x10,size:0x18,version:0x1C} OpenedNodeMeta{Key:0x10 int,Token:0x14 int}";
    private const int ArrayHeaderLength = 24;
    private const int ArrayData = 32;

    public RoutingGraphReader(IReadMemory memory, IClassLocator locator)
    {
        _memory = memory;
        _locator = locator;
    }

    public RoutingGraphSnapshot Read(
        LayoutManifest layout,
        string gameAssemblyDigest)
    {
        // The expected length reuses MaxBranchItems, whose value 64 is also the hex length of a
        // SHA-256 digest, so changing that branch cap also changes this check.
        if (gameAssemblyDigest.Length != MaxBranchItems ||
            gameAssemblyDigest.Any(c => !Uri.IsHexDigit(c)))
        {
            return RoutingGraphSnapshot.Unsupported(
                "ROUTING_DIGEST_INVALID: expected a 64-hex GameAssembly SHA-256.",
                null);
        }
        try
        {
            layout.ValidateGameAssembly(gameAssemblyDigest);
        }
        catch (IOException e)
        {
            return RoutingGraphSnapshot.Unsupported(e.Message, gameAssemblyDigest);
        }
        try
        {
            return ReadCore(layout, gameAssemblyDigest);
        }
        catch (IOException e)
        {
            // Codes already prefixed ROUTING_ or LAYOUT_ pass through unchanged. Any other I/O
            // message is wrapped once under ROUTING_READ_FAILED.
            return RoutingGraphSnapshot.Unsupported(
                e.Message.StartsWith("ROUTING_", StringComparison.Ordinal) ||
                e.Message.StartsWith("LAYOUT_", StringComparison.Ordinal)
                    ? e.Message
                    : "ROUTING_READ_FAILED: " + e.Message,
                gameAssemblyDigest);
        }
        catch (OverflowException)
        {
            return RoutingGraphSnapshot.Unsupported(
                "ROUTING_BOUNDS_OVERFLOW: a candidate size left the readable range.",
                gameAssemblyDigest);
        }
    }

    private RoutingGraphSnapshot ReadCore(
        LayoutManifest layout,
        string digest)
    {
        // Every read made through bounded is both counted against MaxReads and recorded for
        // Verify. The ROUTING_READ_LIMIT code is raised once the limit is passed.
        var bounded = new SampleGuard(
            new BoundedReads(_memory, MaxReads, "ROUTING_READ_LIMIT"));
        long klass = _locator.Find(
            layout.C("routing.appViewModel.class"),
            layout.C("routing.appViewModel.namespace"));
        if (klass == 0)
        {
            throw new IOException(
                "ROUTING_CLASS_NOT_FOUND: AppViewModel metadata was not found on this client.");
        }
        long parent = Walk.Pointer(
            bounded,
            klass + layout.O("routing.appViewModel.singletonParent"));
        if (Walk.ClassName(bounded, parent) !=
            layout.C("routing.singletonParent.class"))
        {
            throw new IOException(
                "ROUTING_CHAIN_INVALID: AppViewModel singleton parent mismatch.");
        }
        long statics = Walk.Pointer(
            bounded,
            parent + layout.O("routing.appViewModel.statics"));
        long instance = Walk.Typed(
            bounded,
            statics + layout.O("routing.appViewModel.instanceSlot"),
            layout.C("routing.appViewModel.class"));
        long routing = Walk.Typed(
            bounded,
            instance + layout.O("routing.appViewModel.routing"),
            layout.C("routing.manager.class"));
        long table = Walk.Typed(
            bounded,
            routing + layout.O("routing.manager.table"),
            layout.C("routing.table.class"));
        long records = Walk.Typed(
            bounded,
            table + layout.O("routing.table.records"),
            layout.C("routing.dictionary.class"));
        int count = Walk.Int32(
            bounded,
            records + layout.O("routing.dictionary.count"));
        int freeList = Walk.Int32(
            bounded,
            records + layout.O("routing.dictionary.freeList"));
        int freeCount = Walk.Int32(
            bounded,
            records + layout.O("routing.dictionary.freeCount"));
        int version = Walk.Int32(
            bounded,
            records + layout.O("routing.dictionary.version"));
        if (count <= 0)
        {
            throw new IOException(
                "ROUTING_TABLE_EMPTY: the records dictionary holds no entries.");
        }
        if (count > RowCap)
        {
            throw new IOException(
                $"ROUTING_ROW_LIMIT: {count} records exceeds the {RowCap}-row cap.");
        }
        if (freeCount < 0 || freeCount > count)
        {
            throw new IOException(
                $"ROUTING_DICTIONARY_BOUNDS: free count {freeCount} is outside 0..{count}.");
        }
        // With no free slots, the free list head must be -1. Otherwise the head must index a row
        // below count.
        if ((freeCount == 0 && freeList != -1) ||
            (freeCount > 0 && (freeList < 0 || freeList >= count)))
        {
            throw new IOException(
                $"ROUTING_DICTIONARY_BOUNDS: free list head {freeList} is invalid for {freeCount} free slots.");
        }
        // Zero is rejected, so a dictionary that has never been modified does not pass.
        if (version <= 0 || version > 1000000)
        {
            throw new IOException(
                $"ROUTING_DICTIONARY_BOUNDS: version {version} is not a plausible dictionary version.");
        }
        long entriesArray = Walk.Typed(
            bounded,
            records + layout.O("routing.dictionary.entries"),
            layout.C("routing.entriesArray.class"));
        // Array layout: the length field sits at +24 and element data starts at +32.
        long capacity = Walk.Int64(bounded, entriesArray + ArrayHeaderLength);
        if (capacity < count || capacity > RowCap)
        {
            throw new IOException(
                $"ROUTING_DICTIONARY_BOUNDS: capacity {capacity} is outside {count}..{RowCap}.");
        }
        long offKey = layout.O("routing.record.viewKey");
        long offParent = layout.O("routing.record.parent");
        long offDefault = layout.O("routing.record.defaultChild");
        // Record layout this method relies on: key at +0, nullable parent at +4 and nullable
        // default child at +12, relative to viewKey. Each nullable is a presence byte with its
        // value 4 bytes later.
        if (offParent - offKey != 4 || offDefault - offParent != 8)
        {
            throw new IOException(
                "ROUTING_LAYOUT_INVALID: manifest Record field offsets do not match the evidenced 4/8/8 shape.");
        }

        // Only the first count rows are read, never the full capacity: count 100 reads 100 * 24 =
        // 2400 bytes starting at the array's data offset 32.
        byte[] rows = bounded.Read(
            entriesArray + ArrayData,
            checked(count * EntryStride));
        var edges = new List<RoutingEdge>(count);
        var byKey = new Dictionary<int, RoutingEdge>();
        int occupied = 0;
        int freeSeen = 0;
        for (int row = 0; row < count; row++)
        {
            int slot = row * EntryStride;
            // A negative hash field at +0x0 marks a free slot. Its key and value are never read,
            // but the slot is counted so the totals can be checked against the header.
            if (BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(slot)) < 0)
            {
                freeSeen++;
                continue;
            }
            occupied++;
            int storedKey = BinaryPrimitives.ReadInt32LittleEndian(
                rows.AsSpan(slot + EntryKeyOffset));
            if (storedKey < 0)
            {
                throw new IOException(
                    $"ROUTING_KEY_INVALID: negative ViewKey {storedKey} in row {row}.");
            }
            long value = BinaryPrimitives.ReadInt64LittleEndian(
                rows.AsSpan(slot + EntryValueOffset));
            try
            {
                Walk.Validate(value);
            }
            catch (IOException e)
            {
                throw new IOException(
                    $"ROUTING_ENTRY_VALUE_INVALID: row {row} key {storedKey}: {e.Message}");
            }
            long record;
            try
            {
                record = Walk.TypedObject(
                    bounded,
                    value,
                    layout.C("routing.record.class"));
            }
            catch (IOException e)
            {
                throw new IOException(
                    $"ROUTING_RECORD_CLASS_INVALID: row {row} key {storedKey}: {e.Message}");
            }
            // One read covers key, parent and default child: offDefault - offKey + 8 = 12 + 8 = 20
            // bytes, so viewKey 0x10 reads record+0x10 through record+0x23.
            byte[] id = bounded.Read(
                record + offKey,
                checked((int)(offDefault - offKey + 8)));
            int recordKey = BinaryPrimitives.ReadInt32LittleEndian(
                id.AsSpan(0));
            // The key stored in the dictionary row must equal the key inside the record it points
            // to.
            if (recordKey != storedKey)
            {
                throw new IOException(
                    $"ROUTING_ROW_KEY_MISMATCH: dictionary key {storedKey}, record key {recordKey}.");
            }
            var edge = new RoutingEdge(
                recordKey,
                NullableKey(id, (int)(offParent - offKey), storedKey),
                NullableKey(id, (int)(offDefault - offKey), storedKey));
            // A key in two occupied rows voids the snapshot rather than keeping either one.
            if (!byKey.TryAdd(edge.Key, edge))
            {
                throw new IOException(
                    $"ROUTING_DUPLICATE_KEY: ViewKey {edge.Key} appears in more than one row.");
            }
            edges.Add(edge);
        }
        // Every row below count must be either occupied or free. For example, count 10 with
        // freeCount 2 requires exactly 8 occupied rows and 2 free rows.
        if (occupied != count - freeCount || freeSeen != freeCount)
        {
            throw new IOException(
                $"ROUTING_DICTIONARY_BOUNDS: {occupied} occupied / {freeSeen} free rows do not match header {count - freeCount} / {freeCount}.");
        }

        // Referential and cycle integrity over the WHOLE table. A null parent
        // is a valid root; a dangling link or a parent cycle voids the snapshot.
        foreach (RoutingEdge edge in edges)
        {
            if (edge.ParentKey is { } p && !byKey.ContainsKey(p))
            {
                throw new IOException(
                    $"ROUTING_DANGLING_LINK: ViewKey {edge.Key} names missing parent {p}.");
            }
            if (edge.DefaultChildKey is { } c && !byKey.ContainsKey(c))
            {
                throw new IOException(
                    $"ROUTING_DANGLING_LINK: ViewKey {edge.Key} names missing default child {c}.");
            }
        }
        // Walking from every key catches a cycle whichever row starts it. Depth is capped at
        // MaxParentDepth hops, so the cost is at most count * 512 steps.
        foreach (RoutingEdge start in edges)
        {
            var walked = new HashSet<int>();
            int? current = start.Key;
            int depth = 0;
            while (current is { } k)
            {
                if (!walked.Add(k))
                {
                    throw new IOException(
                        $"ROUTING_CYCLE: parent chain from ViewKey {start.Key} revisits {k}.");
                }
                if (depth++ >= MaxParentDepth)
                {
                    throw new IOException(
                        $"ROUTING_DEPTH_LIMIT: parent chain from ViewKey {start.Key} exceeds {MaxParentDepth} hops.");
                }
                // The indexer cannot miss here because the loop above already rejected every
                // parent key absent from byKey; swapping the two loops would turn a dangling link
                // into a KeyNotFoundException instead of a ROUTING_ code.
                current = byKey[k].ParentKey;
            }
        }

        IReadOnlyList<int>? classicArenaPath = null;
        string? classicArenaStatus = null;
        // An absent target is not an error: the table snapshot stays valid, with a status string
        // and a null path.
        if (!byKey.ContainsKey(1051))
        {
            classicArenaStatus =
                "ROUTING_TARGET_ABSENT: ViewKey 1051 (Classic Arena dialog) is not in the table.";
        }
        else
        {
            var path = new List<int>();
            int? step = 1051;
            // This walk ends because the cycle check above proved every parent chain reaches a
            // null root. After Reverse the path runs root first, for example parent 1040 with a
            // null parent gives [1040, 1051].
            while (step is { } k)
            {
                path.Add(k);
                step = byKey[k].ParentKey;
            }
            path.Reverse();
            classicArenaPath = path;
        }

        // These re-reads go to _memory directly, so they neither count against MaxReads nor get
        // recorded by the guard. A writer that changes count, freeCount, version or the entries
        // pointer between the first read and here voids the whole sample.
        if (Walk.Int32(_memory, records + layout.O("routing.dictionary.count")) != count ||
            Walk.Int32(_memory, records + layout.O("routing.dictionary.freeCount")) != freeCount ||
            Walk.Int32(_memory, records + layout.O("routing.dictionary.version")) != version ||
            Walk.Int64(_memory, records + layout.O("routing.dictionary.entries")) != entriesArray)
        {
            throw new IOException(
                "ROUTING_CHANGED_DURING_READ: routing table changed during the sample; discarded. Take a fresh sample.");
        }
        try
        {
            bounded.Verify();
        }
        catch (IOException e)
        {
            throw new IOException(
                "ROUTING_CHANGED_DURING_READ: read-back verification failed; sample discarded. " +
                e.Message);
        }
        // Sorting happens only after verification, so the output order is by key rather than by
        // dictionary row. byKey is unaffected.
        edges.Sort((a, b) => a.Key.CompareTo(b.Key));

        // Second, independent leg: walk the single-active-branch evidence.
        // It is never used to repair or reorder the table read above; a
        // failed branch read yields branch unevidenced, not a void table.
        RoutingBranchEvidence branch = ReadBranchLeg(
            layout,
            routing,
            byKey);

        return new RoutingGraphSnapshot(
            true,
            null,
            digest,
            EntryLayout,
            count,
            freeCount,
            version,
            edges,
            classicArenaPath,
            classicArenaStatus,
            branch);
    }

    // An invalid or changed branch never discards the table evidence: the
    // leg reports branch unevidenced with a code and the table stays valid.
    private RoutingBranchEvidence ReadBranchLeg(
        LayoutManifest layout,
        long routing,
        Dictionary<int, RoutingEdge> byKey)
    {
        try
        {
            return ReadBranchCore(layout, routing, byKey);
        }
        catch (IOException e)
        {
            return RoutingBranchEvidence.Unsupported(
                e.Message.StartsWith("ROUTING_BRANCH_", StringComparison.Ordinal)
                    ? e.Message
                    : "ROUTING_BRANCH_READ_FAILED: " + e.Message);
        }
        catch (OverflowException)
        {
            return RoutingBranchEvidence.Unsupported(
                "ROUTING_BRANCH_BOUNDS_OVERFLOW: a branch size left the readable range.");
        }
    }

    private RoutingBranchEvidence ReadBranchCore(
        LayoutManifest layout,
        long routing,
        Dictionary<int, RoutingEdge> byKey)
    {
        // Presence is checked up front so a missing id yields a ROUTING_BRANCH_LAYOUT_INVALID code
        // from this leg. The table result read above is kept either way.
        foreach (string id in new[]
        {
            "routing.manager.activeBranch",
            "routing.chain.list",
            "routing.list.items",
            "routing.list.size",
            "routing.list.version",
            "routing.opened.key",
            "routing.opened.token"
        })
        {
            if (!layout.Has(id))
            {
                throw new IOException(
                    "ROUTING_BRANCH_LAYOUT_INVALID: candidate manifest is missing " + id + ".");
            }
        }
        foreach (string id in new[]
        {
            "routing.manager.class",
            "routing.tokensChain.class",
            "routing.branchList.class",
            "routing.branchItemsArray.class",
            "routing.openedNode.class"
        })
        {
            if (!layout.Has(id))
            {
                throw new IOException(
                    "ROUTING_BRANCH_LAYOUT_INVALID: candidate manifest is missing " + id + ".");
            }
        }
        long offActive = layout.O("routing.manager.activeBranch");
        long offList = layout.O("routing.chain.list");
        long offItems = layout.O("routing.list.items");
        long offSize = layout.O("routing.list.size");
        long offVersion = layout.O("routing.list.version");
        long offOpenedKey = layout.O("routing.opened.key");
        long offOpenedToken = layout.O("routing.opened.token");
        // These fixed values must stay in step with the BranchLayout string reported in the
        // result. A manifest offering other offsets is refused rather than read.
        if (offActive != 0x18 || offList != 0x10 || offItems != 0x10 || offSize != 0x18 ||
            offVersion != 0x1C || offOpenedKey != 0x10 || offOpenedToken - offOpenedKey != 4)
        {
            throw new IOException(
                "ROUTING_BRANCH_LAYOUT_INVALID: manifest offsets do not match the evidenced RoutingManager/TokensChain/List/OpenedNodeMeta shape.");
        }

        // The branch leg uses its own guard and read budget, so its reads neither consume MaxReads
        // nor take part in the table verification.
        var guard = new SampleGuard(
            new BoundedReads(_memory, MaxBranchReads, "ROUTING_BRANCH_READ_LIMIT"));
        try
        {
            Walk.TypedObject(guard, routing, layout.C("routing.manager.class"));
        }
        catch (IOException e)
        {
            throw new IOException("ROUTING_BRANCH_CHAIN_INVALID: RoutingManager identity check failed: " + e.Message);
        }
        long tokens;
        try
        {
            tokens = Walk.Typed(
                guard,
                routing + offActive,
                layout.C("routing.tokensChain.class"));
        }
        catch (IOException e)
        {
            throw new IOException("ROUTING_BRANCH_CHAIN_INVALID: " + e.Message);
        }
        long list;
        try
        {
            list = Walk.Typed(
                guard,
                tokens + offList,
                layout.C("routing.branchList.class"));
        }
        catch (IOException e)
        {
            throw new IOException("ROUTING_BRANCH_LIST_INVALID: " + e.Message);
        }
        int count = Walk.Int32(guard, list + offSize);
        int version = Walk.Int32(guard, list + offVersion);
        if (count < 0 || count > MaxBranchItems)
        {
            throw new IOException(
                $"ROUTING_BRANCH_BOUNDS: active-branch count {count} is outside 0..{MaxBranchItems}.");
        }
        if (version < 0 || version > 1000000)
        {
            throw new IOException(
                $"ROUTING_BRANCH_BOUNDS: active-branch list version {version} is not plausible.");
        }
        long items = Walk.Int64(guard, list + offItems);
        long itemsArray = 0;
        long capacity = 0;
        // A null items pointer is allowed only with count 0. Capacity then stays 0, which passes
        // the capacity check.
        if (items != 0)
        {
            try
            {
                Walk.Validate(items);
                itemsArray = Walk.TypedObject(
                    guard,
                    items,
                    layout.C("routing.branchItemsArray.class"));
            }
            catch (IOException e)
            {
                throw new IOException("ROUTING_BRANCH_LIST_INVALID: items array: " + e.Message);
            }
            capacity = Walk.Int64(guard, itemsArray + ArrayHeaderLength);
        }
        if (count > 0 && items == 0)
        {
            throw new IOException(
                $"ROUTING_BRANCH_LIST_INVALID: count {count} with a null items array.");
        }
        if (capacity < count || capacity > MaxBranchCapacity)
        {
            throw new IOException(
                $"ROUTING_BRANCH_BOUNDS: active-branch capacity {capacity} is outside {count}..{MaxBranchCapacity}.");
        }

        // Each element is an 8-byte object reference. Count 0 reads nothing.
        byte[] references = count > 0
            ? guard.Read(itemsArray + ArrayData, checked(count * 8))
            : Array.Empty<byte>();
        var nodes = new List<RoutingBranchNode>(count);
        var seen = new HashSet<int>();
        for (int index = 0; index < count; index++)
        {
            long opened = BinaryPrimitives.ReadInt64LittleEndian(
                references.AsSpan(index * 8));
            if (opened == 0)
            {
                throw new IOException(
                    $"ROUTING_BRANCH_ENTRY_INVALID: null OpenedNodeMeta reference at index {index}.");
            }
            long openedClass;
            try
            {
                Walk.Validate(opened);
                openedClass = Walk.TypedObject(
                    guard,
                    opened,
                    layout.C("routing.openedNode.class"));
            }
            catch (IOException e)
            {
                throw new IOException(
                    $"ROUTING_BRANCH_ENTRY_INVALID: index {index}: {e.Message}");
            }
            byte[] pair = guard.Read(
                openedClass + offOpenedKey,
                checked((int)(offOpenedToken - offOpenedKey + 4)));
            int key = BinaryPrimitives.ReadInt32LittleEndian(pair.AsSpan(0));
            int token = BinaryPrimitives.ReadInt32LittleEndian(
                pair.AsSpan((int)(offOpenedToken - offOpenedKey)));
            if (key < 0)
            {
                throw new IOException(
                    $"ROUTING_BRANCH_KEY_INVALID: negative ViewKey {key} at index {index}.");
            }
            // A key repeated in the branch is rejected, which also rules out a branch that loops
            // back on itself.
            if (!seen.Add(key))
            {
                throw new IOException(
                    $"ROUTING_BRANCH_DUPLICATE_KEY: ViewKey {key} appears twice in the active branch.");
            }
            nodes.Add(new RoutingBranchNode(key, token));
        }

        // The branch is live navigation state, not a proven current view: a
        // valid branch must still name a known table key, and each step
        // must follow a parent edge (the root's own parent is null).
        for (int index = 0; index < nodes.Count; index++)
        {
            if (!byKey.TryGetValue(nodes[index].Key, out RoutingEdge edge))
            {
                throw new IOException(
                    $"ROUTING_BRANCH_UNKNOWN_KEY: branch ViewKey {nodes[index].Key} is not in the routing graph.");
            }
            // The first node must be a table root with a null parent. Each later node's parent
            // must be the node before it.
            if (index == 0)
            {
                if (edge.ParentKey is { } root)
                {
                    throw new IOException(
                        $"ROUTING_BRANCH_PARENT_MISMATCH: branch root {nodes[index].Key} has parent {root}.");
                }
            }
            else if (edge.ParentKey != nodes[index - 1].Key)
            {
                throw new IOException(
                    $"ROUTING_BRANCH_PARENT_MISMATCH: branch {nodes[index - 1].Key} -> {nodes[index].Key} is not a parent edge (parent {FormatNullable(edge.ParentKey)}).");
            }
        }

        // Read-back discipline over the branch addresses and payloads.
        if (Walk.Int64(_memory, routing + offActive) != tokens ||
            Walk.Int64(_memory, tokens + offList) != list ||
            (itemsArray != 0 && Walk.Int64(_memory, list + offItems) != itemsArray) ||
            Walk.Int32(_memory, list + offSize) != count ||
            Walk.Int32(_memory, list + offVersion) != version)
        {
            throw new IOException(
                "ROUTING_BRANCH_CHANGED_DURING_READ: active branch changed during the sample; discarded. Take a fresh sample.");
        }
        try
        {
            guard.Verify();
        }
        catch (IOException e)
        {
            throw new IOException(
                "ROUTING_BRANCH_CHANGED_DURING_READ: read-back verification failed; branch sample discarded. " +
                e.Message);
        }

        // Matches only the exact two-node branch [HomeRootKey, HomeTopKey]. Any extra or missing
        // node gives false.
        bool homeBranch = nodes.Count == 2 &&
            nodes[0].Key == HomeRootKey &&
            nodes[1].Key == HomeTopKey;
        return new RoutingBranchEvidence(
            true,
            null,
            BranchLayout,
            count,
            checked((int?)capacity),
            version,
            nodes.ToArray(),
            homeBranch,
            "HomeBranchMatched=true means only that this read saw branch keys exactly [1032,1033]; it is not proof of idle Home, navigation readiness or action compatibility.");
    }

    private static string FormatNullable(int? value) =>
        value?.ToString() ?? "null";

    /// <summary>
    /// at is the presence byte's offset inside the record bytes. Only 0 (null) and 1 (present) are
    /// accepted, and the value sits 4 bytes after it.
    /// </summary>
    private static int? NullableKey(byte[] recordBytes, int at, int ownerKey)
    {
        if (recordBytes[at] > 1)
        {
            throw new IOException(
                $"ROUTING_NULLABLE_INVALID: ViewKey {ownerKey} has presence byte {recordBytes[at]}.");
        }
        return recordBytes[at] == 0
            ? null
            : BinaryPrimitives.ReadInt32LittleEndian(recordBytes.AsSpan(at + 4));
    }

    private sealed class BoundedReads(
        IReadMemory source,
        int max,
        string code = "ROUTING_READ_LIMIT") : IReadMemory
    {
        private int reads;

        public byte[] Read(long address, int count)
        {
            // The counter is incremented before the read, so call max + 1 throws without touching
            // memory.
            if (++reads > max)
            {
                throw new IOException($"{code}: more than {max} reads for one sample.");
            }
            return source.Read(address, count);
        }
    }
}

/// <summary>
/// Records every value read through it; Verify re-reads each one and throws ChangedMessage on the
/// first difference. Verify must run after all reads of the sample.
/// </summary>
internal sealed class SampleGuard(IReadMemory source) : IReadMemory, IClassNameCachedMemory
{
    internal const string ChangedMessage =
        "Game state changed during the sample; discarded. Take a fresh sample.";

    private readonly List<(long Address, byte[] Expected)> reads = [];
    private readonly List<(long Address, int Offset, int Length)> spanReads = [];
    private readonly List<(long Address, long Expected)> int64Reads = [];
    private readonly List<(long Address, int Expected)> int32Reads = [];
    private readonly List<(long Address, byte Expected)> byteReads = [];
    private System.Buffers.ArrayBufferWriter<byte>? spanData;

    System.Collections.Concurrent.ConcurrentDictionary<long, string>? IClassNameCachedMemory.ClassNameCache =>
        (source as IClassNameCachedMemory)?.ClassNameCache;

    public byte[] Read(long address, int count)
    {
        byte[] data = source.Read(address, count);
        reads.Add((address, data));
        return data;
    }

    /// <summary>
    /// The caller owns destination and may reuse it, so the bytes are copied into spanData. The
    /// stored offset and length locate each copy for Verify.
    /// </summary>
    public void ReadInto(long address, Span<byte> destination)
    {
        source.ReadInto(address, destination);
        spanData ??= new System.Buffers.ArrayBufferWriter<byte>(256);
        int offset = spanData.WrittenCount;
        destination.CopyTo(spanData.GetSpan(destination.Length));
        spanData.Advance(destination.Length);
        spanReads.Add((address, offset, destination.Length));
    }

    public byte ReadByte(long address)
    {
        byte value = source.ReadByte(address);
        byteReads.Add((address, value));
        return value;
    }

    public int ReadInt32(long address)
    {
        int value = source.ReadInt32(address);
        int32Reads.Add((address, value));
        return value;
    }

    public long ReadInt64(long address)
    {
        long value = source.ReadInt64(address);
        int64Reads.Add((address, value));
        return value;
    }

    public void Verify()
    {
        foreach ((long address, byte expected) in byteReads)
        {
            if (source.ReadByte(address) != expected)
            {
                throw new IOException(ChangedMessage);
            }
        }
        foreach ((long address, int expected) in int32Reads)
        {
            if (source.ReadInt32(address) != expected)
            {
                throw new IOException(ChangedMessage);
            }
        }
        foreach ((long address, long expected) in int64Reads)
        {
            if (source.ReadInt64(address) != expected)
            {
                throw new IOException(ChangedMessage);
            }
        }
        int maxLength = 0;
        foreach ((_, byte[] expected) in reads)
        {
            if (expected.Length > maxLength)
            {
                maxLength = expected.Length;
            }
        }
        foreach ((_, _, int length) in spanReads)
        {
            if (length > maxLength)
            {
                maxLength = length;
            }
        }
        // With no byte-array or span reads recorded there is nothing to re-read, and no buffer is
        // rented.
        if (maxLength == 0)
        {
            return;
        }
        // One rented buffer, sized to the largest recorded read, serves every comparison. Rent may
        // return a longer array, so each comparison slices it to the recorded length.
        byte[] reread = System.Buffers.ArrayPool<byte>.Shared.Rent(maxLength);
        try
        {
            foreach ((long address, byte[] expected) in reads)
            {
                Span<byte> destination = reread.AsSpan(0, expected.Length);
                source.ReadInto(address, destination);
                if (!destination.SequenceEqual(expected))
                {
                    throw new IOException(ChangedMessage);
                }
            }
            if (spanData is { } written)
            {
                ReadOnlySpan<byte> writtenSpan = written.WrittenSpan;
                foreach ((long address, int offset, int length) in spanReads)
                {
                    Span<byte> destination = reread.AsSpan(0, length);
                    source.ReadInto(address, destination);
                    if (!destination.SequenceEqual(writtenSpan.Slice(offset, length)))
                    {
                        throw new IOException(ChangedMessage);
                    }
                }
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(reread);
        }
    }
}

internal static class SemanticWalk
{
    internal const int ListSanityCap = 65536;

    internal static bool Bool(IReadMemory m, long address)
    {
        return m.ReadByte(address) != 0;
    }

    /// <summary>
    /// Reads 8 bytes: the presence byte at +0 (0 or 1 only) and the Int32 value at +4.
    /// </summary>
    internal static int? NullableInt32(IReadMemory m, long address)
    {
        Span<byte> v = stackalloc byte[8];
        m.ReadInto(address, v);
        if (v[0] > 1)
        {
            throw new IOException("Invalid nullable presence byte.");
        }
        return v[0] == 0
            ? null
            : System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(
                v[4..]);
    }

    /// <summary>
    /// Reads 16 bytes: the presence byte at +0 (0 or 1 only) and the Int64 value at +8.
    /// </summary>
    internal static long? NullableInt64(IReadMemory m, long address)
    {
        Span<byte> v = stackalloc byte[16];
        m.ReadInto(address, v);
        if (v[0] > 1)
        {
            throw new IOException("Invalid nullable presence byte.");
        }
        return v[0] == 0
            ? null
            : System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(
                v[8..]);
    }

    // Property wrapper: the value lives at wrapper + 36.
    internal static int IntProperty(IReadMemory m, long field)
    {
        long wrapper = Walk.Typed(m, field, "IntProperty");
        return Walk.Int32(m, wrapper + 36);
    }

    internal static bool BoolProperty(IReadMemory m, long field)
    {
        long wrapper = Walk.Typed(m, field, "BoolProperty");
        return m.ReadByte(wrapper + 33) != 0;
    }

    // Dictionary: count at +32, Entry[] at +24 with its capacity at +24;
    // entries at +32 of the referenced array.
    internal static (long Entries, int Count) DictionaryOf(
        IReadMemory m,
        long dict,
        int maxEntries)
    {
        int count = m.ReadInt32(dict + 32);
        if (count < 0)
        {
            throw new IOException($"Invalid dictionary count {count}.");
        }
        // An empty dictionary returns (0, 0) without dereferencing its entries array.
        if (count == 0)
        {
            return (0, 0);
        }
        long entries = Walk.Typed(m, dict + 24, "Entry[]");
        long capacity = m.ReadInt64(entries + 24);
        // Count must fit within capacity, and capacity within the caller's cap.
        if (count > capacity || capacity > maxEntries)
        {
            throw new IOException(
                $"Invalid dictionary bounds: count/capacity outside the reader cap.");
        }
        return (entries, count);
    }

    internal static byte[] EntryBytes(
        IReadMemory m,
        long entries,
        int count,
        int stride)
    {
        // Count 0 performs no read. Otherwise it reads count * stride bytes starting at data
        // offset 32.
        return count == 0
            ? Array.Empty<byte>()
            : m.Read(entries + 32, checked(count * stride));
    }
}
