/*
 * Reads a running game process's memory and turns the account's equipment, cached inventory and
 * saved team presets into captures, filtered gear lists, simulated equip plans and validation
 * reports. The process-level entry points run their work inside ReadAccount. It checks the process
 * and module, reads the roster before and after the callback, and discards the result if the
 * roster, process or module file changed in between. Each reader wraps memory in a SampleGuard,
 * reaches the equipment data through ReadEquipmentData, and calls Verify once all reads are done.
 * Bad or inconsistent memory throws an IOException with a coded message; no partial result is
 * returned.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace ZentaTia.GameRead;

public static class SquadGearReader
{
    /// <summary>
    /// Offset added to the module base address. ReadInventoryCapacity reads a pointer from there
    /// and requires it to name a SharedModelManager.
    /// </summary>
    internal const int SharedModelManagerSlot = 0x52235d0;
    /// <summary>
    /// Offset added to the module base address. The pointer stored there is passed to
    /// ReadInventoryRows, which checks its class and namespace before using it.
    /// </summary>
    internal const int ArtifactStorageResolverSlot = 0x51e57f8;
    /// <summary>
    /// Used only as the inclusive upper bound for the value the readers call rarity.
    /// </summary>
    private const int LastArtifactKind = 6;
    /// <summary>
    /// Caps the capture and member lists, and the entry count of the per-hero equipment dictionary
    /// in ReadEquippedSlots.
    /// </summary>
    public const int MaxCaptureHeroes = 2048;
    /// <summary>
    /// Caps both the cached-artifact dictionary entries and the inventory capacity value read from
    /// static data.
    /// </summary>
    private const int InventoryRowCap = 16384;
    /// <summary>
    /// Index i names slot kind i + 1. Its length of nine is the per-champion item limit and the
    /// slot count that full gear requires.
    /// </summary>
    private static readonly string[] GearKinds =
    [
        "Helmet",
        "Chestplate",
        "Gauntlets",
        "Boots",
        "Weapon",
        "Shield",
        "Ring",
        "Amulet",
        "Banner",
    ];

    /// <summary>
    /// Returns every cached artifact whose kind field is 16 and whose ascension is zero or absent.
    /// Every cache row is checked, even rows of other kinds, so one malformed artifact anywhere
    /// fails the whole call.
    /// </summary>
    public static IReadOnlyList<GearAscensionCandidate> ReadAscensionGear(
        IReadMemory memory,
        long slot,
        long gameBase,
        string digest,
        long accountId)
    {
        // The offsets below hold only for the module whose hash equals this exact value.
        // ReadAccount computes that hash; here it is passed in by the caller.
        if (digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("The ascension gear layout requires the admitted build.");
        var reader = new SampleGuard(memory);
        var data = ReadEquipmentData(reader, slot, accountId);
        var resolver = Walk.Pointer(reader, gameBase + ArtifactStorageResolverSlot);
        var rows = ReadInventoryRows(reader, data, resolver);
        var output = new List<GearAscensionCandidate>();
        var identities = new HashSet<int>();
        // Each cache entry is 24 bytes: an int at 0 (negative marks an unused entry), the int key
        // at 8 and the object pointer at 16.
        for (var at = 0; at < rows.Length; at += 24)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at)) < 0)
                continue;
            var invertedKey = BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at + 8));
            var artifact = Walk.TypedObject(
                reader,
                BinaryPrimitives.ReadInt64LittleEndian(rows.AsSpan(at + 16)),
                "Artifact");
            // The 60 bytes start at object offset 16, so header offset k is object offset 16 + k.
            // Offset 0 must repeat the dictionary key.
            var header = reader.Read(artifact + 16, 60);
            var klass = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            var kind = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(32));
            var rarity = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(56));
            var level = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(48));
            // Key must be positive, must match the object's own copy and must be unique. The class
            // value must be non-negative, kind 0–16, rarity 1–6 and level 1–9. For example, rarity
            // 7 or a key seen twice throws instead of skipping the row.
            if (invertedKey <= 0 ||
                BinaryPrimitives.ReadInt32LittleEndian(header) != invertedKey ||
                !identities.Add(invertedKey) ||
                klass < 0 || kind < 0 || kind > 16 ||
                rarity < 1 || rarity > LastArtifactKind || level < 1 || level > 9)
            {
                throw new IOException("The ascension gear cache contains an invalid artifact.");
            }

            // Only kind 16 goes on, but only after the checks above have passed for this row.
            if (kind != 16)
                continue;
            // Read at object offset 52. A null value counts as 0, which is then treated as
            // unascended.
            var ascension = SemanticWalk.NullableInt32(reader, artifact + 52).GetValueOrDefault();
            // Ascension may not exceed rarity, so a rarity-3 artifact allows 0–3.
            if (ascension < 0 || ascension > rarity)
                throw new IOException("The ascension gear cache contains an invalid ascension level.");
            if (ascension == 0)
            {
                output.Add(new GearAscensionCandidate(
                    invertedKey, klass, rarity, level, kind, ascension));
            }
        }
        // Verify runs only after every read, so a failed sample check rejects the whole list.
        reader.Verify();
        return output;
    }

    /// <summary>
    /// Walks the same cache rows as ReadAscensionGear. It keeps artifacts whose kind equals the
    /// `level` argument and returns their bonus pairs after removing the marked ones. Artifacts
    /// left with no pairs are omitted.
    /// </summary>
    public static IReadOnlyList<GlyphGear> ReadGlyphGear(
        IReadMemory memory,
        long slot,
        long gameBase,
        string digest,
        long accountId,
        int level)
    {
        if (digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("The Glyph gear layout requires the admitted build.");
        var reader = new SampleGuard(memory);
        var data = ReadEquipmentData(reader, slot, accountId);
        var resolver = Walk.Pointer(reader, gameBase + ArtifactStorageResolverSlot);
        var rows = ReadInventoryRows(reader, data, resolver);
        var output = new List<GlyphGear>();
        var identities = new HashSet<int>();
        for (var at = 0; at < rows.Length; at += 24)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at)) < 0)
                continue;
            var invertedKey = BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at + 8));
            var artifact = Walk.TypedObject(
                reader,
                BinaryPrimitives.ReadInt64LittleEndian(rows.AsSpan(at + 16)),
                "Artifact");
            // 80 bytes are read so that header offset 72 (object offset 88), which holds the bonus
            // list pointer, is covered.
            var header = reader.Read(artifact + 16, 80);
            var klass = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            var kind = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(32));
            var rarity = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(56));
            // Same identity and range checks as the ascension reader, without the level bound.
            if (invertedKey <= 0 ||
                BinaryPrimitives.ReadInt32LittleEndian(header) != invertedKey ||
                !identities.Add(invertedKey) ||
                klass < 0 || kind < 0 || kind > 16 ||
                rarity < 1 || rarity > LastArtifactKind)
            {
                throw new IOException("The Glyph gear cache contains an invalid artifact.");
            }

            var values = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
            // Note that `level` is compared with the kind field. A null bonus list pointer just
            // skips the artifact.
            if (kind != level || values == 0)
                continue;
            var valueList = Walk.TypedObject(reader, values, "List`1");
            // The list read is capped at six elements.
            var list = Walk.ListOf(reader, valueList, 6);
            var keptValues = new List<(int Id, bool Constant)>(list.Count);
            var duplicatedValues = new HashSet<(int Id, bool Constant)>();
            for (var item = 0; item < list.Count; item++)
            {
                // Element i is read from the items array at 32 + 8 × i.
                var cell = Walk.Typed(reader, list.Items + 32 + 8 * item, "ArtifactBonus");
                var holder = Walk.Typed(reader, cell + 24, "BonusValue");
                // Each bonus becomes a pair: the int at cell offset 16 and the bool at offset 16
                // of its BonusValue holder.
                var value = (Walk.Int32(reader, cell + 16), SemanticWalk.Bool(reader, holder + 16));
                // A zero int64 at cell offset 32 keeps the pair. A non-zero one puts it in the
                // removal set.
                if (Walk.Int64(reader, cell + 32) == 0)
                    keptValues.Add(value);
                else
                    duplicatedValues.Add(value);
            }
            // Removes every kept pair that also appears in the removal set, in any position.
            // Example: kept [(5,false),(5,false),(7,true)] with removal {(7,true)} gives
            // [(5,false),(5,false)]. Repeats within the kept list stay.
            keptValues.RemoveAll(duplicatedValues.Contains);
            if (keptValues.Count > 0)
            {
                output.Add(new GlyphGear(
                    invertedKey, klass, rarity, keptValues));
            }
        }
        reader.Verify();
        return output;
    }

    /// <summary>
    /// Runs ReadPreflight through ReadAccount. It uses the raw process memory (the callback's
    /// second argument) wrapped in its own budgeted reader with the limits shown, and the owned set
    /// comes from the roster read before the callback.
    /// </summary>
    public static SquadGearPreflight Preflight(
        int pid,
        long accountId,
        IReadOnlyList<SquadGearMember> members,
        bool requireFullGear = false) => ReadAccount(
            pid,
            accountId,
            (_, memory, gameBase, slot, roster) => ReadPreflight(
                new OwnedRosterReader.MeteredMemory(memory, null, 96_000, 6_291_456, "SQUAD_GEAR_READ_BUDGET_EXCEEDED"),
                gameBase, slot, accountId, [.. roster.Heroes.Select(hero => hero.Id)], members, requireFullGear));

    /// <summary>
    /// Tracks one bag during the equip simulation. `free` is the space left before any move, and
    /// the delta records how far the sequence of unequips and equips pushes net returned items
    /// above zero.
    /// </summary>
    private sealed class InventorySpace
    {
        /// <summary>
        /// Capacity minus the unequipped items counted for this bag. It can be negative when the
        /// bag is over capacity.
        /// </summary>
        private int free;
        /// <summary>
        /// Running count of unequips minus equips.
        /// </summary>
        private int delta;
        /// <summary>
        /// Highest delta seen right after an unequip, or null if nothing was ever unequipped.
        /// Equips only lower delta, so they cannot set a new peak.
        /// </summary>
        private int? peakOnUnequip;

        public InventorySpace(int free) => this.free = free;

        public void Unequip()
        {
            delta++;
            peakOnUnequip = Math.Max(peakOnUnequip ?? delta, delta);
        }

        public void Equip() => delta--;

        public SquadGearSpace Result()
        {
            // Peak minus any deficit in free. Example: free = 3 with peak 2 gives 2. Free = −1
            // with peak 2 gives 2 − (−1) = 3. With no unequips the result is 0, and free is
            // reported clamped at 0.
            var moves = peakOnUnequip is { } peak
                ? Math.Max(0, peak - Math.Min(0, free))
                : 0;
            return new SquadGearSpace(moves, Math.Max(0, free));
        }
    }

    /// <summary>
    /// Checks that the current equipment and the inventory agree. It then simulates assigning each
    /// member's items in ascending hero ID order, records one move per changed slot, and tracks
    /// space in two bags. No memory is changed.
    /// </summary>
    internal static SquadGearPreflight ReadPreflight(
        IReadMemory memory,
        long gameBase,
        long slot,
        long accountId,
        HashSet<int> owned,
        IReadOnlyList<SquadGearMember> members,
        bool requireFullGear = false)
    {
        // Input shape is checked before any memory is read.
        CheckMemberShape(members);
        if (members.Any(member => !owned.Contains(member.HeroId)))
            throw new IOException("SQUAD_GEAR_HERO_UNOWNED: requested hero is absent from the complete roster.");
        var reader = new SampleGuard(memory);
        var data = ReadEquipmentData(reader, slot, accountId);
        var capacity = ReadInventoryCapacity(reader, gameBase);
        var resolver = Walk.Pointer(
            reader,
            gameBase + ArtifactStorageResolverSlot);
        // The full inventory is read without a filter, because bag space needs a count of every
        // unequipped item.
        var inventory = ReadFullInventory(reader, ReadInventoryRows(reader, data, resolver));
        var equipped = ReadEquippedSlots(reader, data);
        var ownerByItem = new Dictionary<int, int>();
        // Each worn slot must belong to an owned hero and point at an inventory item flagged as
        // equipped with the same kind. No item may be worn twice.
        foreach (var (hero, bySlot) in equipped)
        {
            foreach (var (kind, item) in bySlot)
            {
                if (!owned.Contains(hero) ||
                    !inventory.TryGetValue(item, out var meta) ||
                    !meta.Equipped || meta.KindValue != kind ||
                    !ownerByItem.TryAdd(item, hero))
                {
                    throw new IOException(
                        "SQUAD_GEAR_INVALID_MODEL: equipment slot or owner disagrees with the account inventory.");
                }
            }
        }
        // Reverse check: every item flagged as equipped must have been claimed by some hero's slot
        // above.
        if (inventory.Values.Count(item => item.Equipped) != ownerByItem.Count)
            throw new IOException("SQUAD_GEAR_INVALID_MODEL: an equipped item has no confirmed owner.");
        // Unequipped items of kind 6 or less count against `regular`, and the rest against
        // `weapon`. Both start from the same capacity.
        var regular = new InventorySpace(
            capacity - inventory.Values.Count(item => !item.Equipped && item.KindValue <= 6));
        var weapon = new InventorySpace(
            capacity - inventory.Values.Count(item => !item.Equipped && item.KindValue > 6));
        var moves = new List<SquadGearMove>();
        var assigned = new HashSet<int>();
        // Sorting by hero ID makes the move list and the space peaks independent of input order.
        foreach (var member in members.OrderBy(member => member.HeroId))
        {
            // A hero with no equipment row gets an empty slot map. It is stored in `equipped` so
            // that later heroes taking items can still index it.
            if (!equipped.TryGetValue(member.HeroId, out var bySlot))
                equipped.Add(member.HeroId, bySlot = new());
            // Sorted by kind, so each hero's moves come out in slot order.
            var wanted = new SortedDictionary<int, int>();
            foreach (var item in member.ArtifactIds)
            {
                if (!inventory.TryGetValue(item, out var meta))
                    throw new IOException($"SQUAD_GEAR_ITEM_MISSING: item {item} is absent from the account inventory.");
                // `assigned` spans all members, so an item listed for two champions throws. So do
                // two items of the same kind for one champion.
                if (!assigned.Add(item) || !wanted.TryAdd(meta.KindValue, item))
                {
                    throw new IOException(
                        "SQUAD_GEAR_SLOT_CONFLICT: item assigned twice or two items target the same slot.");
                }
            }
            // Full gear means exactly nine distinct kinds, one per entry in GearKinds.
            if (requireFullGear && wanted.Count != GearKinds.Length)
                throw new IOException($"SQUAD_GEAR_SLOTS_INCOMPLETE: champion {member.HeroId} needs all nine gear slots.");
            foreach (var (kind, item) in wanted)
            {
                // The item already sits in that slot, so no move is needed. An empty slot yields
                // 0, and item IDs are positive, so it can never match.
                if (bySlot.GetValueOrDefault(kind) == item)
                    continue;
                var from = kind <= 6 ? regular : weapon;
                // The displaced item goes back to the bag, which counts as an unequip.
                if (bySlot.Remove(kind, out var previous))
                {
                    ownerByItem.Remove(previous);
                    from.Unequip();
                }
                // An item worn by another hero is taken from that hero's slot of the same kind. It
                // passes through the bag, so it also counts as an unequip. Example: an empty bag,
                // displacing Y and then taking X from another hero gives delta 1, then 2 (peak 2),
                // then 1 after equipping X.
                if (ownerByItem.TryGetValue(item, out var currentOwner))
                {
                    equipped[currentOwner].Remove(kind);
                    from.Unequip();
                }
                bySlot.Add(kind, item);
                ownerByItem[item] = member.HeroId;
                from.Equip();
                moves.Add(new SquadGearMove(member.HeroId, item));
            }
        }
        reader.Verify();
        // The first value is the number of moves. The move list is attached as well.
        return new SquadGearPreflight(moves.Count, regular.Result(), weapon.Result())
        {
            Moves = moves,
        };
    }

    /// <summary>
    /// Follows the static manager pointer to the static data and reads the inventory capacity. The
    /// capacity must be between 1 and InventoryRowCap.
    /// </summary>
    private static int ReadInventoryCapacity(SampleGuard sample, long gameBase)
    {
        var managerPointer = gameBase + SharedModelManagerSlot;
        var manager = Walk.Pointer(sample, managerPointer);
        if (Walk.ClassName(sample, manager) != "SharedModelManager")
        {
            throw new IOException(
                "SQUAD_GEAR_CAPACITY_UNAVAILABLE: invalid shared model manager.");
        }
        // Wrapper at manager offset 184, then the data object at wrapper offset 8. Either class
        // name below is accepted for that object.
        var wrapper = Walk.Pointer(sample, manager + 184);
        var data = Walk.Pointer(sample, wrapper + 8);
        var dataClass = Walk.ClassOf(sample, data);
        if (dataClass != "StaticData" && dataClass != "ClientStaticData")
        {
            throw new IOException(
                "SQUAD_GEAR_CAPACITY_UNAVAILABLE: static data is unavailable.");
        }
        var statics = Walk.Typed(sample, data + 40, "StaticArtifactData");
        var inventorySlots = Walk.Int32(sample, statics + 192);
        if (inventorySlots is <= 0 or > InventoryRowCap)
        {
            throw new IOException(
                "SQUAD_GEAR_CAPACITY_UNAVAILABLE: inventory capacity is outside admitted bounds.");
        }
        return inventorySlots;
    }

    /// <summary>
    /// Maps each valid cache key to its kind and equipped flag. When `requested` is given, only
    /// those keys are read, and missing ones are simply absent from the result.
    /// </summary>
    private static Dictionary<int, (int KindValue, bool Equipped)> ReadFullInventory(
        SampleGuard sample,
        byte[] rows,
        HashSet<int>? requested = null)
    {
        var output = new Dictionary<int, (int, bool)>();
        // The first row read resolves the expected class word through the typed Artifact check.
        // Later rows only compare their first eight bytes with it.
        long expectedClass = 0;
        for (var at = 0; at < rows.Length; at += 24)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at)) < 0)
                continue;
            var key = BinaryPrimitives.ReadInt32LittleEndian(rows.AsSpan(at + 8));
            if (requested != null && !requested.Contains(key))
                continue;
            var pointer = BinaryPrimitives.ReadInt64LittleEndian(rows.AsSpan(at + 16));
            Walk.Validate(pointer);
            // These 68 bytes start at the object itself, so the key is at 16, the equipped byte at
            // 60 and the kind at 64. VerifyInventory uses the same object offsets.
            var header = sample.Read(pointer, 68);
            var klass = BinaryPrimitives.ReadInt64LittleEndian(header);
            if (expectedClass == 0)
                expectedClass = Walk.KlassOf(sample, Walk.TypedObject(sample, pointer, "Artifact"));
            var kind = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(64));
            var equipped = header[60];
            // Kind must be 1–9 and the equipped byte exactly 0 or 1. A repeated key fails TryAdd
            // and throws.
            if (klass != expectedClass ||
                key <= 0 ||
                key != BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(16)) ||
                kind is < 1 or > 9 ||
                equipped is not (0 or 1) ||
                !output.TryAdd(key, (kind, equipped == 1)))
            {
                throw new IOException(
                    "SQUAD_GEAR_INVALID_MODEL: invalid or duplicate inventory item.");
            }
        }
        return output;
    }

    /// <summary>
    /// Checks that the hero list is non-empty, bounded, positive and free of repeats before opening
    /// the process. Ownership is checked inside the read, against the roster taken before the
    /// callback.
    /// </summary>
    public static SquadGearCapture Capture(int pid, long accountId, IReadOnlyList<int> heroIds)
    {
        var width = heroIds.Count;
        if (width < 1 || width > MaxCaptureHeroes || heroIds.Any(id => id <= 0) ||
            heroIds.Distinct().Count() != heroIds.Count)
        {
            throw new IOException("SQUAD_GEAR_INVALID: require a bounded list of unique positive owned hero IDs.");
        }
        return ReadAccount(pid, accountId, (memory, scanMemory, _, slot, roster) =>
        {
            var owned = roster.Heroes.Select(hero => hero.Id).ToHashSet();
            if (heroIds.Any(id => !owned.Contains(id)))
                throw new IOException("SQUAD_GEAR_HERO_UNOWNED: requested hero is absent from the complete roster.");
            // Unlike the other readers, the resolver is found by scanning for its class rather
            // than read from the fixed slot. A result of 0 means not found.
            var resolver = new ClassLocator(scanMemory).Find(
                "ArtifactStorageResolver",
                "SharedModel.Meta.Artifacts.ArtifactStorage");
            if (resolver == 0) throw new IOException("SQUAD_GEAR_STORAGE_UNAVAILABLE: artifact storage resolver is unavailable.");
            return ReadEquipment(memory, slot, accountId, heroIds, resolver);
        });
    }

    /// <summary>
    /// Turns the area string into preset ID groups. Each group g selects presets with IDs g to g +
    /// 14. The area can also narrow the result to one preset or one faction.
    /// </summary>
    public static RaidTeamPresets Teams(int pid, long accountId, string area)
    {
        // Only "faction-wars:" followed by 501–516, except 504, yields a faction. For example,
        // "faction-wars:507" gives 7. NumberStyles.None rejects signs and whitespace.
        var faction = area.StartsWith("faction-wars:", StringComparison.Ordinal) &&
                      int.TryParse(area.AsSpan("faction-wars:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var selected) &&
                      selected is >= 501 and <= 516 and not 504
            ? selected - 500
            : 0;
        // Any unsigned number parses here. Only 206–209 and 216–217 are mapped below, and other
        // values end in the unknown-area error.
        var chapter = area.StartsWith("dungeons-keeps:", StringComparison.Ordinal) &&
                      int.TryParse(area.AsSpan("dungeons-keeps:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var selectedChapter)
            ? selectedChapter
            : 0;
        // Unlike the two parses above, this one uses the default integer style and the current
        // culture.
        var weeklyPreset = (area.StartsWith("hydra:", StringComparison.Ordinal) ||
                            area.StartsWith("chimera:", StringComparison.Ordinal)) &&
                           int.TryParse(area.AsSpan(area.IndexOf(':') + 1), out var selectedWeekly)
            ? selectedWeekly
            : 0;
        // The named areas are matched first. For example, "hydra:705" maps to [701], while
        // "hydra:815" matches neither weekly arm and throws.
        int[] groups = area switch
        {
            "campaign-quest" or "daily-quests" or "demon-lord" or "cursed-city" or "grim-forest" => [1],
            "tag-team-arena" or "live-arena" or "classic-arena" => [101],
            "faction-wars" => [201],
            "doom-tower" or "doom-tower:secret-room" => [401],
            "iron-twins" => [1101],
            _ when faction > 0 => [201],
            _ when weeklyPreset is >= 701 and <= 715 &&
                   area.StartsWith("hydra:", StringComparison.Ordinal) => [701],
            _ when weeklyPreset is >= 801 and <= 815 &&
                   area.StartsWith("chimera:", StringComparison.Ordinal) => [801],
            _ when chapter is >= 206 and <= 209 => [1501],
            _ when chapter is 216 or 217 => [1301],
            _ => throw new IOException("SQUAD_GEAR_AREA_INVALID: unknown area."),
        };
        return ReadAccount(pid, accountId, (memory, _, gameBase, slot, roster) =>
        {
            var teams = ReadTeams(memory, slot, roster.Heroes.ToDictionary(hero => hero.Id, hero => hero.TypeId), groups);
            // A weekly area keeps only the preset whose ID equals the parsed number. The result
            // may be empty.
            if (weeklyPreset > 0)
            {
                return teams with
                {
                    Teams = teams.Teams.Where(team => team.Id == weeklyPreset.ToString(CultureInfo.InvariantCulture)).ToArray(),
                };
            }
            // Campaign teams are kept only if they have exactly four heroes.
            if (area == "campaign-quest")
                return teams with { Teams = teams.Teams.Where(team => team.HeroIds.Count == 4).ToArray() };
            // `&&` binds before `||`. The teams come back unchanged unless the area is plain
            // "faction-wars" or a faction was parsed, and also whenever there are no teams.
            if (area != "faction-wars" && faction == 0 || teams.Teams.Count == 0) return teams;
            var fractions = ReadPresetHeroFractions(
                memory,
                gameBase,
                teams.Teams.SelectMany(team => team.HeroIds).Select(id => teams.HeroTypes[id]).ToHashSet());
            var resolved = teams.Teams.Select(team =>
            {
                // A team gets CryptId 500 + value only when all its heroes share one value in 1–16
                // other than 4. A type missing from the map yields 0, which blocks the assignment.
                var fraction = team.HeroIds.Select(id => fractions.GetValueOrDefault(teams.HeroTypes[id])).Distinct().ToArray();
                return fraction is [>= 1 and <= 16 and not 4] && fraction[0] is var selected
                    ? team with { CryptId = 500 + selected }
                    : team;
            });
            // A specific faction keeps only the teams whose CryptId matches it. Plain
            // "faction-wars" keeps all teams.
            return teams with
            {
                Teams = (faction > 0 ? resolved.Where(team => team.CryptId == 500 + faction) : resolved).ToArray(),
            };
        });
    }

    /// <summary>
    /// Reads the static hero-type dictionary (at most 32,768 entries) and returns the int at
    /// HeroType offset 52 for each requested type ID found. Types that are not found are left out.
    /// </summary>
    private static Dictionary<int, int> ReadPresetHeroFractions(
        IReadMemory memory,
        long gameBase,
        HashSet<int> typeIds)
    {
        var sample = new SampleGuard(memory);
        var data = Walk.Typed(
            sample,
            PveStageMemory.StaticData(sample, gameBase, "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db") + 16,
            "StaticHeroData");
        var dictionary = Walk.Typed(sample, data + 200, "Dictionary`2");
        var layout = SemanticWalk.DictionaryOf(sample, dictionary, maxEntries: 32_768);
        var entries = SemanticWalk.EntryBytes(
            sample,
            layout.Entries,
            layout.Count,
            24);
        var output = new Dictionary<int, int>();
        for (var at = 0; at < entries.Length; at += 24)
        {
            if (BitConverter.ToInt32(entries, at) < 0) continue;
            var key = BitConverter.ToInt32(entries, at + 8);
            if (!typeIds.Contains(key)) continue;
            var pointer = BitConverter.ToInt64(entries, at + 16);
            var value = Walk.TypedObject(sample, pointer, "HeroType");
            // The HeroType's own ID at offset 16 must equal the dictionary key, and each key may
            // appear only once.
            if (Walk.Int32(sample, value + 16) != key ||
                !output.TryAdd(key, Walk.Int32(sample, value + 52)))
            {
                throw new IOException("SQUAD_GEAR_FACTION_INVALID: hero type identity mismatch.");
            }
        }
        sample.Verify();
        return output;
    }

    public static int[] LiveTagHeroes(int pid, long accountId, IReadOnlyCollection<int> tags)
    {
        // An empty tag set returns at once, without touching the process.
        if (tags.Count == 0) return [];
        var allowed = tags.ToHashSet();
        return ReadAccount(pid, accountId, (_, _, _, _, roster) =>
            roster.Heroes.Where(hero => hero is { InStorage: false, InBathhouse: false } && allowed.Contains(hero.Marker))
                .Select(hero => hero.Id).ToArray());
    }

    /// <summary>
    /// Opens the process, checks that it is the expected 64-bit executable whose game module on
    /// disk hashes to the admitted digest, and finds the single app root. It then runs `read`
    /// between two roster reads and rejects the result if anything changed meanwhile.
    /// </summary>
    private static T ReadAccount<T>(
        int pid,
        long accountId,
        Func<IReadMemory, IScanMemory, long, long, RosterObservation, T> read)
    {
        if (accountId is <= 0 or > OwnedRosterReader.MaxAccountId)
            throw new IOException("SQUAD_GEAR_INVALID: require a positive supported account ID.");
        using var process = Process.GetProcessById(pid);
        // The creation time is taken before the memory handle is opened. Comparing it with the
        // handle's own value below shows that the handle is on the same process instance.
        var started = DateTime.FromFileTimeUtc(ProcessMemory.CreationTimeFileTime(pid));
        using var memory = new ProcessMemory(pid);
        if (!Path.GetFileName(memory.ImagePath()).Equals("Raid.exe", StringComparison.OrdinalIgnoreCase) ||
            !memory.IsNativeX64() || memory.CreationTimeFileTime() != started.ToFileTimeUtc())
        {
            throw new IOException("SQUAD_GEAR_SESSION_INVALID: process identity or architecture is invalid.");
        }
        // Single throws if the module is missing or appears more than once.
        var game = process.Modules.Cast<ProcessModule>().Single(module =>
            module.ModuleName.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase));
        var file = new FileInfo(game.FileName);
        var fileLength = file.Length;
        var fileTime = file.LastWriteTimeUtc;
        // The whole module file on disk is hashed with SHA-256. The layout offsets are valid only
        // when the hash matches.
        using (var stream = File.OpenRead(file.FullName))
        {
            var actualDigest = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            if (actualDigest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
                throw new IOException("SQUAD_GEAR_BUILD_UNAVAILABLE: game build is not admitted.");
        }
        // A file written after the process started may differ from the image in memory, so the
        // hash proves nothing in that case.
        if (fileTime > started)
            throw new IOException("SQUAD_GEAR_BUILD_UNAVAILABLE: game file changed after process start.");
        var gameBase = game.BaseAddress.ToInt64();
        var slots = new HashSet<long>();
        // Candidate root slots are gathered from every scanned chunk, and the set drops repeats.
        memory.ScanModuleChunks(gameBase, game.ModuleMemorySize, (address, bytes) =>
        {
            foreach (var slot in SignatureScanner.FindSlots(bytes, address, gameBase, game.ModuleMemorySize))
                slots.Add(slot);
        });
        // Exactly one candidate must pass the app-model check. Zero or several candidates throw.
        var roots = slots.Where(new AccountReader(memory).IsAppModelSlot).ToArray();
        if (roots.Length != 1) throw new IOException("SQUAD_GEAR_ROOT_UNAVAILABLE: expected one typed root.");
        // This budgeted reader serves both roster reads and is the first argument to the callback.
        // The callback also gets the raw memory.
        var sample = new OwnedRosterReader.MeteredMemory(
            memory, null, readLimit: 56_000, 2_097_152, "ROSTER_READ_BUDGET_EXCEEDED");
        var before = OwnedRosterReader.Read(sample, roots[0], "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db", accountId).Value;
        var output = read(sample, memory, gameBase, roots[0], before);
        var after = OwnedRosterReader.Read(sample, roots[0], "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db", accountId).Value;
        // The hero lists are compared element by element, in order.
        if (!before.Heroes.SequenceEqual(after.Heroes))
            throw new IOException("SQUAD_GEAR_ROSTER_CHANGED: roster changed during the gear read.");
        sample.CheckTime();
        // Refresh reloads the file metadata so that the length and write-time checks see the
        // current state.
        file.Refresh();
        if (process.HasExited || memory.CreationTimeFileTime() != started.ToFileTimeUtc() ||
            !file.Exists || file.Length != fileLength || file.LastWriteTimeUtc != fileTime)
        {
            throw new IOException("SQUAD_GEAR_SESSION_CHANGED: process or build changed during the gear read.");
        }
        return output;
    }

    /// <summary>
    /// Reads saved presets (at most 256) whose IDs fall in a requested group window. Each preset
    /// becomes its non-zero hero IDs. Presets that are empty, that name heroes not on the roster,
    /// or that repeat a hero are skipped.
    /// </summary>
    internal static RaidTeamPresets ReadTeams(
        IReadMemory memory,
        long slot,
        IReadOnlyDictionary<int, int> heroTypes,
        int[] groups)
    {
        var sample = new SampleGuard(memory);
        var app = Walk.ResolveApp(sample, slot).Item2;
        var user = Walk.UserWrapper(sample, app);
        var heroes = Walk.Typed(
            sample,
            Walk.Typed(sample, user + 40, "HeroesWrapper") + 136,
            "UpdatableHeroData");
        var list = Walk.Typed(sample, heroes + 192, "List`1");
        var presets = Walk.ListOf(sample, list, max: 256);
        var seen = new HashSet<int>();
        var output = new List<RaidTeamPreset>();
        for (var item = 0; item < presets.Count; item++)
        {
            var preset = Walk.Typed(sample, presets.Items + 32 + 8 * item, "HeroesAiPreset");
            var id = Walk.Int32(sample, preset + 16);
            // For example, group 201 admits IDs 201–215. IDs outside every window are ignored
            // before the duplicate check.
            if (!groups.Any(min => id >= min && id < min + 15)) continue;
            // Only selected presets are checked for duplicates.
            if (!seen.Add(id))
                throw new IOException("SQUAD_GEAR_PRESET_INVALID: duplicate saved team ID.");
            // A selected preset with a null setup list throws instead of being skipped.
            if (Walk.Int64(sample, preset + 40) == 0)
                throw new IOException($"SQUAD_GEAR_PRESET_INVALID: preset {id} has no skill setup list.");
            var heroSetups = Walk.Typed(sample, preset + 40, "List`1");
            var setups = Walk.ListOf(sample, heroSetups, max: 9);
            var heroIds = new List<int>();
            for (var index = 0; index < setups.Count; index++)
            {
                // Null setup entries and setups with hero ID 0 are skipped, so a preset may list
                // fewer than nine heroes.
                if (Walk.Int64(sample, setups.Items + 32 + 8 * index) == 0)
                    continue;
                var setup = Walk.Typed(sample, setups.Items + 32 + 8 * index, "SkillPrioritiesSetup");
                var hero = Walk.Int32(sample, setup + 16);
                if (hero == 0)
                    continue;
                heroIds.Add(hero);
            }
            if (heroIds.Count == 0)
                continue;
            // Unknown or repeated heroes drop the preset silently, unlike the structural errors
            // above, which throw.
            if (heroIds.Any(hero => !heroTypes.ContainsKey(hero)) ||
                heroIds.Distinct().Count() != heroIds.Count)
            {
                continue;
            }
            var nameObject = Walk.Int64(sample, preset + 24);
            // A null name object or a zero int at its offset 16 gives no name. Otherwise 1–128
            // characters are read. A blank result falls back to a label built from the ID.
            var name = nameObject == 0 || Walk.Int32(sample, nameObject + 16) == 0
                ? null
                : Walk.ManagedText(sample, Walk.Pointer(sample, preset + 24), 1, 128);
            output.Add(new RaidTeamPreset(
                id.ToString(CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(name) ? $"Raid preset {id}" : name,
                heroIds));
        }
        sample.Verify();
        return new RaidTeamPresets(output, null, heroTypes);
    }

    /// <summary>
    /// Returns the currently worn items for the requested heroes, in request order. Each worn item
    /// must be unique across heroes and must be confirmed against the inventory cache.
    /// </summary>
    internal static SquadGearCapture ReadEquipment(
        IReadMemory memory,
        long slot,
        long accountId,
        IReadOnlyList<int> heroIds,
        long resolver)
    {
        var sample = new SampleGuard(memory);
        var data = ReadEquipmentData(sample, slot, accountId);
        var requested = heroIds.ToHashSet();
        var byHero = ReadEquippedSlots(sample, data, requested);
        // Every requested hero needs an equipment row, even if all its slots are empty.
        if (heroIds.Any(id => !byHero.ContainsKey(id)))
            throw new IOException("SQUAD_GEAR_HERO_EQUIPMENT_UNAVAILABLE: no equipment row for a requested hero.");
        var itemKinds = new Dictionary<int, int>();
        // Builds a map from item to expected kind for VerifyInventory. The same item worn by two
        // heroes throws.
        foreach (var slots in byHero.Values)
            foreach (var (kind, item) in slots)
                if (!itemKinds.TryAdd(item, kind))
                    throw new IOException("SQUAD_GEAR_INVALID_MODEL: repeated equipped item ID.");
        VerifyInventory(sample, data, resolver, itemKinds);
        sample.Verify();
        // The item order for each hero follows the enumeration order of its slot dictionary.
        return new SquadGearCapture([.. heroIds.Select(id => new SquadGearMember(id, [.. byHero[id].Values]))]);
    }

    /// <summary>
    /// Walks from the app to the equipment data. The account ID must match in the user record, the
    /// social record and the data object itself.
    /// </summary>
    private static long ReadEquipmentData(SampleGuard sample, long slot, long accountId)
    {
        var app = Walk.ResolveApp(sample, slot).Item2;
        var user = Walk.UserWrapper(sample, app);
        var userRecord = Walk.Typed(sample, user + 16, "User");
        var socialRecord = Walk.Typed(sample, user + 24, "SocialWrapper");
        if (Walk.Int64(sample, userRecord + 16) != accountId ||
            Walk.Int64(sample, socialRecord + 32) != accountId)
        {
            throw new IOException("SQUAD_GEAR_ACCOUNT_MISMATCH: account changed during the gear read.");
        }
        var wrapper = Walk.Typed(sample, user + 48, "EquipmentWrapper");
        var data = Walk.Typed(sample, wrapper + 96, "UpdatableArtifactData");
        if (Walk.Int64(sample, data + 16) != accountId)
            throw new IOException("SQUAD_GEAR_ACCOUNT_MISMATCH: equipment belongs to another account.");
        Walk.Int32(sample, data + 56);
        return data;
    }

    /// <summary>
    /// Maps hero ID to (slot kind → item ID) from the equipment dictionary. The outer entries are
    /// 24 bytes with the hero key at 8. The inner entries are 16 bytes with the kind at 8 and the
    /// item at 12.
    /// </summary>
    private static Dictionary<int, Dictionary<int, int>> ReadEquippedSlots(
        SampleGuard sample,
        long data,
        HashSet<int>? requested = null)
    {
        var worn = Walk.Typed(sample, data + 48, "Dictionary`2");
        var layout = SemanticWalk.DictionaryOf(sample, worn, maxEntries: MaxCaptureHeroes);
        var rows = SemanticWalk.EntryBytes(sample, layout.Entries, layout.Count, 24);
        var byHero = new Dictionary<int, Dictionary<int, int>>();
        for (var at = 0; at < rows.Length; at += 24)
        {
            if (BitConverter.ToInt32(rows, at) < 0) continue;
            var hero = BitConverter.ToInt32(rows, at + 8);
            // Filtering happens before validation, so rows for heroes that were not requested are
            // never checked.
            if (requested != null && !requested.Contains(hero)) continue;
            var slots = new Dictionary<int, int>();
            if (hero <= 0 || !byHero.TryAdd(hero, slots))
                throw new IOException("SQUAD_GEAR_INVALID_MODEL: invalid or duplicate champion equipment row.");
            var holder = Walk.TypedObject(sample, BitConverter.ToInt64(rows, at + 16), "HeroArtifactData");
            var items = Walk.Typed(sample, holder + 16, "Dictionary`2");
            var itemsLayout = SemanticWalk.DictionaryOf(sample, items, maxEntries: 17);
            var entries = SemanticWalk.EntryBytes(sample, itemsLayout.Entries, itemsLayout.Count, 16);
            var kinds = new HashSet<int>();
            for (var itemAt = 0; itemAt < entries.Length; itemAt += 16)
            {
                if (BitConverter.ToInt32(entries, itemAt) < 0) continue;
                var kind = BitConverter.ToInt32(entries, itemAt + 8);
                var itemId = BitConverter.ToInt32(entries, itemAt + 12);
                // Kinds must be 1–9 and unique per hero. An item ID of 0 means an empty slot and
                // is not stored.
                if (kind is < 1 or > 9 || !kinds.Add(kind))
                    throw new IOException("SQUAD_GEAR_INVALID_MODEL: invalid or duplicate equipment slot.");
                if (itemId != 0)
                {
                    if (itemId < 0)
                        throw new IOException("SQUAD_GEAR_INVALID_MODEL: invalid equipped item ID.");
                    slots.Add(kind, itemId);
                }
            }
        }
        return byHero;
    }

    /// <summary>
    /// Checks the resolver's class and namespace string, then requires its storage's data pointer
    /// to equal this account's equipment data. It returns the raw 24-byte entries of the
    /// cached-artifact dictionary.
    /// </summary>
    private static byte[] ReadInventoryRows(SampleGuard sample, long data, long resolver)
    {
        if (Walk.ClassName(sample, resolver) != "ArtifactStorageResolver" ||
            Walk.CString(sample, Walk.Int64(sample, resolver + 24)) !=
            "SharedModel.Meta.Artifacts.ArtifactStorage")
        {
            throw new IOException("SQUAD_GEAR_STORAGE_UNAVAILABLE: invalid artifact resolver identity.");
        }
        var wrapper = Walk.Typed(sample, Walk.Pointer(sample, resolver + 184), "ExternalArtifactsStorage");
        if (Walk.Pointer(sample, wrapper + 32) != data)
            throw new IOException("SQUAD_GEAR_ACCOUNT_MISMATCH: artifact cache belongs to a different inventory.");
        var cache = Walk.Typed(sample, wrapper + 16, "CachedArtifacts");
        var dictionary = Walk.Typed(sample, cache + 24, "Dictionary`2");
        var layout = SemanticWalk.DictionaryOf(sample, dictionary, maxEntries: InventoryRowCap);
        return SemanticWalk.EntryBytes(sample, layout.Entries, layout.Count, 24);
    }

    /// <summary>
    /// Checks only the cache rows whose key is a worn item. Each must repeat its key, carry the
    /// expected kind and have an equipped byte of 1, and must appear once.
    /// </summary>
    private static void VerifyInventory(
        SampleGuard sample,
        long data,
        long resolver,
        Dictionary<int, int> worn)
    {
        var rows = ReadInventoryRows(sample, data, resolver);
        var found = new HashSet<int>();
        for (var at = 0; at < rows.Length; at += 24)
        {
            if (BitConverter.ToInt32(rows, at) < 0) continue;
            var key = BitConverter.ToInt32(rows, at + 8);
            if (!worn.TryGetValue(key, out var expectedKind)) continue;
            var item = Walk.TypedObject(sample, BitConverter.ToInt64(rows, at + 16), "Artifact");
            var kind = Walk.Int32(sample, item + 64);
            if (Walk.Int32(sample, item + 16) != key || kind != expectedKind || sample.Read(item + 60, 1)[0] != 1 || !found.Add(key))
            {
                throw new IOException(
                    "SQUAD_GEAR_INVALID_MODEL: equipped item disagrees with inventory slot or activation.");
            }
        }
        // A worn item with no cache row leaves the found count short, which throws here.
        if (found.Count != worn.Count)
            throw new IOException("SQUAD_GEAR_INVALID_MODEL: equipped item absent from the admitted inventory.");
    }

    /// <summary>
    /// Runs ReadValidation through ReadAccount, using the budgeted reader and the roster's hero ID
    /// → type ID map.
    /// </summary>
    public static SquadGearValidation Validate(
        int pid,
        long accountId,
        IReadOnlyList<SquadGearMember> members,
        bool requireFullGear) => ReadAccount(pid, accountId, (memory, _, gameBase, slot, roster) =>
        ReadValidation(memory, gameBase, slot, accountId, roster.Heroes.ToDictionary(hero => hero.Id, hero => hero.TypeId), members, requireFullGear));

    /// <summary>
    /// Unlike ReadPreflight, problems with roster membership and items are collected as issues, not
    /// thrown. Only the listed items are read from the inventory.
    /// </summary>
    internal static SquadGearValidation ReadValidation(
        IReadMemory memory,
        long gameBase,
        long slot,
        long accountId,
        IReadOnlyDictionary<int, int> heroTypes,
        IReadOnlyList<SquadGearMember> members,
        bool requireFullGear)
    {
        CheckMemberShape(members);
        var sample = new SampleGuard(memory);
        var data = ReadEquipmentData(sample, slot, accountId);
        var resolverPointer = gameBase + ArtifactStorageResolverSlot;
        var resolver = Walk.Pointer(sample, resolverPointer);
        var requested = members.SelectMany(member => member.ArtifactIds).ToHashSet();
        var inventory = ReadFullInventory(sample, ReadInventoryRows(sample, data, resolver), requested);
        var output = ValidateAssignments(heroTypes, members, inventory, requireFullGear);
        sample.Verify();
        return output;
    }

    private static void CheckMemberShape(IReadOnlyList<SquadGearMember> members)
    {
        if (members.Count is < 1 or > MaxCaptureHeroes ||
            members.Any(member => member is null || member.HeroId <= 0 ||
                                  member.ArtifactIds == null || member.ArtifactIds.Count > GearKinds.Length ||
                                  member.ArtifactIds.Any(id => id <= 0)) ||
            members.Select(member => member.HeroId).Distinct().Count() != members.Count)
        {
            throw new IOException("SQUAD_GEAR_INVALID: require unique champions and up to nine positive item IDs per champion.");
        }
    }

    /// <summary>
    /// Collects every problem as a readable message and keeps going after each one. The caller gets
    /// all issues in one pass.
    /// </summary>
    private static SquadGearValidation ValidateAssignments(
        IReadOnlyDictionary<int, int> heroTypes,
        IReadOnlyList<SquadGearMember> members,
        Dictionary<int, (int KindValue, bool Equipped)> inventory,
        bool requireFullGear)
    {
        var issues = new List<string>();
        var itemOwner = new Dictionary<int, int>();
        foreach (var member in members)
        {
            if (!heroTypes.ContainsKey(member.HeroId))
                issues.Add($"Champion {member.HeroId} is absent from the account roster.");
            var kinds = new HashSet<int>();
            foreach (var item in member.ArtifactIds)
            {
                if (!itemOwner.TryAdd(item, member.HeroId))
                {
                    // The message tells a repeat within one champion apart from an item shared by
                    // two champions.
                    issues.Add(itemOwner[item] == member.HeroId
                        ? $"Item {item} is listed more than once for champion {member.HeroId}."
                        : $"Item {item} is assigned to both champions {itemOwner[item]} and {member.HeroId}.");
                }
                // An item is unavailable when it is absent from the filtered inventory. Present
                // kinds are always 1–9, so the GearKinds index is in range.
                if (!inventory.TryGetValue(item, out var meta))
                    issues.Add($"Item {item} for champion {member.HeroId} is unavailable.");
                else if (!kinds.Add(meta.KindValue))
                    issues.Add($"Champion {member.HeroId} has multiple items for the {GearKinds[meta.KindValue - 1]} slot.");
            }
            if (requireFullGear && kinds.Count != GearKinds.Length)
            {
                // Lists the slot names whose kind is missing. For example, kinds 1–8 present gives
                // "Banner".
                var missing = GearKinds.Where((_, index) => !kinds.Contains(index + 1));
                issues.Add($"Champion {member.HeroId} is missing gear for {string.Join(", ", missing)}.");
            }
        }
        return new SquadGearValidation(
            members.Count,
            members.Sum(member => member.ArtifactIds.Count),
            issues,
            heroTypes);
    }
}
