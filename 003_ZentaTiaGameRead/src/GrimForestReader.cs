/*
 * Reads the Grim Forest state of one running game session from process memory through IReadMemory
 * and builds a GrimForestObservation from it. Read first checks the build digest. It then follows
 * a fixed pointer chain from the game base through SharedModelManager to three sources: the static
 * zone and feature data, the dynamic per-difficulty maps, and the user's saved per-difficulty
 * progress. It merges these into one entry per difficulty. The helpers follow one pattern: read a
 * pointer, check the class name, bound list and dictionary sizes by the constants, and throw
 * IOException on any mismatch. The main reads share one SampleGuard that is verified before
 * returning, while the optional vendor read uses its own guard so its failure only leaves the
 * vendor offers null.
 */
namespace ZentaTia.GameRead;

public sealed class GrimForestReader
{
    /// <summary>
    /// Upper bound on the number of live slots in a slot dictionary, and the highest roaming boss
    /// slot id accepted.
    /// </summary>
    private const int MaxSlots = 512;
    /// <summary>
    /// Size limit passed to DictionaryOf for slot dictionaries; it is larger than MaxSlots, and the
    /// returned count is then checked separately against MaxSlots.
    /// </summary>
    private const int MaxSlotDictionaryCapacity = 2048;
    private const int MaxConnections = 32;
    private const int MaxRoamingBosses = 16;
    private const int MaxPrizeResources = 64;
    private const int MaxDecks = 8;
    private const int MaxSlotDrawnHeroes = 256;
    /// <summary>
    /// Raw memory source; each Read call wraps it in fresh SampleGuard instances instead of reading
    /// through it directly.
    /// </summary>
    private readonly IReadMemory sample;

    public GrimForestReader(IReadMemory memory)
    {
        sample = memory;
    }

    /// <summary>
    /// The digest must equal ResourceCatalog.BuildSha256, otherwise the method throws before
    /// touching memory, because every offset below is tied to that one build.
    /// </summary>
    public GrimForestObservation Read(
        long slot,
        long gameBase,
        string digest,
        bool readVendor = false)
    {
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException("GRIM_FOREST_BUILD_UNSUPPORTED: the map layout is not admitted for this build.");
        }

        var guard = new SampleGuard(sample);
        // The account read supplies the account id and the resource balances; only the balance
        // with resource type 10000 is copied into the observation.
        var account = new AccountReader(guard).Read(slot, false, digest);
        var app = Walk.ResolveApp(guard, slot);
        var user = Walk.UserWrapper(guard, app.Item2, null);
        // The manager pointer sits at a fixed offset from gameBase, and its class name is checked
        // so that a wrong base address fails here rather than deeper in the chain.
        var modelManager = Walk.Pointer(guard, gameBase + 86128080);
        if (Walk.ClassName(guard, modelManager) != "SharedModelManager")
        {
            throw new IOException("SharedModelManager class mismatch.");
        }

        var staticData = Walk.Pointer(guard, modelManager + 184);
        // This is the address of the field holding the static data pointer, not the pointer
        // itself; ReadStaticForestData and the vendor read each dereference it themselves.
        var staticDataValue = staticData + 8;
        var (staticZones, deckSetUpEnabled, deckUnlockLevel) = ReadStaticForestData(guard, staticDataValue);
        var dynamicWrapper = Walk.Typed(guard, staticData + 16, "DynamicData");
        var dynamicData = Walk.Typed(guard, dynamicWrapper + 16, "DynamicStageData");
        var dynamic = Walk.Typed(guard, dynamicData + 64, "FoggyForestData");
        var gameVersionCode = Walk.Int64(guard, dynamic + 16);
        var dynamicDifficulties = ReadDifficulties(guard, dynamic + 40, "FoggyForestDifficultyData");
        // An empty rotation list throws, so a returned observation always holds at least one
        // difficulty.
        if (dynamicDifficulties.Count == 0)
        {
            throw new IOException("No Grim Forest rotation maps are loaded.");
        }

