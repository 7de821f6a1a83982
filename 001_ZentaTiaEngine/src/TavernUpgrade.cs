/*
 * Runs a tavern quest that levels champions by feeding them brew, through a caller-supplied step
 * function taking "inspect" or "feed" commands. One inspection decides whether to start: any state
 * other than "ready" is logged and ends the run. Up to three rounds then re-inspect, feed one new
 * hero and poll inspections until the game shows the expected effect. highWater, expectedBrew and
 * the selected hero set carry what was observed from one round to the next. An inconsistent or
 * unconfirmed step throws STEP_OUTCOME_AMBIGUOUS instead of retrying.
 */
namespace ZentaTia.Engine;

public static class TavernUpgrade
{
    /// <summary>
    /// Only written into log summaries; Run never compares quest data against it.
    /// </summary>
    public const int QuestPrototypeId = 110003;

    /// <summary>
    /// True only for the six listed state strings; null or any other text gives false.
    /// </summary>
    public static bool IsState(string? state) =>
        state is "ready" or "complete" or "no-quest" or "no-champion" or "no-brew" or "pending";

    /// <summary>
    /// step takes (command, questId, heroId). The first inspections pass zeros, and later ones pass
    /// the current quest and hero. report sees every inspection, and delay runs only between polls.
    /// </summary>
    public static void Run(
        Func<string, int, int, Result> step,
        Action validateIdentity,
        Action delay,
        Action<Result> report,
        int observationAttempts = 30,
        Action<string>? log = null,
        Func<bool>? shouldPause = null)
    {
        // At least one post-feed inspection is needed, or no feed could ever be reconciled.
        ArgumentOutOfRangeException.ThrowIfLessThan(observationAttempts, 1);

        validateIdentity();
        var first = step("inspect", 0, 0);
        report(first);

        var fedAny = false;
        // Writes one tavern-upgrade summary only while no feed has succeeded; after a feed, the
        // tavern-feed entries describe the run.
        void EmitOutcome(Result outcome)
        {
            if (fedAny)
                return;
            log?.Invoke(ActionSummary.Format(new
            {
                kind = "tavern-upgrade",
                state = outcome.State,
                questPrototypeId = TavernUpgrade.QuestPrototypeId,
                countCollected = outcome.CountCollected,
                countRequired = outcome.CountRequired,
            }));
        }
        if (first.State != "ready")
        {
            EmitOutcome(first);
            return;
        }
        // A "ready" answer must carry ids, a level-1 champion, brew and an unfinished count.
        // Nothing has been fed yet, so a mismatch is a channel fault, not an ambiguous outcome.
        if (first.QuestId <= 0 || first.HeroId <= 0 || first.Level != 1 ||
            first.BrewCount <= 0 || first.CountRequired <= first.CountCollected)
        {
            throw new ChannelException("CHANNEL_FAULT",
                "tavern_upgrade returned ready without an eligible quest, level 1 champion and available brew.");
        }

        // The quest is fixed for the run; an inspection naming another quest ends the run quietly.
        var questId = first.QuestId;
        const int maxSelections = 3;
        // Largest collected count seen; any later count below it is treated as a quest reset.
        var highWater = first.CountCollected;
        var expectedBrew = first.BrewCount;
        var selected = new HashSet<int>();
        // Example: collected 1 of 3 allows at most two successful feeds before highWater reaches
        // 3.
        for (var selection = 0; selection < maxSelections && highWater < first.CountRequired; selection++)
        {
            if (shouldPause?.Invoke() == true)
                break;
            if (selection > 0)
                validateIdentity();
            // The first round reuses the initial inspection rather than inspecting again.
            var state = selection == 0 ? first : step("inspect", 0, 0);
            report(state);
            if (state.State == "complete" || state.CountCollected >= state.CountRequired)
            {
                EmitOutcome(state);
                return;
            }
            if (state.State != "ready" || state.QuestId != questId)
            {
                EmitOutcome(state);
                return;
            }
            var plannedAffinity = state.Affinity;
            // Only a level-1 candidate with affinity 1 to 4, brew left and exactly three required
            // counts may be fed.
            if (state.Level != 1 || plannedAffinity is < 1 or > 4 || state.BrewCount <= 0 ||
                state.CountRequired != 3 || state.CountCollected < highWater)
            {
                throw Ambiguous("The selected champion or quest changed before feed; nothing further was submitted.");
            }
            if (state.CountCollected < highWater)
                throw Ambiguous("The quest count reset before the next feed; no further action was submitted.");
            if (state.Level != 1 || state.BrewCount <= 0 || state.CountRequired <= state.CountCollected)
            {
                throw Ambiguous("The fresh candidate no longer meets the exact ready conditions; no feed was submitted.");
            }
            if (state.CountCollected > highWater)
                highWater = state.CountCollected;
            expectedBrew = state.BrewCount;
            var before = state.HeroId;
            // selected holds heroes already fed this run; a repeated or zero id stops the run
            // rather than feeding twice.
            if (before <= 0 || !selected.Add(before))
            {
                throw Ambiguous("No new eligible champion was selected after the previous feed; no hero was fed twice.");
            }
            // This is the last point where stopping leaves nothing submitted.
            validateIdentity();
            if (shouldPause?.Invoke() == true)
                break;
            // The feed's own result is ignored; only later inspections decide whether it took
            // effect.
            step("feed", questId, before);
            Result? observed = null;
            var reconciled = false;
            for (var i = 0; i < observationAttempts; i++)
            {
                validateIdentity();
                observed = step("inspect", questId, before);
                report(observed);
                // Success needs the same quest and hero, a higher count, a level above 1,
                // unchanged affinity and exactly one brew used. For example, expectedBrew 5 needs
                // BrewCount 4.
                if (observed.QuestId == questId && observed.HeroId == before &&
                    observed.CountCollected > highWater && observed.Level > 1 &&
                    observed.Affinity == plannedAffinity && observed.CountRequired == 3 &&
                    observed.BrewCount == expectedBrew - 1)
                {
                    reconciled = true;
                    break;
                }
                if (observed.CountCollected < highWater)
                    throw Ambiguous("The quest count reset after feed; reconcile the game state before any further action.");
                // A reset count or a missing quest, champion or brew fails at once instead of
                // polling further.
                if (observed.State is "no-quest" or "no-champion" or "no-brew")
                    throw Ambiguous("The quest or selected champion became unavailable after feed; reconcile before any further action.");
                if (i + 1 < observationAttempts)
                    delay();
            }
            // The feed is never resubmitted; exhausting the polls throws instead.
            if (observed is null || !reconciled)
            {
                throw Ambiguous(
                    $"The single feed was not reconciled after {observationAttempts} inspections; nothing was retried.");
            }
            // The confirmed values become the baseline that the next round's checks compare
            // against.
            highWater = observed.CountCollected;
            expectedBrew = observed.BrewCount;
            fedAny = true;
            log?.Invoke(ActionSummary.Format(new
            {
                kind = "tavern-feed",
                questId = observed.QuestId,
                questPrototypeId = TavernUpgrade.QuestPrototypeId,
                heroId = observed.HeroId,
                heroTypeId = observed.HeroTypeId,
                affinity = observed.Affinity,
                levelBefore = state.Level,
                levelAfter = observed.Level,
                brewsRemaining = observed.BrewCount,
                countCollected = observed.CountCollected,
                countRequired = observed.CountRequired,
            }));
            // Otherwise the loop moves on to select the next hero.
            if (observed.State == "complete" || highWater >= observed.CountRequired)
                return;
        }
    }

    /// <summary>
    /// Shared by every in-loop failure, distinct from the CHANNEL_FAULT raised for a malformed
    /// initial ready.
    /// </summary>
    private static ChannelException Ambiguous(string message) =>
        new("STEP_OUTCOME_AMBIGUOUS", message);

    public sealed record Result(
        string State,
        int QuestId,
        int HeroId,
        int HeroTypeId,
        int Level,
        int Affinity,
        int BrewCount,
        int CountCollected,
        int CountRequired);
}
