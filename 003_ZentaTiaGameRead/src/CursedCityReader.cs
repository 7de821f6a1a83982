using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static ZentaTia.GameRead.SemanticWalk;

namespace ZentaTia.GameRead;

/// <summary>Read-only reader for one loaded stage graph, rotation state and one account's quest progress.</summary>
public sealed partial class CursedCityReader
{
    private IReadMemory memory;
    private const int
        // Allocation bounds; larger counts are treated as corrupt.
        MaxStages = 8192, MaxRelatedStages = 64, MaxDifficulties = 2,
        MaxBattleResultStages = 2048, MaxConditionsPerStage = 32, MaxResultTypes = 8,
        MaxActiveConditions = 2048, MaxBarrierStages = 1024;

    // Difficulty is not stored in StaticStageData; it is taken from the stage ID:
    // (Id / 1000) % 10.

    // Cursed City stages belong to region types 1001-1005.
    private const int RegionFirst = 1001, RegionLast = 1005;

    public CursedCityReader(IReadMemory memory) { this.memory = memory; }

    public CursedCityObservation Read(long slot, long gameBase, string digest)
    {
        // Both the catalog digest and the fixed digest must equal the given one. Any other build
        // is rejected before memory is touched.
        if (digest != ResourceCatalog.BuildSha256
            || digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("CURSED_CITY_BUILD_UNSUPPORTED: the Sintranos layout is not admitted for this build.");
        var sample = new SampleGuard(memory);
        var app = Walk.ResolveApp(sample, slot);
        long appModel = app.Item2;
        long userWrapper = Walk.UserWrapper(sample, appModel);          // The model's own account container; read-only.
        long userId = Walk.Int64(sample, Walk.Typed(sample, userWrapper + 16, "User") + 16);
        long socialId = Walk.Int64(sample, Walk.Typed(sample, userWrapper + 24, "SocialWrapper") + 32);
        // The user ID must be positive and match the social wrapper's ID. Otherwise the progress
        // below could belong to a different account than the one reported.
        if (userId <= 0 || userId != socialId) throw new IOException("CURSED_CITY_ACCOUNT_UNCONFIRMED: the model account identity is inconsistent.");
        long manager = Walk.Pointer(sample, gameBase + 0x52235D0);
        // The class-name check guards the fixed module offset above. A build with a different
        // layout fails here instead of walking an unrelated object.
        if (Walk.ClassName(sample, manager) != "SharedModelManager")
            throw new IOException("CURSED_CITY_SHARED_MODEL_UNAVAILABLE: SharedModelManager class mismatch.");
        long models = Walk.Pointer(sample, manager + 0xB8);
        long staticRef = Walk.Int64(sample, models + 8), dynamicRef = Walk.Int64(sample, models + 16);
        if (staticRef == 0 || dynamicRef == 0)
            throw new IOException("CURSED_CITY_MODEL_UNAVAILABLE: static or dynamic data is absent.");
        string kind = Walk.ClassOf(sample, staticRef);
        long dyn = Walk.TypedObject(sample, dynamicRef, "DynamicData");
        // Only these two class names are accepted. The accepted name then becomes the expected
        // type for the typed read below.
        if (kind != "StaticData" && kind != "ClientStaticData")
            throw new IOException("CURSED_CITY_STATIC_DATA_INVALID: expected StaticData or ClientStaticData.");
        long staticData = Walk.TypedObject(sample, staticRef, kind);

        // Active rotation: condition map, barrier stages and rotation flags.
        long dynamicStageData = Walk.Typed(sample, dyn + 16, "DynamicStageData");
        long cityData = Walk.Typed(sample, dynamicStageData + 40, "CursedCityData");
        long winRate = Walk.Int64(sample, cityData + 16);
        var semanticIds = ReadActiveConditions(sample, cityData + 40);
        var barrierStageIds = ReadStageIds(sample, cityData + 48, MaxBarrierStages, "active barrier");
        bool isFirstRotation = ReadBoolean(sample, cityData + 56, "IsFirstRotation");
        bool allConditionsUsed = ReadBoolean(sample, cityData + 72, "AllConditionsUsedAtLeastOnce");

        // Static stage graph and feature settings.
        long staticStageData = Walk.Typed(sample, staticData + 0x48, "StaticStageData");
        var settings = ReadFeatureSettings(sample, staticStageData + 0x30);
        bool? enabled = settings.Item1;
        int? amount = settings.Item2;
        var stages = ReadStages(sample, staticStageData + 0x18);

        // UserData → ... → StageWrapper → UpdatableUserStageData → UserCursedCityData.
        long stageWrapper = Walk.Typed(sample, userWrapper + 64, "StageWrapper");
        long updatable = Walk.Typed(sample, stageWrapper + 48, "UpdatableUserStageData");
        var cursedUserData = ReadOptionalObject(sample, updatable + 136, "UserCursedCityData")
            ?? throw new IOException("CURSED_CITY_PROGRESS_UNAVAILABLE: UserCursedCityData is absent.");
        long stageWon = Walk.Int64(sample, cursedUserData + 16);
        var difficulties = ReadDifficultyProgress(sample, cursedUserData + 24);
        var stageResults = ReadStageResults(sample, cursedUserData + 32, stages);
        // This is null when the dictionary is absent, and an empty list when it exists with no
        // entries. Quest rewards depend on this, so a null here skips them.
        var authoritativeCleared = ReadClearedStageIds(sample, updatable + 24, stages);

        // Declared stage references must be in the account-loaded graph.
        ValidateRotationStageReferences(stages, semanticIds, barrierStageIds);
        IReadOnlyList<CursedCityQuestReward>? questRewards = null;
        // Rewards are read only when winRate is positive and equal to stageWon, and cleared stages
        // are known. Otherwise questRewards stays null.
        if (winRate > 0 && stageWon == winRate && authoritativeCleared != null)
        {
            try
            {
                questRewards = ReadQuestRewards(sample,
                    staticStageData + 0x58, cursedUserData + 24,
                    stages, authoritativeCleared.ToHashSet());
            }
            catch (IOException)
            {
                // Decorative rewards must not reject an otherwise valid city
                // rotation, progress and activity observation.
            }
        }
        long cityWrapper = Walk.Typed(sample, userWrapper + 552, "CursedCityWrapper");
        // A null selection is allowed. A value that is present must be 1 or 2.
        int? selectedDifficulty = SemanticWalk.NullableInt32(sample, cityWrapper + 0x64);
        if (selectedDifficulty.HasValue && selectedDifficulty != 1
            && selectedDifficulty != 2)
            throw new IOException($"CURSED_CITY_DIFFICULTY_INVALID: selected difficulty {selectedDifficulty} is unsupported.");

        sample.Verify();
        return new CursedCityObservation(userId, winRate, stageWon, selectedDifficulty, enabled, amount,
            stages, difficulties, stageResults, semanticIds, barrierStageIds, isFirstRotation, allConditionsUsed, authoritativeCleared,
            questRewards);
    }

    // The stage-settings and city-settings owners are optional. The city owner
    // supplies an Enabled flag and an amount.
    private static (bool?, int?) ReadFeatureSettings(IReadMemory sample, long stageSettingsField)
    {
        var stageSettings = ReadOptionalObject(sample, stageSettingsField, "StageSettings");
        if (!stageSettings.HasValue) return (null, null);
        var cityField = ReadOptionalObject(sample, stageSettings.Value + 0x58, "CursedCitySettings");
        if (!cityField.HasValue) return (null, null);
        return (ReadBoolean(sample, cityField.Value + 0x10, "CursedCitySettings.Enabled"),
            Walk.Int32(sample, cityField.Value + 0x20));
    }

    private static IReadOnlyList<CursedCityQuestReward> ReadQuestRewards(
        IReadMemory sample, long staticCityField, long userDifficultiesField,
        IReadOnlyList<CursedCityStage> stages, HashSet<int> cleared)
    {
        var staticCity = Walk.Typed(sample, staticCityField, "StaticCursedCityData");
        var staticDifficulties = ReadDifficultyObjects(sample, staticCity + 0x10, "StaticCursedCityDifficultyData");
        var userDifficulties = ReadDifficultyObjects(sample, userDifficultiesField, "UserCursedCityDifficultyData");
        var rewards = new List<CursedCityQuestReward>();
        // A difficulty is skipped unless both the static and the user lists contain it. Visiting
        // order does not matter because the result is sorted at the end.
        foreach (int difficulty in new[] { 2, 1 })
        {
            if (!staticDifficulties.TryGetValue(difficulty, out long staticDifficulty) || !userDifficulties.TryGetValue(difficulty, out long userDifficulty)) continue;
            var staticQuest = Walk.Typed(sample, staticDifficulty + 0x18, "StaticCursedCityQuestData");
            var userQuest = Walk.Typed(sample, userDifficulty + 0x18, "UserCursedCityQuestData");
            var clearedStages = stages.Where(stage => stage.DifficultyId == difficulty
                && cleared.Contains(stage.StageId)).ToArray();
            // Progress for the Stages quest is the count of cleared stages at this difficulty. The
            // Awakened quest counts only the awakened ones among them.
            Collect(CursedCityQuestKind.Stages, staticQuest + 0x18, 0x10, clearedStages.Length);
            Collect(
                CursedCityQuestKind.Awakened, staticQuest + 0x20, 0x18,
                clearedStages.Count(stage => stage.Awakened));
            // A prize on the main-boss quest adds one row with Required 1. It is achieved once any
            // cleared stage at this difficulty has region type 1005.
            if (ReadOptionalObject(sample, staticQuest + 0x28, "UserPrize").HasValue)
                rewards.Add(new CursedCityQuestReward(
                    difficulty, CursedCityQuestKind.Amius, 1,
                    clearedStages.Any(stage =>
                        stage.RegionTypeId == RegionLast),
                    ReadBoolean(
                        sample, userQuest + 0x20, "MainBossStageRewardTaken")));
            void Collect(CursedCityQuestKind kind, long field, int takenOffset, int count)
            {
                long dictionary = Walk.Typed(sample, field, "Dictionary`2");
                var (slots, items) = DictionaryOf(sample, dictionary, 16);
                // An empty prize dictionary adds no rows, and the taken list is then never read.
                if (items == 0) return;
                var taken = ReadIntList(sample, userQuest + takenOffset, 16);
                var seen = new HashSet<int>();
                byte[] raw = EntryBytes(sample, slots, items, 24);
                for (int i = 0; i < raw.Length; i += 24)
                {
                    // A negative first field marks an entry that is skipped. Each 24-byte entry
                    // holds its key at +8 and the prize reference at +16, so entry 2 has its key
                    // at byte 56.
                    if (BitConverter.ToInt32(raw, i) >= 0)
                    {
                        int threshold = BitConverter.ToInt32(raw, i + 8);
                        // Thresholds must lie in 1..101 and be unique within one quest kind of one
                        // difficulty.
                        if (threshold is < 1 or > 101 || !seen.Add(threshold))
                            throw new IOException("CURSED_CITY_QUEST_THRESHOLD_INVALID");
                        Walk.TypedObject(sample, BitConverter.ToInt64(raw, i + 16), "UserPrize");
                        rewards.Add(new CursedCityQuestReward(difficulty, kind, threshold,
                            count >= threshold,
                            taken?.Contains(threshold) ?? false));
                    }
                }
            }
        }
        // Sorting is by difficulty descending, then kind, then threshold, so the output order does
        // not depend on dictionary slot order.
        return rewards
            .OrderByDescending(row => row.Difficulty).ThenBy(row => row.Kind)
            .ThenBy(row => row.Required)
            .ToArray();
    }

    private static Dictionary<int, long> ReadDifficultyObjects(
        IReadMemory sample, long field, string type)
    {
        long list = Walk.Typed(sample, field, "List`1");
        // At most two rows are accepted, one per difficulty. A repeated difficulty is rejected.
        var (items, count) = Walk.ListOf(sample, list, 2);
        var result = new Dictionary<int, long>(count);
        for (int i = 0; i < count; i++)
        {
            long row = Walk.TypedObject(
                sample, Walk.Pointer(sample, items + 32 + 8 * i), type);
            int difficulty = Walk.Int32(sample, row + 0x10);
            if (difficulty is not (1 or 2)
                || !result.TryAdd(difficulty, row))
                throw new IOException("CURSED_CITY_QUEST_DIFFICULTY_INVALID");
        }

        return result;
    }

    // Stage IDs encode region (Id / 10000), difficulty (Id / 1000 % 10) and a non-zero number.
    internal static int DecodeStageDifficulty(int stageId)
    {
        // For example, stage 10012003 gives region 1001, difficulty 2 and number 3. An ID ending
        // in 000 is rejected.
        int value = stageId / 1000 % 10, region = stageId / 10000;
        if (region is < RegionFirst or > RegionLast || value
            is not (1 or 2)
            || stageId % 1000 == 0)
            throw new IOException($"CURSED_CITY_STAGE_ID_INVALID: stage {stageId} is outside the Cursed City encoding.");
        return value;
    }

    // Dictionary<Int32, Stage> of every loaded stage: 24-byte entries; only the Cursed City
    // regions are kept. A Stage holds its id at +0x10, the related stage ids (List<Int32>) at
    // +0xA0 and the barrier and awakened flags at +0xA8 and +0xA9.
    private static IReadOnlyList<CursedCityStage> ReadStages(IReadMemory sample, long field)
    {
        long dictionary = Walk.Typed(sample, field, "Dictionary`2");
        var (slots, count) = DictionaryOf(sample, dictionary, MaxStages);
        byte[] raw = EntryBytes(sample, slots, count, 24);
        var result = new List<CursedCityStage>();
        var seen = new HashSet<int>();
        for (int i = 0; i < raw.Length; i += 24)
        {
            if (BitConverter.ToInt32(raw, i) < 0) continue;
            int stageId = BitConverter.ToInt32(raw, i + 8), region = stageId / 10_000;
            if (region is < RegionFirst or > RegionLast) continue;
            long stage = Walk.TypedObject(sample, BitConverter.ToInt64(raw, i + 16), "Stage");
            if (Walk.Int32(sample, stage + 0x10) != stageId || !seen.Add(stageId))
                throw new IOException($"CURSED_CITY_STAGE_INVALID: {stageId}.");
            result.Add(new CursedCityStage(stageId, region, DecodeStageDifficulty(stageId), stageId % 1000,
                ReadIntList(sample, stage + 0xA0, MaxRelatedStages),
                ReadBoolean(sample, stage + 0xA8, $"Stage.IsBarrierStage[{stageId}]"),
                ReadBoolean(sample, stage + 0xA9, $"Stage.Awakened[{stageId}]")));
        }
        return [.. result.OrderBy(stage => stage.StageId)];
    }

    private static IReadOnlyList<CursedCityDifficultyProgress>? ReadDifficultyProgress(
        IReadMemory sample, long field)
    {
        long reference = Walk.Int64(sample, field);
        // A null reference means progress is unavailable, not that it is empty.
        if (reference == 0) return null;
        long list = Walk.TypedObject(sample, reference, "List`1");
        var (items, count) = Walk.ListOf(
            sample, list, MaxDifficulties);
        var result = new List<CursedCityDifficultyProgress>(count);
        var seen = new HashSet<int>();
        for (int i = 0; i < count; i++)
        {
            long row = Walk.TypedObject(sample, Walk.Pointer(sample, items + 32 + i * 8), "UserCursedCityDifficultyData");
            int difficulty = Walk.Int32(sample, row + 16);
            if (difficulty is not (1 or 2) || !seen.Add(difficulty))
                throw new IOException($"CURSED_CITY_DIFFICULTY_INVALID: duplicate or unsupported difficulty {difficulty}.");
            result.Add(new CursedCityDifficultyProgress(difficulty,
                ReadBoolean(sample, row + 56,
                    "SeenMainBossUnlock")));
        }
        // Rows are ordered by difficulty ID, so the output does not depend on list order.
        return [.. result.OrderBy(row => row.DifficultyId)];
    }

    // Dictionary<Int32, List<CursedCityBattleResultsInfo>>: 24-byte entries. Stage
    // and condition IDs are unique. Difficulty remains derived.
    private static IReadOnlyList<CursedCityStageResult>? ReadStageResults(
        IReadMemory sample, long field, IReadOnlyList<CursedCityStage> stages)
    {
        var dictionary = ReadOptionalObject(sample, field, "Dictionary`2");
        if (dictionary is null) return null;
        var (slots, items) = DictionaryOf(sample, dictionary.Value,
            MaxBattleResultStages);
        // An absent dictionary gives null, and an empty one gives an empty list, so the two cases
        // stay distinct.
        if (items == 0) return [];
        var known = stages.Select(stage => stage.StageId).ToHashSet();
        byte[] raw = EntryBytes(sample, slots, items, 24);
        var result = new List<CursedCityStageResult>();
        var stageIds = new HashSet<int>();
        for (int i = 0; i < raw.Length; i += 24)
        {
            if (BitConverter.ToInt32(raw, i) < 0) continue;
            int stageId = BitConverter.ToInt32(raw, i + 8);
            long innerDict = BitConverter.ToInt64(raw, i + 16);
            if (stageId <= 0 || !stageIds.Add(stageId))
                throw new IOException($"CURSED_CITY_RESULT_STAGE_INVALID: {stageId}.");
            // A result for a stage outside the loaded graph rejects the whole read, not just that
            // entry.
            if (!known.Contains(stageId))
                throw new IOException(
                    $"CURSED_CITY_RESULT_STAGE_UNKNOWN: {stageId} is not in the loaded static graph.");
            long resultList = Walk.TypedObject(sample, innerDict, "List`1");
            var (resultItems, conditionCount) = Walk.ListOf(
                sample, resultList, MaxConditionsPerStage);
            var conditions = new List<CursedCityConditionResult>(conditionCount);
            var conditionIds = new HashSet<int>();
            for (int j = 0; j < conditionCount; j++)
            {
                long pair = Walk.TypedObject(sample, Walk.Pointer(sample, resultItems + 32 + 8 * j), "CursedCityBattleResultsInfo");
                int conditionId = Walk.Int32(sample, pair + 16);
                // Condition ID 0 is accepted, but negative or repeated IDs within one stage are
                // rejected.
                if (conditionId < 0 || !conditionIds.Add(conditionId))
                    throw new IOException($"CURSED_CITY_RESULT_CONDITION_INVALID: stage {stageId}, condition {conditionId}.");
                conditions.Add(new CursedCityConditionResult(conditionId,
                    ReadBattleResults(sample, pair + 24)));
            }
            result.Add(new CursedCityStageResult(stageId, conditions));
        }
        return [.. result.OrderBy(row => row.StageId)];
    }

    // Only passed stages from this exact loaded city graph enter the cleared
    // stage IDs. A missing dictionary is unavailable.
    private static IReadOnlyList<int>? ReadClearedStageIds(
        IReadMemory sample, long field,
        IReadOnlyList<CursedCityStage> stages)
    {
        var dictionary = ReadOptionalObject(sample, field, "Dictionary`2");
        if (dictionary is null) return null;
        var (items, count) = DictionaryOf(sample, dictionary.Value,
            MaxStages);
        if (count == 0) return [];
        byte[] raw = EntryBytes(sample, items, count, 24);
        var known = stages.Select(stage => stage.StageId).ToHashSet();
        var result = new List<int>();
        var seen = new HashSet<int>();
        for (int i = 0; i < raw.Length; i += 24)
        {
            if (BitConverter.ToInt32(raw, i) >= 0)
            {
                int stageId = BitConverter.ToInt32(raw, i + 8);
                long value = BitConverter.ToInt64(raw, i + 16);
                // Duplicate and non-positive keys are rejected even for stages outside the graph.
                if (stageId <= 0 || !seen.Add(stageId))
                    throw new IOException(
                        $"CURSED_CITY_CLEARED_STAGE_INVALID: {stageId}.");
                // Stages outside the loaded graph are skipped silently, and a stage counts only
                // when its Passed byte is 1.
                if (known.Contains(stageId)
                    && ReadBoolean(sample, Walk.TypedObject(sample, value, "StageStats") + 0x10,
                        $"StageStats.Passed[{stageId}]"))
                    result.Add(stageId);
            }
        }
        return [.. result.Order()];
    }

    // Battle result types 1 to 3 with non-negative counts.
    private static IReadOnlyList<CursedCityBattleResult> ReadBattleResults(
        IReadMemory sample, long field)
    {
        var dictionary = ReadOptionalObject(sample, field, "Dictionary`2");
        if (dictionary is null) return [];
        var (slots, count) = DictionaryOf(sample, dictionary.Value,
            MaxResultTypes);
        if (count == 0) return [];
        // Int-to-int entries are 16 bytes, with the key at +8 and the count at +12.
        byte[] raw = EntryBytes(sample, slots, count, 16);
        var result = new List<CursedCityBattleResult>(count);
        var seen = new HashSet<int>();
        for (int i = 0; i < raw.Length; i += 16)
        {
            if (BitConverter.ToInt32(raw, i) < 0) continue;
            int type = BitConverter.ToInt32(raw, i + 8), value = BitConverter.ToInt32(raw, i + 12);
            // Only result types 1, 2 and 3 may appear, each at most once. Counts may be zero but
            // not negative.
            if (type is not (1 or 2 or 3) || value < 0 || !seen.Add(type))
                throw new IOException($"CURSED_CITY_RESULT_INVALID: result {type}, count {value}.");
            result.Add(new CursedCityBattleResult(type, value));
        }
        return [.. result.OrderBy(row => row.BattleResultTypeId)];
    }

    // Rotation map key is stage ID and value the condition ID.
    private static IReadOnlyList<CursedCityActiveCondition>? ReadActiveConditions(
        IReadMemory sample, long field)
    {
        long dictionaryRef = Walk.Int64(sample, field);
        if (dictionaryRef == 0) return null;
        long dictionary = Walk.TypedObject(sample, dictionaryRef, "Dictionary`2");
        var (slots, count) = DictionaryOf(
            sample, dictionary, MaxActiveConditions);
        if (count == 0) return [];
        // Each 16-byte entry holds the stage key at +8 and the condition at +12. Condition 0 is
        // valid, but a stage must be positive and appear only once.
        byte[] raw = EntryBytes(sample, slots, count, 16);
        var result = new List<CursedCityActiveCondition>(count);
        var stageIds = new HashSet<int>();
        for (int i = 0; i < raw.Length; i += 16)
        {
            if (BitConverter.ToInt32(raw, i) < 0) continue;
            int stage = BitConverter.ToInt32(raw, i + 8), condition = BitConverter.ToInt32(raw, i + 12);
            if (stage <= 0 || condition < 0 || !stageIds.Add(stage))
                throw new IOException($"CURSED_CITY_ACTIVE_CONDITION_INVALID: stage {stage}, condition {condition}.");
            result.Add(new CursedCityActiveCondition(stage, condition));
        }
        return [.. result.OrderBy(row => row.StageId)];
    }

    // A List<Int32> of unique positive stage IDs, capacity checked.
    private static IReadOnlyList<int>? ReadStageIds(IReadMemory sample, long field, int cap, string label)
    {
        var list = ReadOptionalObject(sample, field, "List`1");
        if (list is null) return null;
        var (items, count) = Walk.ListOf(sample, list.Value, cap);
        int[] result = new int[count];
        // Int elements also start at offset 32 but are 4 bytes apart. Element 5 is read at items +
        // 52.
        for (int i = 0; i < count; i++) result[i] = Walk.Int32(sample, items + 32 + 4L * i);
        // An empty list passes. Zero, negative or repeated IDs reject the sample.
        if (result.Any(id => id <= 0) || result.Distinct().Count() != result.Length)
            throw new IOException("CURSED_CITY_" + label.ToUpperInvariant().Replace(' ', '_')
                + "_INVALID: invalid or duplicate stage ID.");
        return result;
    }

    private static IReadOnlyList<int>? ReadIntList(IReadMemory sample, long field, int cap)
    {
        var list = ReadOptionalObject(sample, field, "List`1");
        if (list is null) return null;
        var (items, count) = Walk.ListOf(sample, list.Value, cap);
        int[] result = new int[count];
        for (int i = 0; i < count; i++) result[i] = Walk.Int32(sample, items + 32 + 4L * i);
        // Zero, negative or repeated values reject the whole read. The caller treats that as a
        // failed reward read.
        if (result.Any(id => id <= 0) || result.Distinct().Count() != result.Length)
            throw new IOException("CURSED_CITY_RELATED_STAGE_INVALID: invalid or duplicate related stage ID.");
        return result;
    }

    private static void ValidateRotationStageReferences(
        IReadOnlyList<CursedCityStage> stages,
        IReadOnlyList<CursedCityActiveCondition>? conditions,
        IReadOnlyList<int>? barriers)
    {
        var staticIds = stages.Select(stage => stage.StageId).ToHashSet();
        // A null condition map or barrier list adds nothing to check.
        foreach (int id in conditions?.Select(row => row.StageId) ?? [])
            if (!staticIds.Contains(id))
                throw new IOException($"CURSED_CITY_ACTIVE_CONDITION_STAGE_UNKNOWN: {id} is not in the loaded static graph.");
        foreach (int id in barriers ?? [])
            if (!staticIds.Contains(id))
                throw new IOException($"CURSED_CITY_ACTIVE_BARRIER_STAGE_UNKNOWN: {id} is not in the loaded static graph.");
        // Related stage links must also stay inside the graph, so a dangling link rejects the
        // read.
        foreach (int id in stages.SelectMany(stage => stage.RelatedStageIds ?? []))
            if (!staticIds.Contains(id))
                throw new IOException($"CURSED_CITY_RELATED_STAGE_UNKNOWN: {id} is not in the loaded static graph.");
    }

    private static long? ReadOptionalObject(IReadMemory sample, long field, string type)
    {
        long reference = Walk.Int64(sample, field);
        // A zero reference is reported as absent. A non-zero reference must have the expected
        // class, or the read throws.
        return reference == 0 ? null : Walk.TypedObject(sample, reference, type);
    }

    // bool fields occupy one byte: false 00, true 01. Any other value rejects
    // the sample.
    private static bool ReadBoolean(IReadMemory sample, long address, string field)
    {
        // Exactly one byte is read. Any value other than 0 or 1 indicates a wrong address or an
        // unrelated object, and the read is rejected.
        byte value = sample.Read(address, 1)[0];
        return value switch
        {
            0x00 => false,
            0x01 => true,
            _ => throw new IOException($"CURSED_CITY_BOOLEAN_INVALID: {field} is {value}."),
        };
    }
}
