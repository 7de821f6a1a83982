/*
 * Runs one reward-collection pass against a running client process, prints the outcome frames and
 * returns an exit code: 0 on success, 3 when accounting is pending, 1 when the client or channel
 * is unavailable. Run reads a first snapshot to pin the session start time, opens the engine
 * channel and closes offer popups. It then collects rewards, reconciling the Doom Tower, Doom
 * Tower silver and Iron Twins ledgers once per collected batch. The local functions share the
 * snapshot source, the pinned start time and the channel, and CurrentAccount re-validates the
 * session on every read. After collection it confirms quest readbacks, prints resolution frames,
 * and prints an idle frame only when every ledger proves settled.
 */
namespace ZentaTia.Engine.Cli;

/// <summary>
/// Collects each completed Multibattle reward through the loaded client and reports exactly what
/// the account shows.
/// </summary>
public static class MultibattleRewardsCli
{
    public static int Run(int pid, long accountId)
    {
        // These are declared before the try so the local functions can capture them; source and
        // started must be assigned before any of those functions run, because Serve dereferences
        // source and CurrentAccount compares against started.
        ClientSnapshotSource? source = null;
        DateTime started = default;
        EngineChannel? channel = null;
        ZentaTia.GameRead.ClientObservation? latest = null;
        bool reconciled = false;
        // Filled across all batches and printed only after collection finishes, so a later failure
        // discards everything gathered here.
        var resolutions = new List<MultibattleRewards.BackgroundResolution>();
        var questReadbacks = new List<MultibattleRewards.QuestReadback>();
        // Set to false only in the tolerated idle case of an unreadable Iron Twins ledger, where
        // it stops PublishRecoveredPickup from running.
        bool ironLedgerReadable = true;
        string? campaignPath = null;
        try
        {
            source = ActionSources.For(pid);
            // This read skips CurrentAccount's checks because started is still default; a null
            // start time throws IOException, which ends Run with exit code 1.
            started = ReadSnapshot().StartedUtc
                ?? throw new IOException("Client session unavailable.");
            // OpenChannel calls CurrentAccount on each attempt, so it has to run after started is
            // assigned.
            channel = OpenChannel();
            try
            {
                // Any account read made here goes through CurrentAccount, so a session, account or
                // build change throws IOException.
                channel.CloseOfferPopups(
                    () => CurrentAccount(),
                    Console.WriteLine);
                // Computed once and shared by both campaign callbacks and by the final
                // idle-settled check.
                campaignPath = CampaignQuestCli.BackgroundPath(accountId);
                MultibattleRewards.Result result = channel.CollectCompletedMultibattles(
                    () => CurrentAccount(),
                    Console.WriteLine,
                    batch =>
                    {
                        // A single validated read per batch is shared by all three ledger
                        // reconciliations, so they all judge the same client state.
                        ZentaTia.GameRead.ClientObservation current = CurrentAccount();
                        latest = current;
                        // The idle frame at the end needs both this flag and latest, which holds
                        // the read from the last batch, not a fresh one.
                        reconciled = true;
                        // Both Doom ledgers are skipped silently when this variable is unset; Iron
                        // Twins reconciliation below runs either way.
                        if (Environment.GetEnvironmentVariable("IXLERIX_DOOM_TOWER_HISTORY")
                            is string doomRoot)
                        {
                            // The order inside is: retained handed-off runs, then this batch's
                            // settlement, then a fresh-read reconcile. Any failure other than
                            // pending accounting is rewrapped by ReconcileLedger as pending under
                            // the "Doom Tower" area.
                            resolutions.AddRange(ReconcileLedger("Doom Tower", () =>
                            {
                                var doomLedger = new DoomTowerBlock.Ledger(doomRoot, accountId);
                                IReadOnlyList<MultibattleRewards.BackgroundResolution> statuses =
                                    DoomTowerBlock.ReconcileRetainedHandedOffRun(
                                        current, doomLedger, accountId, Console.WriteLine);
                                MultibattleRewards.BackgroundResolution? accounting =
                                    DoomTowerBlock.SettleHandedOffRun(
                                        batch, current, doomLedger, accountId, Console.WriteLine);
                                DoomTowerBlock.ReconcileFromFreshRead(
                                    current, doomLedger, Console.WriteLine);
                                // Two statuses plus one settlement return a three-item list with
                                // the settlement last; a null settlement returns the statuses
                                // unchanged.
                                return accounting is null
                                    ? statuses
                                    : new List<MultibattleRewards.BackgroundResolution>(
                                        statuses) { accounting };
                            }));
                            resolutions.AddRange(ReconcileLedger("Doom Tower silver", () =>
                            {
                                var silverLedger = new DoomTowerBlock.SilverLedger(
                                    doomRoot, accountId);
                                IReadOnlyList<MultibattleRewards.BackgroundResolution> statuses =
                                    DoomTowerBlock.ReconcileSilverBackgroundFromFreshRead(
                                        current, silverLedger, accountId, Console.WriteLine);
                                // Silver quest readbacks gathered through questReadbacks.Add are
                                // confirmed later by ConfirmPickedUpQuests, but only for the
                                // pickup's own run and stage.
                                MultibattleRewards.BackgroundResolution? accounting =
                                    DoomTowerBlock.SettleSilverHandedOffRun(
                                        batch, current, silverLedger, accountId, Console.WriteLine,
                                        questReadbacks.Add);
                                return accounting is null
                                    ? statuses
                                    : new List<MultibattleRewards.BackgroundResolution>(
                                        statuses) { accounting };
                            }));
                        }
                        try
                        {
                            resolutions.AddRange(ReconcileLedger("Iron Twins", () =>
                                IronTwinsCli.SettleHandedOffRun(
                                    accountId, batch, current, () =>
                                    {
                                        // The session is validated before each inspect step, and
                                        // the result is the channel's latest Iron Twins
                                        // observation after that step.
                                        CurrentAccount();
                                        channel.IronTwinsStep("inspect");
                                        return channel.LastIronTwinsObservation;
                                    },
                                    questReadbacks.Add)));
                        }
                        catch (MultibattleRewards.AccountingPendingException ex)
                        {
                            // An idle report without a run tolerates an unreadable Iron Twins
                            // ledger; Raid stages 211-215 never do.
                            ironLedgerReadable = false;
                            // Any pending Iron Twins accounting sets ironLedgerReadable to false
                            // before the stage is checked, even when the exception is then
                            // rethrown.
                            int? stageId = batch.StageId;
                            if (stageId is > 0 and int safeStage)
                            {
                                // Integer division keeps the leading group of the stage id: stage
                                // 2130004 gives 213, which lies in 211-215, so the exception is
                                // rethrown and Run exits with 3.
                                int raidBase = safeStage / 10000;
                                if (raidBase is >= 211 and <= 215) throw;
                            }
                            else if (batch.State != "idle" || batch.RunId is not null)
                            {
                                throw;
                            }

                            // In the tolerated case the message goes to standard output and
                            // collection carries on.
                            Console.WriteLine(ex.Message);
                        }
                    },
                    candidateRun => CampaignQuestCli.TryFinishBackground(
                        campaignPath,
                        candidateRun,
                        run => CampaignQuestCli.FinishBackground(
                            campaignPath, run, channel,
                            () => CurrentAccount()),
                        Console.WriteLine),
                    confirmed => CampaignQuestCli.TryFinishBackground(
                        campaignPath, confirmed, _ => false, Console.WriteLine));
                // A report still running in the background gets one more Iron Twins settlement
                // against a new snapshot. This call passes no quest readback sink.
                MultibattleRewards.Observation? report = result.Report;
                if (report is not null && report.State == "background-running")
                {
                    // The result is discarded; the call only validates the session, and
                    // ReadSnapshot then supplies the observation that is used.
                    CurrentAccount();
                    IronTwinsCli.SettleHandedOffRun(
                        accountId, report, ReadSnapshot(),
                        () =>
                        {
                            CurrentAccount();
                            channel.IronTwinsStep("inspect");
                            return channel.LastIronTwinsObservation;
                        });
                }
                // Checked after that extra settlement and before any frame is printed; the stated
                // cause, or a fixed code when there is none, goes to standard error.
                if (result.AccountingPending)
                {
                    Console.Error.WriteLine(result.Cause ?? "MULTIBATTLE_REWARDS_ACCOUNTING_PENDING");
                    return 3;
                }

                // The helper's claim and the client's quest state are separate truths: a
                // failed or missing advanced-quest reply must never void a confirmed pickup.
                ConfirmPickedUpQuests(result, questReadbacks,
                    CurrentAccount,
                    () => DateTimeOffset.UtcNow,
                    Console.WriteLine);

                // Frames print in the order collected: per batch, Doom Tower, then silver, then
                // Iron Twins.
                foreach (MultibattleRewards.BackgroundResolution resolution in resolutions)
                {
                    Console.WriteLine(ResolutionFrame(resolution));
                }

                // A public frame is printed only when the report carries both a run id and a stage
                // id and ResolutionFor maps the result state.
                if (result.Report is { RunId: { } resolvedRunId, StageId: { } resolvedStageId }
                    && ResolutionFor(result) is var publicOutcome && publicOutcome is not null)
                {
                    Console.WriteLine(DesktopActionOutcome.BackgroundResolution(
                        "multibattle-rewards", resolvedRunId, resolvedStageId,
                        publicOutcome.Value.Status, publicOutcome.Value.Accounting));
                }

                if (ironLedgerReadable
                    && result.State == "pickup-collected"
                    && result.Report is { } pickup)
                {
                    IronTwinsCli.PublishRecoveredPickup(accountId, pickup);
                }

                // A missing history root, a leftover campaign file or an unresolved entry makes
                // IdleAllLedgersSettled return false, and then no idle frame is printed.
                if (reconciled
                    && result.Report is { State: "idle" }
                    && latest is { } current
                    && IdleAllLedgersSettled(current, accountId, campaignPath))
                {
                    Console.WriteLine(IdleAllLedgersSettledFrame());
                }
                return 0;
            }
            finally
            {
                // Disposed on every path out of the inner try, returns included; the outer catches
                // then turn exceptions into exit codes.
                channel?.Dispose();
            }
        }
        catch (MultibattleRewards.AccountingPendingException ex)
        {
            // Pending accounting from any callback or from ReconcileLedger ends here with exit
            // code 3.
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
        catch (Exception ex) when (ex is IOException or ChannelException
            or InvalidOperationException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Exception types outside this list are not caught and propagate out of Run.
            Console.Error.WriteLine("MULTIBATTLE_REWARDS_UNAVAILABLE: " + ex.Message);
            return 1;
        }

        ZentaTia.GameRead.ClientObservation Serve()
        {
            // A gone or missing snapshot becomes an IOException, which callers and the outer catch
            // treat as unavailability.
            SnapshotRouter.SnapshotOutcome outcome = source!.Serve();
            if (outcome.Gone || outcome.Snapshot is not { } snapshot)
            {
                throw new IOException("Client unavailable.");
            }
            return snapshot.State;
        }

        // Polls Serve with fixed arguments and makes no identity checks; use CurrentAccount
        // wherever the account must stay pinned.
        ZentaTia.GameRead.ClientObservation ReadSnapshot()
            => SnapshotPoll.Read(Serve, Console.WriteLine, 4, 500);

        ZentaTia.GameRead.ClientObservation CurrentAccount()
        {
            ZentaTia.GameRead.ClientObservation observation = ReadSnapshot();
            // Every check must pass: a validated status, the same start time as the first read,
            // the same account id, and a game assembly digest equal to the pinned one.
            if (observation.Status != "candidate-state-validated"
                || observation.StartedUtc != started
                || observation.Account is not { } account
                || account.AccountId != accountId
                || observation.GameAssemblySha256 != ActionBuild.PinnedDigest)
            {
                throw new IOException("Multibattle account, session or build changed.");
            }
            return observation;
        }

        EngineChannel OpenChannel()
        {
            System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
            // Only CHANNEL_NOT_FOUND is retried, once a second, until 65 seconds have passed since
            // the first attempt; other channel errors, or the same error after the deadline,
            // propagate. Each attempt re-validates the account first, so a session change also
            // ends the wait.
            for (int attempt = 0; ; attempt++)
            {
                CurrentAccount();
                try
                {
                    return EngineChannel.Open(pid);
                }
                catch (ChannelException ex) when (ex.Code == "CHANNEL_NOT_FOUND"
                    && waited.Elapsed < TimeSpan.FromSeconds(65))
                {
                    // Logged only on the first failed attempt, so a long wait prints a single
                    // line.
                    if (attempt == 0)
                    {
                        Console.WriteLine("multibattle-rewards: waiting for the Raid helper to attach");
                    }
                    Thread.Sleep(1000);
                }
            }
        }
    }

    internal static void ConfirmPickedUpQuests(
        MultibattleRewards.Result result,
        IReadOnlyList<MultibattleRewards.QuestReadback> readbacks,
        Func<ZentaTia.GameRead.ClientObservation> read,
        Func<DateTimeOffset> utcNow,
        Action<string> log)
    {
        // Only a pickup-collected result whose report has both a run id and a stage id goes on;
        // every other result returns without reading the client.
        if (result is not { State: "pickup-collected", Report: { RunId: { } pickupRunId, StageId: { } pickupStageId } })
        {
            return;
        }

        // Readbacks from other runs or stages are ignored, even if they were collected in this
        // pass.
        MultibattleRewards.QuestReadback[] matching = readbacks
            .Where(readback => readback.RunId == pickupRunId
                && readback.StageId == pickupStageId)
            .ToArray();
        // With no match the client is not read at all.
        if (matching.Length == 0) return;
        try
        {
            // One read and one timestamp are shared by all matching readbacks.
            ZentaTia.GameRead.ClientObservation current = read();
            DateTimeOffset confirmedUtc = utcNow();
            foreach (MultibattleRewards.QuestReadback readback in matching)
            {
                readback.Confirm(current, confirmedUtc);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The pickup itself already completed; a missing readback is only reported.
            log("Multibattle reward pickup completed. Advanced quest readback unavailable. " + ex.Message);
        }
    }

    /// <summary>
    /// accounting-settled maps to retired and settled, and pickup-collected to collected and
    /// settled; any other state yields null, so no public frame is printed.
    /// </summary>
    internal static (string Status, string Accounting)? ResolutionFor(MultibattleRewards.Result result)
        => result.State switch
        {
            "accounting-settled" => ("retired", "settled"),
            "pickup-collected" => ("collected", "settled"),
            _ => null
        };

    /// <summary>
    /// One accounting reconciliation for one run family. A local artefact fault is reported as
    /// pending accounting for that family: unreadable local history cannot be proven settled.
    /// </summary>
    private static IReadOnlyList<MultibattleRewards.BackgroundResolution> ReconcileLedger(
        string area,
        Func<IReadOnlyList<MultibattleRewards.BackgroundResolution>> reconcile)
    {
        try
        {
            return reconcile();
        }
        catch (MultibattleRewards.AccountingPendingException)
        {
            // Pending accounting is rethrown unchanged, so its message is never wrapped a second
            // time.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Text.Json.JsonException)
        {
            // With area "Iron Twins" the message reads "MULTIBATTLE_REWARDS_ACCOUNTING_PENDING:
            // Iron Twins: " followed by the inner message. Exception types outside the list
            // propagate unwrapped.
            throw new MultibattleRewards.AccountingPendingException(
                "MULTIBATTLE_REWARDS_ACCOUNTING_PENDING: " + area + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Per-ledger frame carrying the resolution's run id, stage id, status and accounting under the
    /// multibattle-rewards action.
    /// </summary>
    internal static string ResolutionFrame(MultibattleRewards.BackgroundResolution resolution)
        => DesktopActionOutcome.BackgroundResolution(
            "multibattle-rewards", resolution.RunId, resolution.StageId,
            resolution.Status, resolution.Accounting);

    /// <summary>
    /// Uses "*" as the run id and a null stage id, since the frame covers all ledgers and no single
    /// run.
    /// </summary>
    internal static string IdleAllLedgersSettledFrame()
        => DesktopActionOutcome.BackgroundResolution(
            "multibattle-rewards", "*", null, "retired", "settled",
            "idle-all-ledgers-settled");

    /// <summary>
    /// A read-only check that no Multibattle ledger still holds unresolved background work for
    /// the account's current day. No unreadable or missing artefact counts as settled.
    /// </summary>
    internal static bool IdleAllLedgersSettled(
        ZentaTia.GameRead.ClientObservation current, long accountId, string? campaignPath)
    {
        try
        {
            string? ironRoot = Environment.GetEnvironmentVariable("IXLERIX_IRON_TWINS_HISTORY");
            string? doomRoot = Environment.GetEnvironmentVariable("IXLERIX_DOOM_TOWER_HISTORY");
            string? campaignRoot = Environment.GetEnvironmentVariable("IXLERIX_CAMPAIGN_HISTORY");
            // All three history roots must be set and non-blank; otherwise nothing can be shown to
            // be settled.
            if (string.IsNullOrWhiteSpace(ironRoot)
                || string.IsNullOrWhiteSpace(doomRoot)
                || string.IsNullOrWhiteSpace(campaignRoot))
            {
                return false;
            }

            // A campaign background run still on disk is unfinished work.
            if (campaignPath is not null && File.Exists(campaignPath)) return false;

            // When publishedGold is null, the lifted comparison with 0 is false, so
            // UnreconciledBackground alone decides for a missing background.
            ZentaTia.GameRead.DoomTowerBackground? publishedGold =
                current.Account?.DoomTower?.Background;
            if ((publishedGold?.StateId > 0) || DoomTowerBlock.UnreconciledBackground(publishedGold))
                return false;

            return UnresolvedBackgroundCount(ironRoot, doomRoot, accountId) == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Any listed read or parse failure returns false, never an exception.
            return false;
        }
    }

    /// <summary>
    /// Each ledger is read fresh from disk. An Iron Twins entry counts if it has either a
    /// background or a start record, while gold and silver entries need a background. Iron Twins
    /// compares its day value directly, whereas gold and silver compare DayId against the ledger
    /// day's name.
    /// </summary>
    private static int UnresolvedBackgroundCount(string ironRoot, string doomRoot, long accountId)
    {
        IronTwinsKeyLedger.State ironLedger = new IronTwinsKeyLedger(ironRoot, accountId).Read();
        DoomTowerBlock.State goldLedger = new DoomTowerBlock.Ledger(doomRoot, accountId).Read();
        string goldDay = DoomTowerBlock.Ledger.DayName(goldLedger.Day);
        DoomTowerBlock.SilverLedger.State silverLedger =
            new DoomTowerBlock.SilverLedger(doomRoot, accountId).Read();
        string silverDay = DoomTowerBlock.SilverLedger.DayName(silverLedger.Day);
        // Only pending or unknown background work of each ledger's current day counts.
        return ironLedger.Entries.Count(e => (e.Background is not null || e.Start is not null)
                && e.Status is "pending" or "unknown"
                && e.Day == ironLedger.Day)
            + goldLedger.Entries.Count(e => e.Background is not null
                && e.Status is "pending" or "unknown"
                && e.DayId == goldDay)
            + silverLedger.Entries.Count(e => e.Background is not null
                && e.Status is "pending" or "unknown"
                && e.DayId == silverDay);
    }
}
