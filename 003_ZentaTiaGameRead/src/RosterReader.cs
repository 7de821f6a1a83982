/*
 * Reads the owned heroes from memory, with the caller's SampleGuard serving as the IReadMemory for
 * every read. Read checks the layout against the digest, resolves the user wrapper from a slot and
 * summarizes the rows. ReadOwnedRows starts from a user address that is already resolved, makes no
 * digest check, and builds an account observation instead. Both rely on ReadRows, which follows
 * the roster offsets to the heroById Dictionary`2, throws coded IOExceptions when counts or IDs
 * disagree, and returns the heroes sorted by ID.
 */
using System.Buffers.Binary;

namespace ZentaTia.GameRead;

/// <summary>
/// Reads the owned heroes from UserWrapper → HeroesWrapper → UpdatableHeroData → heroById at the
/// layout's roster.* offsets. Every read goes through the caller's SampleGuard.
/// </summary>
internal sealed class RosterReader(SampleGuard guard)
{
    /// <summary>
    /// EntryStride is the byte size of one dictionary entry as ReadRows reads it: the hash at +0,
    /// the key at +8 and the hero pointer at +16.
    /// </summary>
    private const int MaxHeroes = 2048, MaxCapacity = 8192, EntryStride = 24;

    internal RosterSnapshot Read(long slot, LayoutManifest layout, string digest)
    {
        layout.ValidateGameAssembly(digest);
        var app = Walk.ResolveApp(guard, slot).Item2;
        var (heroes, _, revision) = ReadRows(guard, Walk.UserWrapper(guard, app, digest), layout);
        // A hero flagged as both in storage and in the bathhouse is counted in both of those
        // counts and not as active, so the three counts need not add up to the total. Grades come
        // out in ascending order, e.g. grades 5, 3, 5 give [(3, 1), (5, 2)].
        var summary = new RosterSummary(heroes.Count,
            heroes.Count(hero => !hero.InStorage && !hero.InBathhouse),
            heroes.Count(hero => hero.InStorage), heroes.Count(hero => hero.InBathhouse),
            heroes.GroupBy(hero => hero.Grade).OrderBy(group => group.Key).Select(group => (group.Key, group.Count())).ToArray(),
            revision);
        return new RosterSnapshot(summary, heroes);
    }

    internal static (RosterObservation, RosterDictionaryBounds, bool) ReadOwnedRows(SampleGuard roster, long user, LayoutManifest layout, long expectedAccountId)
    {
        var (heroes, bounds, revision) = ReadRows(roster, user, layout);
        // Empower level and claim date are dropped here. Validate runs against expectedAccountId
        // before the tuple is returned, and the tuple's last item only says whether a revision was
        // present.
        var observation = new RosterObservation(expectedAccountId, heroes.Count, heroes.Select(h => new RosterHeroObservation(
            h.Id, h.TypeId, h.Grade, h.Level, h.Locked, h.InStorage, h.InBathhouse, h.Marker)).ToArray());
        observation.Validate(expectedAccountId);
        return (observation, bounds, revision is not null);
    }

    internal static void Verify(SampleGuard guard) => guard.Verify();

