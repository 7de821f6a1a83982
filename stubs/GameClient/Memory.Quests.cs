/*
 * WriteQuests creates the wrapper and data objects on its first call and hangs them under
 * UserWrapper. Every call then replaces the prototype dictionary, the state list and the last
 * quest id from the state's quests. A nullable value that is absent is never written, and DateTime
 * fields carry the UTC kind in their top bits.
 */
namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The account's quests as G/QuestsReader.cs walks them, at the quests.* offsets of
/// layouts/arena-manifest.json: UserWrapper +0x30 → QuestsWrapper {data +0x20, prototypes +0x28}
/// → UserQuestData {opened states List`1 +0x10, last quest id +0x18}. A state holds one completion
/// wrapper {state id +0x10, objective +0x18} per objective; every objective class is laid the
/// same, its fields from +0x280, clear of the offsets the condition readers take.
/// </summary>
public sealed partial class StandInMemory
{
    private const long UtcKind = 0x4000000000000000L;
    private nint _questData, _questsWrapper;

    private void WriteQuests()
    {
        if (_questsWrapper == 0)
        {
            _questsWrapper = Object(Class("QuestsWrapper", "Client.Model"), 0x40);
            _questData = Object(Class("UserQuestData", "SharedModel.Meta.Quests"), 0x40);
            Layout.Write(_questsWrapper + 0x20, _questData);
            Layout.Write(UserWrapper + 0x30, _questsWrapper);
        }
        var quests = _state.Quests;
        Layout.Write(_questsWrapper + 0x28, Dictionary(quests.Select(quest => (quest.Id, (long)Prototype(quest))).ToArray()));
        Layout.Write(_questData + 0x10, List(quests.Select(Quest).ToArray()));
        Layout.Write(_questData + 0x18, quests.Count == 0 ? 0 : quests.Max(quest => quest.Id));
    }

    private nint Prototype(QuestState quest)
    {
        var prototype = Object(Class("QuestPrototype", "SharedModel.Meta.Quests"), 0x20);
        Layout.Write(prototype + 0x10, quest.CategoryId);
        WriteNullable(prototype + 0x18, quest.AdvancedDailyTypeId);
        return prototype;
    }

    private nint Quest(QuestState quest)
    {
        var state = Object(Class("UserQuestState", "SharedModel.Meta.Quests"), 0x80);
        Layout.Write(state + 0x10, quest.Id);
        Layout.Write(state + 0x14, quest.PrototypeId);
        Layout.Write(state + 0x18, quest.StateId);
        Layout.Write(state + 0x1C, quest.IsRead);
        Layout.Write(state + 0x1D, quest.IsForced);
        Layout.Write(state + 0x1E, quest.PrizeGiven);
        Layout.Write(state + 0x20, Ticks(quest.Opened));
        WriteNullable(state + 0x28, quest.Started is { } started ? Ticks(started) : null);
        WriteNullable(state + 0x38, quest.Deadline is { } deadline ? Ticks(deadline) : null);
        WriteNullable(state + 0x48, quest.Completed is { } completed ? Ticks(completed) : null);
        WriteNullable(state + 0x58, quest.PeriodicGroupId);
        Layout.Write(state + 0x60, List(quest.Objectives.Select(Completion).ToArray()));
        if (quest.Prize.Count > 0)
        {
            var prize = Object(Class("QuestPrize", "SharedModel.Meta.Quests"), 0x20);
            var resources = Object(Class("Resources", "SharedModel.Meta.Resources"), 0x20);
            Layout.Write(resources + 0x10, Dictionary(quest.Prize.Select(pair => (pair.Key, BitConverter.DoubleToInt64Bits(pair.Value))).ToArray()));
            Layout.Write(prize + 0x10, resources);
            Layout.Write(state + 0x68, prize);
        }
        return state;
    }

    private nint Completion(QuestObjectiveState objective)
    {
        var target = Object(Class(objective.Class, "SharedModel.Meta.Quests"), 0x300);
        Layout.Write(target + 0x280, objective.Required);
        Layout.Write(target + 0x288, objective.Collected);
        WriteNullable(target + 0x290, objective.Code);
        WriteNullable(target + 0x298, objective.AreaTypeId);
        WriteNullable(target + 0x2A0, objective.RegionTypeId);
        WriteNullable(target + 0x2A8, objective.StageOrFloorNumber);
        WriteNullable(target + 0x2B0, objective.DifficultyId);
        if (objective.OnlyVictory is { } onlyVictory)
            Layout.Write(target + 0x2B8, (short)(1 | (onlyVictory ? 0x100 : 0)));
        WriteNullable(target + 0x2C0, objective.ResourceTypeId);
        WriteNullable(target + 0x2C8, objective.ResourceKindId);
        var completion = Object(Class("QuestCompletionWrapper", "SharedModel.Meta.Quests"), 0x20);
        Layout.Write(completion + 0x10, objective.StateId);
        Layout.Write(completion + 0x18, target);
        return completion;
    }

    private static long Ticks(DateTime utc) => utc.ToUniversalTime().Ticks | UtcKind;

    /// <summary>A nullable int (presence byte, value at +4) or long (presence byte, value at +8).</summary>
    private void WriteNullable(nint at, int? value)
    {
        if (value is { } present) { Layout.Write(at, 1L); Layout.Write(at + 4, present); }
    }

    private void WriteNullable(nint at, long? value)
    {
        if (value is { } present) { Layout.Write(at, 1L); Layout.Write(at + 8, present); }
    }
}
