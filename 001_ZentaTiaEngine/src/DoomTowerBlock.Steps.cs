/*
 * Settles a Doom Tower silver-key background run against its ledger entry, and steers the client
 * back to the Bastion afterwards. SettleSilverHandedOffRun finds the ledger entry for the
 * completed run and stage, checks the live account readback against it, and confirms the key drop
 * equals two per won battle. It then records the entry as lost or complete, reports the quest on a
 * win, logs a summary and returns a resolution. ReturnToSilverBastion waits for the Auto Battles
 * settings overlay to close, asks for a tower return, and polls for arrival, calling delay and
 * validateIdentity before each read.
 */
namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    public static MultibattleRewards.BackgroundResolution? SettleSilverHandedOffRun(
        MultibattleRewards.Observation completed, GameRead.ClientObservation current, SilverLedger ledger, long accountId, Action<string> log, Action<MultibattleRewards.QuestReadback>? deferQuestReadback = null)
    {
        // LastOrDefault takes the latest matching entry; with no match, or an entry without a
        // Background block, the method returns null and nothing is written.
        var unresolved = ledger.Read().Entries.LastOrDefault(e => e.Status is "pending" or "unknown" && e.Background != null &&
            e.Background.RunId == completed.RunId && e.StageId == completed.StageId);
        if (unresolved?.Background is not { } block) return null;
        var state = current.Account?.DoomTower;
        var readback = state?.Background;
        int? completedBattles = readback?.CompletedBattles;
        int? wonBattles = readback?.WonBattles;
        // Each battle costs two keys, so ExpectedKeys 6 reserves 3 battles; an odd count rounds
        // down.
        int battleCount = unresolved.ExpectedKeys / 2;
        // The readback must belong to the same account, carry no error, have the same rotation
        // string as the entry, not be in state 1, not be auto-climbing, and not be marked
        // uncollectable.
        bool observationMatches = current.Account?.AccountId == accountId && state != null &&
            state.Error == null && unresolved.Rotation == $"{state.StaticRotationId}/{state.UserRotationId}/{state.RegionTypeId}" &&
            readback != null && readback.StateId != 1 && readback is { AutoClimb: false } && readback.Collectable != false;
        // The counts must mean either the last completed battle was lost (won = completed - 1) or
        // every reserved battle was fought and won. With 3 battles, completed 2 and won 1 passes,
        // 3 and 3 passes, but 2 and 2 fails.
        bool assignmentMatches = observationMatches && readback!.RunId == block.RunId &&
            readback.FirstStageId == unresolved.StageId && readback.LastStageId == unresolved.StageId &&
            completedBattles is { } completedReport && completedReport >= 1 && completedReport <= battleCount &&
            wonBattles is { } wonReport && wonReport >= 0 && wonReport <= completedReport &&
            (wonReport == completedReport - 1 || wonReport == completedReport && completedReport == battleCount);
        if (!assignmentMatches)
            throw new IOException("The completed report does not match the reserved 2× silver-key battle set.");
        long? currentSilver = SilverKeys(current);
        int won = wonBattles!.Value;
        // For example, won 2 gives a spend of 4, so a GoldBefore of 10 requires 6 keys now; a
        // missing baseline or key read also throws.
        int observedSpend = 2 * won;
        if (unresolved.GoldBefore is not { } goldBefore || currentSilver is not { } silverAfter || goldBefore - silverAfter != observedSpend)
            throw new IOException("The silver-key change does not agree with the completed battle result.");
        int observedChanges = ledger.ObserveSilver(silverAfter, state!.KeyGrantPeriodUtc);
        string? completedDay = SettlementDayId(unresolved, state.KeyGrantPeriodUtc, observedChanges);
        // No wins marks the entry lost; otherwise it is complete, with Lost still set if any
        // completed battle was lost.
        ledger.Put(won == 0
            ? unresolved with { Status = "lost", Background = block with { Lost = true } }
            : unresolved with
            {
                Status = "complete",
                RunId = block.RunId,
                ObservedSpend = observedSpend,
                CompletedDayId = completedDay,
                Background = block with { Lost = wonBattles < completedBattles }
            });
        // The quest is reported only when keys were actually spent.
        if (won > 0)
            ReportSilverKeyQuest(
                unresolved, current, accountId, observedSpend, DateTime.UtcNow, log, deferQuestReadback, null, null);
        log(ActionSummary.Format(new
        {
            kind = "doom-tower-silver", account = accountId, stageId = unresolved.StageId, difficulty = unresolved.Difficulty,
            expectedKeys = unresolved.ExpectedKeys, result = won > 0 ? "won" : "lost", observedSpend, wonBattles, completedBattles,
            day = completedDay
        }));
        return new MultibattleRewards.BackgroundResolution(block.RunId, unresolved.StageId,
            completed.State == "rewards-collected" ? "collected" : "retired", "settled");
    }

    internal static bool AutoBattleSettingsReady(GameRead.ClientObservation current) =>
        current.ViewsError == null &&
        current.Views?.Any(view => view is { ContextClass: "AutoBattleSettingsOverlayContext", State: 1, Visibility: 1 }) == true;

    /// <summary>
    /// An errored or empty view list does not count as closed, so an unreadable screen keeps the
    /// caller waiting.
    /// </summary>
    internal static bool AutoBattleSettingsClosed(GameRead.ClientObservation current) =>
        current.ViewsError == null && current.Views is { Count: > 0 } views &&
        !views.Any(view => view is { ContextClass: "AutoBattleSettingsOverlayContext", Visibility: 1 });

    static Request StepRequest(string action, int stageId, int difficulty, int battleCount) =>
        new Request(action, stageId, difficulty, battleCount);

    static void ReturnToSilverBastion(string runId, int stageId, Action delay, Action validateIdentity,
        Func<GameRead.ClientObservation> read, Func<MultibattleRewards.Observation?> inspect, Action<Request> step, Action<string> log)
    {
        const int maximumChecks = 20;
        // Each loop allows at most 20 polls.
        for (int settingsCheck = 0; settingsCheck < maximumChecks; settingsCheck++)
        {
            delay();
            validateIdentity();
            if (!AutoBattleSettingsClosed(read()))
                continue;
            var background = inspect();
            bool stillInSilverRun = background is { State: "background-running", AtBastion: false } && background.RunId == runId && background.StageId == stageId;
            // Stops without acting if the run has ended, changed, or is already at the Bastion.
            if (!stillInSilverRun) return;
            step(new Request("tower-return", 0, 0, 0));
            for (int proof = 0; proof < maximumChecks; proof++)
            {
                delay();
                validateIdentity();
                var proved = inspect();
                // A changed or missing run id ends the proof loop and logs that the return was not
                // confirmed.
                if (proved?.RunId != runId) break;
                if (proved.AtBastion) return;
            }
            log("Doom Tower silver: Bastion return was not confirmed.");
            return;
        }
        // Reached only when the overlay stayed open through all 20 checks.
        log("Doom Tower silver: Bastion return deferred until the Auto Battles settings close.");
    }

    public sealed record Request(string Step, int StageId = 0, int Difficulty = 0, int BattleCount = 0);
    public sealed record Observation(string State, int? StateId, string? RunId, int? FirstStageId, int? LastStageId,
        bool? AutoClimb, int StageId, int? Difficulty, bool? CheckboxSelected);
    public sealed record Outcome(string Status, string Cause, int StageId, int Difficulty, int ExpectedKeys, string? RunId,
        int? FirstStageId, int? LastStageId, int? ObservedSpend = null);
    private sealed partial record BossFight(int StageId, int Difficulty, int ExpectedKeys, long GoldBefore, long? SilverBefore = null);
}
