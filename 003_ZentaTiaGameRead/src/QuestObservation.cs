/*
 * Immutable records carry one read of each quest's state, objectives and prize resources, grouped
 * into a snapshot.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Nullable times and ids let a quest lack a start, deadline, completion, category or group.
/// </summary>
public sealed record QuestObservation(
    int QuestId,
    int PrototypeId,
    int StateId,
    bool IsRead,
    bool IsForced,
    bool PrizeGiven,
    long TimeOpenedUtcTicks,
    long? TimeStartedUtcTicks,
    long? TimeDeadlineUtcTicks,
    long? TimeCompletedUtcTicks,
    int CompletionCount,
    int? CategoryId,
    int? AdvancedDailyTypeId,
    int? PeriodicQuestGroupId,
    IReadOnlyList<QuestObjectiveData> Objectives,
    IReadOnlyDictionary<int, long> PrizeResources);

/// <summary>
/// Nothing ties TotalCount to Quests.Count, so the two may differ.
/// </summary>
public sealed record QuestsSnapshot(
    int TotalCount,
    IReadOnlyList<QuestObservation> Quests);
