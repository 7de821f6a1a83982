/*
 * Runs single Grim Forest daily actions for the command-line engine: a Vendor visit, a trait card
 * level-up, closing a Chest View, and choosing map work on an open map view. Each executor starts
 * from an initial DailyObservation and acts through the DailySeams callbacks: observe, submit,
 * delay and cancelled. After a submit it re-observes a bounded number of times. Most paths end in
 * one EmitTerminal line that gives the exit code (0 complete, 1 uncertain after a submit whose
 * effect was not seen, 3 held or refused), the action and the cause. Vendor runs share a persisted
 * session that is locked and saved around submits. Map decisions consult the energy and boss-hold
 * ledgers and hand off to collectible, open-team, footprint-reveal or difficulty-fallback paths.
 */
#nullable enable

using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>
    /// Maps a Vendor step number to its action name: 0 entry, 1 detail, 2 purchase, and every other
    /// value, including 3 and negatives, exit. These match the step numbers that ExecuteVendor
    /// passes to SubmitVendor.
    /// </summary>
    private static string VendorSubmitAction(int step) => step switch
    {
        0 => "vendor-entry",
        1 => "vendor-detail",
        2 => "vendor-purchase",
        _ => "vendor-exit"
    };

    /// <summary>
    /// A Vendor visit goes through at most three submits. If nothing is eligible it exits and
    /// records the visit. Otherwise it opens the selected offer's detail with step 1, unless a
    /// confirmation is already showing, and then hands off to GrimForestVendor.Purchase.
    /// </summary>
    private static int ExecuteVendor(Arguments args, DailySeams seams, TextWriter log, GrimForestPolicy policy,
        DailyObservation initial, int spent)
    {
        // ReadVendor converts any observation to a Vendor sample. ObserveVendor takes a fresh read
        // and is the observer that Purchase polls.
        GrimForestVendor.Sample? ReadVendor(DailyObservation? observation) => ToVendorSample(observation);

        GrimForestVendor.Sample? ObserveVendor() => ReadVendor(seams.Observe());

        // When submitAction is given, the seam's failure text for that action is merged into the
        // cause. Rotation revision and energy always come from the initial observation, never a
        // later read, and difficulty, slot and energy-after stay null.
        int Emit(int exitCode, string status, string action, string cause, string? submitAction) =>
            EmitTerminal(log, exitCode, status, action,
                submitAction is null ? cause : WithSubmitFailure(cause, seams.SubmitFailure?.Invoke(submitAction)),
                args.AccountId, difficulty: null, slot: null, initial.Model?.RotationRevision,
                initial.Model?.DistortedEnergy, distortedEnergyAfter: null, spentToday: spent);

        var sample = ReadVendor(initial);
        // An unreadable offer list or an early cancel holds with code 3 before any submit, and the
        // session is not loaded.
        if (sample?.Vendor.Offers is not { } offers || seams.Cancelled())
            return Emit(3, "held", "vendor", "GRIM_FOREST_VENDOR_UNREADABLE: Vendor state is unavailable.", null);
        var session = GetVendorSession(args, initial);
        var holds = session.Holds;
        // Selection, exit bookkeeping and purchase all run while holding the lock on the shared
        // holds object, so any other code that locks the same object cannot read or change holds
        // in between.
        lock (holds)
        {
            // The choice uses the sample's difficulty, offers and balances, the holds recorded for
            // this sample, and the gold and coins policy switches.
            var target = GrimForestVendor.Select(sample.DifficultyId, offers, sample.Balances, holds.Read(sample),
                policy.VendorGoldEnabled, policy.VendorCoinsEnabled);
            // A visible chest or curio confirmation means the detail step has already happened, so
            // step 1 is skipped below.
            var confirming = sample.Vendor.Chest is not null || sample.Vendor.Curio is not null;
            // With a confirmation open but nothing eligible, no exit is submitted. The run holds
            // instead.
            if (target is null && confirming)
            {
                return Emit(3, "held", "vendor",
                    "GRIM_FOREST_VENDOR_CONFIRMATION_HELD: The visible confirmation has no eligible offer.", null);
            }
            if (target is null)
            {
                // Nothing affordable or eligible remains: leave the Vendor and
                // remember this visit's balances for the difficulty.
                if (seams.SubmitVendor(sample, 3, null) == GrimForestVendor.Submission.Refused)
                {
                    // A refused exit submit holds (code 3) and adds the vendor-exit failure text.
                    // The session stays untouched.
                    return Emit(3, "held", "vendor", "GRIM_FOREST_VENDOR_EXIT_REFUSED: The Vendor could not be closed.",
                        "vendor-exit");
                }
                // Up to six reads with at most five delays between them, and no delay after the
                // last read. Cancellation ends the loop early and falls through to the uncertain
                // result.
                for (var attempt = 0; attempt < 6 && !seams.Cancelled(); attempt++)
                {
                    var exited = ReadVendor(seams.Observe());
                    // The exit counts only on the same process and rotation, with the HUD visible
                    // and no offer list.
                    if (exited is not null && exited.ProcessStartTicks == sample.ProcessStartTicks
                        && exited.Rotation == sample.Rotation
                        && exited.Vendor is { HudVisible: true, Offers: null })
                    {
                        // Two currency ids come from the difficulty. Difficulty 1 reads balances
                        // 10101 and 10102, difficulty 2 reads 10201 and 10202. A missing balance
                        // is stored as 0.
                        var currency = 10001 + 100 * sample.DifficultyId;
                        // The visit entry replaces any earlier one for this difficulty. It stores
                        // rotation, the two balances, then the coins and gold switches, in that
                        // order.
                        session.Visits[sample.DifficultyId] = (sample.Rotation,
                            sample.Balances.GetValueOrDefault(currency), sample.Balances.GetValueOrDefault(currency + 1),
                            policy.VendorCoinsEnabled, policy.VendorGoldEnabled);
                        // The session is saved before the completion is emitted, so a recorded
                        // exit always precedes the success line.
                        SaveVendorSession(args, session);
                        return Emit(0, "complete", "vendor-exit",
                            "GRIM_FOREST_VENDOR_EXIT: No eligible affordable offer remains.", null);
                    }
                    if (attempt < 5)
                        seams.Delay();
                }
                // The exit went out but was never seen within the attempts, or the run was
                // cancelled, so the result is code 1 with the exit failure text.
                return Emit(1, "uncertain", "vendor-exit",
                    "GRIM_FOREST_VENDOR_EXIT_UNCERTAIN: Vendor exit was not observed.", "vendor-exit");
            }
            if (!confirming)
            {
                // Step 1 asks to open the chosen offer. A refusal holds with the detail failure
                // text.
                if (seams.SubmitVendor(sample, 1, target) == GrimForestVendor.Submission.Refused)
                {
                    return Emit(3, "held", "vendor",
                        "GRIM_FOREST_VENDOR_DETAIL_REFUSED: The helper declined to open the selected offer.",
                        "vendor-detail");
                }
                // Same bounded polling as the exit loop: six reads, five delays.
                for (var attempt = 0; attempt < 6 && !seams.Cancelled(); attempt++)
                {
                    var detail = ReadVendor(seams.Observe());
                    // Unlike the exit check, this match also requires the same difficulty, and
                    // success means a chest or curio confirmation became visible.
                    if (detail is not null && detail.ProcessStartTicks == sample.ProcessStartTicks
                        && detail.Rotation == sample.Rotation && detail.DifficultyId == sample.DifficultyId
                        && (detail.Vendor.Chest is not null || detail.Vendor.Curio is not null))
                    {
                        // The confirmation read replaces the sample, so Purchase starts from the
                        // state showing the confirmation.
                        sample = detail;
                        confirming = true;
                        break;
                    }
                    if (attempt < 5)
                        seams.Delay();
                }
                // Still not confirming means all attempts ran out or a cancel came first, so the
                // result is uncertain.
                if (!confirming)
                {
                    return Emit(1, "uncertain", "vendor",
                        "GRIM_FOREST_VENDOR_DETAIL_UNCERTAIN: The selected confirmation was not observed.",
                        "vendor-detail");
                }
            }
            // The purchase submit ignores its second argument and always sends step 2 for the
            // original target. The hold set before it is saved before the submit goes out.
            var outcome = GrimForestVendor.Purchase(sample, holds, ObserveVendor,
                (current, _) =>
                {
                    // This save runs inside the submit callback, so it happens once per purchase
                    // submit that Purchase makes.
                    SaveVendorSession(args, session);
                    return seams.SubmitVendor(current, 2, target);
                },
                seams.Cancelled, seams.Delay, policy.VendorGoldEnabled, policy.VendorCoinsEnabled);
            // A save after Purchase returns persists the session as it stands, whatever the
            // outcome.
            SaveVendorSession(args, session);
            if (outcome == GrimForestVendor.PurchaseOutcome.Purchased)
                seams.ConfirmRewardGear?.Invoke();
            // An offer with item type 0 reports vendor-curio-purchase, any other type
            // vendor-purchase. Outcomes other than Purchased or Uncertain hold with code 3.
            return outcome switch
            {
                GrimForestVendor.PurchaseOutcome.Purchased => Emit(0, "complete",
                    target.ItemType == 0 ? "vendor-curio-purchase" : "vendor-purchase",
                    $"GRIM_FOREST_VENDOR_PURCHASED: Offer {target.ItemId} settled.", null),
                GrimForestVendor.PurchaseOutcome.Uncertain => Emit(1, "uncertain", "vendor-purchase",
                    $"GRIM_FOREST_VENDOR_PURCHASE_UNCERTAIN: Offer {target.ItemId} held pending readback.",
                    "vendor-purchase"),
                _ => Emit(3, "held", "vendor",
                    "GRIM_FOREST_VENDOR_PURCHASE_REFUSED: The purchase preconditions were not met.", "vendor-purchase")
            };
        }
    }

    /// <summary>
    /// Resolves the difficulty, waits for a coherent card or level-up read, and runs the trait card
    /// flow through the trait-card seam. The out flag reports whether a readiness window expired
    /// during either wait.
    /// </summary>
    private static int ExecuteTraitCard(Arguments args, DailySeams seams, TextWriter log, DailyObservation initial, GrimForestEnergyLedger.State energyState, out bool deferBastionReturn)
    {
        // The difficulty comes from the cards overlay first. Failing that, it comes from the
        // single map difficulty, but only while a selection is visible. Otherwise it is null.
        var selecting = SelectionIsVisible(initial);
        var difficulty = initial.Cards?.OverlayDifficultyId
            ?? (selecting ? ResolveSingleMapDifficulty(initial.MapView) : null);
        // Level starts from the initial level-up read.
        var level = LevelUp(initial)?.Level;
        var readinessExpired = false;
        GrimForestTraitCards.Observation? openedSelection = null;
        // The level-up surface is the adjacent action state: rendered
        // selection precedes field-state reading, and an opened card
        // selection is a state where the trait action is next.
        var observation = selecting && difficulty is 1 or 2
            ? ObserveCardReadiness(initial, seams, log, difficulty!.Value, () => readinessExpired = true)
            : ObserveFieldLevelUp(initial, seams, log, () => readinessExpired = true);
        // Card readiness is only observed while a selection is visible on difficulty 1 or 2.
        // Otherwise the field level-up is read. Either wait flips readinessExpired on timeout. The
        // observed level wins when present; otherwise the initial level stands.
        level = observation?.Level ?? level;
        // Holds the last card handed to the submit callback. The Applied cause reports it.
        int? submittedCard = null;
        var outcome = observation is null
            ? GrimForestTraitCards.Outcome.Refused
            : GrimForestTraitCards.Run(observation,
                () => Observe(seams, initial.ProcessStartTicks),
                (candidate, card) =>
                {
                    // Candidate and card are recorded before the submit, so they are set even when
                    // the submit fails. A missing trait-card seam counts as a failed submission.
                    openedSelection = candidate;
                    submittedCard = card;
                    return seams.SubmitTraitCard is null
                        ? GrimForestTraitCards.Submission.Failed
                        : seams.SubmitTraitCard(candidate, card);
                },
                seams.Cancelled, seams.Delay);
        // Unattended runs get a second pass only when the first pass just opened the selection.
        // The second outcome replaces the first.
        if (args.Unattended && outcome == GrimForestTraitCards.Outcome.SelectionOpened && openedSelection is not null)
        {
            // A null re-read falls back to the candidate captured by the first run's submit.
            var opened = Observe(seams, initial.ProcessStartTicks) ?? openedSelection;
            log.WriteLine($"GRIM_FOREST_LEVEL_UP_CLOSED: The trait card selection opened.");
            selecting = true;
            outcome = GrimForestTraitCards.Run(opened,
                () => Observe(seams, initial.ProcessStartTicks),
                (candidate, card) =>
                {
                    openedSelection = candidate;
                    submittedCard = card;
                    return seams.SubmitTraitCard is null
                        ? GrimForestTraitCards.Submission.Failed
                        : seams.SubmitTraitCard(candidate, card);
                },
                seams.Cancelled, seams.Delay);
        }
        // The flag reflects a readiness timeout even when a later outcome succeeded.
        deferBastionReturn = readinessExpired;
        // Readiness expiry only picks the cause when no other outcome matched. A refusal otherwise
        // uses the overlay's own cause when it has one, else the fixed precondition text.
        var (exitCode, status, cause) = outcome switch
        {
            GrimForestTraitCards.Outcome.SelectionOpened => (0, "complete", "GRIM_FOREST_LEVEL_UP_CLOSED: The trait card selection opened."),
            GrimForestTraitCards.Outcome.Applied => (0, "complete", $"GRIM_FOREST_TRAIT_CARD_APPLIED: Card {submittedCard} applied at squad level {observation!.Level}."),
            GrimForestTraitCards.Outcome.Uncertain => (1, "uncertain", "GRIM_FOREST_TRAIT_CARD_READBACK_BOUNDED: The level-up action did not reconcile within the readback window."),
            _ when readinessExpired => (3, "refused", "GRIM_FOREST_TRAIT_CARD_SELECTION_NOT_READY: " +
                "The visible selection did not produce a coherent card read within the preflight window."),
            _ => (3, "refused", initial.Cards?.Cause ?? "GRIM_FOREST_TRAIT_CARD_PRECONDITION: " +
                "The Trait Card action preconditions were not met.")
        };
        // Submit-failure text is merged only into non-zero exits. Difficulty may be null here.
        return EmitTerminal(log, exitCode, status, "trait-card",
            exitCode == 0 ? cause : WithSubmitFailure(cause, seams.SubmitFailure?.Invoke("trait-card")), args.AccountId, difficulty,
            slot: null, initial.Model?.RotationRevision, initial.Model?.DistortedEnergy,
            distortedEnergyAfter: null, spentToday: energyState.SpentToday);
    }

    /// <summary>
    /// Opens the channel if a seam is given, then runs the close with bounded status reads and maps
    /// its state to an exit code.
    /// </summary>
    private static int ExecuteChestClose(Arguments args, DailySeams seams, TextWriter log, DailyObservation initial, GrimForestEnergyLedger.State energyState)
    {
        // Only these four exception types become a refusal; any other exception propagates. A
        // message that already carries a code prefix is passed through unchanged.
        try { seams.OpenChannel?.Invoke(); }
        catch (Exception e) when (e is ChannelException or IOException or System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            return EmitTerminal(log, 3, "refused", "chest-close",
                HasCodePrefix(e.Message) ? e.Message : $"GRIM_FOREST_CHANNEL_REFUSED: {e.Message}", args.AccountId,
                difficulty: null, slot: null, initial.Model?.RotationRevision, initial.Model?.DistortedEnergy,
                distortedEnergyAfter: null, spentToday: energyState.SpentToday);
        }
        // Post-submit status reads are bounded observations of the game's
        // own open Chest View.
        var result = GrimForestChestClose.Run(
            new GrimForestChestClose.Request(args.AccountId, initial.ProcessStartTicks),
            () => ToChestObservation(seams.Observe()), seams.SubmitChestClose, seams.Cancelled, seams.Delay);
        // Any state other than the three named ones, including null, maps to code 1 uncertain.
        var (exitCode, status) = result.State switch
        {
            "complete" => (0, "complete"),
            // Rendered new-round map: the old round's close reconciled by the
            // game's own replacement. The daily pass re-observes and
            // re-decides on the new-round map with fresh preconditions.
            "replacement" => (0, "complete"),
            "refused" => (3, "refused"),
            _ => (1, "uncertain")
        };
        // Rotation revision and energy before and after come from the close result, not from the
        // initial observation.
        return EmitTerminal(log, exitCode, status, "chest-close",
            exitCode == 0 ? result.Cause : WithSubmitFailure(result.Cause, seams.SubmitFailure?.Invoke("chest-close")),
            args.AccountId, difficulty: null, slot: null, result.RotationRevision,
            result.EnergyBefore, result.EnergyAfter, energyState.SpentToday);
    }

    /// <summary>
    /// Decides the next map action on the open view. It resolves the single displayed difficulty,
    /// builds candidates from opened tiles on that difficulty, asks the selector for a tier, and
    /// executes it. Failing that, it tries the unattended difficulty fallback or reports a hold or
    /// refusal.
    /// </summary>
    private static int HandleOpenMapView(Arguments args, DailySeams seams, TextWriter log, GrimForestPolicy policy,
        GrimForestEnergyLedger energyLedger, GrimForestBossHoldLedger holdLedger,
        DailyObservation initial, DateTimeOffset now)
    {
        // Requires initial.Model to be set; the null-forgiving operator performs no check.
        var observation = initial.Model!;
        // This energy snapshot supplies spent-today for every terminal here except the collectible
        // path, which rereads after updating the ledger.
        var energy = energyLedger.Read();
        // MapView alone never reports the active difficulty, so the decision
        // resolves the single displayed difficulty element. An ambiguous or
        // missing single element refuses here with no battle input.
        if (initial.MapView is null)
        {
            return EmitTerminal(log, 3, "refused", "none",
                initial.MapViewCause ?? "GRIM_FOREST_MAP_VIEW_UNAVAILABLE: no displayed Grim Forest map view.",
                args.AccountId, difficulty: null, slot: null, observation.RotationRevision, observation.DistortedEnergy,
                distortedEnergyAfter: null, spentToday: energy.SpentToday);
        }
        // Only difficulty 1 or 2 proceeds. A null or any other value refuses.
        var activeDiff = ResolveSingleMapDifficulty(initial.MapView);
        if (activeDiff is not (1 or 2))
        {
            // Zero difficulty tiles or an unrecognized element are never a
            // dispatch target — fixed cause, no battle input.
            return EmitTerminal(log, 3, "refused", "none",
                "GRIM_FOREST_ACTIVE_DIFFICULTY_AMBIGUOUS: the open map view did not publish a single difficulty.",
                args.AccountId, difficulty: null, slot: null, observation.RotationRevision, observation.DistortedEnergy,
                distortedEnergyAfter: null, spentToday: energy.SpentToday);
        }
        // With no readable progress, the fallback is tried only when unattended, the active
        // difficulty is the preferred one, and the ledger allows a one-energy dispatch now. If the
        // fallback returns null, the run refuses.
        var difficultyObs = observation.Difficulties.FirstOrDefault(d => d.DifficultyId == activeDiff.Value);
        if (difficultyObs?.Progress is not { } progress)
        {
            if (args.Unattended
                && activeDiff == policy.PreferredDifficulty
                && energyLedger.EvaluateDispatch(observation.DistortedEnergy, 1, now).Allowed)
            {
                var switched = TryDifficultyFallback(args, seams, log, policy, holdLedger, initial, now,
                    $"Progress is unreadable on {GrimForestNavigationReader.DifficultyName(activeDiff.Value)}.");
                if (switched is not null)
                    return switched.Value;
            }
            return EmitTerminal(log, 3, "refused", "none",
                "GRIM_FOREST_PROGRESS_UNKNOWN: the active difficulty's progress dictionary is unavailable.",
                args.AccountId, activeDiff.Value, slot: null, observation.RotationRevision,
                observation.DistortedEnergy, distortedEnergyAfter: null, spentToday: energy.SpentToday);
        }
        // Later slots or progress entries with the same id overwrite earlier ones.
        var slots = new Dictionary<int, GrimForestSlot>();
        foreach (var slot in difficultyObs.Slots)
            slots[slot.SlotId] = slot;
        var byProgress = new Dictionary<int, GrimForestSlotProgress>();
        foreach (var item in progress)
            byProgress[item.SlotId] = item;
        // Each slot keeps its first tile. Any repeat of that slot goes into duplicate, and that
        // slot is then excluded from candidates.
        var tiles = new Dictionary<int, GrimForestMapTile>();
        var duplicate = new HashSet<int>();
        foreach (var tile in initial.MapView.Tiles.Where(t => t.Difficulty == activeDiff.Value))
        {
            if (!tiles.TryAdd(tile.Slot, tile))
                duplicate.Add(tile.Slot);
        }
        var candidates = new List<GrimForestMapCandidate>();
        // Opened tiles are taken in ascending slot order, so the candidate list is ordered by
        // slot.
        var openTiles = initial.MapView.Tiles.Where(t => t.Difficulty == activeDiff.Value && t.StateName == "Opened")
            .OrderBy(t => t.Slot);
        foreach (var tile in openTiles)
        {
            // A null completion result is treated as not completed. A tile without a slot record
            // is skipped.
            if (difficultyObs.CompletedFor(tile.Slot) == true) continue;
            if (!slots.TryGetValue(tile.Slot, out var slot)) continue;
            if (duplicate.Contains(tile.Slot)) continue;
            byProgress.TryGetValue(tile.Slot, out var tileProgress);
            // tileProgress is null when the slot has no progress entry.
            var (family, zone, target) = ClassifyOpenMapTile(activeDiff.Value, difficultyObs, slot, tileProgress, tile);
            var eligibility = GrimForestGateEvaluator.EvaluateDispatch(
                policy, family, zone, initial.Gates, energyLedger,
                observation.DistortedEnergy, holdLedger, target, now);
            // Because of this skip, in unattended runs every standard-battle candidate has
            // IsFrontierExpanding set to true.
            if (args.Unattended && family == GrimForestEncounterFamily.StandardBattle
                && !GrimForestMapSelector.IsFrontierExpandingFootprint(slot, difficultyObs, tiles))
            {
                // Unattended passes keep to the Footprint frontier: a standard
                // battle that does not expand it is skipped.
                continue;
            }
            candidates.Add(new GrimForestMapCandidate(
                tile.Difficulty, tile.Slot, tile.KindValue, family, zone, target, eligibility,
                IsFrontierExpanding: family == GrimForestEncounterFamily.StandardBattle
                    && GrimForestMapSelector.IsFrontierExpandingFootprint(slot, difficultyObs, tiles),
                OpenTeamUncertainHeld: holdLedger.IsActionUncertainHeld(tile.Difficulty, tile.Slot, OpenTeamAction),
                CollectUncertainHeld: holdLedger.IsActionUncertainHeld(tile.Difficulty, tile.Slot, CollectAction),
                RevealedElementTypeId: tileProgress?.RevealedElementTypeId));
        }
        // Formatted collection is possible only when the collectible seam is present.
        var canFormattedCollect = seams.ExecuteCollectible is not null;
        Dictionary<int, int>? crownRouteTier = null;
        // Crown routing applies only when the policy asks for it and the crown count is unknown or
        // below 3. It also requires unique slot ids: equal counts mean the slot dictionary lost no
        // entry to a repeated id.
        if (policy.PrioritizeGrimCrowns
            && (!initial.Gates.GrimCrownsObserved.HasValue || initial.Gates.GrimCrownsObserved.Value < 3)
            && slots.Count == difficultyObs.Slots.Count)
        {
            crownRouteTier = CrownRouteDistances(difficultyObs, byProgress, tiles, duplicate, candidates, policy,
                initial.Gates, holdLedger.Read(), now, canFormattedCollect);
        }
        var selection = GrimForestMapSelector.SelectNext(candidates, policy, initial.Gates, canFormattedCollect,
            crownRouteTier);
        // When the collectible seam is absent, this tier falls through to the checks below.
        if (selection.Tier == GrimForestMapSelectionTier.FormattedCollect && selection.Selected is { } collectible)
        {
            if (seams.ExecuteCollectible is { } collect)
            {
                var request = new CollectibleRequest(args.AccountId, initial.ProcessStartTicks,
                    collectible.DifficultyId, collectible.SlotId, collectible.MapElementType, collectible.Family,
                    observation.RotationRevision);
                var result = collect(initial, request);
                // An uncertain collect is recorded as an unconfirmed transition under the collect
                // action, with the result's cause.
                if (result.Status == "uncertain")
                {
                    holdLedger.RecordOutcome(collectible.Target, collectible.Family,
                        GrimForestBattleOutcome.UnconfirmedTransition, CollectAction, now, cause: result.Cause);
                }
                // A confirmed drop of one energy is debited to the ledger;
                // otherwise the ledger observes the latest known energy.
                if (result.Status == "complete" && observation.DistortedEnergy is { } beforeEnergy
                    && result.EnergyAfter is { } observedAfter && observedAfter < beforeEnergy && beforeEnergy - observedAfter <= 1)
                    energyLedger.RecordObservedBattleSpend(collectible.DifficultyId, collectible.SlotId, beforeEnergy,
                        observedAfter, 1, now);
                else
                    energyLedger.Observe(result.EnergyAfter ?? observation.DistortedEnergy, now);
                // Spent-today is reread after the ledger update. With 5 energy before and 4 after,
                // one unit is debited. From 5 to 3, or no drop at all, the ledger only observes
                // the after value.
                return EmitTerminal(log, result.ExitCode, result.Status, CollectAction, result.Cause, args.AccountId,
                    collectible.DifficultyId, collectible.SlotId, observation.RotationRevision,
                    observation.DistortedEnergy, result.EnergyAfter, spentToday: energyLedger.Read().SpentToday);
            }
        }
        if (selection.Tier == GrimForestMapSelectionTier.OpenTeam && selection.Selected is { } open)
        {
            // The tile lookup cannot be ambiguous, because slots with duplicate tiles never became
            // candidates.
            return ExecuteOpenTeam(args, seams, log, energyLedger, holdLedger, initial, tiles[open.SlotId],
                open.Family, open.Target, now);
        }
        if (selection.Tier == GrimForestMapSelectionTier.FootprintReveal && selection.Selected is { } reveal)
        {
            return ExecuteFootprintReveal(args, seams, log, energyLedger, holdLedger, initial,
                reveal.DifficultyId, reveal.SlotId, reveal.Target, now);
        }
        // No active-difficulty candidate (e.g. regulars exhausted, only
        // bosses remain) is an unattended fallback trigger too — the
        // ineligible current boss stays cooling/held rather than being
        // submitted.
        if (args.Unattended && activeDiff == policy.PreferredDifficulty)
        {
            // This also triggers after a formatted-collect selection that had no seam. A null
            // return continues to the hold and refusal reporting below.
            var switched = TryDifficultyFallback(args, seams, log, policy, holdLedger, initial, now,
                $"{GrimForestNavigationReader.DifficultyName(activeDiff.Value)} has no eligible map work.");
            if (switched is not null)
                return switched.Value;
        }
        // An open-team action held for an uncertain outcome is reported as held before any blocked
        // candidate.
        if (selection.HeldOpenTeam is { } held)
        {
            return EmitTerminal(log, 3, "held", OpenTeamAction,
                "GRIM_FOREST_UNCERTAIN_TARGET_HOLD: affected open-team action/target is held pending outcome reconciliation.",
                args.AccountId, held.DifficultyId, held.SlotId, observation.RotationRevision, observation.DistortedEnergy,
                spentToday: energy.SpentToday);
        }
        // Reconcile, boss-cooling and unresolved-footprint decisions report held. Every other
        // decision reports refused. The boss flag comes from the hold ledger for the blocked
        // target.
        if (selection.TopBlocked is { } blocked)
        {
            var status = blocked.Eligibility.Decision switch
            {
                GrimForestActionDecision.ReconcileHeld => "held",
                GrimForestActionDecision.BossCoolingHold => "held",
                GrimForestActionDecision.FootprintNotResolved => "held",
                _ => "refused"
            };
            return EmitTerminal(log, 3, status, "none", blocked.Eligibility.Cause, args.AccountId,
                activeDiff.Value, blocked.SlotId, observation.RotationRevision, observation.DistortedEnergy,
                spentToday: energy.SpentToday,
                bossHeld: holdLedger.IsBossHeld(activeDiff.Value, blocked.Target.BossKey, now));
        }
        // Reached when no candidate was selected, held or blocked, and no fallback took over.
        return EmitTerminal(log, 3, "refused", "none",
            "GRIM_FOREST_NO_ELIGIBLE_ACTION: no eligible reachable Grim Forest tile is open.",
            args.AccountId, activeDiff.Value, slot: null, observation.RotationRevision, observation.DistortedEnergy,
            spentToday: energy.SpentToday);
    }
}
