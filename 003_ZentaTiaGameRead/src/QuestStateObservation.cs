/*
 * Turns a raw quest reading into an immutable record, decoding each packed time value into a UTC
 * DateTime and mapping objectives and prize resources into their own observation types. Times use
 * the DateTime.ToBinary layout, with two kind bits above the ticks. Unspecified and Utc kinds are
 * accepted as UTC. Local kind, the fourth bit pattern, and out-of-range ticks raise IOException,
 * so the whole quest sample fails rather than publishing a guessed instant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

public sealed record QuestStateObservation(
    int QuestId,
    int PrototypeId,
    int StateId,
    bool IsRead,
    bool IsForced,
    bool PrizeGiven,
    DateTime TimeOpenedUtc,
    DateTime? TimeStartedUtc,
    DateTime? TimeDeadlineUtc,
    DateTime? TimeCompletedUtc,
    int CompletionCount,
    int? CategoryId,
    int? AdvancedDailyTypeId,
    int? PeriodicQuestGroupId,
    IReadOnlyList<QuestObjectiveObservation> Objectives,
    IReadOnlyList<ResourceBalance> PrizeResources)
{
    /// <summary>
    /// The top two bits hold the DateTime kind and the low 62 bits hold the ticks.
    /// </summary>
    private const long KindBitsMask = unchecked((long)0xC000000000000000);
    private const long UtcKind = 0x4000000000000000L;
    private const long LocalKind = unchecked((long)0x8000000000000000);
    private const long TicksMask = 0x3FFFFFFFFFFFFFFFL;

    /// <summary>
    /// A null prize map stays null, while each objective goes through its own FromReader.
    /// </summary>
    public static QuestStateObservation FromReader(QuestObservation quest)
        => new(
            quest.QuestId,
            quest.PrototypeId,
            quest.StateId,
            quest.IsRead,
            quest.IsForced,
            quest.PrizeGiven,
            Utc("TimeOpened", quest.TimeOpenedUtcTicks),
            UtcOrNull("TimeStarted", quest.TimeStartedUtcTicks),
            UtcOrNull("TimeDeadline", quest.TimeDeadlineUtcTicks),
            UtcOrNull("TimeCompleted", quest.TimeCompletedUtcTicks),
            quest.CompletionCount,
            quest.CategoryId,
            quest.AdvancedDailyTypeId,
            quest.PeriodicQuestGroupId,
            quest.Objectives.Select(QuestObjectiveObservation.FromReader).ToArray(),
            quest.PrizeResources == null ? null : PrizeBalances(quest.PrizeResources));

    /// <summary>
    /// Entries are sorted by resource id so the output order is stable. For example, {7: 50, 2: 10}
    /// becomes [(2, name, 10), (7, name, 50)]. An id missing from the catalog gets the default
    /// name.
    /// </summary>
    private static IReadOnlyList<ResourceBalance> PrizeBalances(IReadOnlyDictionary<int, long> prize)
        => prize.OrderBy(row => row.Key)
            .Select(row => new ResourceBalance(row.Key, ResourceCatalog.Names.GetValueOrDefault(row.Key), row.Value))
            .ToArray();

    private static DateTime Utc(string field, long ticks)
    {
        long kind = ticks & KindBitsMask;

        // Kind bits outside Unspecified, Utc, and Local cannot be a real value, so the
        // sample is discarded at the read edge rather than carrying a stray bit forward.
        if (kind is not (0 or UtcKind or LocalKind))
        {
            throw new IOException(
                $"QUESTS_TIME_INVALID: {field} carries an unrecognized high-bit pattern 0x{ticks:X}; the quest sample is discarded, not clamped.");
        }

        // A Local-kind reading cannot be resolved to one instant from memory alone, so it is
        // discarded rather than published with an assumed offset.
        if (kind == LocalKind)
        {
            throw new IOException(
                $"QUESTS_TIME_INVALID: {field} carries a Local-kind DateTime (0x{ticks:X}); a Local-kind value cannot be resolved to one instant from memory (in-memory wall ticks and DateTime.ToBinary() offset-adjusted ticks are both valid readings), so the quest sample is discarded rather than published with an assumed offset.");
        }

        // Only the Utc kind needs its flag bit stripped: 0x4000000000000005 becomes 5 ticks.
        // Unspecified kind already has zero high bits and is read as UTC unchanged.
        if (kind == UtcKind)
        {
            ticks &= TicksMask;
        }

        // A 62-bit tick count can still exceed DateTime.MaxValue.Ticks, so it is checked before
        // construction.
        if (ticks < 0 || ticks > DateTime.MaxValue.Ticks)
        {
            throw new IOException(
                $"QUESTS_TIME_INVALID: {field} tick value {ticks} is outside the DateTime range; the quest sample is discarded, not clamped.");
        }

        return new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// A missing time becomes null without validation, while a present one gets the full Utc
    /// checks.
    /// </summary>
    private static DateTime? UtcOrNull(string field, long? ticks)
        => ticks is { } value ? Utc(field, value) : null;
}
