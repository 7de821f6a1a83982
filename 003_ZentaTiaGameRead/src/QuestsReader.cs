/*
 * Reads one account's opened quests from another process through IReadMemory, finding each object
 * by the named offsets and class names in a LayoutManifest. Read resolves the app and user
 * wrapper, checks the account id, and walks the opened-states list. For each state it reads the
 * completion list, which ReadObjectives and ReadObjective turn into objectives, along with the
 * optional condition readers and the prize resources. Each quest is then tagged from the prototype
 * dictionary. Reads during the walk go through one SampleGuard, and afterwards Guard rereads the
 * anchors directly from memory and throws if any of them moved.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ZentaTia.GameRead;

/// <summary>
/// Keeps no state between calls except the optional prototype cache; each Read builds its own
/// SampleGuard, and objective specs are shared per layout instance through the static SpecCache.
/// </summary>
public sealed class QuestsReader
{
    private readonly IReadMemory memory;
    /// <summary>
    /// Null when built through the public constructor, in which case every matching prototype's
    /// fields are read from memory on every call.
    /// </summary>
    private readonly QuestPrototypeCache? prototypeCache;

    /// <summary>
    /// OpenedStatesCap also bounds the faction-wars loot id lists and the hero-filter lists, not
    /// only the opened-states loop.
    /// </summary>
    public const int OpenedStatesCap = 256;
    public const int CompletionsCap = 16;
    /// <summary>
    /// Each prize dictionary entry is PrizeEntryStride bytes, so a dictionary holding 3 entries is
    /// read as 72 bytes in one call.
    /// </summary>
    private const int PrizeResourceCap = 64, PrizeEntryStride = 24;
    /// <summary>
    /// Prototype dictionary entries share the 24-byte stride: an int at +0 (negative means the slot
    /// is skipped), the quest id at +8 and the prototype pointer at +16.
    /// </summary>
    private const int PrototypeCacheCap = 1024, PrototypeEntryStride = 24;

    /// <summary>
    /// Public entry point without a prototype cache; the internal overload lets callers share a
    /// QuestPrototypeCache across reads.
    /// </summary>
    public QuestsReader(IReadMemory memory) : this(memory, prototypeCache: null) { }

    internal QuestsReader(IReadMemory memory, QuestPrototypeCache? prototypeCache)
    {
        this.memory = memory;
        this.prototypeCache = prototypeCache;
    }

    /// <summary>
    /// Reads the account's opened quest states in one sample: AppModel → UserWrapper →
    /// quests.user.wrapper → quests.wrapper.data → quests.data.openedStates. TotalCount is the
    /// live list size; at most OpenedStatesCap states are read, so a longer list shows as
    /// TotalCount above Quests.Count. The sample is verified and the anchors guarded before return.
    /// </summary>
    public QuestsSnapshot Read(long slot, LayoutManifest layout, string gameAssemblyDigest,
        bool readFactionWarsConditions, bool readDungeonConditions, bool readDemonLordConditions,
        long accountId, bool readArenaConditions = false, bool readForgeConditions = false,
        bool readGearAscensionConditions = false, bool projectDemonLordDamage = false)
    {
        // Runs before any memory is touched, so the offsets below are only used against the
        // assembly digest the layout was checked with.
        layout.ValidateGameAssembly(gameAssemblyDigest);
        // raid1200 is passed down to the condition readers, which pick a second set of field
        // offsets when the digest equals Walk.Raid1200Sha256.
        bool raid1200 = gameAssemblyDigest == Walk.Raid1200Sha256;
        var sample = new SampleGuard(memory);
        // Item2 of the resolved tuple is the app object the user wrapper is looked up from; Guard
        // later resolves the same slot again through memory.
        long app = Walk.ResolveApp(sample, slot).Item2;
        long wrapper = Walk.UserWrapper(sample, app, gameAssemblyDigest);
        // The Int64 read 0x10 into the "User"-typed object at wrapper+0x10 is compared with
        // accountId, so a mismatch throws before any quest is read.
        if (Walk.Int64(sample, Walk.Typed(sample, wrapper + 0x10, "User") + 0x10) != accountId)
            throw new IOException("QUESTS_ACCOUNT_MISMATCH: the quest owner is not the expected account.");
        // Each hop names the class expected at that address, taken from the layout or spelled out,
        // as with "List`1".
        long questWrapper = Walk.Typed(sample, wrapper + layout.O("quests.user.wrapper"), layout.C("quests.wrapper.class"));
        // The field's address is kept, not only its value, so Guard can reread this pointer and
        // compare it with data.
        long dataField = questWrapper + layout.O("quests.wrapper.data");
        long data = Walk.Typed(sample, dataField, layout.C("quests.data.class"));
        long list = Walk.Typed(sample, data + layout.O("quests.data.openedStates"), "List`1");
        // size is the live list count and becomes TotalCount; items is the backing array used for
        // element addresses.
        var (items, size) = Walk.ListOf(sample, list);
        // lastQuestId is not returned; it is read only so Guard can tell whether the quest data
        // changed during the sample.
        int lastQuestId = Walk.Int32(sample, data + layout.O("quests.data.lastQuestId"));
        string stateClass = layout.C("quests.state.class");
        long Field(string key) => layout.O($"quests.state.{key}");
        var quests = new List<QuestObservation>(Math.Min(size, OpenedStatesCap));
        // With a live size of 300, only 256 states are read, and the snapshot reports TotalCount
        // 300 with 256 quests.
        for (int i = 0; i < Math.Min(size, OpenedStatesCap); i++)
        {
            // Array elements start 32 bytes into the array object and are 8-byte pointers, so
            // element 3 sits at items+56.
            long state = Walk.Typed(sample, items + 32 + i * 8, stateClass);
            // Each state's completion list is walked with CompletionsCap as its cap, and
            // completionCount is stored on the observation as well as bounding ReadObjectives.
            var (completions, completionCount) = Walk.ListOf(sample,
                Walk.Typed(sample, state + Field("completions"), "List`1"), CompletionsCap);
            // periodicGroupId is optional in the layout: OrMissing yields a negative value when
            // the key is absent, and the field is then null instead of read.
            quests.Add(new QuestObservation(
                Walk.Int32(sample, state + Field("id")), Walk.Int32(sample, state + Field("prototypeId")),
                Walk.Int32(sample, state + Field("stateId")), SemanticWalk.Bool(sample, state + Field("isRead")),
                SemanticWalk.Bool(sample, state + Field("isForced")), SemanticWalk.Bool(sample, state + Field("prizeGiven")),
                Walk.Int64(sample, state + Field("timeOpened")), SemanticWalk.NullableInt64(sample, state + Field("timeStarted")),
                SemanticWalk.NullableInt64(sample, state + Field("timeDeadline")),
                SemanticWalk.NullableInt64(sample, state + Field("timeCompleted")), completionCount, null, null,
                layout.OrMissing("quests.state.periodicGroupId") is >= 0 and var group ? SemanticWalk.NullableInt32(sample, state + group) : null,
                ReadObjectives(sample, layout, completions, completionCount, readFactionWarsConditions,
                    readDungeonConditions, readDemonLordConditions, projectDemonLordDamage, readArenaConditions,
                    readForgeConditions, readGearAscensionConditions, raid1200),
                ReadPrizeResources(sample, layout, state)!));
        }
        // Category and advanced-daily tags come from each quest's prototype.
        var (weights, categories, dictCount) = ReadPrototypeCache(sample, layout, questWrapper, quests);
        // CategoryId comes from the weights map and AdvancedDailyTypeId from the categories map; a
        // quest with no prototype entry gets null for both, since GetValueOrDefault on int? yields
        // null.
        var tagged = quests.Select(quest => quest with
        {
            CategoryId = weights.TryGetValue(quest.QuestId, out var category) ? category : null,
            AdvancedDailyTypeId = categories.GetValueOrDefault(quest.QuestId)
        }).ToArray();
        // Verify runs on the sample before Guard rereads the anchors outside it, so both checks
        // must pass before the tagged quests are returned.
        sample.Verify();
        Guard(slot, layout, gameAssemblyDigest, wrapper, questWrapper, dataField, data, list, size, lastQuestId, dictCount);
        return new QuestsSnapshot(size, tagged);
    }

    /// <summary>
    /// Returns null when there is no prize, no resources object, an empty dictionary, or no parsed
    /// rows; otherwise it maps resource ids to amounts, with a null amount becoming 0.
    /// </summary>
    private static Dictionary<int, long>? ReadPrizeResources(SampleGuard sample, LayoutManifest layout, long state)
    {
        long prize = Walk.Int64(sample, state + layout.O("quests.state.prize"));
        if (prize == 0) return null;
        var prizeObject = Walk.TypedObject(sample, prize, layout.C("quests.prize.class"));
        long resources = Walk.Int64(sample, prizeObject + layout.O("quests.prize.resources"));
        if (resources == 0) return null;
        var resourcesObject = Walk.TypedObject(sample, resources, layout.C("quests.resources.class"));
        long dictionary = Walk.Typed(sample, resourcesObject + layout.O("quests.resources.values"), "Dictionary`2");
        // Within the dictionary object, the entries array is at +24 and the count at +32; the
        // array's length is at entries+24 and its first element at entries+32.
        long entries = Walk.Typed(sample, dictionary + 24, "Entry[]");
        int count = Walk.Int32(sample, dictionary + 32);
        long entryCapacity = Walk.Int64(sample, entries + 24);
        // The count must lie between 0 and the array length, and that length must be at most 64,
        // so a single read is at most 64 × 24 bytes.
        if (count < 0 || count > entryCapacity || entryCapacity > PrizeResourceCap)
            throw new IOException("QUEST_PRIZE_BOUNDS: the prize's resource dictionary is outside the reader cap.");
        if (count == 0) return null;
        // Only the first count entries are read; checked makes an overflowing byte length throw
        // instead of wrapping.
        var values = AccountReader.ParseResources(sample.Read(entries + 32, checked(count * PrizeEntryStride)));
        return values.Count == 0 ? null : values.ToDictionary(row => row.Key, row => row.Value ?? 0);
    }

    /// <summary>
    /// Specs are built once per class name per LayoutManifest instance; the weak table lets them be
    /// dropped together with the layout, and the concurrent dictionary allows parallel reads to
    /// share them.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutManifest, System.Collections.Concurrent.ConcurrentDictionary<string, ObjectiveSpec>> SpecCache = new();

    /// <summary>
    /// Turns each completion wrapper into zero or more objectives, so the returned list can be
    /// longer or shorter than listCount.
    /// </summary>
    private List<QuestObjectiveData> ReadObjectives(
        SampleGuard sample, LayoutManifest layout, long items, int listCount,
        bool readFactionWarsConditions, bool readDungeonConditions,
        bool readDemonLordConditions, bool projectDemonLordDamage,
        bool readArenaConditions, bool readForgeConditions,
        bool readGearAscensionConditions, bool raid1200)
    {
        var objectives = new List<QuestObjectiveData>(listCount);
        var wrapperClass = layout.C("quests.completion.class");
        long firstSlot = layout.O("quests.completion.firstSlot");
        long lastSlot = layout.O("quests.completion.lastSlot");
        // The slot window must be ordered and whole 8-byte steps apart; for example, first 0x18
        // and last 0x30 give 4 slots and a 32-byte read.
        if (lastSlot < firstSlot || (lastSlot - firstSlot) % 8 != 0)
            throw new IOException("Invalid objective slot window in the layout manifest.");
        for (int i = 0; i < listCount; i++)
        {
            // The list element is followed as a raw pointer and checked against the completion
            // wrapper class from the layout.
            long wrapper = Walk.TypedObject(sample, Walk.Pointer(sample, items + 32 + i * 8), wrapperClass);
            int completionStateId = Walk.Int32(sample, wrapper + layout.O("quests.completion.stateId"));
            // The whole window, including the last slot, is fetched in one read and then sliced,
            // instead of issuing one read per slot.
            byte[] slots = sample.Read(wrapper + firstSlot, checked((int)(lastSlot + 8 - firstSlot)));
            for (long offset = firstSlot; offset <= lastSlot; offset += 8)
            {
                long obj = BinaryPrimitives.ReadInt64LittleEndian(slots.AsSpan((int)(offset - firstSlot), 8));
                // Empty slots are skipped, and a non-null one is validated as an address before
                // its class name is read.
                if (obj == 0) continue;
                Walk.Validate(obj);
                string byClass = Walk.ClassOf(sample, obj);
                var spec = SpecFor(layout, byClass);
                // A class with no usable spec still yields an entry, with Interpreted false and
                // every value null, so unknown objective kinds stay visible.
                var objective = spec is null
                    ? new QuestObjectiveData(byClass, completionStateId, false, null, null, null,
                        null, null, null, null, null, null, null, null, null, null)
                    : ReadObjective(sample, spec, obj, byClass, completionStateId);
                // Each enabled condition reader is layered on with a record copy; the faction-wars
                // and dungeon readers return null for classes they do not handle.
                if (readFactionWarsConditions)
                    objective = objective with { FactionWars = ReadFactionWarsCondition(sample, obj, byClass, raid1200) };
                if (readDungeonConditions)
                    objective = objective with { Dungeon = ReadDungeonCondition(sample, obj, byClass) };
                // The demon-lord condition is read when either flag asks for it, but it is stored
                // only for readDemonLordConditions.
                if ((readDemonLordConditions || projectDemonLordDamage) && byClass == "QuestCompletionByBattle")
                {
                    var demonLord = ReadDemonLordCondition(sample, obj, raid1200);
                    if (readDemonLordConditions)
                        objective = objective with { DemonLord = demonLord };
                    // Code is replaced by the damage action only for interpreted objectives whose
                    // condition marks them as damage objectives.
                    if (objective.Interpreted && projectDemonLordDamage && demonLord.IsDamageObjective)
                        objective = objective with { Code = demonLord.DamageAction };
                }
                // The arena predicates are fixed offsets on the battle completion object, not
                // layout keys, and each flag goes through NullableFlag's strict byte check.
                if (readArenaConditions && byClass == "QuestCompletionByBattle")
                    objective = objective with { Arena = new ArenaQuestCondition(
                        NullableFlag(sample, obj + 106), NullableFlag(sample, obj + 102),
                        NullableFlag(sample, obj + 216), NullableFlag(sample, obj + 104),
                        SemanticWalk.NullableInt32(sample, obj + 68), SemanticWalk.NullableInt32(sample, obj + 112)) };
                if (readForgeConditions && byClass == "QuestCompletionByForge")
                    objective = objective with { Forge = ReadForgeCondition(sample, obj) };
                if (readGearAscensionConditions && byClass == "QuestCompletionByArtifact")
                    objective = objective with { GearAscension = new GearAscensionQuestCondition(
                        NullableFlag(sample, obj + 210), NullableFlag(sample, obj + 212),
                        SemanticWalk.NullableInt32(sample, obj + 268), NullableFlag(sample, obj + 276),
                        NullableFlag(sample, obj + 278)) };
                objectives.Add(objective);
            }
        }
        return objectives;
    }

    /// <summary>
    /// Reads a fixed-offset forge objective; its last argument is true when any of the two arrays,
    /// the two lists or the pointer at +96 is non-empty or non-null.
    /// </summary>
    private static ForgeQuestCondition ReadForgeCondition(IReadMemory sample, long objective)
    {
        bool HasArray(int offset, string type)
        {
            long array = Walk.Int64(sample, objective + offset);
            if (array == 0) return false;
            // The array length sits 24 bytes into the array object, and a length outside 0 to 128
            // throws instead of being treated as present.
            long count = Walk.Int64(sample, Walk.TypedObject(sample, array, type) + 24);
            if (count < 0 || count > 128) throw new IOException("Forge quest condition array is out of bounds.");
            return count != 0;
        }
        bool HasList(int offset)
        {
            long list = Walk.Int64(sample, objective + offset);
            // A null list counts as absent, and a present list counts only when it has at least
            // one element, using a cap of 32.
            return list != 0 && Walk.ListOf(sample, Walk.TypedObject(sample, list, "List`1"), 32).Count != 0;
        }
        return new ForgeQuestCondition(
            SemanticWalk.NullableInt32(sample, objective + 24), SemanticWalk.NullableInt32(sample, objective + 32),
            SemanticWalk.NullableInt32(sample, objective + 40), SemanticWalk.NullableInt32(sample, objective + 48),
            SemanticWalk.NullableInt32(sample, objective + 56), SemanticWalk.Bool(sample, objective + 64),
            SemanticWalk.NullableInt32(sample, objective + 68), HasArray(80, "ArtifactKindId[]") ||
            HasArray(88, "ArtifactSetKindId[]") || Walk.Int64(sample, objective + 96) != 0 ||
            HasList(104) || HasList(112));
    }

    /// <summary>
    /// The first two fields are at fixed offsets, while every later one moves 8 bytes further when
    /// raid1200 is set, for example 460 becomes 468.
    /// </summary>
    private static DemonLordQuestCondition ReadDemonLordCondition(IReadMemory sample, long objective, bool raid1200)
        => new(
            SemanticWalk.NullableInt32(sample, objective + 88), NullableFlag(sample, objective + 86),
            SemanticWalk.NullableInt32(sample, objective + (raid1200 ? 468 : 460)),
            NullableFlag(sample, objective + (raid1200 ? 312 : 304)),
            SemanticWalk.NullableInt32(sample, objective + (raid1200 ? 440 : 432)),
            SemanticWalk.NullableInt32(sample, objective + (raid1200 ? 448 : 440)),
            SemanticWalk.NullableInt32(sample, objective + (raid1200 ? 352 : 344)),
            SemanticWalk.NullableInt64(sample, objective + (raid1200 ? 360 : 352)));

    /// <summary>
    /// Battle objectives yield only the flag and number fields, loot objectives yield the loot
    /// fields, and any other class yields null.
    /// </summary>
    private static DungeonQuestCondition? ReadDungeonCondition(IReadMemory sample, long objective, string name)
    {
        if (name == "QuestCompletionByBattle")
            return new DungeonQuestCondition(NullableFlag(sample, objective + 86),
                SemanticWalk.NullableInt32(sample, objective + 200), null, null, null, false);
        if (name != "QuestCompletionByLoot") return null;
        bool continueBattle = SemanticWalk.Bool(sample, objective + 112);
        long condition = Walk.Int64(sample, objective + 120);
        long heroes = Walk.Int64(sample, objective + 128);
        // The hero list counts only when it is non-null and has elements; the condition object's
        // pointers below can also set hasHeroes.
        bool hasHeroes = heroes != 0 && Walk.ListOf(sample, Walk.TypedObject(sample, heroes, "List`1"), 32).Count > 0;
        if (condition == 0)
            return new DungeonQuestCondition(null, null, continueBattle, null, null, hasHeroes);
        // The returned address is unused; the call only names the class expected at condition
        // before its fields are read.
        Walk.TypedObject(sample, condition, "ArtifactLootInfo");
        // hasHeroes also becomes true when any of the pointers at +24, +32, +40, +48, +56 or +72
        // in the loot-info object is non-null.
        hasHeroes |= Walk.Int64(sample, condition + 24) != 0 || new[] { 32, 40, 48, 56, 72 }.Any(
            offset => Walk.Int64(sample, condition + offset) != 0);
        return new DungeonQuestCondition(null, null, continueBattle,
            SemanticWalk.Bool(sample, condition + 16),
            SemanticWalk.NullableInt32(sample, condition + 64), hasHeroes);
    }

    private static FactionWarsQuestCondition? ReadFactionWarsCondition(
        IReadMemory sample, long objective, string name, bool raid1200)
    {
        bool? Flag(int offset) => NullableFlag(sample, objective + offset);
        // For loot objectives only the material id list is filled; a null list gives a condition
        // with every field null rather than a null condition.
        if (name == "QuestCompletionByLoot")
        {
            long list = Walk.Int64(sample, objective + 88);
            if (list == 0)
                return new FactionWarsQuestCondition(null, null, null, null, null, null, null, null, null, null);
            var (items, count) = Walk.ListOf(sample, Walk.TypedObject(sample, list, "List`1"), OpenedStatesCap);
            var ids = new int[count];
            // The list's backing array holds 4-byte ints starting 32 bytes in, so id i is at
            // items+32+4i.
            for (int i = 0; i < count; i++)
                ids[i] = Walk.Int32(sample, items + 32 + i * 4L);
            // Every id must be positive and appear only once, otherwise the whole read fails with
            // FACTION_WARS_QUEST_LOOT_INVALID.
            if (ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
                throw new IOException("FACTION_WARS_QUEST_LOOT_INVALID: material resource IDs are malformed.");
            return new FactionWarsQuestCondition(null, null, null, null, null, null, null, null, null, ids);
        }
        if (name != "QuestCompletionByBattle") return null;
        // Offsets above 100 move by 8 bytes when raid1200 is set; the material id list is null for
        // battle objectives.
        return new FactionWarsQuestCondition(
            SemanticWalk.NullableInt32(sample, objective + 32),
            SemanticWalk.NullableInt32(sample, objective + 40),
            Flag(86), Flag(100),
            Flag(raid1200 ? 402 : 394),
            SemanticWalk.NullableInt32(sample, objective + (raid1200 ? 440 : 432)),
            SemanticWalk.NullableInt32(sample, objective + (raid1200 ? 448 : 440)),
            Flag(raid1200 ? 400 : 392),
            Flag(raid1200 ? 616 : 608),
            null);
    }

    /// <summary>
    /// Decodes a two-byte nullable bool, with a presence byte followed by the value: {0,x} gives
    /// null, {1,0} gives false, {1,1} gives true, and any other pair throws.
    /// </summary>
    private static bool? NullableFlag(IReadMemory sample, long address)
    {
        Span<byte> tuple = stackalloc byte[2];
        sample.ReadInto(address, tuple);
        return tuple[0] switch
        {
            0 => null,
            1 when tuple[1] == 0 => false,
            1 when tuple[1] == 1 => true,
            _ => throw new IOException("PVE_QUEST_FLAG_INVALID: invalid nullable battle predicate.")
        };
    }

    /// <summary>
    /// Offsets in the spec are relative to the objective object, and a negative offset means the
    /// layout has no such field, so the value stays null.
    /// </summary>
    private QuestObjectiveData ReadObjective(SampleGuard sample, ObjectiveSpec spec, long obj, string byClass, int completionStateId)
    {
        // CountKind decides whether counts are read as 8-byte or 4-byte integers; SpecFor only
        // builds specs for kinds 4 and 8.
        long? ReadCount(long offset) => spec.CountKind == 8
            ? Walk.Int64(sample, obj + offset)
            : Walk.Int32(sample, obj + offset);
        // Reads a presence byte at one offset and the int at another; a presence byte other than 0
        // or 1 throws.
        int? NullableField(long hasOffset, long valueOffset)
        {
            byte presence = sample.ReadByte(obj + hasOffset);
            if (presence == 0) return null;
            if (presence != 1) throw new IOException("Invalid nullable presence byte.");
            return Walk.Int32(sample, obj + valueOffset);
        }
        // A filter counts only when its list pointer is non-null and the list, capped at
        // OpenedStatesCap, is non-empty.
        bool HasHeroFilter(long offset)
        {
            long heroFilter = Walk.Int64(sample, obj + offset);
            return heroFilter != 0 && Walk.ListOf(sample, Walk.TypedObject(sample, heroFilter, "List`1"), OpenedStatesCap).Count != 0;
        }

        long? required = spec.CountRequired < 0 ? null : ReadCount(spec.CountRequired);
        long? collected = spec.CountCollected < 0 ? null : ReadCount(spec.CountCollected);
        // When CodeValue is set, Code is the presence-byte offset of a nullable int; otherwise
        // Code is read directly as a plain int.
        int? code = spec.CodeValue >= 0 ? NullableField(spec.Code, spec.CodeValue)
            : spec.Code >= 0 ? Walk.Int32(sample, obj + spec.Code) : null;
        // For point-based objectives the code is derived: spent-only gives 2 and points-only gives
        // 1, while both true keeps the code read above.
        if (spec.ByPoints >= 0)
        {
            bool byPoints = NullableFlag(sample, obj + spec.ByPoints) == true;
            bool byPointsSpent = NullableFlag(sample, obj + spec.ByPointsSpent) == true;
            if (byPointsSpent && !byPoints) code = 2;
            else if (byPoints && !byPointsSpent) code = 1;
            else if (!byPoints && !byPointsSpent)
            {
                // With neither flag set, code 3 is chosen only when there is no row number, at
                // most one mastery, and both hero filters are empty; otherwise the earlier code
                // stands.
                var row = SemanticWalk.NullableInt32(sample, obj + spec.RowNumber);
                if (row is null)
                {
                    int masteries = Walk.Int32(sample, obj + spec.MasteriesCount);
                    if ((masteries == 0 || masteries == 1) &&
                        !HasHeroFilter(spec.BaseHeroTypeIds) && !HasHeroFilter(spec.HeroIds))
                        code = 3;
                }
            }
        }
        int? areaTypeId = spec.AreaTypeId < 0 ? null : NullableField(spec.AreaTypeId, spec.AreaTypeIdValue);
        int? regionTypeId = spec.RegionTypeId < 0 ? null : NullableField(spec.RegionTypeId, spec.RegionTypeIdValue);
        int? stageOrFloorNumber = spec.StageOrFloorNumber < 0 ? null : NullableField(spec.StageOrFloorNumber, spec.StageOrFloorNumberValue);
        int? difficultyId = spec.DifficultyId < 0 ? null : NullableField(spec.DifficultyId, spec.DifficultyIdValue);
        bool? onlyVictory = spec.OnlyVictory < 0 ? null : NullableFlag(sample, obj + spec.OnlyVictory);
        int? resourceTypeId = spec.ResourceTypeId < 0 ? null : NullableField(spec.ResourceTypeId, spec.ResourceTypeIdValue);
        int? resourceKindId = spec.ResourceKindId < 0 ? null : NullableField(spec.ResourceKindId, spec.ResourceKindIdValue);

        int? periodicPrototypeId = null;
        long? periodicCurrentPoints = null;
        long? periodicGoal = null;
        // CurrentPoints is read from the objective itself, while the prototype id and goal come
        // through the quest-data pointer, which may be null and then leaves them null.
        if (spec.QuestData >= 0)
        {
            periodicCurrentPoints = spec.CurrentPoints >= 0 ? Walk.Int64(sample, obj + spec.CurrentPoints) : null;
            long questData = Walk.Pointer(sample, obj + spec.QuestData);
            if (questData != 0 && spec.PeriodicDataPrototypeId >= 0)
            {
                periodicPrototypeId = Walk.Int32(sample, questData + spec.PeriodicDataPrototypeId);
                periodicGoal = spec.PeriodicDataNeedCollectPoints >= 0
                    ? Walk.Int32(sample, questData + spec.PeriodicDataNeedCollectPoints) : null;
            }
        }

        return new QuestObjectiveData(
            byClass, completionStateId, true, required, collected, code,
            areaTypeId, regionTypeId, stageOrFloorNumber, difficultyId,
            onlyVictory, resourceTypeId, resourceKindId, periodicPrototypeId,
            periodicCurrentPoints, periodicGoal);
    }

    /// <summary>
    /// Builds and caches the spec for one objective class from keys of the form
    /// "quests.obj.{class}.{key}", with missing keys coming back negative from OrMissing.
    /// </summary>
    private static ObjectiveSpec? SpecFor(LayoutManifest layout, string byClass)
        => SpecCache.GetOrCreateValue(layout).GetOrAdd(byClass, cls =>
        {
            long Off(string key) => layout.OrMissing($"quests.obj.{cls}.{key}");
            long countKind = Off("countKind");
            // A class without count kind 4 or 8 is cached as null, so later lookups return the
            // uninterpreted path without rebuilding.
            if (countKind is not (4 or 8)) return null!;
            return new ObjectiveSpec((int)countKind, Off("countRequired"),
                Off("countCollected"), Off("code"), Off("codeValue"),
                Off("byPoints"), Off("byPointsSpent"), Off("rowNumber"),
                Off("masteriesCount"), Off("baseHeroTypeIds"), Off("heroIds"),
                Off("areaTypeId"), Off("areaTypeIdValue"), Off("regionTypeId"),
                Off("regionTypeIdValue"), Off("stageOrFloorNumber"), Off("stageOrFloorNumberValue"),
                Off("difficultyId"), Off("difficultyIdValue"), Off("onlyVictory"),
                Off("resourceTypeId"), Off("resourceTypeIdValue"),
                Off("resourceKindId"), Off("resourceKindIdValue"),
                Off("questData"), Off("currentPoints"),
                Off("periodicDataPrototypeId"), Off("periodicDataNeedCollectPoints"));
        });

    /// <summary>
    /// Returns two maps from quest id to the prototype's categoryId and advancedDailyTypeId, plus
    /// the dictionary count Guard later rechecks; a count of -1 means the dictionary pointer was
    /// null.
    /// </summary>
    private (Dictionary<int, int> Weights, Dictionary<int, int?> Categories, int DictCount)
        ReadPrototypeCache(SampleGuard sample, LayoutManifest layout, long questWrapper,
                           IReadOnlyList<QuestObservation> quests)
    {
        var weights = new Dictionary<int, int>();
        var categories = new Dictionary<int, int?>();
        long questsPointer = Walk.Int64(sample, questWrapper + layout.O("quests.wrapper.quests"));
        if (questsPointer == 0) return (weights, categories, -1);
        var (dict, dictCount) = SemanticWalk.DictionaryOf(sample, questsPointer, PrototypeCacheCap);
        if (dict == 0) return (weights, categories, dictCount);
        // The Int64 at dict+24 sets how many entries are scanned; it must be at least dictCount
        // and at most PrototypeCacheCap or the read throws.
        long entries = Walk.Int64(sample, dict + 24);
        if (dictCount > entries || entries > PrototypeCacheCap)
            throw new IOException("Invalid prototype-cache bounds: count/capacity outside the reader cap.");
        var questIds = quests.Select(q => q.QuestId).ToHashSet();
        byte[] bytes = SemanticWalk.EntryBytes(sample, dict, (int)entries, PrototypeEntryStride);
        string schemaClass = layout.C("quests.prototype.class");
        long weightOffset = layout.O("quests.prototype.categoryId");
        long categoryOffset = layout.O("quests.prototype.advancedDailyTypeId");
        for (int i = 0; i < entries; i++)
        {
            int entry = i * PrototypeEntryStride;
            if (BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(entry)) < 0) continue;
            int questId = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(entry + 8));
            // Only prototypes of quests in this snapshot are looked at; the rest of the dictionary
            // is skipped without following any pointer.
            if (!questIds.Contains(questId)) continue;
            long prototype = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(entry + 16));
            if (prototype == 0) continue;
            // A cache hit needs the same quest wrapper, quest id and prototype address, so a
            // prototype that moved is read again and remembered under its new address.
            if (prototypeCache is not null &&
                prototypeCache.TryGet(questWrapper, questId, prototype, out int cachedWeight, out var cachedCategory))
            {
                weights[questId] = cachedWeight;
                categories[questId] = cachedCategory;
                continue;
            }
            Walk.Validate(prototype);
            Walk.TypedObject(sample, prototype, schemaClass);
            int weight = Walk.Int32(sample, prototype + weightOffset);
            int? category = SemanticWalk.NullableInt32(sample, prototype + categoryOffset);
            weights[questId] = weight;
            categories[questId] = category;
            prototypeCache?.Remember(questWrapper, questId, prototype, weight, category);
        }
        return (weights, categories, dictCount);
    }

    /// <summary>
    /// Repeats the key reads through memory rather than the sample and throws if the user wrapper,
    /// prototype dictionary state, data pointer, list pointer, list size or last quest id differs
    /// from what the walk saw.
    /// </summary>
    private void Guard(long slot, LayoutManifest layout, string gameAssemblyDigest,
                       long wrapper, long questWrapper, long dataField, long data,
                       long list, int size, int lastQuestId, int prototypeDictCount)
    {
        long answer = Walk.ResolveApp(memory, slot).Game;
        long prototypeDict = Walk.Int64(memory, questWrapper + layout.O("quests.wrapper.quests"));
        // The prototype check requires a null dictionary pointer exactly when the recorded count
        // is -1, and compares counts again only when both are present and the count was positive.
        if (Walk.UserWrapper(memory, answer, gameAssemblyDigest) != wrapper ||
            prototypeDict == 0 != prototypeDictCount < 0 ||
            (prototypeDict != 0 && prototypeDictCount > 0 &&
             SemanticWalk.DictionaryOf(memory, prototypeDict, PrototypeCacheCap).Count != prototypeDictCount) ||
            Walk.Int64(memory, dataField) != data ||
            Walk.Int64(memory, data + layout.O("quests.data.openedStates")) != list ||
            Walk.Int32(memory, list + 24) != size ||
            Walk.Int32(memory, data + layout.O("quests.data.lastQuestId")) != lastQuestId)
            throw new IOException("QUESTS_CHANGED_DURING_READ: quest state changed during the sample; discarded. Take a fresh sample.");
    }

    /// <summary>
    /// Holds the layout offsets for one objective class; negative values mark fields the layout
    /// lacks, and CountKind gives the byte width of the count fields.
    /// </summary>
    private sealed record ObjectiveSpec(int CountKind, long CountRequired, long CountCollected,
        long Code, long CodeValue, long ByPoints, long ByPointsSpent, long RowNumber,
        long MasteriesCount, long BaseHeroTypeIds, long HeroIds, long AreaTypeId,
        long AreaTypeIdValue, long RegionTypeId, long RegionTypeIdValue,
        long StageOrFloorNumber, long StageOrFloorNumberValue, long DifficultyId,
        long DifficultyIdValue, long OnlyVictory, long ResourceTypeId,
        long ResourceTypeIdValue, long ResourceKindId, long ResourceKindIdValue,
        long QuestData, long CurrentPoints, long PeriodicDataPrototypeId,
        long PeriodicDataNeedCollectPoints);
}
