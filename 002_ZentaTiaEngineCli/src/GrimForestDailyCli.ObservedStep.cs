/*
 * Picks and runs one daily Grim Forest action from a single observation of the game, or ends the
 * step with a terminal refusal or result. ObserveAfterTransition takes that observation, sampling
 * again while IsTransitionReadDiscarded reports a read taken while the game was changing.
 * RunObservedStep then works through a fixed order of chest popup, trait overlay, vendor,
 * foreground blockers, finish dialog and energy admission before handing off to the team-dialog or
 * map handlers. TryClaimQuest is a separate gate that claims at most one finished area quest, and
 * it returns null when no claim was attempted.
 */
using System;
using System.IO;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli
{
    internal static partial class GrimForestDailyCli
    {
        /// <summary>
        /// Returns null when no claim was attempted; otherwise it returns the exit code of the
        /// terminal emitted for the first row that AreaQuestClaim did not skip.
        /// </summary>
        private static int? TryClaimQuest(
            Arguments args,
            DailySeams seams,
            TextWriter log,
            DailyObservation initial)
        {
            GrimForestObservation model = initial.Model;
            var send = seams.QuestStep;
            // Without a quest-step seam there is nothing to send, so no claim is tried.
            if (send is null)
            {
                return null;
            }
            var rows = initial.AreaQuests;
            // Every condition must hold. The rotation and progress revisions must be positive and
            // equal, the feature must be enabled, and the account level must be at least the
            // unlock level. Navigation must be available with no deck-setup or expired-rotation
            // overlay, all contexts must be idle, and either the map with its HUD or the bastion
            // with its HUD must be visible. Any failure returns null without logging.
            if (rows is null ||
                model.RotationRevision <= 0 ||
                model.ProgressRevision != model.RotationRevision ||
                model.FeatureEnabled != true ||
                model.FeatureUnlockLevel is not { } unlockLevel ||
                initial.AccountLevel is not { } accountLevel ||
                accountLevel < unlockLevel ||
                initial.Navigation is not
                {
                    Available: true,
                    DeckSetupOverlays.AnyDeckSetupOverlayPresent: false,
                    RotationExpiredOverlayVisible: false
                } navigation ||
                !initial.VisibleContexts.All(IsIdleForestContext) ||
                !navigation.VisibleContexts.All(IsIdleForestContext) ||
                (!(navigation.MapVisible && navigation.Hud is { Available: true }) &&
                    !(navigation.BastionVisible && navigation.BastionHudVisible)))
            {
                return null;
            }

            // Only rows with category 27, state 30, an ungiven prize and positive quest and
            // prototype ids qualify. They are tried in list order.
            foreach (var row in rows.Where(row =>
                row is
                {
                    CategoryId: 27,
                    StateId: 30,
                    PrizeGiven: false,
                    QuestId: > 0,
                    PrototypeId: > 0
                }))
            {
                var target = new AreaQuestClaim.Target(
                    args.AccountId,
                    model.RotationRevision,
                    "forest",
                    0,
                    row.QuestId);
                // The claim gets a send delegate bound to this target and a precondition that
                // always holds. Its continue check stops on cancellation or on a pause request for
                // this account.
                AreaQuestClaim.Outcome outcome = AreaQuestClaim.Run(
                    args.PolicyDirectory,
                    target,
                    step => send(target, step),
                    () => true,
                    () => !seams.Cancelled() && !ActionPause.Requested(args.AccountId),
                    seams.Cancelled,
                    seams.Delay,
                    log);
                // A skipped row moves on to the next one. Any other outcome ends the method, so
                // one call claims at most one quest.
                if (outcome == AreaQuestClaim.Outcome.Skipped)
                {
                    continue;
                }

                // Every outcome other than Collected or Skipped is treated as a pending readback:
                // it is logged and ends with the Uncertain exit code.
                bool collected = outcome == AreaQuestClaim.Outcome.Collected;
                if (!collected)
                {
                    log.WriteLine(
                        $"grim-forest-quest-pending: account={args.AccountId} rotation={target.Rotation} questId={row.QuestId} prototypeId={row.PrototypeId}");
                }
                return EmitTerminal(
                    log,
                    collected ? (int)ExitCode.Complete : (int)ExitCode.Uncertain,
                    collected ? Status.Complete : Status.Uncertain,
                    "quest-reward",
                    collected
                        ? $"GRIM_FOREST_QUEST_COLLECTED: Quest {row.QuestId}."
                        : $"GRIM_FOREST_QUEST_READBACK_PENDING: Quest {row.QuestId}.",
                    args.AccountId,
                    null,
                    null,
                    target.Rotation,
                    model.DistortedEnergy);
            }
            // Reached when no row qualified or every qualifying row was skipped.
            return null;
        }
        /// <summary>
        /// Makes at most four observations, the first plus up to three retries, each after a Delay.
        /// It returns the last one, which may still be discarded. Cancellation before or after a
        /// delay stops retrying and returns the older reading.
        /// </summary>
        private static DailyObservation ObserveAfterTransition(DailySeams seams, TextWriter log)
        {
            DailyObservation initial = seams.Observe();
            for (var retry = 0; retry < 3 && IsTransitionReadDiscarded(initial) && !seams.Cancelled(); retry++)
            {
                // Only invalid-candidate reads are logged, for example "retry=1/3". Transition and
                // leg discards retry silently.
                if (initial.SnapshotCause == InvalidCandidateReadCause)
                {
                    log.WriteLine($"grim-forest-read: retry={retry + 1}/{3} reason=state-read-failed");
                }
                seams.Delay();
                if (seams.Cancelled())
                {
                    break;
                }
                initial = seams.Observe();
            }
            return initial;
        }

        /// <summary>
        /// The leg checks use an exact string comparison, so any one of the five legs carrying this
        /// message discards the whole observation.
        /// </summary>
        private static bool IsTransitionReadDiscarded(DailyObservation observation)
        {
            const string discardedLeg = "Game state changed during the sample; discarded. Take a fresh sample.";
            var cause = observation.SnapshotCause;
            return cause == TransitionReadCause ||
                cause == InvalidCandidateReadCause ||
                observation.ChestPopupCause == discardedLeg ||
                observation.TeamDialogCause == discardedLeg ||
                observation.RollOverlayCause == discardedLeg ||
                observation.SquadCause == discardedLeg ||
                observation.ResultDialogCause == discardedLeg;
        }

        /// <summary>
        /// Checks run in priority order, and the first one that matches returns. Energy admission
        /// comes after popups, overlays, the vendor and the finish dialog, so those are still
        /// handled when energy is refused.
        /// </summary>
        private static int RunObservedStep(
            Arguments args,
            DailySeams seams,
            TextWriter log,
            GrimForestPolicy policy,
            GrimForestEnergyLedger energyLedger,
            GrimForestBossHoldLedger holdLedger,
            DailyObservation initial,
            DateTimeOffset now,
            GrimForestEnergyLedger.State energyState,
            out bool deferBastionReturn)
        {
            // Only the trait-card and team-dialog paths can set this to true.
            deferBastionReturn = false;
            var model = initial.Model;
            // A non-null chest popup cause ends the step as a refusal before any other check.
            if (initial.ChestPopupCause is not null)
            {
                return EmitTerminal(log, (int)ExitCode.Refused, Status.Refused, "chest-close", initial.ChestPopupCause,
                    args.AccountId, null, null, model.RotationRevision, model.DistortedEnergy, null, energyState.SpentToday);
            }
            if (initial.ChestPopup is { PopupPresent: true } popupObservation)
            {
                var popupResult = GrimForestGateEvaluator.EvaluatePopup(GrimForestPopupFamily.ChestReward);
                var refusal = GrimForestChestClose.Admit(
                    ToChestObservation(initial),
                    new GrimForestChestClose.Request(args.AccountId, initial.ProcessStartTicks));
                // The popup is closed only when the gate allows dismissal and the close admission
                // returns no refusal.
                if (popupResult.CanDismiss && refusal is null)
                {
                    return ExecuteChestClose(args, seams, log, initial, energyState);
                }
                // A blocking foreground dialog takes precedence over the
                // chest popup as the named terminal.
                if (CheckForegroundBlockers(initial) is { } blockerExit)
                {
                    return blockerExit(log, args.AccountId, model.RotationRevision, model.DistortedEnergy, energyState.SpentToday);
                }
                return EmitTerminal(log, (int)ExitCode.Refused, Status.Refused, "chest-close",
                    refusal ?? "GRIM_FOREST_CHEST_REFUSED: chest reward popup cannot be closed.",
                    args.AccountId, null, null, model.RotationRevision, model.DistortedEnergy, null, energyState.SpentToday);
            }
            // Trait overlays are acted on only when the seam is supplied; otherwise control falls
            // through to the later checks.
            if (seams.SubmitTraitCard is not null &&
                initial.VisibleContexts.Any(IsTraitOverlay))
            {
                return ExecuteTraitCard(args, seams, log, initial, energyState, out deferBastionReturn);
            }
            if (seams.SubmitVendor is not null && initial.Vendor?.Offers is not null)
            {
                return ExecuteVendor(args, seams, log, policy, initial, energyState.SpentToday);
            }
            if (CheckForegroundBlockers(initial) is { } blockerExit2)
            {
                return blockerExit2(log, args.AccountId, model.RotationRevision, model.DistortedEnergy, energyState.SpentToday);
            }
            // Because && binds tighter than ||, a result-dialog cause that is neither absent nor
            // unsupplied routes to the finish handler even when the dialog is not available.
            if (initial.ResultDialog is { Available: true } ||
                initial.ResultDialogCause is not null &&
                !IsAbsentOrUnsuppliedLeg(initial.ResultDialogCause, "GRIM_FOREST_RESULT_DIALOG_ABSENT"))
            {
                return HandleFinishDialog(args, seams, log, energyLedger, holdLedger, initial, now);
            }
            if (seams.SubmitVendor is not null)
            {
                // A null result means no vendor entry was made, so the step continues to energy
                // admission.
                var vendorEntry = TryEnterVendor(args, seams, log, policy, initial, energyState.SpentToday);
                if (vendorEntry is { } vendorAction) return vendorAction;
            }
            GrimForestEnergyLedger.DispatchEvaluation admission = energyLedger.EvaluateDispatch(model.DistortedEnergy, 1, now);
            if (!admission.Allowed)
            {
                return EmitTerminal(log, (int)ExitCode.Refused, Status.Refused, "none",
                    admission.Cause ?? "GRIM_FOREST_ENERGY_UNAVAILABLE: Distorted Energy is unavailable.",
                    args.AccountId, null, null, model.RotationRevision, model.DistortedEnergy, null, admission.SpentToday);
            }
            if (initial.TeamDialog is { Available: true } teamDialog)
            {
                return HandleOpenTeamDialog(args, seams, log, policy, energyLedger, holdLedger, initial, teamDialog, now, out deferBastionReturn);
            }
            // This is the fallback when no popup, overlay, vendor, blocker, finish dialog or team
            // dialog applies.
            return HandleOpenMapView(args, seams, log, policy, energyLedger, holdLedger, initial, now);
        }

        /// <summary>
        /// Reads SpentToday from the ledger at the moment of emitting, so the figure reflects any
        /// spending recorded during the finish attempt.
        /// </summary>
        private static int RefuseFinish(
            TextWriter log,
            Arguments args,
            GrimForestEnergyLedger energyLedger,
            long? rotation,
            long? energyBefore,
            GrimForestTeamLoop.FinishOutcome finish,
            string cause) =>
            EmitTerminal(log, (int)ExitCode.Refused, Status.Refused, FinishDismissAction, cause,
                args.AccountId, null, null, rotation, energyBefore, null,
                energyLedger.Read().SpentToday, finish);

    }
}
