using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public static class DoomTowerBlockCli
{
    /// <summary>One block, boss or silver command (and the desktop's progression and reconcile
    /// dispatches): the persisted policy's Doom Tower leg, one serialized dispatch, for the named
    /// pinned account. Exit 0 for an inspection or a finished dispatch, 3 for NAV_PRECONDITION_UNMET
    /// (every schedule hold), 1 for any other failure.</summary>
    public static int Run(int pid, long accountId, bool inspectOnly, bool boss, bool silver = false,
        bool progression = false, bool handoff = false, bool reconcile = false,
        BattleSquadAssignment? squad = null)
    {
        string label = silver ? "doom-tower-silver" : "doom-tower";
        string action = silver ? "doom-tower-silver" : reconcile ? "doom-tower-reconcile"
            : boss || progression ? "doom-tower-progression" : "doom-tower-block";
        try
        {
            string? historyDirectory = Environment.GetEnvironmentVariable("IXLERIX_DOOM_TOWER_HISTORY");
            if (historyDirectory == null)
            {
                // As for rooms, only inspection falls back to artifacts/doom-tower.
                if (!inspectOnly) throw new IOException("The Doom Tower history directory must be supplied by the desktop owner (IXLERIX_DOOM_TOWER_HISTORY); nothing runs without it.");
                historyDirectory = Path.Combine(Directory.GetCurrentDirectory(), "artifacts", "doom-tower");
            }
            string policyPath = Path.Combine(historyDirectory, $"{accountId}.policy.json");
            if (!File.Exists(policyPath)) throw new IOException($"No saved Doom Tower policy for account {accountId} under {historyDirectory}; save it in Areas first.");
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(policyPath));
            DoomTowerPolicy policy = DoomTowerPolicy.Parse(document.RootElement);
            var source = ActionSources.For(pid);
            Func<ClientObservation> read = () => SnapshotPoll.Read(() =>
            {
                var serve = source.Serve();
                return ((serve.Gone ? null : serve.Snapshot) ?? throw new IOException("The client is unavailable.")).State;
            }, Console.WriteLine);
            DateTime started = read().StartedUtc ?? throw new IOException("The process creation time is unavailable.");
            Action verifyIdentity = () =>
            {
                ClientObservation now = read();
                if (now.StartedUtc != started) throw new IOException("The client process session changed or its creation time is unavailable.");
                if (now.Account?.AccountId != accountId) throw new IOException("The client account does not match this run or is unreadable.");
                if (now.GameAssemblySha256 != ActionBuild.PinnedDigest) throw new IOException("The game build is not admitted for Doom Tower actions.");
            };
            verifyIdentity();
            var ledger = new DoomTowerBlock.Ledger(historyDirectory, accountId);
            var silverLedger = new DoomTowerBlock.SilverLedger(historyDirectory, accountId);
            var rooms = new DoomTowerRoomLedger(historyDirectory, accountId);
            if (inspectOnly)
            {
                if (silver) PrintSilverInspection(read(), policy, silverLedger);
                else PrintInspection(read(), policy, ledger);
                return 0;
            }
            using EngineChannel channel = EngineChannel.Open(pid);
            channel.CloseOfferPopups(verifyIdentity, Console.WriteLine);
            Func<DoomTowerBlock.Request, DoomTowerBlock.Observation> step = request =>
            {
                if (request.Step != "tower-inspect") channel.CloseOfferPopups(verifyIdentity, Console.WriteLine);
                // A given squad is prepared only immediately before the step that starts its fight;
                // silver prepares it before its Auto Battles settings open.
                if (squad != null && request.Step is "tower-start-block" or "tower-boss-start" or "tower-silver-open")
                    ArenaSquadGear.PreparePveTeam(pid, accountId, "doom-tower", request.StageId, squad, channel, read, verifyIdentity, Console.WriteLine).Invoke();
                return channel.DoomTowerStep(request);
            };
            Action delay = () => Thread.Sleep(500);
            try
            {
                DoomTowerBlock.Outcome outcome = reconcile
                    ? DoomTowerBlock.RecoverBoss(accountId, read, verifyIdentity, step, ledger, delay,
                        Console.WriteLine, silverLedger, rooms)
                    : silver
                    ? DoomTowerBlock.RunSilverRepeat(accountId, policy, read, verifyIdentity, step, silverLedger,
                        delay, Console.WriteLine, () => channel.MultibattleRewardsStep("inspect"), rooms)
                    : boss
                    ? DoomTowerBlock.RunBoss(accountId, policy, read, verifyIdentity, step, ledger, delay, Console.WriteLine)
                    : DoomTowerBlock.Run(accountId, policy, read, verifyIdentity, step, ledger, delay, Console.WriteLine,
                        progression, handoff, () => ActionPause.Requested(accountId));
                Console.WriteLine($"{label}: status={outcome.Status} cause={outcome.Cause ?? "-"} stage={outcome.StageId} " +
                    $"difficulty={outcome.Difficulty} expectedKeys={outcome.ExpectedKeys} run={outcome.RunId ?? "-"} " +
                    $"firstStage={outcome.FirstStageId?.ToString() ?? "-"} lastStage={outcome.LastStageId?.ToString() ?? "-"} " +
                    $"observedSpend={outcome.ObservedSpend?.ToString() ?? "-"}");
                // A handed-off background run returns to the Bastion inside the engine; any
                // foreground visit gets the same best-effort return as a room.
                if (outcome.Status != "background-handed-off")
                {
                    verifyIdentity();
                    TryReturnToBastion(read, step);
                }
                return 0;
            }
            catch (ChannelException failure) when (!failure.ClosesChannel)
            {
                TryReturnToBastion(read, step);
                throw;
            }
        }
        catch (ChannelException failure)
        {
            Console.Error.WriteLine(failure.Code + ": " + failure.Message);
            // Holds reach the launcher as an outcome line; any other refusal is an ordinary delay.
            if (silver ? IsSilverHold(failure.Message) : IsProgressionHold(failure.Message))
                Console.WriteLine(DesktopActionOutcome.Failure(action, failure.Code, failure.Message));
            return failure.Code == "NAV_PRECONDITION_UNMET" ? 3 : 1;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("DOOM_TOWER_UNAVAILABLE: " + failure.Message);
            return 1;
        }
    }

    /// <summary>
    /// Leave the tower's idle map context before starting unrelated idle work. Inspection is observational only:
    /// background or unavailable Tower states are left untouched, while an idle map is followed by Bastion so the
    /// shared Scene hierarchy is not left in a map state that every later move/tap would reject. A Bastion return
    /// refused for any other reason is only a pace to retry and must not stop unrelated work.
    /// </summary>
    internal static bool LeaveIdleMapForArena(long accountId, Func<ClientObservation> read, Action validate,
        Func<DoomTowerBlock.Request, DoomTowerBlock.Observation> step)
    {
        validate();
        var first = read();
        // An unreadable view list returns false rather than guessing the map state.
        if (first.ViewsError != null || first.Views == null)
            return false;
        // Only views with State 1 and Visibility 1 count as on screen, and null entries are
        // skipped, so a map lying hidden in the stack never triggers the exit.
        var contexts = first.Views.Where(view => view is not null && view.State == 1 && view.Visibility == 1)
            .Select(view => view.ContextClass).ToArray();
        // With no visible map there is nothing to leave, so unrelated work may go ahead and the
        // method returns true without sending any step.
        if (!contexts.Contains("DoomTowerMapContext"))
            return true;
        // Other screens may share the process, even over the map on the stack (an open Tower detail list): the
        // map is idle only when those are absent.
        var hasOtherScreens = contexts.Any(name => name.StartsWith("BattleFinish", StringComparison.Ordinal)
            || name is "BattleLoadingDialogContext" or "ClientBattleViewContext" or "BattleViewContext"
            or "MessageBoxContext" or "BattleHUDContext" or "HeroesSelectionDoomTowerDialogContext"
            or "HeroesSelectionDoomTowerSecretChamberDialogContext" or "AutoBattleSettingsOverlayContext");
        if (hasOtherScreens)
            return false;
        // A snapshot for a different account, or one with no account, returns false before the
        // ledger is touched or any step is sent.
        if (first.Account?.AccountId != accountId)
            return false;
        // Reconcile the ledger from one fresh inspection before the map's read state is lost, so the
        // verification below sees the resolved state.
        var historyPath = Environment.GetEnvironmentVariable("IXLERIX_DOOM_TOWER_HISTORY");
        // Reconciliation runs only when the variable holds a non-empty path. Its IO, access and
        // JSON failures are printed and do not block the map exit that follows.
        if (historyPath is { Length: > 0 })
            try
            {
                DoomTowerBlock.ReconcileFromFreshRead(first, new DoomTowerBlock.Ledger(historyPath, accountId),
                    Console.WriteLine);
            }
            catch (Exception accounting) when (accounting is IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException)
            {
                Console.WriteLine("Doom Tower accounting deferred: " + accounting.Message);
            }
        try
        {
            // Validation repeats right before each step, so no step is sent on the strength of an
            // earlier check alone.
            validate();
            var after = step(new DoomTowerBlock.Request("tower-inspect", 0, 0, 0));
            // Only an idle or background-complete inspection goes on to Bastion. Any other state
            // leaves the map untouched and reports false.
            if (after.State is not ("idle" or "background-complete"))
                return false;
            validate();
            // The Bastion result is not checked. Once this step returns without throwing, the map
            // counts as left.
            step(new DoomTowerBlock.Request("tower-bastion", 0, 0, 0));
            return true;
        }
        catch (ChannelException refused) when (!refused.ClosesChannel)
        {
            // Only refusals that keep the channel open are absorbed here. Channel-closing
            // ChannelExceptions and all other exceptions propagate to the caller.
            Console.WriteLine("Doom Tower map exit deferred: " + refused.Message);
            return false;
        }
    }

    /// <summary>Launcher-reported holds worth reporting; everything else is an ordinary delayed outcome.</summary>
    private static bool IsProgressionHold(string message) => new[]
    {
        "DOOM_TOWER_PROGRESSION_DISABLED:", "DOOM_TOWER_ACCOUNT_UNAVAILABLE:", "DOOM_TOWER_READ_UNAVAILABLE:",
        "DOOM_TOWER_SCHEDULE_UNAVAILABLE:", "DOOM_TOWER_PROGRESSION_COMPLETE:", "DOOM_TOWER_GOLD_KEYS_UNKNOWN:",
        "DOOM_TOWER_GOLD_KEYS_INSUFFICIENT:", "DOOM_TOWER_LOSS_LATCHED:", "DOOM_TOWER_OUTCOME_PENDING:",
        "DOOM_TOWER_BACKGROUND_ACTIVE:", "DOOM_TOWER_BACKGROUND_UNRECONCILED:",
        "DOOM_TOWER_NO_BOSS_STAGE:", "DOOM_TOWER_NAVIGATE_REFUSED:", "DOOM_TOWER_BOSS_START_REFUSED:"
    }.Any(prefix => message.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Silver holds worth reporting; anything else is an ordinary delayed outcome.</summary>
    private static bool IsSilverHold(string message) => new[]
    {
        "DOOM_TOWER_SILVER_OUTCOME_PENDING:", "DOOM_TOWER_SILVER_ROOM_PENDING:", "DOOM_TOWER_SILVER_NO_TARGET:",
        "DOOM_TOWER_SILVER_KEYS_INSUFFICIENT:", "DOOM_TOWER_SILVER_KEYS_UNKNOWN:", "DOOM_TOWER_SILVER_SCHEDULE_UNAVAILABLE:",
        "DOOM_TOWER_BACKGROUND_ACTIVE:", "DOOM_TOWER_BACKGROUND_UNRECONCILED:", "DOOM_TOWER_NAVIGATE_REFUSED:"
    }.Any(prefix => message.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Best-effort return of the client to its idle shared context after a tower interaction.</summary>
    internal static void TryReturnToBastion(Func<ClientObservation> read, Func<DoomTowerBlock.Request, DoomTowerBlock.Observation> step)
    {
        try
        {
            var views = read().Views?.Where(view => view is not null && view.State == 1 && view.Visibility == 1).ToArray()
                ?? Array.Empty<ViewIdentity>();
            // The return is requested only while a tower map or tower hero-selection dialog is
            // visible.
            if (!views.Any(view => view.ContextClass is "DoomTowerMapContext" or "HeroesSelectionDoomTowerDialogContext"
                or "HeroesSelectionDoomTowerSecretChamberDialogContext"))
                return;
            // Already back in the village: there is nothing to return from.
            if (views.Any(view => view.ContextClass == "VillageContext"))
                return;
            // A scene stack owning a battle screen must not be torn down by the return request: the battle
            // screen stays until it concludes.
            if (views.Any(view => view.ContextClass is "BattleLoadingDialogContext" or "ClientBattleViewContext"
                or "BattleViewContext" or "BattleHUDContext"
                || view.ContextClass.StartsWith("BattleFinish", StringComparison.Ordinal)))
                return;
            // This is reached only with a tower context visible, no village and no battle screen.
            step(new DoomTowerBlock.Request("tower-bastion", 0, 0, 0));
        }
        catch (Exception)
        {
            // Cleanup is best effort and never masks the pass outcome.
        }
    }

    static void PrintInspection(ClientObservation observation, DoomTowerPolicy policy, DoomTowerBlock.Ledger ledger)
    {
        // A snapshot without account state throws instead of printing partial tower data.
        var tower = (observation.Account ?? throw new IOException("The fresh snapshot carries no account state.")).DoomTower;
        Console.WriteLine($"doom-tower: rotation={tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId} " +
                          $"backgroundState={tower.Background?.StateId.ToString() ?? "none"} run={tower.Background?.RunId ?? "-"} " +
                          $"autoClimb={tower.Background?.AutoClimb?.ToString() ?? "-"} goldKeys={DoomTowerBlock.GoldKeys(observation)?.ToString() ?? "unknown"}");
        // A tower read error ends the inspection before the schedule and the ledger are printed.
        if (tower.Error is { } problem)
        {
            Console.WriteLine("doom-tower: " + problem);
            return;
        }
        var schedule = DoomTowerSchedule.Derive(tower, policy);
        if (schedule.NotDerivableReason is { } notDerivable)
            Console.WriteLine("doom-tower: schedule unavailable: " + notDerivable);
        else
            foreach (var difficulty in schedule.Difficulties)
                if (difficulty.NotDerivableReason is { } reason)
                    Console.WriteLine($"doom-tower: difficulty {difficulty.DifficultyId}: {reason}");
                else
                {
                    var block = difficulty.Block;
                    // An empty block prints an explanation instead, which also keeps Stages[0]
                    // from being read on an empty list.
                    var suffix = block.Stages.Count == 0
                        ? "no wave block (the next required stage is the boss or the schedule ends here)"
                        : $"block {block.Stages.Count} floors from {block.Stages[0].StageId}";
                    Console.WriteLine($"doom-tower: difficulty {difficulty.DifficultyId}: next stage {difficulty.NextStageId} " +
                                      $"(floor {difficulty.NextStageFloor}, boss={difficulty.NextStageIsBoss}), {suffix}, expected keys {block.ExpectedGoldKeys}.");
                }
        // The ledger is read only after the schedule lines, so a ledger read failure still leaves
        // the schedule on the console.
        var ledgerState = ledger.Read();
        PrintUnresolvedBossHistory(tower, ledgerState.Entries);
        Console.WriteLine($"doom-tower: ledger day {ledgerState.Day} (last observed gold {ledgerState.LastGold?.ToString() ?? "none"}), " +
                          $"{ledgerState.Entries.Length} reservations: " +
                          string.Join("; ", ledgerState.Entries.Select(e =>
                              $"{e.DayId} stage {e.StageId} d{e.Difficulty} {e.Status} keys={e.ExpectedKeys} spend={e.ObservedSpend?.ToString() ?? "-"}")));
    }

    static void PrintSilverInspection(ClientObservation observation, DoomTowerPolicy policy, DoomTowerBlock.SilverLedger ledger)
    {
        var tower = (observation.Account ?? throw new IOException("The fresh snapshot carries no account state.")).DoomTower;
        Console.WriteLine($"doom-tower-silver: rotation={tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId} " +
                          $"backgroundState={tower.Background?.StateId.ToString() ?? "none"} run={tower.Background?.RunId ?? "-"} " +
                          $"silverKeys={DoomTowerBlock.SilverKeys(observation)?.ToString() ?? "unknown"}");
        // The held quest is printed before the error check, so it still shows when the tower read
        // carries an error.
        PrintSilverQuest(observation, DateTime.UtcNow);
        if (tower.Error is { } problem)
        {
            Console.WriteLine("doom-tower-silver: " + problem);
            return;
        }
        var resolution = DoomTowerSchedule.ResolveSilverTargets(tower, policy);
        if (resolution.NotDerivableReason is { } notResolvable)
            Console.WriteLine("doom-tower-silver: " + notResolvable);
        else
            foreach (var target in resolution.Targets)
                Console.WriteLine($"doom-tower-silver: target priority {target.Priority} hero type {target.HeroTypeId}" +
                                  (target.Priority == resolution.NextProductiveSpend ? " (the day's receiver)" : "") +
                                  $": {string.Join("; ", target.PerDifficulty.Select(d => d.NotDerivableReason is { } reason
                                      ? $"difficulty {d.DifficultyId}: {reason}"
                                      : $"difficulty {d.DifficultyId}: floor {d.Floor} stage {d.StageId}"))}");
        // The silver ledger is printed with the same entry format as the gold ledger, and
        // unresolved bosses are listed from its entries.
        var ledgerState = ledger.Read();
        PrintUnresolvedBossHistory(tower, ledgerState.Entries);
        Console.WriteLine($"doom-tower-silver: ledger day {ledgerState.Day} (last observed silver {ledgerState.LastSilver?.ToString() ?? "none"}), " +
                          $"{ledgerState.Entries.Length} reservations: " +
                          string.Join("; ", ledgerState.Entries.Select(e =>
                              $"{e.DayId} stage {e.StageId} d{e.Difficulty} {e.Status} keys={e.ExpectedKeys} spend={e.ObservedSpend?.ToString() ?? "-"}")));
    }

    /// <summary>
    /// The untouched-holder audit reports the held silver-key quest for inspection only; the per-window
    /// eligibility check at execution time stays authoritative.
    /// </summary>
    internal static void PrintSilverQuest(ClientObservation observation, DateTime utcNow)
    {
        // A null quest prints nothing.
        var held = DoomTowerBlock.ReadSilverKeyQuest(observation, utcNow);
        if (held is not null)
            Console.WriteLine($"doom-tower: advancedSilverQuest={held.QuestId} deadline={held.DeadlineUtc:O} collected={held.Collected} complete={held.Complete}");
    }

    /// <summary>
    /// Surface unresolved cleared bosses from observed per-floor proof: a boss stage whose ledger entry still
    /// shows pending or unknown.
    /// </summary>
    static void PrintUnresolvedBossHistory(DoomTowerState tower, IEnumerable<DoomTowerBlock.Entry> entries)
    {
        foreach (var entry in entries.Where(entry => entry.Status is "pending" or "unknown"))
        {
            // Entries with no matching boss floor are skipped. A duplicated difficulty id, or a
            // duplicated boss stage within one difficulty, makes SingleOrDefault throw.
            var floor = tower.Difficulties.SingleOrDefault(d => d.DifficultyId == entry.Difficulty)?.Floors
                .SingleOrDefault(floor => floor.StageId == entry.StageId && floor.HasBoss);
            if (floor is null)
                continue;
            // DateTime.MinValue is printed as "no stage record", while null is printed as
            // "unknown".
            var battle = floor.LastBattleUtc == DateTime.MinValue
                ? "no stage record"
                : floor.LastBattleUtc?.ToString("O") ?? "unknown";
            Console.WriteLine($"doom-tower: stage {floor.StageId} passed={floor.Passed?.ToString() ?? "unknown"} lastBattle={battle}");
        }
    }
}
