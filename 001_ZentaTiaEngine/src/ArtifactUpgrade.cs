/*
 * Performs one artifact upgrade through a caller-supplied step function and confirms it only by
 * later readback. Run inspects for a candidate, checks eligibility, sends one upgrade, then polls
 * inspect until level, quest progress and silver all reconcile. It calls validateIdentity before
 * each step and report on each inspection. Non-ready states are logged and end the run quietly,
 * while pending or mismatched readbacks throw STEP_OUTCOME_AMBIGUOUS. An AccessoryApproval
 * switches to a specific accessory quest with a silver ceiling.
 */
namespace ZentaTia.Engine;

public static class ArtifactUpgrade
{
    public const int QuestPrototypeId = 110203;
    public const int AccessoryQuestPrototypeId = 5366002;
    public const int RequiredPoints = 4;
    public const int TargetLevel = 4;

    public static bool IsState(string? state) => state is "ready" or "complete" or
        "no-quest" or "no-artifact" or "above-limit" or "no-silver" or "pending";

    public static void Run(
        Func<string, int, int, Result> step, Action validateIdentity,
        Action delay, Action<Result> report, int observationAttempts = 30,
        Action<string>? log = null, Func<bool>? shouldPause = null,
        AccessoryApproval? accessory = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(observationAttempts, 1);
        if (accessory is not null && !accessory.IsValid)
            throw new ArgumentException("Invalid accessory approval.", nameof(accessory));
        // The prototype id only feeds the log summaries; the step calls receive quest ids instead.
        var questPrototypeId =
            accessory is null ? QuestPrototypeId : AccessoryQuestPrototypeId;
        validateIdentity();
        // The first inspection passes 0 as the artifact id, and 0 as the quest id when no approval
        // is given.
        var candidate = step("inspect", accessory?.QuestId ?? 0, 0);
        report(candidate);
        if (candidate.State == "pending")
            throw Ambiguous("A previous background roll is still unresolved.");
        if (candidate.State != "ready")
        {
            log?.Invoke(ActionSummary.Format(new {
                kind = "artifact-upgrade", state = candidate.State, questPrototypeId,
                countCollected = candidate.CountCollected, countRequired = candidate.CountRequired,
                silverBalance = candidate.SilverBalance, silverCost = candidate.SilverCost }));
            return;
        }
        if (!Eligible(candidate, accessory))
            throw new ChannelException("CHANNEL_FAULT",
                "artifact_upgrade returned ready without a level-zero piece, "
                + "eligible quest and full silver allowance.", false);
        validateIdentity();
        // Pausing here returns before any upgrade is sent, so nothing is left to reconcile.
        if (shouldPause?.Invoke() is true) return;
        var upgrade = step("upgrade", candidate.QuestId, candidate.ArtifactId);
        // The receipt must still name the same piece, still pass eligibility and not lose quest
        // progress; otherwise the roll cannot be tied to the inspected candidate.
        if (upgrade.State != "pending" || !SameTarget(candidate, upgrade) ||
            !Eligible(upgrade, accessory) || upgrade.CountCollected < candidate.CountCollected)
            throw Ambiguous("The background roll receipt differs from the selected quest or item.");

        for (var attempt = 0; attempt < observationAttempts; attempt++)
        {
            validateIdentity();
            var observed = step("inspect", upgrade.QuestId, upgrade.ArtifactId);
            report(observed);
            if (!SameTarget(upgrade, observed) || observed.CountCollected < upgrade.CountCollected)
                throw Ambiguous("The quest or gear selection changed after the background roll.");
            // For example, a receipt with balance 1000 and cost 250 is confirmed only once an
            // inspection shows 750 silver, level 4 and at least 4 of 4 points.
            if (observed.State == "complete" && observed.Level == TargetLevel &&
                observed.CountRequired == RequiredPoints &&
                observed.CountCollected >= RequiredPoints &&
                observed.SilverBalance == upgrade.SilverBalance - upgrade.SilverCost)
            {
                log?.Invoke(ActionSummary.Format(new {
                    kind = "artifact-attempt", questId = observed.QuestId, questPrototypeId,
                    artifactId = observed.ArtifactId, rankId = observed.RankId,
                    isAccessory = observed.IsAccessory,
                    levelBefore = upgrade.Level, levelAfter = observed.Level, succeeded = true,
                    silverCost = upgrade.SilverCost, silverBalance = observed.SilverBalance,
                    countCollected = observed.CountCollected, countRequired = observed.CountRequired }));
                return;
            }
            // No delay follows the final inspection, so the throw comes right after it.
            if (attempt + 1 < observationAttempts) delay();
        }
        throw Ambiguous(
            $"The +{TargetLevel} roll, daily quest progress and silver debit did not " +
            $"reconcile after {observationAttempts} inspections.");
    }

    /// <summary>
    /// Requires a level 0 piece of rank 1 to 6, quest progress 0 to 3 of exactly 4, and a positive
    /// cost the balance can cover. An approval adds that the piece is an accessory on the approved
    /// quest costing at most MaxSilver.
    /// </summary>
    private static bool Eligible(Result candidate, AccessoryApproval? accessory) =>
        candidate.QuestId > 0 && candidate.ArtifactId > 0 &&
        candidate.Level == 0 && candidate.RankId is >= 1 and <= 6 &&
        candidate.CountRequired == RequiredPoints &&
        candidate.CountCollected is >= 0 and < RequiredPoints &&
        candidate.SilverCost > 0 && candidate.SilverBalance >= candidate.SilverCost &&
        (accessory is null || (candidate.IsAccessory &&
            candidate.QuestId == accessory.QuestId &&
            candidate.SilverCost <= accessory.MaxSilver));

    /// <summary>
    /// Identity here is quest, artifact, rank and accessory flag, so revision, level and silver may
    /// differ between readbacks.
    /// </summary>
    private static bool SameTarget(Result before, Result after) =>
        before.QuestId == after.QuestId && before.ArtifactId == after.ArtifactId &&
        before.RankId == after.RankId && before.IsAccessory == after.IsAccessory;

    private static ChannelException Ambiguous(string message) =>
        new("STEP_OUTCOME_AMBIGUOUS", message, false);

    public sealed record Result(
        string State, int QuestId, int ArtifactId, int ArtifactRevision,
        int Level, int RankId, bool IsAccessory, long SilverCost,
        long SilverBalance, int FailedUpgrades, int CountCollected,
        int CountRequired);

    public sealed record AccessoryApproval(long AccountId, int QuestId, long MaxSilver)
    {
        /// <summary>
        /// Both numeric bounds reuse the same wire integer limit that ArenaInboxWire applies to
        /// account ids.
        /// </summary>
        public bool IsValid => AccountId is > 0 and <= FrameJson.MaxWireInteger &&
            QuestId > 0 && MaxSilver is > 0 and <= FrameJson.MaxWireInteger;
    }
}
