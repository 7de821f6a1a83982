/*
 * Picks map routes and carries out the open-team step of the forest daily run, and recovers an
 * interrupted reveal from the energy ledger. CrownRouteDistances narrows a difficulty's slots to
 * those still actionable and passes them, with boss slots as goals, to
 * MapRouteDistances.ToNearestGoal. ExecuteOpenTeam guards one open-team click with a hold check
 * and OpenTeamPreflightCause, submits it through DailySeams, then polls fresh observations through
 * ReconcileOpenTeam until a matching team dialog proves the click, a foreign sample stops it, or
 * the polls run out. Anything short of proof is recorded as an uncertain hold in
 * GrimForestBossHoldLedger, which this code checks before acting on the same slot again.
 * RecoverFootprintReveal settles a pending reveal reservation against the current model.
 */
namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// Builds the route graph for one difficulty: every slot that is not completed, not in
    /// duplicateViewSlots and still actionable becomes a source with its connections, and
    /// boss-family sources are also goals. Slots that fail the filters are left out of the sources
    /// entirely. The result of MapRouteDistances.ToNearestGoal is returned as is.
    /// </summary>
    private static Dictionary<int, int> CrownRouteDistances(
        ZentaTia.GameRead.GrimForestDifficulty difficulty,
        IReadOnlyDictionary<int, ZentaTia.GameRead.GrimForestSlotProgress> progress,
        IReadOnlyDictionary<int, ZentaTia.GameRead.GrimForestMapTile> viewBySlot,
        IReadOnlySet<int> duplicateViewSlots,
        IReadOnlyList<GrimForestMapCandidate> candidates,
        GrimForestPolicy policy,
        GrimForestObservedGates gates,
        GrimForestBossHoldLedger.State holds,
        DateTimeOffset now,
        bool collectiblesExecutable)
    {
        // ToDictionary throws on a repeated SlotId, so candidates must hold at most one entry per
        // slot.
        var candidateBySlot = candidates.ToDictionary(candidate => candidate.SlotId);
        var today = GrimForestEnergyLedger.DayNumber(now);
        // A boss counts as held only when its row matches this difficulty, today's day number from
        // the energy ledger and Held; boss keys are compared ordinally.
        var heldBosses = holds.Bosses
            .Where(row => row.DifficultyId == difficulty.DifficultyId && row.Day == today && row.Held)
            .Select(row => row.BossKey)
            .ToHashSet(StringComparer.Ordinal);
        // Unlike boss holds, uncertain holds are not filtered by day, so a hold from an earlier
        // day still blocks the same slot and action.
        var heldActions = holds.UncertainHolds
            .Where(row => row.DifficultyId == difficulty.DifficultyId)
            .Select(row => (row.SlotId, row.Action))
            .ToHashSet();
        var sources = new List<(int SlotId, IReadOnlyList<int> Connections)>();
        var bosses = new List<int>();
        foreach (var slot in difficulty.Slots)
        {
            var slotId = slot.SlotId;
            var verifiedProgress = progress.GetValueOrDefault(slotId);
            // A slot absent from progress yields null and is not skipped here; only a confirmed
            // completion or a duplicate view excludes it.
            if (verifiedProgress?.Completed == true || duplicateViewSlots.Contains(slotId))
            {
                continue;
            }

            GrimForestEncounterFamily family;
            // Slots with a candidate reuse its precomputed eligibility, tightened per decision:
            // OpenTeam also needs no uncertain open-team hold and a mapped fight kind, Reveal
            // needs no revealed element type yet, and any other decision is ineligible.
            if (candidateBySlot.TryGetValue(slotId, out var candidate))
            {
                family = candidate.Family;
                var eligible = candidate.Eligibility.Eligible
                    && candidate.Eligibility.Decision switch
                    {
                        GrimForestActionDecision.OpenTeam => !candidate.OpenTeamUncertainHeld
                            && GrimForestGateEvaluator.IsMappedFightKind(candidate.MapElementType),
                        GrimForestActionDecision.Reveal => !candidate.RevealedElementTypeId.HasValue,
                        _ => false
                    };
                if (!eligible)
                {
                    // An encounter-ineligible candidate still stays in the graph as a collectible,
                    // but only while collectibles are executable and the selector accepts its
                    // family, zone and collect hold.
                    if (!collectiblesExecutable || !GrimForestMapSelector.IsEligibleCollectible(family, candidate.Zone, candidate.CollectUncertainHeld, policy, gates))
                    {
                        continue;
                    }
                }
            }
            else
            {
                // Without a candidate, a slot whose view has a state value other than 1 or 2 is
                // dropped; a slot with no view at all falls through to classification from the
                // model.
                if (viewBySlot.TryGetValue(slotId, out var view)
                    && view.StateValue is not 1 and not 2)
                {
                    continue;
                }

                (family, var zone, var target) = ClassifyModelSlot(difficulty, slot, verifiedProgress);
                var eligibleCollectible = collectiblesExecutable
                    && GrimForestMapSelector.IsEligibleCollectible(family, zone, heldActions.Contains((slotId, CollectAction)), policy, gates);
                // A non-reveal slot is treated as a fight, and a fight is also held by an
                // open-team hold on the slot, so an uncertain open-team blocks the fight path here
                // too.
                var action = family == GrimForestEncounterFamily.Reveal ? "reveal" : "fight";
                var eligibility = GrimForestGateEvaluator.EvaluateEncounter(policy, family, zone, gates, heldBosses.Contains(target.BossKey), heldActions.Contains((slotId, action)) || (action == "fight" && heldActions.Contains((slotId, OpenTeamAction))));
                // The slot is kept when either the collectible test or the encounter test passes.
                if (!eligibleCollectible && !eligibility.Eligible)
                {
                    continue;
                }
            }
            // Null connections become an empty list, so the slot is still a source, just without
            // edges.
            sources.Add((slotId, slot.Connections ?? Array.Empty<int>()));
            // A boss slot is added both as a source and as a goal.
            if (family == GrimForestEncounterFamily.Boss)
            {
                bosses.Add(slotId);
            }
        }

        return MapRouteDistances.ToNearestGoal(sources, bosses);
    }

    /// <summary>
    /// Returns 0 when a fresh read proves the matching team dialog opened, 1 when the outcome is
    /// uncertain after the click, and 3 when the step is held or refused before any click. Only the
    /// uncertain path writes to the hold ledger.
    /// </summary>
    private static int ExecuteOpenTeam(
        Arguments args,
        DailySeams seams,
        TextWriter log,
        GrimForestEnergyLedger energyLedger,
        GrimForestBossHoldLedger holdLedger,
        DailyObservation initial,
        ZentaTia.GameRead.GrimForestMapTile tile,
        GrimForestEncounterFamily family,
        GrimForestTarget target,
        DateTimeOffset now)
    {
        // The caller must pass an observation with a model; it is dereferenced for the refusal
        // reports before the preflight's own model check runs.
        var observation = initial.Model!;
        // This pre-click ledger read supplies SpentToday for all refusal reports; post-click
        // reports read the ledger again.
        var preState = energyLedger.Read();
        var difficultyId = tile.Difficulty;
        var slotId = tile.Slot;
        // An earlier uncertain open-team on the same slot blocks a retry until that outcome is
        // reconciled.
        if (holdLedger.IsActionUncertainHeld(difficultyId, slotId, OpenTeamAction))
        {
            return EmitTerminal(
                log, 3, "held", OpenTeamAction,
                "GRIM_FOREST_UNCERTAIN_TARGET_HOLD: affected open-team action/target is held pending outcome reconciliation.",
                args.AccountId, difficultyId, slotId, observation.RotationRevision, observation.DistortedEnergy, null, preState.SpentToday);
        }

        // The request fixes account, process start ticks and rotation revision; every later read
        // is compared against this identity.
        var request = new OpenTeamRequest(
            args.AccountId,
            initial.ProcessStartTicks,
            difficultyId,
            slotId,
            tile.KindValue,
            observation.RotationRevision);
        var initialCause = OpenTeamPreflightCause(initial, request);
        if (initialCause is not null)
        {
            return EmitTerminal(
                log, 3, "refused", OpenTeamAction, initialCause,
                args.AccountId, difficultyId, slotId, observation.RotationRevision,
                observation.DistortedEnergy, null, preState.SpentToday);
        }

        // Cancellation is checked after preflight but before the channel opens, so a cancel here
        // is a plain refusal with nothing clicked.
        if (seams.Cancelled())
        {
            return EmitTerminal(
                log, 3, "refused", OpenTeamAction,
                "GRIM_FOREST_CANCELLED_BEFORE_SUBMISSION: open-team was cancelled before any map click.",
                args.AccountId, difficultyId, slotId, observation.RotationRevision,
                observation.DistortedEnergy, null, preState.SpentToday);
        }

        // Opening the channel is optional; only the four listed exception types become refusals,
        // and any other exception propagates out of this method.
        try
        {
            seams.OpenChannel?.Invoke();
        }
        catch (Exception ex) when (ex is ChannelException or IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A message that already carries a code prefix is kept; otherwise the channel-refused
            // code is prepended.
            return EmitTerminal(
                log, 3, "refused", OpenTeamAction,
                HasCodePrefix(ex.Message) ? ex.Message : "GRIM_FOREST_CHANNEL_REFUSED: " + ex.Message,
                args.AccountId, difficultyId, slotId, observation.RotationRevision,
                observation.DistortedEnergy, null, preState.SpentToday);
        }

        // Only an explicit Refused result ends the step here; any other submit result is treated
        // as a possible click and goes to readback.
        if (seams.SubmitOpenTeam(initial, request) == OpenTeamSubmit.Refused)
        {
            return EmitTerminal(
                log, 3, "refused", OpenTeamAction,
                WithSubmitFailure("GRIM_FOREST_OPEN_TEAM_REFUSED: the helper refused before invoking the map item.", seams.SubmitFailure?.Invoke(OpenTeamAction)),
                args.AccountId, difficultyId, slotId, observation.RotationRevision,
                observation.DistortedEnergy, null, preState.SpentToday);
        }

        // At most 12 polls, each cancel check, delay, cancel check again, then observe, so the
        // wait is bounded by 12 seam delays.
        const int readbackPolls = 12;
        long? settledEnergy = null;
        string? lastDiscard = null;
        var discarded = 0;
        // Appended to the final message; it stays empty when no read was discarded.
        string DiscardSummary() => discarded == 0
            ? ""
            : $" Discarded reads: {discarded}. Last discarded read: {OneLine(lastDiscard!, 96)}.";
        string? closure = null;
        for (var poll = 0; poll < readbackPolls; poll++)
        {
            if (seams.Cancelled())
            {
                closure = "GRIM_FOREST_OPEN_TEAM_READBACK_CANCELLED: readback was cancelled after the map click.";
                break;
            }

            seams.Delay();
            if (seams.Cancelled())
            {
                closure = "GRIM_FOREST_OPEN_TEAM_READBACK_CANCELLED: readback was cancelled after the map click.";
                break;
            }

            // Each read is classified as discarded, pending, foreign or complete; discarded reads
            // are counted and logged but do not end the loop.
            var next = seams.Observe();
            (var reconciliation, var reconciliationCause) = ReconcileOpenTeam(request, next);
            if (reconciliation == "discarded")
            {
                discarded++;
                lastDiscard = reconciliationCause;
                log.WriteLine($"GRIM_FOREST_OPEN_TEAM_READ_DISCARDED: poll {poll + 1}: {OneLine(reconciliationCause!, 96)}");
                continue;
            }

            // Energy is taken from pending and complete reads; a foreign read belongs to another
            // identity, so its energy is not trusted.
            if (reconciliation != "foreign")
            {
                settledEnergy = next.Model!.DistortedEnergy;
            }

            // Success is the only path that returns without recording a hold.
            if (reconciliation == "complete")
            {
                return EmitTerminal(
                    log, 0, "complete", OpenTeamAction,
                    "GRIM_FOREST_OPEN_TEAM_RECONCILED: a fresh read observed the matching team dialog open." + DiscardSummary(),
                    args.AccountId, difficultyId, slotId, request.RotationRevision,
                    observation.DistortedEnergy, settledEnergy, energyLedger.Read().SpentToday);
            }

            // A foreign read ends polling at once, since later reads cannot prove this click.
            if (reconciliation == "foreign")
            {
                closure = "GRIM_FOREST_FOREIGN_SAMPLE: open-team readback confirmed " + reconciliationCause + ".";
                break;
            }
        }

        // Cancellation, a foreign read and 12 polls without proof all end here; for example 12
        // pending reads give the bounded-readback message with exit code 1.
        closure ??= "GRIM_FOREST_OPEN_TEAM_READBACK_BOUNDED: no matching team dialog appeared within the bounded readback.";
        closure += DiscardSummary();
        // The uncertain outcome is recorded so that the hold check at the start of this method,
        // and the route filter, block this slot until it is reconciled.
        holdLedger.RecordOutcome(target, family, GrimForestBattleOutcome.Uncertain, OpenTeamAction, now, null, closure);
        return EmitTerminal(
            log, 1, "uncertain", OpenTeamAction, WithSubmitFailure(closure, seams.SubmitFailure?.Invoke(OpenTeamAction)),
            args.AccountId, difficultyId, slotId, request.RotationRevision,
            observation.DistortedEnergy, settledEnergy, energyLedger.Read().SpentToday);
    }

    /// <summary>
    /// Returns null when the sample may be clicked, otherwise the first failing cause, checked in
    /// order: snapshot, account, process, rotation, target tile, then team dialog, roll overlay and
    /// finish dialog.
    /// </summary>
    private static string? OpenTeamPreflightCause(DailyObservation observation, OpenTeamRequest request)
    {
        if (!observation.SnapshotAvailable || observation.Model is null)
        {
            return observation.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE: open-team requires a coherent fresh read.";
        }

        if (observation.AccountId != request.AccountId || observation.Model.AccountId != request.AccountId)
        {
            return "GRIM_FOREST_ACCOUNT_CHANGED: open-team sample belongs to another account.";
        }

        if (observation.ProcessStartTicks != request.ProcessStartTicks)
        {
            return "GRIM_FOREST_PROCESS_CHANGED: open-team sample belongs to another process lifetime.";
        }

        if (observation.Model.RotationRevision != request.RotationRevision)
        {
            return "GRIM_FOREST_FOREIGN_SAMPLE: open-team sample belongs to another rotation.";
        }

        // A missing map view becomes an empty array and is reported as ambiguous, as are zero or
        // several matching tiles.
        var tiles = observation.MapView?.Tiles.Where(
                tile => tile.Difficulty == request.DifficultyId && tile.Slot == request.SlotId)
            .ToArray() ?? Array.Empty<ZentaTia.GameRead.GrimForestMapTile>();
        if (tiles.Length != 1)
        {
            return "GRIM_FOREST_OPEN_TEAM_TARGET_AMBIGUOUS: the selected fight tile is not unique in the open map view.";
        }

        var tile = tiles[0];
        // The tile must still be Opened, its kind and receiver type must both equal the requested
        // type, and the kind must be a mapped fight.
        if (tile.StateName != "Opened"
            || tile.KindValue != request.MapElementType
            || tile.ReceiverElementTypeValue != request.MapElementType
            || !IsMappedFightKind(tile.KindValue))
        {
            return "GRIM_FOREST_OPEN_TEAM_TARGET_CHANGED: the selected tile is no longer the same opened mapped fight.";
        }

        // Each overlay is checked twice: a visible one refuses, and otherwise its cause, from the
        // observation field first and then the overlay's own Cause, must prove absence or be
        // unsupplied.
        var teamDialog = observation.TeamDialog;
        if (teamDialog is { Available: true })
        {
            return "GRIM_FOREST_TEAM_DIALOG_OPEN: a team dialog is already open before map-to-battle open.";
        }
        var teamDialogCause = observation.TeamDialogCause ?? observation.TeamDialog?.Cause;
        if (!IsAbsentOrUnsuppliedLeg(teamDialogCause, "GRIM_FOREST_TEAM_DIALOG_ABSENT"))
        {
            return "GRIM_FOREST_TEAM_DIALOG_UNREADABLE: team-dialog absence was not proven before map-to-battle open.";
        }

        var rollOverlay = observation.RollOverlay;
        if (rollOverlay is { Available: true })
        {
            return "GRIM_FOREST_ROLL_OVERLAY_OPEN: a roll overlay is already open before map-to-battle open.";
        }
        var rollOverlayCause = observation.RollOverlayCause ?? observation.RollOverlay?.Cause;
        if (!IsAbsentOrUnsuppliedLeg(rollOverlayCause, "GRIM_FOREST_ROLL_OVERLAY_ABSENT"))
        {
            return "GRIM_FOREST_ROLL_OVERLAY_UNREADABLE: roll-overlay absence was not proven before map-to-battle open.";
        }

        var resultDialog = observation.ResultDialog;
        if (resultDialog is { Available: true })
        {
            return "GRIM_FOREST_FINISH_DIALOG_VISIBLE: a battle finish dialog is already visible before map-to-battle open.";
        }
        var resultDialogCause = observation.ResultDialogCause ?? observation.ResultDialog?.Cause;
        if (!IsAbsentOrUnsuppliedLeg(resultDialogCause, "GRIM_FOREST_RESULT_DIALOG_ABSENT"))
        {
            return "GRIM_FOREST_RESULT_DIALOG_UNREADABLE: finish-dialog absence was not proven before map-to-battle open.";
        }

        return null;
    }

    /// <summary>
    /// Unlike preflight, an absent team dialog here means pending, a wrong account or target means
    /// foreign, and unreadable or blocked states mean discarded so polling continues.
    /// </summary>
    private static (string Reconciliation, string? Cause) ReconcileOpenTeam(OpenTeamRequest request, DailyObservation observation)
    {
        var readbackIdentity = ReconcileReadbackIdentity(observation, request.AccountId, request.ProcessStartTicks, request.RotationRevision);
        if (readbackIdentity.Reconciliation != "matched")
        {
            return readbackIdentity;
        }

        var teamDialog = observation.TeamDialog;
        if (teamDialog is not { Available: true })
        {
            var leg = observation.TeamDialogCause ?? observation.TeamDialog?.Cause;
            if (!IsAbsentOrUnsuppliedLeg(leg, "GRIM_FOREST_TEAM_DIALOG_ABSENT"))
            {
                return ("discarded", leg);
            }

            return ("pending", null);
        }

        // A dialog missing any identity field cannot be matched, so the read is discarded rather
        // than judged foreign.
        if (teamDialog.CurrentUserId is null
            || teamDialog.DifficultyId is null
            || teamDialog.ForestSlotId is null)
        {
            return ("discarded", "team dialog identity incomplete");
        }

        if (teamDialog.CurrentUserId != request.AccountId)
        {
            return ("foreign", $"team dialog account mismatch (expected {request.AccountId}, observed {teamDialog.CurrentUserId})");
        }

        if (teamDialog.DifficultyId != request.DifficultyId || teamDialog.ForestSlotId != request.SlotId)
        {
            return ("foreign", $"team target mismatch (expected {request.DifficultyId}/{request.SlotId}, observed {teamDialog.DifficultyId}/{teamDialog.ForestSlotId})");
        }

        // A matching dialog does not count while a result dialog, roll overlay, active battle or
        // other foreground blocker is present.
        if (observation.ResultDialog is { Available: true }
            || observation.RollOverlay is { Available: true }
            || ActiveForegroundBattle(observation) is not null
            || CheckForegroundBlockers(observation) is not null)
        {
            return ("discarded", $"matching team dialog with a foreground blocker (result={observation.ResultDialog?.Available ?? false}, roll={observation.RollOverlay?.Available ?? false}, contexts={string.Join(", ", observation.VisibleContexts)})");
        }

        return ("complete", null);
    }

    /// <summary>
    /// Shared identity check for readback; a null rotationRevision skips the rotation comparison.
    /// </summary>
    private static (string Reconciliation, string? Cause) ReconcileReadbackIdentity(
        DailyObservation observation,
        long accountId,
        long processStartTicks,
        long? rotationRevision)
    {
        if (!observation.SnapshotAvailable || observation.Model is null)
        {
            var cause = observation.SnapshotCause ?? "coherent snapshot unavailable";
            // A missing snapshot is foreign only when its cause reports an account or process
            // change; any other cause is a transient discard.
            return IsReadbackIdentityChange(cause)
                ? ("foreign", cause)
                : ("discarded", cause);
        }

        if (observation.AccountId != accountId || observation.Model.AccountId != accountId)
        {
            return ("foreign", $"account mismatch (expected {accountId}, observed {observation.AccountId}, model {observation.Model.AccountId})");
        }

        if (observation.ProcessStartTicks != processStartTicks)
        {
            return ("foreign", $"process lifetime mismatch (expected {processStartTicks}, observed {observation.ProcessStartTicks})");
        }

        if (rotationRevision is not null && observation.Model.RotationRevision != rotationRevision)
        {
            return ("foreign", $"rotation mismatch (expected {rotationRevision}, observed {observation.Model.RotationRevision})");
        }

        return ("matched", null);
    }

    private static bool IsReadbackIdentityChange(string cause)
    {
        // Compares the code extracted from the cause against the two identity-change codes.
        return ExtractCode(cause, "") is "GRIM_FOREST_ACCOUNT_CHANGED" or "GRIM_FOREST_PROCESS_CHANGED";
    }

    private static bool IsAbsentOrUnsuppliedLeg(string? cause, string code)
    {
        // True for null, the exact code, or the code followed by a colon; for example
        // "GRIM_FOREST_TEAM_DIALOG_ABSENT: none" passes while a longer code sharing the prefix
        // without a colon does not.
        return cause is null || cause == code || cause.StartsWith(code + ":", StringComparison.Ordinal);
    }

    private static bool IsMappedFightKind(int mapElementType)
    {
        return GrimForestGateEvaluator.IsMappedFightKind(mapElementType);
    }

    // If a reveal spent energy but the adapter died before the daily
    // receipt, the ledger still holds the restart-safe intent. This path
    // uses only that ledger identity plus the fresh observation; no prior
    // stdout report is required.
    private static GrimForestEnergyLedger.Entry? RecoverFootprintReveal(
        DailyObservation observation,
        GrimForestEnergyLedger.State energyState,
        GrimForestEnergyLedger energyLedger,
        GrimForestBossHoldLedger holdLedger,
        DailySeams seams,
        TextWriter log,
        DateTimeOffset now)
    {
        var model = observation.Model!;
        // SingleOrDefault throws when more than one entry is pending, so recovery assumes at most
        // one pending reservation.
        var reservation = energyState.Entries.SingleOrDefault(entry => entry.ReconciliationPending);
        var identity = reservation?.Reveal;
        // Recovery proceeds only for a reservation from the ledger's current day whose rotation
        // matches the model's rotation revision and whose rotation also equals the model's
        // progress revision; otherwise null is returned.
        if (reservation is null || identity is null || reservation.Day != energyState.Day
            || identity.RotationRevision != model.RotationRevision || model.ProgressRevision != identity.RotationRevision)
        {
            return null;
        }

        var difficulty = model.Difficulties.FirstOrDefault(
            found => found.DifficultyId == reservation.DifficultyId);
        var tile = GrimForestFootprintCli.ModelTile(
            reservation.DifficultyId, reservation.SlotId, difficulty);
        if (!tile.HasModelSlot)
        {
            return null;
        }

        // Proof needs the tile completed or revealed and energy equal to or one below the reserved
        // value; with EnergyBefore 5, a revealed tile at energy 4 or 5 is proven.
        var affinityProven = (tile.Completed == true || tile.RevealedValue is not null)
            && (model.DistortedEnergy == reservation.EnergyBefore - 1
                || model.DistortedEnergy == reservation.EnergyBefore);
        // The unchanged case requires a later process start, energy still at EnergyBefore, and
        // Completed explicitly false with no revealed value; a null Completed does not qualify.
        var hasNativeReceipt = observation.ProcessStartTicks > identity.ProcessStartTicks
            && model.DistortedEnergy == reservation.EnergyBefore
            && tile.Completed == false && tile.RevealedValue is null;
        if (!affinityProven && !hasNativeReceipt)
        {
            return null;
        }

        GrimForestEnergyLedger.Entry settled;
        if (affinityProven)
        {
            // A proven reveal settles the entry as reconciled, clears the reveal hold and reports
            // quest credit with the observed spend, or 0 when none was recorded.
            settled = energyLedger.Settle(model.DistortedEnergy, reconciliationPending: false);
            holdLedger.ClearUncertainHold(reservation.DifficultyId, reservation.SlotId, "reveal");
            ReportEnergyQuestCredit(
                identity.AdvancedEnergyQuestBefore,
                settled.ObservedSpend.GetValueOrDefault(),
                observation.AdvancedEnergyQuest,
                seams,
                log);
        }
        else
        {
            // The hold is recorded only if one is not already present, so repeated restarts do not
            // add more uncertain outcomes.
            if (!holdLedger.IsActionUncertainHeld(reservation.DifficultyId, reservation.SlotId, "reveal"))
            {
                holdLedger.RecordOutcome(
                    new GrimForestTarget(reservation.DifficultyId, reservation.SlotId, "footprint"),
                    GrimForestEncounterFamily.Reveal,
                    GrimForestBattleOutcome.Uncertain,
                    "reveal",
                    now,
                    null,
                    "GRIM_FOREST_REVEAL_UNCHANGED_AFTER_RESTART");
            }
            // The entry stays pending, so the next run can attempt this recovery again.
            settled = energyLedger.Settle(model.DistortedEnergy, reconciliationPending: true);
        }
        log.WriteLine($"grim-forest-reveal-recovery: rotation={identity.RotationRevision} difficulty={reservation.DifficultyId} slot={reservation.SlotId} spent={settled.ObservedSpend.GetValueOrDefault()}{(affinityProven ? "" : " target-held=true")}");
        return settled;
    }
}
