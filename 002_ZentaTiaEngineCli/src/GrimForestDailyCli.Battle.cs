/*
 * Drives the battle steps of the Grim Forest daily run. It turns one daily observation into the
 * sample shape that the team loop or the draw loop reads, starts the fight of an open team dialog,
 * and settles and then dismisses the finish dialog that follows. Starting and finishing share
 * state through the hold ledger's pending fight record and through the energy ledger, so a finish
 * seen on a later pass is tied to the start that caused it and its energy debit is counted once.
 * Terminal lines use exit 0 for complete, 3 for refused or held, and 1 for uncertain.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// Action names written into the terminal lines; TeamAction also keys the submit-failure
    /// lookup, and FightAction labels the outcomes recorded in the hold ledger.
    /// </summary>
    private const string TeamAction = "team";
    private const string FightAction = "fight";

    /// <summary>
    /// The team loop's sample of one daily observation. An incoherent read is a discarded sample,
    /// so it never replaces the last usable one.
    /// </summary>
    private static GrimForestTeamLoop.Observation ToTeamObservation(DailyObservation obs)
    {
        var model = obs.Model;
        var dialog = obs.TeamDialog;
        var overlay = obs.RollOverlay;
        var squad = obs.Squad;
        var result = obs.ResultDialog;
        // The binding is null only when there is neither an overlay nor a cause for its absence;
        // an unreadable overlay still yields a binding with Available false and its cause.
        var overlayBinding = overlay is null && obs.RollOverlayCause is null
            ? null
            : new GrimForestTeamLoop.OverlayBinding(overlay?.Available ?? false, overlay?.Cause ?? obs.RollOverlayCause,
                overlay?.ViewKey, overlay?.DifficultyId, overlay?.ForestSlotId);
        var identity = result?.Identity;
        // Same rule as the overlay: a failed result read still yields a binding carrying the
        // observation's cause, and the goblin damage is added through the initializer.
        var resultBinding = result is null && obs.ResultDialogCause is null
            ? null
            : new GrimForestTeamLoop.ResultIdentityBinding(identity?.Available ?? false,
                identity?.Cause ?? obs.ResultDialogCause, identity?.BattleSetupId, identity?.StageId,
                identity?.ForestSlotId, identity?.ForestRevision, identity?.SourceId, identity?.SourceName,
                identity?.TypedResultType, identity?.ResultTypeMatches)
            {
                GoldenGoblinDamage = identity?.GoldenGoblinDamage,
            };
        // Each leg prefers its own cause and falls back to the observation-level cause; a missing
        // model gives rotation 0 and null energy.
        return new GrimForestTeamLoop.Observation(
            obs.AccountId, obs.ProcessStartTicks, model?.RotationRevision ?? 0,
            dialog?.DifficultyId, dialog?.ForestSlotId, dialog?.StageId,
            dialog?.Available == true, dialog?.Cause ?? obs.TeamDialogCause, dialog?.RolledHeroCount,
            overlayBinding,
            squad?.Available == true, squad?.Cause ?? obs.SquadCause, squad?.SelectedCount, squad?.Status,
            result?.Available == true, result?.Cause ?? obs.ResultDialogCause, result?.ViewKey, result?.ResultType,
            model?.DistortedEnergy, resultBinding)
        {
            DiscardedReadCause = obs.SnapshotAvailable && model is not null
                ? null
                : obs.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE: no coherent fresh read.",
        };
    }

    /// <summary>The draw loop's sample of one daily observation, as the draw command reads it.</summary>
    private static GrimForestDrawLoop.Observation ToDrawObservation(DailyObservation obs)
    {
        var dialog = obs.TeamDialog;
        var overlay = obs.RollOverlay;
        // Finds the model's progress entry for the dialog's difficulty and slot; any missing link,
        // including an absent dialog, leaves slot null.
        var slot = obs.Model?.Difficulties.FirstOrDefault(d => d.DifficultyId == dialog?.DifficultyId)?.Progress?
            .FirstOrDefault(p => p.SlotId == dialog?.ForestSlotId);
        // The durable-draw flag is true when that progress slot has a rolled hero count or a bonus
        // rolled hero; for example, RolledHeroCount null with BonusRolledHeroPresent true still
        // counts.
        return new GrimForestDrawLoop.Observation(
            obs.AccountId, obs.ProcessStartTicks, obs.Model?.RotationRevision ?? 0,
            dialog?.DifficultyId, dialog?.ForestSlotId, dialog?.StageId,
            dialog?.Available == true, dialog?.Cause ?? obs.TeamDialogCause, dialog?.RolledHeroCount, dialog?.HadRolledHeroes,
            slot is { RolledHeroCount: not null } or { BonusRolledHeroPresent: true }, slot?.RolledHeroCount,
            obs.Model?.DistortedEnergy, obs.RedrawKeyBalance, null,
            overlay is null && obs.RollOverlayCause is null
                ? null
                : new GrimForestDrawLoop.OverlayBinding(overlay?.Available ?? false, overlay?.Cause ?? obs.RollOverlayCause,
                    overlay?.ViewKey, overlay?.DifficultyId, overlay?.ForestSlotId))
        {
            // As in the team sample, a read without a snapshot or model is marked discarded, with
            // the snapshot's cause or a fixed default.
            DiscardedReadCause = obs.SnapshotAvailable && obs.Model is not null
                ? null
                : obs.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE: no coherent fresh read.",
        };
    }

    /// <summary>
    /// Starts the battle of the open team dialog once its target passes the same gates as a map
    /// dispatch. The fight is recorded as pending before the start, so the finish dialog of a
    /// later pass can settle it; a proven refusal clears it again.
    /// </summary>
    private static int HandleOpenTeamDialog(Arguments args, DailySeams seams, TextWriter log, GrimForestPolicy policy,
        GrimForestEnergyLedger energyLedger, GrimForestBossHoldLedger holdLedger, DailyObservation initial,
        GrimForestTeamDialogObservation teamDialog, DateTimeOffset now, out bool deferBastionReturn)
    {
        // Stays false on every early return; only a team start that was actually submitted sets
        // it.
        deferBastionReturn = false;
        var model = initial.Model!;
        // Read once before any action and used only on the draw path; Emit reads the ledger again,
        // so its figure includes any spend recorded below.
        var spent = energyLedger.Read().SpentToday;
        int Emit(int exitCode, string status, string cause, int? difficulty = null, int? slot = null,
            long? energyAfter = null, bool bossHeld = false) =>
            EmitTerminal(log, exitCode, status, TeamAction, cause, args.AccountId, difficulty, slot,
                model.RotationRevision, model.DistortedEnergy, energyAfter, energyLedger.Read().SpentToday,
                bossHeld: bossHeld);

        // A null or out-of-range target refuses with exit 3 before any lookup; for example,
        // difficulty 3, slot 0 or slot 404 is unreadable.
        if (teamDialog.DifficultyId is not (1 or 2) || teamDialog.ForestSlotId is not (>= 1 and <= 403))
            return Emit(3, "refused", "GRIM_FOREST_TEAM_TARGET_UNREADABLE: the team dialog does not publish its difficulty and slot.");
        var difficultyId = teamDialog.DifficultyId.Value;
        var slotId = teamDialog.ForestSlotId.Value;
        var difficulty = model.Difficulties.FirstOrDefault(d => d.DifficultyId == difficultyId);
        // The dialog's slot must exist among that difficulty's model slots, and a missing
        // difficulty also ends here.
        if (difficulty?.Slots.FirstOrDefault(s => s.SlotId == slotId) is not { } modelSlot)
            return Emit(3, "refused", "GRIM_FOREST_TEAM_TARGET_UNKNOWN: the dialog's slot is not in the model.",
                difficultyId, slotId);
        // The family, zone and target derived from the model slot and its progress entry feed both
        // the gate check and the pending fight record.
        var (family, zone, target) = ClassifyModelSlot(difficulty, modelSlot,
            difficulty.Progress?.FirstOrDefault(p => p.SlotId == slotId));
        // Read before the gates so that both held and refused terminal lines can report whether
        // the boss is under a hold.
        var bossHeld = holdLedger.IsBossHeld(difficultyId, target.BossKey, now);
        var eligibility = GrimForestGateEvaluator.EvaluateDispatch(policy, family, zone, initial.Gates, energyLedger,
            model.DistortedEnergy, holdLedger, target, now);
        // Both hold decisions keep exit 3 but report status held; every other ineligible decision
        // is refused.
        if (!eligibility.Eligible)
            return Emit(3, eligibility.Decision is GrimForestActionDecision.ReconcileHeld
                    or GrimForestActionDecision.BossCoolingHold ? "held" : "refused",
                eligibility.Cause, difficultyId, slotId, bossHeld: bossHeld);
        // The cancel check comes before the channel is opened, so a cancelled pass makes no helper
        // contact at all.
        if (seams.Cancelled())
            return Emit(3, "refused", "GRIM_FOREST_CANCELLED_BEFORE_SUBMISSION: the team start was cancelled before any call.",
                difficultyId, slotId);
        try
        {
            seams.OpenChannel?.Invoke();
        }
        catch (Exception ex) when (ex is ChannelException or IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A message that already carries a code prefix is kept as it is; otherwise it gets the
            // channel-refused prefix.
            return Emit(3, "refused", HasCodePrefix(ex.Message) ? ex.Message : "GRIM_FOREST_CHANNEL_REFUSED: " + ex.Message,
                difficultyId, slotId);
        }

        // A dialog with nothing drawn gets the free initial draw; the team starts on a later pass.
        if (teamDialog.RolledHeroCount == 0 && !HasDurableDraw(model, difficultyId, slotId))
        {
            var drawRequest = new GrimForestDrawLoop.Request(args.AccountId, initial.ProcessStartTicks, difficultyId, slotId);
            // The initial observation serves as preflight, and every later poll observes afresh
            // through the seams.
            var draw = GrimForestDrawLoop.Run(drawRequest, () => ToDrawObservation(seams.Observe()),
                sample => seams.SubmitDraw(sample, drawRequest), seams.Cancelled, seams.Delay,
                preflight: ToDrawObservation(initial));
            // complete maps to exit 0 and refused to 3; every other state maps to 1, with the draw
            // action's submit failure attached to its cause.
            var (exit, status, cause) = draw.State switch
            {
                "complete" => (0, "complete", draw.Cause),
                "refused" => (3, "refused", draw.Cause),
                _ => (1, "uncertain", WithSubmitFailure(draw.Cause, seams.SubmitFailure?.Invoke("draw"))),
            };
            return EmitTerminal(log, exit, status, "draw", cause, args.AccountId, difficultyId, slotId,
                model.RotationRevision, model.DistortedEnergy, draw.EnergyAfter, spent);
        }

        // The team request adds the policy's champion pick priority; the finish request below
        // leaves it out.
        var request = new GrimForestTeamLoop.Request(args.AccountId, initial.ProcessStartTicks, difficultyId, slotId,
            policy.ChampionPickPriority);
        var submitted = false;
        var result = GrimForestTeamLoop.Run(request, () => ToTeamObservation(seams.Observe()), sample =>
            {
                // Written on every submit attempt, replacing any earlier record, so the latest
                // start's stage, rotation and energy are what a finish will be correlated against.
                holdLedger.SetPendingFight(new GrimForestBossHoldLedger.PendingFightRecord(difficultyId, slotId,
                    sample.StageId, sample.RotationRevision, sample.DistortedEnergy, GrimForestEnergyLedger.DayNumber(now),
                    target.BossKey, family, OpenEnergyQuest(initial)));
                submitted = true;
                return seams.SubmitTeam(sample, request);
            },
            seams.Cancelled, seams.Delay, preflight: ToTeamObservation(initial));
        // Once a start was attempted a battle may be running, so the visit is not left.
        deferBastionReturn = submitted;
        // A refusal after a submit clears the pending record, while one before any submit leaves
        // an earlier record untouched, since this pass wrote none.
        if (result.State == "refused")
        {
            if (submitted)
                holdLedger.ClearPendingFight();
            // The submit failure text is attached only when a submit happened.
            return Emit(3, "refused",
                submitted ? WithSubmitFailure(result.Cause, seams.SubmitFailure?.Invoke(TeamAction)) : result.Cause,
                difficultyId, slotId, bossHeld: bossHeld);
        }
        if (result.State == "complete")
        {
            // The start's one debit is recorded here; the pending fight then carries no energy, so
            // settling its finish does not count it again.
            if (result.EnergyBefore is { } before)
                energyLedger.RecordObservedBattleSpend(difficultyId, slotId, before, result.EnergyAfter, 1, now);
            if (holdLedger.GetPendingFight() is { } pending)
                holdLedger.SetPendingFight(pending with { EnergyBefore = null });
            return Emit(0, "complete", result.Cause, difficultyId, slotId, result.EnergyAfter);
        }
        // On an uncertain start, the last energy read is observed, the fight is recorded as
        // Uncertain for the target, and the pending record stays for a later finish dialog to
        // settle.
        energyLedger.Observe(result.EnergyAfter, now);
        holdLedger.RecordOutcome(target, family, GrimForestBattleOutcome.Uncertain, FightAction, now, null, result.Cause);
        return Emit(1, "uncertain", WithSubmitFailure(result.Cause, seams.SubmitFailure?.Invoke(TeamAction)),
            difficultyId, slotId, result.EnergyAfter);
    }

    /// <summary>
    /// Settles the finish dialog of the pending fight, then dismisses it. The outcome is recorded
    /// before the dismissal, because the dialog is its only evidence; a dialog that does not
    /// correlate with the pending fight is refused untouched.
    /// </summary>
    private static int HandleFinishDialog(Arguments args, DailySeams seams, TextWriter log,
        GrimForestEnergyLedger energyLedger, GrimForestBossHoldLedger holdLedger, DailyObservation initial,
        DateTimeOffset now)
    {
        var model = initial.Model!;
        // May be null; the request then carries difficulty and slot 0, and the correlation only
        // feeds the refusal.
        var pending = holdLedger.GetPendingFight();
        var after = ToTeamObservation(initial);
        var request = new GrimForestTeamLoop.Request(args.AccountId, initial.ProcessStartTicks,
            pending?.DifficultyId ?? 0, pending?.SlotId ?? 0);
        // The launch side of the correlation is the pending fight's rotation and stage.
        var launched = after with
        {
            RotationRevision = pending?.RotationRevision ?? after.RotationRevision,
            StageId = pending?.StageId,
        };
        // Computed before the checks so every refusal below can report the correlation.
        var finish = GrimForestTeamLoop.CorrelateFinish(request, launched, after);
        // Refusals come in a fixed order: an unreadable dialog, then no pending fight, then a
        // failed correlation or a missing setup id or result type.
        if (initial.ResultDialog is not { Available: true })
            return RefuseFinish(log, args, energyLedger, model.RotationRevision, model.DistortedEnergy, finish,
                initial.ResultDialogCause ?? "GRIM_FOREST_RESULT_DIALOG_UNREADABLE: the finish dialog could not be read.");
        if (pending is null)
            return RefuseFinish(log, args, energyLedger, model.RotationRevision, model.DistortedEnergy, finish,
                "GRIM_FOREST_FINISH_UNOWNED: no Grim Forest fight started here is pending for this finish dialog.");
        if (!finish.Matched || finish.BattleSetupId is not { } battleSetupId || finish.ResultType is not { } resultType)
            return RefuseFinish(log, args, energyLedger, model.RotationRevision, model.DistortedEnergy, finish,
                finish.Cause ?? "GRIM_FOREST_FINISH_UNCORRELATED: the finish dialog does not match the pending fight.");

        // The settled mark on the battle setup id keeps an already marked battle from having its
        // outcome and energy recorded twice.
        if (!holdLedger.IsBattleSettled(battleSetupId))
        {
            var target = new GrimForestTarget(pending.DifficultyId, pending.SlotId, pending.BossKey);
            // Any result type other than the victory value counts as a confirmed defeat.
            var outcome = resultType == GrimForestTeamLoop.ResultVictory
                ? GrimForestBattleOutcome.ConfirmedVictory
                : GrimForestBattleOutcome.ConfirmedDefeat;
            holdLedger.RecordOutcome(target, pending.Family, outcome, FightAction, now, finish.GoldenGoblinDamage);
            // A start whose debit was not read back is settled against the energy read now.
            if (pending.EnergyBefore is { } energyBefore)
                energyLedger.RecordObservedBattleSpend(pending.DifficultyId, pending.SlotId, energyBefore,
                    model.DistortedEnergy, 1, now);
            holdLedger.MarkBattleSettled(battleSetupId);
        }
        // Cleared whether or not this pass recorded the outcome, so the same dialog on a later
        // pass is refused as unowned.
        holdLedger.ClearPendingFight();

        // Without a dismiss seam, or once cancelled, the recorded outcome stands and the pass ends
        // without touching the dialog.
        if (seams.SubmitFinishDismiss is null || seams.Cancelled())
            return RefuseFinish(log, args, energyLedger, model.RotationRevision, model.DistortedEnergy, finish,
                "GRIM_FOREST_FINISH_SETTLED: the battle outcome is recorded; the finish dialog was not dismissed.");
        try
        {
            seams.OpenChannel?.Invoke();
        }
        catch (Exception ex) when (ex is ChannelException or IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return RefuseFinish(log, args, energyLedger, model.RotationRevision, model.DistortedEnergy, finish,
                HasCodePrefix(ex.Message) ? ex.Message : "GRIM_FOREST_CHANNEL_REFUSED: " + ex.Message);
        }
        var dismiss = new FinishDismissRequest(args.AccountId, battleSetupId, resultType, model.RotationRevision);
        // Only an explicit Refused ends here; any other answer goes on to the readback.
        if (seams.SubmitFinishDismiss(initial, dismiss) == FinishDismissSubmit.Refused)
            return RefuseFinish(log, args, energyLedger, model.RotationRevision, model.DistortedEnergy, finish,
                WithSubmitFailure("GRIM_FOREST_FINISH_DISMISS_REFUSED: the helper declined before dismissing the finish dialog.",
                    seams.SubmitFailure?.Invoke(FinishDismissAction)));

        string? closure = null;
        long? energyAfter = null;
        // Takes up to FinishDismissReadbackPolls samples and stops early once a closure cause is
        // set.
        for (var poll = 0; poll < FinishDismissReadbackPolls && closure is null; poll++)
        {
            // Cancellation is checked on both sides of the delay; breaking out leaves closure
            // null, so a cancelled readback reports the bounded cause.
            if (seams.Cancelled())
                break;
            seams.Delay();
            if (seams.Cancelled())
                break;
            var next = seams.Observe();
            var (reconciliation, cause) = ReconcileReadbackIdentity(next, args.AccountId, initial.ProcessStartTicks,
                model.RotationRevision);
            // A discarded sample still uses up one poll.
            if (reconciliation == "discarded")
                continue;
            if (reconciliation == "foreign")
            {
                closure = "GRIM_FOREST_FOREIGN_SAMPLE: finish readback confirmed " + cause + ".";
                break;
            }
            // Energy after comes from the latest coherent sample, even while the dialog is still
            // open.
            energyAfter = next.Model!.DistortedEnergy;
            // The dialog counts as closed when it is not available and its cause reads as the
            // absent leg; only then does the dismissal complete with exit 0.
            if (next.ResultDialog is not { Available: true }
                && IsAbsentOrUnsuppliedLeg(next.ResultDialogCause ?? next.ResultDialog?.Cause, "GRIM_FOREST_RESULT_DIALOG_ABSENT"))
                return EmitTerminal(log, 0, "complete", FinishDismissAction,
                    "GRIM_FOREST_FINISH_DISMISSED: the finish dialog closed after its outcome was recorded.",
                    args.AccountId, pending.DifficultyId, pending.SlotId, model.RotationRevision,
                    model.DistortedEnergy, energyAfter, energyLedger.Read().SpentToday, finish);
        }
        // Reached when the polls run out or on cancellation; a foreign sample keeps its own cause.
        closure ??= "GRIM_FOREST_FINISH_READBACK_BOUNDED: the finish dialog did not close within the bounded readback.";
        // Reports uncertain with exit 1, since the dismiss call was sent but its effect was not
        // seen.
        return EmitTerminal(log, 1, "uncertain", FinishDismissAction,
            WithSubmitFailure(closure, seams.SubmitFailure?.Invoke(FinishDismissAction)),
            args.AccountId, pending.DifficultyId, pending.SlotId, model.RotationRevision,
            model.DistortedEnergy, energyAfter, energyLedger.Read().SpentToday, finish);
    }
}
