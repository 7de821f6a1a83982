using System.Collections.Concurrent;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    /// <summary>Contexts of a battle in progress; the finish dialog is not one of them.</summary>
    private static readonly IReadOnlySet<string> ActiveBattleContexts = new HashSet<string>(StringComparer.Ordinal)
    {
        "BattleLoadingDialogContext", "ClientBattleViewContext", "BattleHUDContext", "BattleViewContext",
    };

    /// <summary>The base-world, map, roster and idle contexts plus the result popup, which never block.</summary>
    private static readonly IReadOnlySet<string> AllowedBaseContexts = new HashSet<string>(StringComparer.Ordinal)
    {
        "FoggyForestMapContext", "FoggyForestHUDContext", "BlockingViewContext",
        "VillageContext", "VillageHUDContext",
        "HeroesSelectionFoggyForestDialogContext", "BattleFinishFoggyForestDialogContext",
    };

    private static readonly ConcurrentDictionary<(string BotSession, long ProcessStartTicks), VendorSession> VendorSessions = new();

    /// <summary>
    /// Runs a reader's digest-only Read for a build outside the catalogue and returns the cause it
    /// refuses with.
    /// </summary>
    private static string Unsupported<T>(Func<T> read)
    {
        try
        {
            read();
        }
        catch (Exception e) when (IsReadError(e))
        {
            return e.Message;
        }
        return "GRIM_FOREST_BUILD_UNSUPPORTED: the game build is not admitted for Grim Forest.";
    }

    /// <summary>The level-up overlay and its card selection.</summary>
    internal static bool IsTraitOverlay(string context)
        => ClassifyChoiceContext(context) == GrimForestPopupFamily.LevelUp;

    private static bool SelectionIsVisible(DailyObservation observation)
        => observation.VisibleContexts.Contains("FoggyForestLevelUpCardSelectionOverlayContext", StringComparer.Ordinal);

    /// <summary>
    /// The difficulty of the displayed map: null when no map is read or its tiles show zero or
    /// several difficulties.
    /// </summary>
    internal static int? ResolveSingleMapDifficulty(GrimForestMapViewObservation? map)
    {
        var difficulties = map?.Tiles.Select(tile => tile.Difficulty).Distinct().ToArray();
        return difficulties is [var single] ? single : null;
    }

    /// <summary>A slot holds a durable draw when its progress row shows rolled heroes or the bonus hero.</summary>
    private static bool HasDurableDraw(GrimForestObservation? model, int? difficultyId, int? slotId)
        => model?.Difficulties.FirstOrDefault(d => d.DifficultyId == difficultyId)?
            .Progress?.FirstOrDefault(p => p.SlotId == slotId)
            is { RolledHeroCount: > 0 } or { BonusRolledHeroPresent: true };

    private static GrimForestChestClose.Observation ToChestObservation(DailyObservation obs)
    {
        var model = obs.Model;
        var chest = obs.ChestPopup;
        // Without a coherent snapshot or a chest read, the sample carries only its cause.
        if (!obs.SnapshotAvailable || model is null || chest is null)
            return new GrimForestChestClose.Observation(obs.AccountId, obs.ProcessStartTicks,
                model?.RotationRevision ?? 0, model?.DistortedEnergy, 0, 0, obs.VisibleContexts, null, null, null,
                obs.SnapshotAvailable && model is not null
                    ? obs.ChestPopupCause ?? "GRIM_FOREST_CHEST_POPUP_UNREADABLE: the chest overlay was not read."
                    : obs.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE: no coherent fresh read.");
        return new GrimForestChestClose.Observation(obs.AccountId, obs.ProcessStartTicks, model.RotationRevision,
            model.DistortedEnergy, chest.MapViewCount, chest.PopupCount, chest.VisibleContexts, chest.RewardType,
            chest.PrizeCount, chest.Closing, chest.UnreadableCause);
    }

    /// <summary>
    /// Joins the model with the displayed map as the footprint command does. Once submitted, the
    /// observation targets the requested difficulty and slot rather than the active difficulty.
    /// </summary>
    private static GrimForestFootprint.Observation ToFootprintObservation(
        DailyObservation obs, int difficultyId, int slotId, bool submitted)
    {
        if (!obs.SnapshotAvailable || obs.Model is not { } model)
            return new GrimForestFootprint.Observation(obs.AccountId, obs.ProcessStartTicks, 0, null, null, null, false,
                obs.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE: no coherent fresh read.",
                Array.Empty<GrimForestFootprint.Tile>());
        var view = obs.MapView;
        var join = GrimForestPreflight.Join(model, view, obs.MapViewCause);
        if (submitted)
        {
            var targetModel = model.Difficulties.FirstOrDefault(d => d.DifficultyId == difficultyId);
            var target = view?.Tiles.FirstOrDefault(t => t.Difficulty == difficultyId && t.Slot == slotId);
            var tiles = new List<GrimForestFootprint.Tile>
            {
                target is null
                    ? GrimForestFootprintCli.ModelTile(difficultyId, slotId, targetModel)
                    : GrimForestFootprintCli.ViewTile(target, targetModel)
            };
            if (view is not null)
                tiles.AddRange(view.Tiles.Where(t => t.Difficulty == difficultyId && t.Slot != slotId)
                    .Select(t => GrimForestFootprintCli.ViewTile(t, targetModel)));
            return new GrimForestFootprint.Observation(model.AccountId, obs.ProcessStartTicks, model.RotationRevision,
                model.ProgressRevision, model.DistortedEnergy, difficultyId, true, null, tiles);
        }
        if (!join.Available)
            return new GrimForestFootprint.Observation(model.AccountId, obs.ProcessStartTicks, model.RotationRevision,
                model.ProgressRevision, model.DistortedEnergy, join.ActiveDifficultyId, false,
                join.Cause ?? obs.MapViewCause ?? "GRIM_FOREST_MAP_VIEW_UNAVAILABLE",
                Array.Empty<GrimForestFootprint.Tile>());
        var activeModel = model.Difficulties.FirstOrDefault(d => d.DifficultyId == join.ActiveDifficultyId);
        return new GrimForestFootprint.Observation(model.AccountId, obs.ProcessStartTicks, model.RotationRevision,
            model.ProgressRevision, model.DistortedEnergy, join.ActiveDifficultyId, true, null,
            view!.Tiles.Select(t => GrimForestFootprintCli.ViewTile(t, activeModel)).ToArray());
    }

    /// <summary>
    /// Null unless a coherent sample shows the vendor and names one difficulty, from the map or
    /// else the model's own selection.
    /// </summary>
    private static GrimForestVendor.Sample? ToVendorSample(DailyObservation? obs)
    {
        if (obs is not { SnapshotAvailable: true, Model: { } model, Vendor: { } vendor })
            return null;
        var difficulty = ResolveSingleMapDifficulty(obs.MapView) ?? model.ModelSelectedDifficultyId;
        if (difficulty is not (1 or 2))
            return null;
        return new GrimForestVendor.Sample(obs.AccountId, obs.ProcessStartTicks, model.RotationRevision,
            difficulty.Value, vendor, obs.VendorBalances ?? new Dictionary<int, long>());
    }

    /// <summary>
    /// One vendor session per bot session and client lifetime, shared by the passes of that
    /// lifetime. The session name is used only when it is 1 to 64 characters. A session not yet
    /// held in this process starts from its entry in the vendor ledger, so a later run of the same
    /// bot session and client lifetime keeps the visits and holds of the runs before it.
    /// </summary>
    private static VendorSession GetVendorSession(Arguments args, DailyObservation observation)
    {
        var sessionName = Environment.GetEnvironmentVariable("ZENTATIA_SESSION");
        var session = sessionName is { Length: > 0 and <= 64 } ? sessionName : "unattended";
        return VendorSessions.GetOrAdd((session, observation.ProcessStartTicks), key =>
        {
            var opened = new VendorSession(key.BotSession, key.ProcessStartTicks);
            if (ReadVendorLedger(args).FirstOrDefault(saved => (saved.BotSession, saved.ProcessStartTicks) == key) is { } saved)
            {
                foreach (var (difficulty, visit) in saved.Visits)
                    opened.Visits[difficulty] = (visit.Rotation, visit.Coins, visit.Gold, visit.CoinsEnabled, visit.GoldEnabled);
                opened.Holds.Restore(saved.Holds);
            }
            return opened;
        });
    }

    /// <summary>The vendor ledger beside the account's other Grim Forest ledgers.</summary>
    private static string VendorLedger(Arguments args)
        => Path.Combine(args.PolicyDirectory, $"{args.AccountId}.grim-forest-vendor.json");

    private static SavedVendorSession[] ReadVendorLedger(Arguments args)
    {
        if (!File.Exists(VendorLedger(args)))
            return [];
        try
        {
            return JsonSerializer.Deserialize<SavedVendorSession[]>(File.ReadAllText(VendorLedger(args)),
                ActivityJson.StrictCamelCase) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new IOException("Invalid Grim Forest vendor ledger.");
        }
    }

    /// <summary>
    /// Writes the session over its own ledger entry. Entries of another client lifetime are
    /// dropped, as no later run can match them.
    /// </summary>
    private static void SaveVendorSession(Arguments args, VendorSession session)
    {
        var visits = session.Visits.ToDictionary(entry => entry.Key, entry =>
        {
            var (rotation, coins, gold, coinsEnabled, goldEnabled) = entry.Value;
            return new SavedVendorVisit(rotation, coins, gold, coinsEnabled, goldEnabled);
        });
        SavedVendorSession[] sessions = [.. ReadVendorLedger(args).Where(saved =>
                saved.ProcessStartTicks == session.ProcessStartTicks && saved.BotSession != session.BotSession),
            new(session.BotSession, session.ProcessStartTicks, visits, session.Holds.Saved)];
        File.WriteAllText(VendorLedger(args), JsonSerializer.Serialize(sessions, ActivityJson.StrictCamelCase));
    }

    private static GrimForestZone ToZone(int? zoneValue) => zoneValue switch
    {
        1 => GrimForestZone.Easy,
        2 => GrimForestZone.Middle,
        3 => GrimForestZone.Hard,
        4 => GrimForestZone.ExtraHigh,
        _ => GrimForestZone.Unknown
    };

    /// <summary>
    /// Classifies an opened tile from the model element, its reveal and the displayed kind, state
    /// and receiver; any disagreement decodes as Unknown.
    /// </summary>
    private static (GrimForestEncounterFamily Family, GrimForestZone Zone, GrimForestTarget Target) ClassifyOpenMapTile(
        int difficultyId, GrimForestDifficulty difficulty, GrimForestSlot slot, GrimForestSlotProgress? progress,
        GrimForestMapTile tile)
    {
        var decoded = GrimForestElementDecode.DecodeEncounter(slot.ElementTypeId, progress?.RevealedElementTypeId,
            slot.HasMainBossKey, ResolveRoamingBossHeroBaseTypeId(difficulty, slot, slot.SlotId),
            tile.StateValue, tile.KindValue, tile.ReceiverElementTypeValue);
        return (GrimForestGateEvaluator.ClassifyDecodedEncounter(decoded), ToZone(tile.ZoneValue),
            GrimForestTarget.ForSlot(difficultyId, slot.SlotId, decoded.StableBossKey));
    }

    /// <summary>Classifies a slot the map does not display from the model alone.</summary>
    private static (GrimForestEncounterFamily Family, GrimForestZone Zone, GrimForestTarget Target) ClassifyModelSlot(
        GrimForestDifficulty difficulty, GrimForestSlot slot, GrimForestSlotProgress? progress)
    {
        var decoded = GrimForestElementDecode.DecodeEncounter(slot.ElementTypeId, progress?.RevealedElementTypeId,
            slot.HasMainBossKey, ResolveRoamingBossHeroBaseTypeId(difficulty, slot, slot.SlotId));
        return (GrimForestGateEvaluator.ClassifyDecodedEncounter(decoded), ToZone(slot.ZoneValue),
            GrimForestTarget.ForSlot(difficulty.DifficultyId, slot.SlotId, decoded.StableBossKey));
    }

    /// <summary>
    /// Gates of the active difficulty: Grim Crowns are its main-boss key balance, and Leshun is
    /// defeated when the main-boss slot is completed (or, without progress, shown Passed on the
    /// map). Unknown stays null.
    /// </summary>
    internal static GrimForestObservedGates DeriveGates(GrimForestObservation model, AccountState account,
        GrimForestMapViewObservation? map, int? activeDifficulty)
    {
        if (activeDifficulty is not (1 or 2))
            return new GrimForestObservedGates(null, null);
        var keyResource = activeDifficulty == 1
            ? GrimForestElementDecode.NormalMainBossKeyResourceId
            : GrimForestElementDecode.HardMainBossKeyResourceId;
        int? crowns = account.ResourceBalances.Where(r => r.ResourceTypeId == keyResource).ToArray() switch
        {
            [{ Amount: { } amount }] when amount is >= 0 and <= int.MaxValue => (int)amount,
            _ => null
        };
        var difficulty = model.Difficulties.FirstOrDefault(d => d.DifficultyId == activeDifficulty);
        bool? leshun = null;
        if (difficulty?.Slots.Where(s => s.ElementTypeId == 7).ToArray() is [var mainBoss])
        {
            leshun = difficulty.CompletedFor(mainBoss.SlotId);
            if (leshun is null && map?.Tiles.Where(t => t.Difficulty == activeDifficulty && t.Slot == mainBoss.SlotId)
                    .ToArray() is [var tile])
                leshun = tile.StateName == "Passed";
        }
        return new GrimForestObservedGates(crowns, leshun);
    }

    /// <summary>
    /// A routing terminal: Interrupted waits for a fresh read, Blocked refuses the route. The
    /// difficulty is the displayed map's when it shows one.
    /// </summary>
    private static int ReportTerminal(Arguments args, TextWriter log, DailyProtocol protocol,
        DailyObservation observation, string action, int exitCode, string cause)
        => EmitTerminal(log, exitCode, protocol.ToString().ToLowerInvariant(), action, cause, args.AccountId,
            ResolveSingleMapDifficulty(observation.MapView), null, observation.Model?.RotationRevision,
            observation.Model?.DistortedEnergy);

    private static int Blocked(Arguments args, TextWriter log, DailyObservation observation, string cause)
        => ReportTerminal(args, log, DailyProtocol.Blocked, observation, "route", 3, cause);

    /// <summary>
    /// A confirmed navigation is complete, a refused one sent nothing that landed, and any other
    /// ending is uncertain. The helper's failure is appended whenever the step did not settle.
    /// </summary>
    private static int ReportNavigation(Arguments args, TextWriter log, DailyObservation initial,
        string label, NavigationResult result, string? reason = null)
    {
        var why = reason is null ? "" : " " + reason;
        var (exitCode, status, cause) = result.Decision switch
        {
            OpenTeamSubmit.Dispatched => (0, "complete", $"GRIM_FOREST_NAVIGATION_CONFIRMED: {label} was observed on a fresh read.{why}"),
            OpenTeamSubmit.Refused => (3, "refused", $"GRIM_FOREST_NAVIGATION_REFUSED: {label} was not submitted.{why}"),
            _ => (1, "uncertain", $"GRIM_FOREST_NAVIGATION_UNCERTAIN: {label} was not observed within the readback window.{why}")
        };
        return EmitTerminal(log, exitCode, status, label,
            exitCode == 0 ? cause : WithSubmitFailure(cause, result.Failure), args.AccountId,
            ResolveSingleMapDifficulty(initial.MapView), null, initial.Model?.RotationRevision,
            initial.Model?.DistortedEnergy);
    }

    /// <summary>
    /// True when a later read shows the same quest instance, before its deadline, now complete.
    /// </summary>
    private static bool ReportAdvancedQuestCompletion(ResourceSpendQuest.Progress before,
        ResourceSpendQuest.Progress? after)
        => after is { Complete: true } && !before.Complete && after.QuestId == before.QuestId
           && after.DeadlineUtc == before.DeadlineUtc;

    /// <summary>
    /// Returns from a blocked unattended visit to the Bastion. Only the attempt is logged; the
    /// run's status stands whatever happens here.
    /// </summary>
    private static void LeaveVisit(Arguments args, DailySeams seams, TextWriter log,
        GrimForestBossHoldLedger holds, DailyObservation current, string reason)
    {
        if (seams.SubmitNavigation is null || seams.Cancelled())
            return;
        var submitted = seams.SubmitNavigation(current, "leave");
        var outcome = GameReadback.State.Cancelled;
        if (submitted.Decision is not OpenTeamSubmit.Refused)
        {
            var observe = seams.ObserveNavigation ?? seams.Observe;
            outcome = GameReadback.Wait("grim-forest-leave", () =>
            {
                DailyObservation latest;
                try { latest = observe(); }
                catch (Exception error) when (IsReadError(error)) { return GameReadback.State.Pending; }
                if (!SameClient(current, latest)) return GameReadback.State.Foreign;
                return AtBastion(latest) ? GameReadback.State.Done : GameReadback.State.Pending;
            }, NavigationReadbackPolls, GameReadback.DefaultIntervalMs, seams.Cancelled, log.WriteLine, seams.Delay);
            // A new Bastion attempt is not bound to the left forest's fallback.
            if (outcome == GameReadback.State.Done)
                holds.SetDifficultyFallback(null);
        }
        log.WriteLine($"grim-forest-leave: account={args.AccountId} reason={OneLine(reason)} " +
            $"submit={submitted.Decision} readback={outcome}" +
            (submitted.Failure is { } failure ? $" helper={failure.Code}" : ""));
    }

    /// <summary>
    /// Opens the vendor from the map HUD when a vendor toggle is on and this difficulty was not
    /// already left under the same rotation, balances and toggles. Null means no vendor action.
    /// </summary>
    private static int? TryEnterVendor(Arguments args, DailySeams seams, TextWriter log, GrimForestPolicy policy,
        DailyObservation initial, int spent)
    {
        if (!policy.VendorGoldEnabled && !policy.VendorCoinsEnabled)
            return null;
        var sample = ToVendorSample(initial);
        if (sample?.Vendor is not { HudVisible: true, Offers: null, Chest: null, Curio: null } || seams.Cancelled())
            return null;
        var currency = 10001 + 100 * sample.DifficultyId;
        var session = GetVendorSession(args, initial);
        if (session.Visits.TryGetValue(sample.DifficultyId, out var visit)
            && visit == (sample.Rotation, sample.Balances.GetValueOrDefault(currency),
                sample.Balances.GetValueOrDefault(currency + 1), policy.VendorCoinsEnabled, policy.VendorGoldEnabled))
            return null;

        int Emit(int exitCode, string status, string cause) =>
            EmitTerminal(log, exitCode, status, "vendor-entry",
                exitCode == 0 ? cause : WithSubmitFailure(cause, seams.SubmitFailure?.Invoke("vendor-entry")),
                args.AccountId, sample.DifficultyId, slot: null, sample.Rotation,
                initial.Model?.DistortedEnergy, distortedEnergyAfter: null, spentToday: spent);

        if (seams.SubmitVendor!(sample, 0, null) == GrimForestVendor.Submission.Refused)
            return Emit(3, "held", "GRIM_FOREST_VENDOR_ENTRY_REFUSED: The Vendor could not be opened.");
        // At most 6 reads with 5 delays between them.
        for (var attempt = 0; attempt < 6 && !seams.Cancelled(); attempt++)
        {
            var opened = ToVendorSample(seams.Observe());
            if (opened is not null && opened.ProcessStartTicks == sample.ProcessStartTicks
                && opened.Rotation == sample.Rotation && opened.DifficultyId == sample.DifficultyId
                && opened.Vendor.Offers is not null)
                return Emit(0, "complete", "GRIM_FOREST_VENDOR_OPENED: The Vendor offers are visible.");
            if (attempt < 5)
                seams.Delay();
        }
        return Emit(1, "uncertain", "GRIM_FOREST_VENDOR_ENTRY_UNCERTAIN: The Vendor offers were not observed.");
    }
}