    /// <summary>
    /// Entries with a negative hash are free slots. The live entries (count minus freeCount) must
    /// all be read, each hero's own ID must equal its key and no ID may pass lastHeroId.
    /// </summary>
    private static (List<HeroObservation> Heroes, RosterDictionaryBounds Bounds, long? Revision) ReadRows(IReadMemory m, long user, LayoutManifest layout)
    {
        var wrapper = Walk.Typed(m, user + layout.O("roster.user.wrapper"), layout.C("roster.wrapper.class"));
        var data = Walk.Typed(m, wrapper + layout.O("roster.wrapper.data"), layout.C("roster.data.class"));
        var lastHeroId = Walk.Int32(m, data + layout.O("roster.data.lastHeroId"));
        var revision = SemanticWalk.NullableInt64(m, data + layout.O("roster.data.knownGlobalHeroRevision"));
        var dictionary = Walk.Typed(m, data + layout.O("roster.data.heroById"), "Dictionary`2");
        // As in a .NET Dictionary, count includes freed slots, so freeCount has to be read and
        // checked next.
        var (entries, count) = SemanticWalk.DictionaryOf(m, dictionary, MaxCapacity);
        // Dictionary`2 keeps freeCount at +44, after count (+32), version and freeList.
        var freeCount = Walk.Int32(m, dictionary + 44);
        // E.g. count 10 with freeCount 3 passes and leaves 7 live heroes; a freeCount of -1 or 11
        // fails.
        if (freeCount < 0 || freeCount > count) throw new IOException("ROSTER_READ_FAILED: invalid hero dictionary free count.");
        if (count - freeCount > MaxHeroes) throw new IOException($"ROSTER_TRUNCATED: {count - freeCount} heroes exceed the {MaxHeroes} hero bound.");
        // An empty dictionary gets capacity 0 without its entries array being read.
        var capacity = count == 0 ? 0 : (int)Walk.Int64(m, entries + 24);
        var heroClass = layout.C("roster.hero.class");
        // OrMissing gives a negative value for a key the layout lacks, and the patterns below turn
        // that into an empower level of 0 and a null claim date.
        long Optional(string key) => layout.OrMissing(key);
        var heroes = new List<HeroObservation>(count - freeCount);
        var rows = SemanticWalk.EntryBytes(m, entries, count, EntryStride);
        for (var at = 0; at < rows.Length; at += EntryStride)
        {
            // Freed slots are skipped before any hero is read. They are the slots that freeCount
            // counts, which the check after the loop relies on.
            if (BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at)) < 0) continue;
            var key = BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at + 8));
            var hero = Walk.TypedObject(m, BinaryPrimitives.ReadInt64LittleEndian(rows.AsSpan(at + 16)), heroClass);
            var id = Walk.Int32(m, hero + layout.O("roster.hero.id"));
            // With lastHeroId 500, key 42 holding ID 42 passes, while ID 0, ID 501, or key 42
            // holding ID 43 throws.
            if (id != key || id <= 0 || id > lastHeroId)
                throw new IOException($"ROSTER_HERO_INVALID: hero key {key} holds id {id} (last issued {lastHeroId}).");
            // Empower level and claim date are read only where the layout names them.
            heroes.Add(new HeroObservation(id, Walk.Int32(m, hero + layout.O("roster.hero.typeId")),
                Walk.Int32(m, hero + layout.O("roster.hero.grade")), Walk.Int32(m, hero + layout.O("roster.hero.level")),
                Optional("roster.hero.empowerLevel") is >= 0 and var empower ? Walk.Int32(m, hero + empower) : 0,
                SemanticWalk.Bool(m, hero + layout.O("roster.hero.locked")),
                SemanticWalk.Bool(m, hero + layout.O("roster.hero.inStorage")),
                SemanticWalk.Bool(m, hero + layout.O("roster.hero.inBathhouse")),
                Walk.Int32(m, hero + layout.O("roster.hero.marker")),
                Optional("roster.hero.claimDate") is >= 0 and var claim ? Walk.Int64(m, hero + claim) : null));
        }
        // Fails when too few or too many entries had a non-negative hash, e.g. 6 heroes read where
        // count 10 and freeCount 3 call for 7.
        if (heroes.Count != count - freeCount)
            throw new IOException($"ROSTER_TRUNCATED: read {heroes.Count} of {count - freeCount} live heroes.");
        // Entry order follows insertion and slot reuse, so sorting by ID makes the order
        // independent of the dictionary's history.
        heroes.Sort((left, right) => left.Id.CompareTo(right.Id));
        return (heroes, new RosterDictionaryBounds(count, capacity, freeCount), revision);
    }
}
