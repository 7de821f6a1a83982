/*
 * Runs single Grim Forest steps and read-only checks for the daily loop. A footprint reveal
 * reserves Distorted Energy, submits once and settles the ledger. A collectible-tile pickup goes
 * through the engine channel and confirms the reward gear on completion. Helpers turn daily
 * observations into the shapes those runners read, gate dispatch on foreground contexts, print an
 * inspect summary, load the per-account policy and pick a roaming boss id. Reveal, pickup and gate
 * outcomes end as exit 0 complete, 1 uncertain, or 3 refused or held, and channel failures become
 * refusals whose cause starts with a GRIM_FOREST_ code.
 */
using System.Globalization;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// One-day Grim Forest closed loop as a sub-verb: sync cards, energize,
/// progress/reward/move, boss fight, repeat to a local stop.
/// </summary>
internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// Reveals a footprint on one difficulty and slot, writes exactly one terminal line and returns
    /// its exit code; a refused reveal also records nothing in the hold ledger.
    /// </summary>
    private static int ExecuteFootprintReveal(
        Arguments args,
        DailySeams seams,
        TextWriter log,
        GrimForestEnergyLedger energyLedger,
        GrimForestBossHoldLedger holdLedger,
        DailyObservation initial,
        int difficultyId,
        int slotId,
        GrimForestTarget target,
        DateTimeOffset now)
    {
        // The starting model supplies rotation and energy for the terminal line when the reveal
        // fails before any reading of its own.
        var start = initial.Model;
        try
        {
            // The seam is optional, so with no opener this step does nothing and the reveal
            // proceeds.
            seams.OpenChannel?.Invoke();
        }
        catch (Exception ex) when (ex is ChannelException or IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A message that already carries a code prefix is passed through unchanged; any other
            // gets the channel-refused code, so every refusal cause starts with a code.
            return EmitTerminal(log, 3, "refused", "reveal",
                HasCodePrefix(ex.Message) ? ex.Message : $"GRIM_FOREST_CHANNEL_REFUSED: {ex.Message}",
                args.AccountId, difficultyId, slotId, start.RotationRevision, start.DistortedEnergy, null, energyLedger.Read().SpentToday);
        }
        var req = new GrimForestFootprint.Request(args.AccountId, initial.ProcessStartTicks, difficultyId, slotId);
        // Both flags are captured by the closures: submitted lets later observations know a submit
        // has happened, and reserved marks an energy reservation not yet settled.
        var submitted = false;
        var reserved = false;
        var result = GrimForestFootprint.Run(
            req,
            () => ToFootprintObservation(seams.Observe(), difficultyId, slotId, submitted),
            sample =>
            {
                // One unit is reserved before the submit, tagged with process start, rotation and
                // the open energy quest, so the ledger already holds the spend if the submit
                // throws or never answers.
                energyLedger.Reserve(
                    difficultyId,
                    slotId,
                    1,
                    sample.DistortedEnergy,
                    now,
                    new GrimForestEnergyLedger.RevealIdentity(
                        sample.ProcessStartTicks,
                        sample.RotationRevision,
                        OpenEnergyQuest(initial)));
                reserved = true;
                submitted = true;
                // The decision goes back to the runner unchanged; only Accepted settles here.
                var decision = seams.SubmitFootprint(sample, req);
                if (decision == GrimForestFootprint.Submit.Accepted)
                {
                    // Settling with true on acceptance and clearing reserved keeps the later paths
                    // from settling the same reservation a second time.
                    energyLedger.Settle(sample.DistortedEnergy, true);
                    reserved = false;
                }
                return decision;
            },
            seams.Cancelled,
            seams.Delay);
        // The diagnostic is read after the run so it reflects the final state and is attached to
        // every terminal line below.
        var diagnostic = seams.FootprintDiagnostic?.Invoke();
        if (result.State == "refused")
        {
            // When the run reports no starting energy, the initial model's energy is shown
            // instead.
            return EmitTerminal(
                log,
                3,
                "refused",
                "reveal",
                result.Cause,
                args.AccountId,
                difficultyId,
                slotId,
                result.RotationRevision,
                result.EnergyBefore ?? start.DistortedEnergy,
                null,
                energyLedger.Read().SpentToday,
                footprint: diagnostic);
        }

        if (result.State == "complete")
        {
            // The short-circuit means Settle runs only when the reservation is still open, for
            // example a run that completed without an Accepted decision; it then reconciles
            // against the energy read after the run.
            if (reserved && energyLedger.Settle(result.EnergyAfter, false).Status == "unknown")
            {
                // An unreconcilable balance marks the scheduled boss outcome as Unknown for this
                // target, so the result is uncertain rather than complete.
                holdLedger.RecordOutcome(target, GrimForestEncounterFamily.ScheduledBoss, GrimForestBattleOutcome.Unknown, "reveal", now, cause: "GRIM_FOREST_ENERGY_RECONCILE_UNKNOWN: Distorted Energy after footprint reveal could not be reconciled.");
                return EmitTerminal(
                    log,
                    1,
                    "uncertain",
                    "reveal",
                    "GRIM_FOREST_ENERGY_RECONCILE_UNKNOWN: Distorted Energy after footprint reveal could not be reconciled.",
                    args.AccountId,
                    difficultyId,
                    slotId,
                    result.RotationRevision,
                    result.EnergyBefore,
                    result.EnergyAfter,
                    energyLedger.Read().SpentToday,
                    footprint: diagnostic);
            }
            return EmitTerminal(
                log,
                0,
                "complete",
                "reveal",
                result.Cause,
                args.AccountId,
                difficultyId,
                slotId,
                result.RotationRevision,
                result.EnergyBefore,
                result.EnergyAfter,
                energyLedger.Read().SpentToday,
                footprint: diagnostic);
        }

        // Any state other than refused or complete releases an open reservation against the last
        // energy seen and records an Unknown boss outcome with the run's cause, exiting 1.
        if (reserved)
        {
            energyLedger.Settle(result.EnergyAfter, false);
        }
        holdLedger.RecordOutcome(target, GrimForestEncounterFamily.ScheduledBoss, GrimForestBattleOutcome.Unknown, "reveal", now, cause: result.Cause);
        return EmitTerminal(
            log,
            1,
            "uncertain",
            "reveal",
            result.Cause,
            args.AccountId,
            difficultyId,
            slotId,
            result.RotationRevision,
            result.EnergyBefore,
            result.EnergyAfter,
            energyLedger.Read().SpentToday,
            footprint: diagnostic);
    }

    /// <summary>
    /// Collects one collectible tile and returns exit code, state, cause and the energy after,
    /// without writing to a log.
    /// </summary>
    private static CollectibleResult ExecuteCollectibleTile(
        Func<DailyObservation> observe,
        Func<EngineChannel> requireChannel,
        Func<bool> cancelled,
        DailyObservation initial,
        CollectibleRequest req)
    {
        // The element kind is checked before the channel is touched, so a wrong kind is refused
        // with no channel traffic.
        if (!GrimForestCollect.IsCollectibleKind(req.MapElementType))
        {
            return new CollectibleResult(3, "refused", "GRIM_FOREST_NOT_COLLECTIBLE: the requested map element is not a collectible tile.", null);
        }
        try
        {
            // Called only to confirm the channel can be obtained; the submit closure asks for it
            // again when it dispatches.
            requireChannel();
        }
        catch (Exception ex) when (ex is ChannelException or IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new CollectibleResult(
                3,
                "refused",
                HasCodePrefix(ex.Message) ? ex.Message : $"GRIM_FOREST_CHANNEL_REFUSED: {ex.Message}",
                null);
        }
        var gcReq = new GrimForestCollect.Request(
            req.AccountId,
            req.ProcessStartTicks,
            req.DifficultyId,
            req.SlotId,
            req.MapElementType,
            req.RotationRevision);
        // Holds the channel exception from a failed dispatch so the final cause can include it.
        ChannelException? submitFailure = null;
        var result = GrimForestCollect.Run(
            gcReq,
            () => ToCollectObservation(observe(), req.DifficultyId, req.SlotId),
            sample =>
            {
                // A missing energy reading or one below 1 is rejected without dispatch; for
                // example null or 0 both return Rejected.
                if (sample.DistortedEnergy is not { } e || e < 1)
                {
                    return GrimForestCollect.Submit.Rejected;
                }
                try
                {
                    // The observed energy value is sent with the dispatch alongside the map
                    // element type and rotation from the request.
                    requireChannel().DispatchFoggyForestCollect(
                        req.AccountId,
                        req.DifficultyId,
                        req.SlotId,
                        req.MapElementType,
                        e,
                        req.RotationRevision);
                    return CollectDecision(null);
                }
                catch (ChannelException ex)
                {
                    // Recorded before mapping so the cause survives even when the runner goes on
                    // to other attempts.
                    submitFailure = ex;
                    return CollectDecision(ex);
                }
            },
            cancelled,
            () => System.Threading.Thread.Sleep(250));
        if (result.State == "complete")
        {
            // Reward gear is confirmed only after a complete collection; this call sits outside
            // any catch.
            requireChannel().ConfirmRewardGear(req.AccountId);
        }

        // Any state other than complete or refused maps to exit 1 uncertain.
        var (exitCode, state) = result.State switch
        {
            "complete" => (0, "complete"),
            "refused" => (3, "refused"),
            _ => (1, "uncertain"),
        };
        // Only non-zero outcomes get the dispatch failure folded into the cause; a complete result
        // keeps the runner's cause as is.
        return new CollectibleResult(exitCode, state, exitCode == 0 ? result.Cause : WithSubmitFailure(result.Cause, submitFailure), result.EnergyAfter);
    }

    /// <summary>
    /// Converts a daily observation into the collect runner's view of one difficulty and slot.
    /// </summary>
    private static GrimForestCollect.Observation ToCollectObservation(
        DailyObservation obs,
        int difficultyId,
        int slotId)
    {
        // Without a snapshot or model, the observation carries rotation 0, no energy, no map
        // difficulty, an unreadable map, the snapshot cause or a default code, and no tiles.
        if (!obs.SnapshotAvailable || obs.Model is null)
        {
            return new GrimForestCollect.Observation(
                obs.AccountId,
                obs.ProcessStartTicks,
                0,
                null,
                null,
                false,
                obs.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE",
                Array.Empty<GrimForestCollect.Tile>());
        }
        var model = obs.Model;
        var mapView = obs.MapView;
        // The first map tile matching both difficulty and slot is used; none gives an empty tile
        // list below.
        var mapTile = mapView?.Tiles.FirstOrDefault(t => t.Difficulty == difficultyId && t.Slot == slotId);
        var modelDiff = model.Difficulties.FirstOrDefault(d => d.DifficultyId == difficultyId);
        var modelSlot = modelDiff?.Slots.FirstOrDefault(s => s.SlotId == slotId);
        // Null when the difficulty is absent from the model, so the tile cannot claim the slot is
        // completed.
        var targetSlotCompleted = modelDiff?.CompletedFor(slotId);
        // At most one tile is ever passed, and its second flag tells whether the model also lists
        // the slot.
        var tiles = mapTile is null
            ? Array.Empty<GrimForestCollect.Tile>()
            : new[] { new GrimForestCollect.Tile(
                mapTile.Difficulty,
                mapTile.Slot,
                mapTile.StateName,
                mapTile.KindValue,
                mapTile.ReceiverElementTypeValue,
                modelSlot is not null,
                targetSlotCompleted) };
        // The map counts as readable only when both the view and the target tile exist; otherwise
        // the map view cause or a default code explains why.
        var mapReadable = mapView is not null && mapTile is not null;
        var mapDifficulty = mapView is not null ? ResolveSingleMapDifficulty(mapView) : null;
        return new GrimForestCollect.Observation(
            obs.AccountId,
            obs.ProcessStartTicks,
            model.RotationRevision,
            model.DistortedEnergy,
            mapDifficulty,
            mapReadable,
            mapReadable ? null : obs.MapViewCause ?? "GRIM_FOREST_MAP_VIEW_ABSENT: the map view is unavailable.",
            tiles);
    }

    /// <summary>
    /// Returns the first visible context that is an active battle, or null when none is.
    /// </summary>
    private static string? ActiveForegroundBattle(DailyObservation obs)
    {
        // A visible result dialog or finish dialog means the battle has ended, so a lingering
        // ClientBattleViewContext behind it is not treated as active.
        var finishDialogVisible = obs.ResultDialog is { Available: true }
            || obs.VisibleContexts.Contains("BattleFinishFoggyForestDialogContext", StringComparer.Ordinal);
        return obs.VisibleContexts.FirstOrDefault(context =>
            ActiveBattleContexts.Contains(context)
            && !(finishDialogVisible && context == "ClientBattleViewContext"));
    }

    private static int RefuseActiveBattle(TextWriter log, DailyObservation obs, string context, int spentToday)
    {
        // Refused with action none and no difficulty or slot; rotation and energy come from the
        // model when one was read.
        return EmitTerminal(
            log,
            3,
            "refused",
            "none",
            $"GRIM_FOREST_BATTLE_ACTIVE: a foreground battle is active ({context}); waiting without dispatch.",
            obs.AccountId,
            null,
            null,
            obs.Model?.RotationRevision,
            obs.Model?.DistortedEnergy,
            null,
            spentToday);
    }

    /// <summary>
    /// Foreground human gates checked before dispatch. A loaded Heroes
    /// roll with a reroll is an intentional economy choice:
    /// HoldForUser refuses with evidence instead of guessing. Named
    /// choices likewise; unknown contexts HoldUncertain. The standard
    /// base-world, roster, and idle contexts plus the result popup are
    /// exempt so the loop keeps working around them. Returns a closure
    /// that emits the matching held terminal; the caller supplies the
    /// account, rotation and energy readings, because the popup observation
    /// there may itself be degraded.
    /// </summary>
    private static Func<TextWriter, long, long?, long?, int, int>? CheckForegroundBlockers(DailyObservation obs)
    {
        // Roster availability is needed to trust the roll overlay's target below.
        var rosterAvailable = obs.TeamDialog is { Available: true };
        var battleAvailable = obs.ResultDialog is { Available: true }
            || obs.VisibleContexts.Contains("BattleFinishFoggyForestDialogContext", StringComparer.Ordinal);
        // Contexts are checked in visible order and the first one not exempted decides the result,
        // so later contexts are never examined.
        foreach (var context in obs.VisibleContexts)
        {
            // Same rule as for active battles: a battle view under a finish dialog does not block.
            if (battleAvailable && context == "ClientBattleViewContext")
            {
                continue;
            }
            if (context == "FoggyForestRollHeroesOverlayContext")
            {
                // The roll overlay is let through only when the team dialog and overlay are both
                // available, the overlay matches the dialog's difficulty and slot (missing ids
                // read as 0), and the model holds a durable draw for that target.
                var rollOpen = rosterAvailable && obs.RollOverlay is { Available: true } && obs.RollOverlay.MatchesTarget(obs.TeamDialog!.DifficultyId.GetValueOrDefault(), obs.TeamDialog.ForestSlotId.GetValueOrDefault()) && HasDurableDraw(obs.Model, obs.TeamDialog.DifficultyId, obs.TeamDialog.ForestSlotId);
                if (rollOpen)
                {
                    continue;
                }
                // Any other roll overlay is held with the Heroes popup cause and exit 3.
                var popupEval = GrimForestGateEvaluator.EvaluatePopup(GrimForestPopupFamily.Heroes);
                return (log, account, rotation, energy, spent) => EmitTerminal(
                    log,
                    3,
                    "held",
                    "none",
                    popupEval.Cause,
                    account,
                    null,
                    null,
                    rotation,
                    energy,
                    null,
                    spent);
            }
            // Base contexts and passive notifications never block the loop.
            if (AllowedBaseContexts.Contains(context) || GrimForestChestClose.PassiveNotificationContexts.Contains(context))
            {
                continue;
            }
            // Contexts outside the mapping classify as Generic, so the evaluator decides between
            // holding and uncertainty for them.
            var popupFamily = ClassifyChoiceContext(context);
            var eval = GrimForestGateEvaluator.EvaluatePopup(popupFamily);
            // HoldForUser exits 3 held; the context name is appended to the cause so the log shows
            // which one blocked.
            if (eval.Decision == GrimForestPopupDecision.HoldForUser)
            {
                return (log, account, rotation, energy, spent) => EmitTerminal(
                    log,
                    3,
                    "held",
                    "none",
                    $"{eval.Cause} (context {context})",
                    account,
                    null,
                    null,
                    rotation,
                    energy,
                    null,
                    spent);
            }
            // Every other evaluator decision ends as uncertain with exit 1.
            return (log, account, rotation, energy, spent) => EmitTerminal(
                log,
                1,
                "uncertain",
                "none",
                $"{eval.Cause} (context {context})",
                account,
                null,
                null,
                rotation,
                energy,
                null,
                spent);
        }
        // Null means no visible context blocks dispatch.
        return null;
    }

    /// <summary>
    /// Maps a visible foreground context class to the strict popup
    /// family. Classes outside this mapping read as Generic. Keep in
    /// sync with the client decompile evidence.
    /// </summary>
    internal static GrimForestPopupFamily ClassifyChoiceContext(string contextClass)
    {
        // Matching is exact and case-sensitive on the class name.
        return contextClass switch
        {
            "FoggyForestLevelUpOverlayContext" or "FoggyForestLevelUpCardSelectionOverlayContext" => GrimForestPopupFamily.LevelUp,
            "FoggyForestRollHeroesOverlayContext" or "FoggyForestHeroReplacementOverlayContext" => GrimForestPopupFamily.Heroes,
            "FoggyForestCuriosChoosingOverlayContext" => GrimForestPopupFamily.Curio,
            "CuriosCongratulationsOverlayContext" => GrimForestPopupFamily.ScheduledEvent,
            "FoggyForestShopDialogContext" or "FoggyForestShopChestInfoOverlayContext" or "FoggyForestShopCurioInfoOverlayContext" => GrimForestPopupFamily.Chest,
            _ => GrimForestPopupFamily.Generic,
        };
    }

    /// <summary>
    /// Writes a read-only status summary and always returns exit code 0.
    /// </summary>
    private static int PrintInspect(
        TextWriter log,
        GrimForestPolicy policy,
        GrimForestEnergyLedger energyLedger,
        GrimForestBossHoldLedger holdLedger,
        DailyObservation initial,
        DateTimeOffset now)
    {
        static string Arg(long value) => value.ToString(CultureInfo.InvariantCulture);
        static string BoolWord(bool value) => value ? "true" : "false";

        var model = initial.Model;
        // Evaluates a one-unit dispatch at the current time to report whether it would be allowed,
        // why not, and today's spend.
        var energy = energyLedger.EvaluateDispatch(model.DistortedEnergy, 1, now);
        var holdState = holdLedger.Read();
        // Difficulty comes from the map view first, then from an available team dialog; with
        // neither the line shows "-".
        var diff = ResolveSingleMapDifficulty(initial.MapView) ?? (initial.TeamDialog is { Available: true } ? initial.TeamDialog.DifficultyId : default(int?));
        // bossHeld is true only when some boss entry is held for today's day number as computed by
        // the energy ledger.
        log.WriteLine($"grim-forest: status=inspect action=none code=GRIM_FOREST_INSPECT account={Arg(initial.AccountId)} "
            + $"difficulty={diff?.ToString(CultureInfo.InvariantCulture) ?? "-"} slot={initial.TeamDialog?.ForestSlotId?.ToString(CultureInfo.InvariantCulture) ?? "-"} "
            + $"rotation={model.RotationRevision} energy={model.DistortedEnergy?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} "
            + $"spentToday={energy.SpentToday}/{30} "
            + $"enabled={BoolWord(policy.Enabled)} bossHeld={holdState.Bosses.Any(b => b.Held && b.Day == GrimForestEnergyLedger.DayNumber(now)).ToString().ToLowerInvariant()}");
        log.WriteLine($"  energyAllowed={BoolWord(energy.Allowed)} energyCause={energy.Cause ?? "none"}");
        log.WriteLine($"  gates: crowns={initial.Gates.GrimCrownsObserved?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} leshunDefeated={initial.Gates.LeshunDefeated?.ToString() ?? "unknown"}");
        log.WriteLine($"  visibleContexts={string.Join(',', initial.VisibleContexts)}");
        // Vendor data is serialized as JSON when present; otherwise its cause is printed, and with
        // neither nothing is written.
        if (initial.Vendor is not null)
        {
            log.WriteLine($"  vendor={JsonSerializer.Serialize(initial.Vendor)}");
        }
        else if (initial.VendorCause is { } vendorCause)
        {
            log.WriteLine($"  vendorUnavailable={vendorCause}");
        }
        return 0;
    }

    /// <summary>
    /// Returns either a parsed policy with a null cause or a null policy with a coded cause.
    /// </summary>
    private static (GrimForestPolicy? Policy, string? Cause) LoadPolicy(string? policyDirectory, long accountId)
    {
        if (string.IsNullOrWhiteSpace(policyDirectory))
        {
            return (null, $"GRIM_FOREST_POLICY_MISSING: Grim Forest policy directory was not supplied for account {accountId}.");
        }

        // The file is named by account id, so directory "p" and account 42 read p/42.policy.json.
        var path = Path.Combine(policyDirectory, $"{accountId}.policy.json");
        if (!File.Exists(path))
        {
            return (null, $"GRIM_FOREST_POLICY_MISSING: no saved Grim Forest policy for account {accountId} under {policyDirectory}; save it in Areas first.");
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return (GrimForestPolicy.Parse(document.RootElement), null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException or UnauthorizedAccessException)
        {
            return (null, $"GRIM_FOREST_POLICY_INVALID: saved Grim Forest policy for account {accountId} is unreadable or invalid ({ex.Message}).");
        }
    }

    /// <summary>
    /// Picks the roaming boss hero id for a slot from the slot entry and the difficulty's boss
    /// list, or null when they are ambiguous or disagree.
    /// </summary>
    private static int? ResolveRoamingBossHeroBaseTypeId(GrimForestDifficulty? modelDiff, GrimForestSlot? modelSlot, int slotId)
    {
        var slotBoss = modelSlot?.RoamingBossHeroBaseTypeId;
        int? difficultyBoss = null;
        var matches = modelDiff?.RoamingBosses?.Where(b => b.SlotId == slotId).ToArray();
        // More than one difficulty entry for the same slot is ambiguous, so no id is returned.
        if (matches is { Length: > 1 })
        {
            return null;
        }
        if (matches is { Length: 1 })
        {
            difficultyBoss = matches[0].HeroBaseTypeId;
        }
        // Both sources present but different gives null; for example slot 7 and difficulty 9
        // yields null, while 7 and 7 yields 7.
        if (slotBoss is { } expectedSlot && difficultyBoss is { } expectedDifficulty && expectedSlot != expectedDifficulty)
        {
            return null;
        }
        var expected = slotBoss ?? difficultyBoss;
        // Whichever source is present is used, and only positive ids count, so 0 or a missing
        // value gives null.
        return expected is > 0 ? expected : null;
    }

}