        var stage = Walk.Typed(guard, user + 64, "StageWrapper");
        var updatableUserStageData = Walk.Typed(guard, stage + 48, "UpdatableUserStageData");
        // The user's forest data is optional; when it is absent, savedVersion is null and
        // userDifficulties is empty, so every difficulty keeps null progress and deck fields.
        var userFoggy = ReadOptionalObject(guard, updatableUserStageData + 152, "UserFoggyForestData");
        var savedVersion = userFoggy is null
            ? (long?)null
            : Walk.Int64(guard, userFoggy.Value + 16);
        var userDifficulties = userFoggy is null
            ? new Dictionary<int, long>()
            : ReadDifficulties(guard, userFoggy.Value + 24, "UserFoggyForestDifficultyData");
        var modelSelected = ReadModelSelectedDifficulty(guard, user + 656);
        var difficulties = new List<GrimForestDifficulty>();
        // Difficulties are processed in ascending id order, so difficulty 1 is listed before
        // difficulty 2.
        foreach (var (difficultyTypeId, dynamicMapAddress) in dynamicDifficulties.OrderBy(static row => row.Key))
        {
            var roamingBosses = ReadRoamingBosses(guard, dynamicMapAddress + 80);
            // A null boss list gives a null lookup and ReadMap skips boss matching; an empty list
            // gives an empty lookup, which passes ReadMap's match check with zero matches.
            var roamingBySlot = roamingBosses?.ToDictionary(static b => b.SlotId, static b => b.HeroBaseTypeId);
            var map = ReadMap(
                guard,
                dynamicMapAddress,
                staticZones,
                roamingBySlot);
            IReadOnlyList<GrimForestSlotProgress>? progress = null;
            bool? deckSetUpEnabledDifficulty = null;
            int? deckCount = null;
            // Only difficulties that also appear in the user's saved data get progress and deck
            // setup; the rest keep these values as null.
            if (userDifficulties.TryGetValue(difficultyTypeId, out var userMap))
            {
                progress = ReadProgress(guard, userMap);
                (deckSetUpEnabledDifficulty, deckCount) = ReadDeckSetup(guard, userMap);
            }

            difficulties.Add(new GrimForestDifficulty(difficultyTypeId, map, progress)
            {
                RoamingBosses = roamingBosses,
                DeckSetUp = deckSetUpEnabledDifficulty,
                DeckCount = deckCount
            });
        }

        IReadOnlyList<GrimForestVendorOffer>? vendorEntryOffers = null;
        // Vendor offers are read only when requested, when the saved version equals the current
        // game version code, when a selected difficulty exists, and when both the dynamic map and
        // the user map exist for that difficulty.
        if (readVendor
            && savedVersion is { } vendorVersion
            && vendorVersion == gameVersionCode
            && modelSelected is { } selectedType
            && dynamicDifficulties.TryGetValue(selectedType, out var dynamicMap)
            && userDifficulties.TryGetValue(selectedType, out var userMapForEntry))
        {
            try
            {
                // A separate guard keeps the vendor reads out of the main guard, so the
                // IOException catch below can drop them without affecting the main observation.
                var vendorGuard = new SampleGuard(sample);
                var vendorOffers = GrimForestVendorReader.ReadEntryOffers(
                    vendorGuard, staticDataValue, dynamicMap, userMapForEntry, selectedType);
                // The offers are assigned only after Verify returns; an IOException from the
                // vendor read or from Verify leaves vendorEntryOffers null.
                vendorGuard.Verify();
                vendorEntryOffers = vendorOffers;
            }
            catch (IOException)
            {
            }
        }

