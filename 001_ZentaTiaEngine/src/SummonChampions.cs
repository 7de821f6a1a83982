/*
 * Drives a daily quest that needs three champion summons, alternating commands and inspections
 * through the step callback. It inspects once, then runs up to three rounds. Each round
 * re-inspects, checks quest and inventory bounds, switches the summon destination when the
 * collection is full, submits one summon and confirms it by polling. validateIdentity runs before
 * each step, report receives each inspection, and delay spaces the polls. A state that cannot be
 * explained throws a STEP_OUTCOME_AMBIGUOUS ChannelException instead of resending a command.
 */
namespace ZentaTia.Engine;

public static class SummonChampions
{
    /// <summary>
    /// Run itself branches only on ready, complete and no-quest.
    /// </summary>
    public static bool IsState(string state) => state is
        "ready" or "complete" or "no-quest" or "no-space" or "no-shards" or "reserve-locked" or "pending";

    /// <summary>
    /// step takes a command name, a quest id, the collected count and the reserve flag. Run returns
    /// normally when the quest is done, absent, paused or not summonable, and throws on an
    /// ambiguous outcome.
    /// </summary>
    public static void Run(
        Func<string, int, int, bool, Result> step,
        Action validateIdentity,
        Action delay,
        Action<Result> report,
        int observationAttempts = 30,
        Func<bool>? shouldPause = null)
    {
        // Requiring at least one attempt means each confirmation loop inspects at least once.
        ArgumentOutOfRangeException.ThrowIfLessThan(observationAttempts, 1);
        validateIdentity();
        var inspection = step("inspect", 0, 0, false);
        report(inspection);
        if (inspection.State is "complete" or "no-quest") return;
        // Only a ready quest that needs exactly 3, with 0 to 3 collected, goes on. Any other
        // result is reported and left alone.
        if (inspection.State != "ready" || inspection.QuestId <= 0 || inspection.CountRequired != 3 ||
            inspection.CountCollected is < 0 or > 3)
        {
            return;
        }

        var questId = inspection.QuestId;
        var lastInspectedCount = inspection.CountCollected;
        // summoned caps the submissions at three, whatever the counts report.
        for (var summoned = 0; summoned < 3 && inspection.CountCollected < inspection.CountRequired; summoned++)
        {
            if (shouldPause?.Invoke() == true) break;
            validateIdentity();
            inspection = step("inspect", questId, inspection.CountCollected, false);
            report(inspection);
            if (inspection.State == "complete" || inspection.CountCollected >= inspection.CountRequired) return;
            // Inside the loop collected must be 0 to 2, so one more summon cannot pass the
            // requirement.
            if (inspection.State != "ready" || inspection.QuestId != questId || inspection.CountRequired != 3 ||
                inspection.CountCollected is < 0 or > 2)
            {
                return;
            }
            // A count lower than the last one seen means the quest started over, so the run stops
            // before submitting anything.
            if (inspection.CountCollected < lastInspectedCount)
                throw Ambiguous("The daily quest progress reset; no summon was submitted.");
            lastInspectedCount = inspection.CountCollected;
            // A full collection forces summons into the reserve. Example: collection 50 of 50
            // gives reserveLocked true, and the check below then needs reserve room, such as 3 of
            // 10.
            var reserveLocked = inspection.CollectionCount >= inspection.CollectionCapacity;
            // The run ends quietly without summoning on any of these: no shards, a negative count
            // or capacity, a count above its capacity, or a locked run whose reserve is full or
            // has zero capacity.
            if (inspection.ShardCount <= 0 ||
                inspection.CollectionCount < 0 || inspection.CollectionCapacity < 0 ||
                inspection.CollectionCount > inspection.CollectionCapacity ||
                inspection.ReserveCount < 0 || inspection.ReserveCapacity < 0 ||
                inspection.ReserveCount > inspection.ReserveCapacity ||
                reserveLocked && (inspection.ReserveCount >= inspection.ReserveCapacity ||
                    inspection.ReserveCapacity <= 0))
            {
                return;
            }
            // Preserve the collected count across the location transition so
            // the reconciliation below can compare end-to-end.
            var collectedBefore = inspection.CountCollected;
            // The destination is switched only if it differs from the one the inventory requires,
            // then polled until the flag matches. Any change in quest, count or inventory during
            // the switch throws, since no summon was sent.
            if (inspection.SummonToReserve != reserveLocked)
            {
                validateIdentity();
                step("switch-location", questId, collectedBefore, reserveLocked);
                Result? switched = null;
                for (var attempt = 0; attempt < observationAttempts; attempt++)
                {
                    validateIdentity();
                    switched = step("inspect", questId, collectedBefore, reserveLocked);
                    report(switched);
                    if (switched.State != "ready" || switched.QuestId != questId ||
                        switched.CountCollected != collectedBefore || switched.CountRequired != 3 ||
                        !SameInventory(inspection, switched))
                    {
                        throw Ambiguous("Summon destination switch changed the quest or inventory; no summon was submitted.");
                    }
                    if (switched.SummonToReserve == reserveLocked) break;
                    // The delay is skipped after the last attempt, so failure is reported without
                    // an extra wait.
                    if (attempt + 1 < observationAttempts) delay();
                }
                if (switched is null || switched.SummonToReserve != reserveLocked)
                    throw Ambiguous("Summon destination switch was not confirmed; no summon was submitted.");
                inspection = switched;
            }

            var before = inspection;
            validateIdentity();
            // This pause check comes right before the summon; after it the summon is sent and must
            // be reconciled.
            if (shouldPause?.Invoke() == true) break;
            step("summon", questId, collectedBefore, reserveLocked);
            // Reconcile through a separate observation.
            Result? afterSummon = null;
            var reconciled = false;
            // A summon counts as confirmed only when one inspection shows all of these: the count
            // up by one, one shard spent, one more slot in the chosen destination, the other
            // destination unchanged, both capacities unchanged, and the same requirement and
            // destination. Example: count 1, 4 shards, collection 20 becomes count 2, 3 shards,
            // collection 21.
            for (var attempt = 0; attempt < observationAttempts; attempt++)
            {
                validateIdentity();
                afterSummon = step("inspect", questId, collectedBefore, reserveLocked);
                report(afterSummon);
                var collectedSingleStep = afterSummon.QuestId == questId &&
                    afterSummon.CountCollected == collectedBefore + 1;
                var spentShard = afterSummon.ShardCount == before.ShardCount - 1;
                var grantedOneSlot = reserveLocked
                    ? afterSummon.ReserveCount == before.ReserveCount + 1
                    : afterSummon.CollectionCount == before.CollectionCount + 1;
                var targetUnchanged = reserveLocked
                    ? afterSummon.CollectionCount == before.CollectionCount
                    : afterSummon.ReserveCount == before.ReserveCount;
                var otherCapacityUnchanged = afterSummon.CollectionCapacity == before.CollectionCapacity &&
                    afterSummon.ReserveCapacity == before.ReserveCapacity;
                var sameQuestTarget = afterSummon.CountRequired == before.CountRequired &&
                    afterSummon.SummonToReserve == reserveLocked;
                if (collectedSingleStep && spentShard && grantedOneSlot && targetUnchanged &&
                    otherCapacityUnchanged && sameQuestTarget)
                {
                    reconciled = true;
                    break;
                }
                // A different quest, a count that went down, or a jump of more than one cannot be
                // tied to this summon. An unchanged count keeps polling.
                if (afterSummon.QuestId != questId || afterSummon.CountCollected < collectedBefore ||
                    afterSummon.CountCollected > collectedBefore + 1)
                {
                    throw Ambiguous("Summon readback is ambiguous or the quest reset; no summon was retried.");
                }
                if (attempt + 1 < observationAttempts) delay();
            }
            // Nothing is resubmitted after an unconfirmed summon, because a second submit could
            // summon twice.
            if (!reconciled)
                throw Ambiguous($"The single summon was not reconciled after {observationAttempts} inspections; nothing was retried.");
            inspection = afterSummon!;
            // The run ends once the requirement is met. Otherwise the next round starts from this
            // confirmed inspection.
            if (inspection.State == "complete" || inspection.CountCollected == inspection.CountRequired) return;
        }
    }

    /// <summary>
    /// Compares shards and both counts and capacities. Quest fields are checked separately by the
    /// callers.
    /// </summary>
    private static bool SameInventory(Result a, Result b) =>
        a.ShardCount == b.ShardCount && a.CollectionCount == b.CollectionCount &&
        a.CollectionCapacity == b.CollectionCapacity && a.ReserveCount == b.ReserveCount &&
        a.ReserveCapacity == b.ReserveCapacity;

    private static ChannelException Ambiguous(string message) =>
        new("STEP_OUTCOME_AMBIGUOUS", message, false);

    /// <summary>
    /// One inspection snapshot. SummonToReserve is the current destination flag, which the
    /// switch-location command changes.
    /// </summary>
    public sealed record Result(
        string State,
        int QuestId,
        int CountCollected,
        int CountRequired,
        int ShardCount,
        int CollectionCount,
        int CollectionCapacity,
        int ReserveCount,
        int ReserveCapacity,
        bool SummonToReserve);
}