        // Runs after every main read, including the per-difficulty loop, and before the
        // observation is built.
        guard.Verify();
        // SingleOrDefault throws if two balances share type 10000, and yields a null amount when
        // none has it.
        return new GrimForestObservation(
            account.AccountId,
            account.ResourceBalances.SingleOrDefault(row => row.ResourceTypeId == 10000)?.Amount,
            gameVersionCode,
            savedVersion,
            difficulties)
        {
            ModelSelectedDifficultyId = modelSelected,
            FeatureEnabled = deckSetUpEnabled,
            FeatureUnlockLevel = deckUnlockLevel,
            VendorEntryOffers = vendorEntryOffers
        };
    }

    // difficulty_type_id -> FoggyForestDifficultyData.
    internal static Dictionary<int, long> ReadDifficulties(IReadMemory sample, long field, string type)
    {
        // Builds a map from difficulty id to object address out of a List of at most two pointers;
        // the pointer array starts at 0x20 with an 8-byte stride.
        var listValue = Walk.Typed(sample, field, "List`1");
        var (items, count) = Walk.ListOf(sample, listValue, 2);
        var output = new Dictionary<int, long>();
        for (var index = 0; index < count; index++)
        {
            var difficulty = Walk.Typed(
                sample,
                items + 0x20 + (8 * index),
                type);
            // The id at +0x10 must be 1 or 2 and must be unique; for example, ids [1, 1] throw on
            // the second entry.
            var id = Walk.Int32(sample, difficulty + 0x10);
            if (id is not (1 or 2) || !output.TryAdd(id, difficulty))
            {
                throw new IOException($"Invalid or duplicate Grim Forest difficulty {id}.");
            }
        }

        return output;
    }

    private static (
        Dictionary<int, int?>? StaticZones,
        bool? FeatureEnabled,
        int? FeatureUnlockLevel)
        ReadStaticForestData(IReadMemory sample, long staticDataField)
    {
        // A zero static data pointer yields three nulls, so zones and feature settings become
        // unknown instead of causing an error.
        var staticData = Walk.Int64(sample, staticDataField);
        if (staticData == 0)
        {
            return (null, null, null);
        }

        // Either of two class names is accepted for the static data object.
        var actualClass = Walk.ClassOf(sample, staticData);
        if (actualClass != "StaticData" && actualClass != "ClientStaticData")
        {
            throw new IOException($"Expected StaticData or ClientStaticData, found {actualClass}.");
        }

        var stage = Walk.Typed(sample, staticData + 72, "StaticStageData");
        bool? featureEnabled = null;
        int? featureUnlockLevel = null;
        // Settings are optional at two levels; if either object is missing, the feature flag and
        // unlock level stay null.
        var settings = ReadOptionalObject(sample, stage + 48, "StageSettings");
        if (settings is { } nonNullSettings)
        {
            var foggySettings = ReadOptionalObject(sample, nonNullSettings + 104, "FoggyForestSettings");
            if (foggySettings is { } nonNullFoggy)
            {
                featureEnabled = ReadBoolean(sample, nonNullFoggy + 16);
                featureUnlockLevel = Walk.Int32(sample, nonNullFoggy + 32);
            }
        }

        var foggyStaticData = Walk.Typed(sample, stage + 96, "StaticFoggyForestData");
        var map = Walk.Typed(sample, foggyStaticData + 24, "StaticFoggyForestMapData");
        var output = new Dictionary<int, int?>();
        // Slot keys arrive sorted, and the id stored at +16 in each slot object must equal its
        // dictionary key, otherwise the method throws.
        foreach (var (id, address) in ReadSlotDictionary(sample, map + 40))
        {
            var slot = Walk.TypedObject(sample, address, "StaticFoggyForestSlotData");
            if (Walk.Int32(sample, slot + 16) != id)
            {
                throw new IOException($"Grim Forest static map key does not match slot {id}.");
            }

            // Region types without a mapping give a null zone rather than an error.
            output[id] = MapRegionTypeToZone(Walk.Int32(sample, slot + 20));
        }

        return (output, featureEnabled, featureUnlockLevel);
    }

    private static int? ReadModelSelectedDifficulty(IReadMemory sample, long wrapperField)
    {
        var wrapper = ReadOptionalObject(sample, wrapperField, "FoggyForestWrapper");
        if (wrapper is null)
        {
            return null;
        }

        // Returns null when the wrapper is absent or its nullable value is empty; any present
        // value must be 1 or 2.
        var selected = SemanticWalk.NullableInt32(sample, wrapper.Value + 112);
        if (selected is { } value && value is not (1 or 2))
        {
            throw new IOException($"Invalid Grim Forest selected difficulty {value}.");
        }

        return selected;
    }

    /// <summary>
    /// Three outcomes: (null, null) when no decks object exists, (false, null) when it exists
    /// without a list, and (count &gt; 0, count) otherwise, so an empty list gives (false, 0).
    /// </summary>
    private static (bool? DeckSetUpEnabled, int? DeckCount) ReadDeckSetup(IReadMemory sample, long userMap)
    {
        var decksData = ReadOptionalObject(sample, userMap + 32, "UserFoggyForestDecksData");
        if (decksData is null)
        {
            return (null, null);
        }

        var list = ReadOptionalObject(sample, decksData.Value + 16, "List`1");
        if (list is null)
        {
            return (false, null);
        }

        var (_, count) = Walk.ListOf(sample, list.Value, MaxDecks);
        return (count > 0, count);
    }

    /// <summary>
    /// Maps the four region types to zones 1 to 4, for example 1403 gives 3; any other value gives
    /// null.
    /// </summary>
    private static int? MapRegionTypeToZone(int regionTypeId) => regionTypeId switch
    {
        1401 => 1,
        1402 => 2,
        1403 => 3,
        1404 => 4,
        _ => null
    };

    private static IReadOnlyList<GrimForestSlot> ReadMap(
        IReadMemory sample,
        long map,
        IReadOnlyDictionary<int, int?>? staticZones,
        IReadOnlyDictionary<int, int>? roamingBySlot)
    {
        var slots = new List<GrimForestSlot>();
        var matched = 0;
        // The dynamic slot dictionary is read in ascending slot id order, and each slot's own id
        // at +16 must match its key.
        foreach (var (id, address) in ReadSlotDictionary(sample, map + 48))
        {
            var slot = Walk.TypedObject(sample, address, "FoggyForestSlotData");
            if (Walk.Int32(sample, slot + 16) != id)
            {
                throw new IOException($"Grim Forest map key does not match slot {id}.");
            }

            var stageId = SemanticWalk.NullableInt32(sample, slot + 20);
            var encounterType = Walk.Int32(sample, slot + 28);
            var hasMainBossKey = ReadHasMainBossKey(sample, slot + 32);

            // A zero list pointer leaves connections null, which stays distinct from an empty
            // connection list.
            var connectionList = ReadOptionalObject(sample, slot + 48, "List`1");
            var connections = connectionList is null ? null : ReadConnections(sample, connectionList.Value);
            var zone = staticZones is not null && staticZones.TryGetValue(id, out var z) ? z : (int?)null;
            int? bossHeroBase = null;
            // A slot named by a roaming boss must have encounter type 13 or the read throws; each
            // boss that matches is counted for the check after the loop.
            if (roamingBySlot is not null && roamingBySlot.TryGetValue(id, out var hero))
            {
                if (encounterType != 13)
                {
                    throw new IOException(
                        $"Grim Forest roaming boss slot {id} has element type {encounterType}, expected 13 (Minion).");
                }

                bossHeroBase = hero;
                matched++;
            }

            // The stable key is derived from the encounter type together with the boss hero id,
            // which is null for slots without a roaming boss.
            var stableKey = GrimForestElementDecode.StableBossKey(encounterType, bossHeroBase);
            slots.Add(new GrimForestSlot(id, encounterType, connections)
            {
                ZoneValue = zone,
                StageId = stageId,
                HasMainBossKey = hasMainBossKey,
                RoamingBossHeroBaseTypeId = bossHeroBase,
                StableBossKey = stableKey
            });
        }

        // A map without live slots throws, so a difficulty always has at least one slot.
        if (slots.Count == 0)
        {
            throw new IOException("The Grim Forest map has no loaded slots.");
        }

        // Every roaming boss must land on a slot of this map; for example, bosses on slots 5 and
        // 40 with only slot 5 present give matched 1 against a count of 2, and the error names
        // slot 40.
        if (roamingBySlot is not null && matched != roamingBySlot.Count)
        {
            var unresolved = roamingBySlot.Keys.First(slotId => slots.All(s => s.SlotId != slotId));
            throw new IOException(
                $"Grim Forest roaming boss references unknown slot {unresolved}.");
        }

        return slots;
    }

    private static IReadOnlyList<GrimForestRoamingBoss>? ReadRoamingBosses(IReadMemory sample, long field)
    {
        // A zero pointer returns null, while an existing empty dictionary returns an empty list;
        // callers treat these two cases differently.
        var address = Walk.Int64(sample, field);
        if (address == 0)
        {
            return null;
        }

        var dictionary = Walk.TypedObject(sample, address, "Dictionary`2");
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, MaxRoamingBosses);
        if (count == 0)
        {
            return [];
        }

        // Each entry is 16 bytes: a negative first int32 marks it skipped, the hero base id is at
        // +8 and the slot id at +12; for example, a count of 3 reads 48 bytes at offsets 0, 16 and
        // 32.
        var bytes = sample.Read(entries + 0x20, count * 16);
        // The sorted map orders the result by hero base id; each hero and each slot may appear
        // only once.
        var seenHero = new SortedDictionary<int, int>();
        var seenSlot = new HashSet<int>();
        for (var offset = 0; offset < bytes.Length; offset += 16)
        {
            if (BitConverter.ToInt32(bytes, offset) < 0)
            {
                continue;
            }

            var heroBaseTypeId = BitConverter.ToInt32(bytes, offset + 8);
            var slotId = BitConverter.ToInt32(bytes, offset + 12);
            if (heroBaseTypeId <= 0)
            {
                throw new IOException($"Invalid Grim Forest roaming boss hero base id {heroBaseTypeId}.");
            }

            // Slot ids must lie between 1 and MaxSlots inclusive.
            if (slotId < 1 || slotId > MaxSlots)
            {
                throw new IOException($"Invalid Grim Forest roaming boss slot {slotId}.");
            }

            if (!seenHero.TryAdd(heroBaseTypeId, slotId))
            {
                throw new IOException($"Duplicate Grim Forest roaming boss hero base id {heroBaseTypeId}.");
            }

            if (!seenSlot.Add(slotId))
            {
                throw new IOException($"Duplicate Grim Forest roaming boss slot {slotId}.");
            }
        }

        return seenHero
            .Select(pair => new GrimForestRoamingBoss(
                pair.Key,
                pair.Value,
                GrimForestElementDecode.RoamingBossKey(pair.Key)))
            .ToArray();
    }

    /// <summary>
    /// Returns false at each missing link (prize, resources, dictionary, zero entries) and true
    /// only when a key resource with a positive amount is present.
    /// </summary>
    private static bool ReadHasMainBossKey(IReadMemory sample, long prizeField)
    {
        var prize = ReadOptionalObject(sample, prizeField, "UserPrize");
        if (prize is null)
        {
            return false;
        }

        var resources = ReadOptionalObject(sample, prize.Value + 112, "Resources");
        if (resources is null)
        {
            return false;
        }

        var dictionaryField = ReadOptionalObject(sample, resources.Value + 16, "Dictionary`2");
        if (dictionaryField is null)
        {
            return false;
        }

        var (entries, capacity) = SemanticWalk.DictionaryOf(sample, dictionaryField.Value, MaxPrizeResources);
        if (capacity == 0)
        {
            return false;
        }

        // Each entry is 24 bytes, with the resource type at +8 and a double amount at +16; entries
        // whose first int32 is negative are skipped.
        var bytes = sample.Read(entries + 0x20, capacity * 24);
        var seenIds = new HashSet<int>();
        var hasMainBossKey = false;
        for (var offset = 0; offset < bytes.Length; offset += 24)
        {
            if (BitConverter.ToInt32(bytes, offset) < 0)
            {
                continue;
            }

            var resourceTypeId = BitConverter.ToInt32(bytes, offset + 8);
            var value = BitConverter.ToDouble(bytes, offset + 16);
            // Every live entry is validated, not only the key resources, so one malformed entry
            // throws even when a key is present.
            if (resourceTypeId <= 0 || !double.IsFinite(value) || value < 0)
            {
                throw new IOException($"Invalid Grim Forest prize resource entry ({resourceTypeId}, {value}).");
            }

            if (!seenIds.Add(resourceTypeId))
            {
                throw new IOException($"Duplicate Grim Forest prize resource {resourceTypeId}.");
            }

            // Either resource type 10103 or 10203 counts, but only with an amount above zero; an
            // amount of 0 leaves the result false.
            if (resourceTypeId is 10103 or 10203)
            {
                if (value > 0)
                {
                    hasMainBossKey = true;
                }
            }
        }

        return hasMainBossKey;
    }

    private static IReadOnlyList<int> ReadConnections(IReadMemory sample, long list)
    {
        // Reads up to MaxConnections int32 slot ids from offset 0x20 with a 4-byte stride; the ids
        // are not checked against the slots of the map.
        var (items, count) = Walk.ListOf(sample, list, MaxConnections);
        var output = new int[count];
        for (var index = 0; index < count; index++)
        {
            output[index] = Walk.Int32(sample, items + 0x20 + (4 * index));
        }

        return output;
    }

    private static IReadOnlyList<GrimForestSlotProgress>? ReadProgress(IReadMemory sample, long map)
    {
        // A zero dictionary pointer returns null for no progress, which is distinct from an empty
        // list when the dictionary exists without live entries.
        var progressField = map + 56;
        if (Walk.Int64(sample, progressField) == 0)
        {
            return null;
        }

        var output = new List<GrimForestSlotProgress>();
        foreach (var (id, address) in ReadSlotDictionary(sample, progressField))
        {
            var progress = Walk.TypedObject(sample, address, "UserFoggyForestStageSlot");
            var wasOpened = ReadBoolean(sample, progress + 16);
            var content = ReadOptionalObject(sample, progress + 40, "UserFoggyForestSlotContent");
            // Without a content object, both revealed values are null, and the element decoder
            // receives null.
            var revealedStageId = content is null ? null : SemanticWalk.NullableInt32(sample, content.Value + 16);
            var revealedElementType = content is null ? null : SemanticWalk.NullableInt32(sample, content.Value + 24);
            var revealedElement = GrimForestElementDecode.DecodeRevealedElement(revealedElementType);
            // Drawn heroes are capped at MaxSlotDrawnHeroes; RolledHeroCount stays null whenever
            // ReadHeroIds returns null.
            var rolledHeroIds = GrimForestDrawEvidence.ReadHeroIds(
                sample, progress + 24, MaxSlotDrawnHeroes, "GRIM_FOREST_SLOT_DRAW");
            var bonusHeroId = GrimForestDrawEvidence.ReadBonusHero(sample, progress + 32, "GRIM_FOREST_SLOT_DRAW");
            output.Add(new GrimForestSlotProgress(id, wasOpened, revealedElementType)
            {
                RevealedStageId = revealedStageId,
                RevealedElementTypeName = revealedElement?.ElementTypeName,
                RevealedMapElementTypeId = revealedElement?.MapElementTypeId,
                RevealedMapElementTypeName = revealedElement?.MapElementTypeName,
                IsRevealedAmbush = revealedElement?.IsAmbush ?? false,
                RolledHeroCount = rolledHeroIds?.Count,
                BonusRolledHeroPresent = bonusHeroId is not null,
                RolledHeroIds = rolledHeroIds,
                BonusRolledHeroId = bonusHeroId
            });
        }

        return output;
    }

    /// <summary>
    /// Dereferences a pointer field: zero gives null, and any other value must be an object of the
    /// named type.
    /// </summary>
    private static long? ReadOptionalObject(IReadMemory sample, long field, string type)
    {
        var value = Walk.Int64(sample, field);
        return value == 0 ? null : Walk.TypedObject(sample, value, type);
    }

    /// <summary>
    /// Reads one byte strictly: any value other than 0 or 1 is treated as a layout mismatch and
    /// throws.
    /// </summary>
    private static bool ReadBoolean(IReadMemory sample, long address) =>
        sample.Read(address, 1)[0] switch
        {
            0 => false,
            1 => true,
            _ => throw new IOException("Invalid Grim Forest boolean value.")
        };

    /// <summary>
    /// Unlike the optional reads, this dictionary must exist; it returns slot id to object address,
    /// sorted by id, so callers iterate in ascending slot order.
    /// </summary>
    private static SortedDictionary<int, long> ReadSlotDictionary(IReadMemory sample, long field)
    {
        var address = Walk.Typed(sample, field, "Dictionary`2");
        var (entries, count) = SemanticWalk.DictionaryOf(sample, address, MaxSlotDictionaryCapacity);
        // The count is limited to MaxSlots, even though DictionaryOf accepted up to
        // MaxSlotDictionaryCapacity.
        if (count > MaxSlots)
        {
            throw new IOException(
                $"Invalid Grim Forest slot dictionary count {count}; limit is {MaxSlots}.");
        }

        var output = new SortedDictionary<int, long>();
        if (count == 0)
        {
            return output;
        }

        // Entries are 24 bytes, with the int32 key at +8 and the object address at +16; for
        // example, a count of 3 reads 72 bytes at offsets 0, 24 and 48, and negative first int32
        // values are skipped.
        var bytes = sample.Read(entries + 0x20, count * 24);
        for (var offset = 0; offset < bytes.Length; offset += 24)
        {
            if (BitConverter.ToInt32(bytes, offset) < 0)
            {
                continue;
            }

            var id = BitConverter.ToInt32(bytes, offset + 8);
            // A repeated slot id throws rather than overwriting the earlier address.
            if (!output.TryAdd(id, BitConverter.ToInt64(bytes, offset + 16)))
            {
                throw new IOException($"Duplicate Grim Forest slot {id}.");
            }
        }

        return output;
    }
}
