/*
 * Advances the Campaign daily quest over an engine channel attached to a game client process,
 * re-checking before each step that the process start time, account id and game assembly digest
 * still match what was first observed. Run checks the environment and resolves a per-account
 * handoff file, then clears a leftover handoff or refuses to start. It then either inspects once
 * or lets CampaignQuest.Run step through callbacks that close popups, note a battle start, write
 * the handoff atomically and prepare squads. TryFinishBackground compares a saved handoff with a
 * live multibattle-rewards observation and either hands it to a finish callback or retires it.
 * FinishBackground collects a handed-off battle and deletes its file. Run returns 0 on success, 3
 * when blocked and 1 on failure.
 */
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

// Campaign daily quest advancement over the engine channel. Every step is
// checked against the observed client session, account and pinned build.
public static class CampaignQuestCli
{
    /// <summary>
    /// Run the Campaign daily quest. With handoff, a battle that outlasts this
    /// command is parked in a per-account background file for later pickup; a
    /// pending file from an earlier run blocks a new one.
    /// </summary>
    public static int Run(int pid, long accountId, bool simulate, Action<string>? log = null,
        bool submit = false, int[]? heroIds = null, BattleSquadAssignment? squad = null)
    {
        // The desktop seam passes these by name; simulate is inspect, submit is the background handoff.
        bool inspectOnly = simulate, handoff = submit; Action<string>? outcome = log; int[]? explicitTeam = heroIds;
        // Set only inside the step callback. The ChannelException handler reads it to choose
        // between exit code 3 and 1.
        bool battleStartAttempted = false;
        try
        {
            var source = ActionSources.For(pid);
            // This first snapshot fixes the process start time that every AssertObserved call
            // compares against. A missing start time throws IOException, which becomes
            // CAMPAIGN_UNAVAILABLE with exit code 1.
            ClientObservation initial = Observe();
            DateTime started = initial.StartedUtc ?? throw new IOException("The process creation time is unavailable.");
            AssertObserved();
            var lossHistory = Environment.GetEnvironmentVariable("IXLERIX_CAMPAIGN_HISTORY");
            // Inspect runs may proceed without the history root. Any spending run refuses here,
            // before the channel is opened.
            if (!inspectOnly && string.IsNullOrWhiteSpace(lossHistory))
            {
                throw new ChannelException("CAMPAIGN_LOSS_HISTORY_UNAVAILABLE",
                    "IXLERIX_CAMPAIGN_HISTORY is required before Campaign spending.", false);
            }
            // BackgroundPath reads the same variable. For spending runs it was already checked, so
            // this throw can only be reached by an inspect run that also asked for handoff.
            string? pendingPath = handoff
                ? BackgroundPath(accountId) ?? throw new IOException("Campaign background history directory is required.")
                : null;
            // Inspect runs get no ledger, and CampaignQuest.Run then receives null losses.
            var campaignLocks = inspectOnly || string.IsNullOrWhiteSpace(lossHistory)
                ? null
                : new CampaignQuest.LossLedger(lossHistory, accountId, DesktopActionCli.ActivationStartedUtc);
            using var channel = EngineChannel.Open(pid);
            // A battle that outlasted an earlier run left a per-account handoff.
            // Retire it if the client already released it; otherwise it still
            // needs pickup before a new run may start.
            if (pendingPath is not null && File.Exists(pendingPath))
            {
                AssertObserved();
                // The finish callback always returns false here, so this call never collects
                // anything. It can only retire an orphaned handoff, and a still-matching run
                // leaves the file in place.
                MultibattleRewards.Observation observed = channel.MultibattleRewardsStep("inspect");
                TryFinishBackground(pendingPath, observed, _ => false, Console.WriteLine);
                // Even after the file is retired, a client in any state other than idle or
                // rewards-collected blocks a new run with exit code 3.
                if (File.Exists(pendingPath) || observed.State is not ("idle" or "rewards-collected"))
                {
                    Console.Error.WriteLine("CAMPAIGN_BACKGROUND_PENDING: a background result still needs pickup.");
                    return 3;
                }
            }
            CampaignQuest.Observation? last = null;
            if (inspectOnly)
            {
                // Sends one inspect request and records its observation through ObserveStep.
                // Nothing is spent.
                ObserveStep(channel.CampaignStep(new CampaignQuest.Request("inspect", 0, 0, 0, null, null, 0, null)));
            }
            else
            {
                // A popup is presentation state, not a reason to surrender the
                // user's shell. Offer popups are closed before stepping.
                channel.CloseOfferPopups(AssertObserved, Console.WriteLine);
                CampaignQuest.Run(request =>
                {
                    // Popups are closed again before every non-inspect step, because they can
                    // appear between steps.
                    if (request.Step is not "inspect") channel.CloseOfferPopups(AssertObserved, Console.WriteLine);
                    // The flag is set before CampaignStep, so a throw during the start request
                    // still counts as an attempted start.
                    if (request.Step is "start-background") battleStartAttempted = true;
                    return channel.CampaignStep(request);
                }, AssertObserved, () => Thread.Sleep(500), ObserveStep, explicitTeam: explicitTeam,
                    handoff: pendingPath is null ? null : run =>
                    {
                        // An invalid run identity throws IOException before anything is written.
                        if (!run.IsValid) throw new IOException("CAMPAIGN_BACKGROUND_UNAVAILABLE: handoff identity is invalid.");
                        Directory.CreateDirectory(Path.GetDirectoryName(pendingPath)!);
                        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(run);
                        // The run is written to a .tmp sibling and flushed to disk first, so the
                        // final path never holds a partial file.
                        using (var stream = new FileStream(pendingPath + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            stream.Write(bytes); stream.Flush(flushToDisk: true);
                        }
                        // The two-argument File.Move throws IOException if the destination already
                        // exists, so an existing handoff is never overwritten.
                        File.Move(pendingPath + ".tmp", pendingPath);
                        Console.WriteLine($"campaign: background handed off run={run.RunId} stage={run.StageId}");
                        string? session = Environment.GetEnvironmentVariable("ZENTATIA_SESSION");
                        // The desktop BackgroundStart record is printed only when the session id
                        // is 1 to 64 characters long.
                        if (session is { Length: > 0 and <= 64 })
                        {
                            // The period id comes from the matching quest's deadline in the
                            // initial snapshot. If no deadline is found, CampaignPeriodId falls
                            // back to the run's reset id.
                            string periodId = CampaignPeriodId(initial.Quests?.Quests.FirstOrDefault(q => q.QuestId == run.QuestId)?.TimeDeadlineUtc, run.ResetId);
                            Console.WriteLine(DesktopActionOutcome.BackgroundStart(
                                "campaign-daily", run.RunId, run.StageId, started, session, periodId,
                                new { questId = run.QuestId, before = run.Before, required = run.Required }));
                        }
                    }, losses: campaignLocks,
                    preparePreset: squad is not null && squad.PresetId > 0 && !squad.Unavailable
                        ? teamStage =>
                        {
                            AssertObserved();
                            // Reads the team for the stage using the squad's preset. This delegate
                            // is built only when the preset id is positive and the squad is not
                            // marked unavailable.
                            channel.SquadGearReadTeam(accountId, "campaign-quest", teamStage, squad.PresetId);
                        } : null,
                    prepareGear: squad is null ? null : stageId => ArenaSquadGear.PreparePveTeam(pid, accountId,
                        "campaign-quest", stageId, squad with { PresetId = 0 }, channel, Observe, AssertObserved, Console.WriteLine).Invoke());
                // The final outcome is reported only when no handoff file remains. A parked battle
                // is reported through BackgroundStart instead.
                if (last is not null && (pendingPath is null || !File.Exists(pendingPath))) outcome?.Invoke(DesktopActionOutcome.Campaign(last));
            }
            return 0;

            // A gone client or a missing snapshot throws IOException, which stops the run with
            // CAMPAIGN_UNAVAILABLE.
            ClientObservation Observe()
            {
                SnapshotRouter.SnapshotOutcome served = source.Serve();
                if (served.Gone || served.Snapshot is not { } snapshot)
                    throw new IOException("The client is unavailable.");
                return snapshot.State;
            }

            void AssertObserved()
            {
                ClientObservation current = Observe();
                // A changed start time means the pid now belongs to a different process session.
                if (current.StartedUtc != started)
                    throw new IOException("The client process session changed.");
                // A missing account and a different account id are both refused.
                if (current.Account is null || current.Account.AccountId != accountId)
                    throw new IOException("The client account does not match this run or is unreadable.");
                // The observed game assembly digest must equal the pinned digest exactly.
                if (current.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The game build is not admitted for campaign battles.");
            }

            void ObserveStep(CampaignQuest.Observation result)
            {
                // Keeps the latest observation; Run reports it as the outcome after stepping ends.
                last = result;
                Console.WriteLine($"campaign: state={result.State} quest={result.QuestId} progress={result.CountCollected}/{result.CountRequired} stage={result.StageId} energy={result.Energy} cost={result.EnergyCost} battle={result.BattleId} result={result.BattleResult}");
            }
        }
        catch (ChannelException error)
        {
            Console.Error.WriteLine($"{error.Code}: {error.Message}");
            outcome?.Invoke(DesktopActionOutcome.Failure("campaign-daily", error.Code, error.Message));
            // A refusal before the battle start was submitted changed nothing;
            // keep the conventional blocked status.
            return IsUnsubmittedPreStartRefusal(battleStartAttempted, error) ? 3 : 1;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine($"CAMPAIGN_UNAVAILABLE: {error.Message}");
            outcome?.Invoke(DesktopActionOutcome.Failure("campaign-daily", "CAMPAIGN_UNAVAILABLE", error.Message));
            return 1;
        }
    }

    /// <summary>
    /// A deadline of Local kind is converted to UTC first; Utc and Unspecified values are formatted
    /// as they are, with a Z suffix. Without a deadline, the reset id is parsed assuming UTC and
    /// formatted the same way, and an unparseable reset id is returned unchanged.
    /// </summary>
    internal static string CampaignPeriodId(DateTime? deadlineUtc, string resetId)
    {
        if (deadlineUtc is { } deadline)
        {
            if (deadline.Kind == DateTimeKind.Local) deadline = deadline.ToUniversalTime();
            return deadline.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
        return DateTimeOffset.TryParse(resetId, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture)
            : resetId;
    }

    // Only a navigation precondition refusal before any battle start proves
    // that nothing was submitted.
    internal static bool IsUnsubmittedPreStartRefusal(bool battleStartAttempted, ChannelException error) =>
        !battleStartAttempted && error.Code == "NAV_PRECONDITION_UNMET";

    /// <summary>
    /// Returns null when the variable is blank. Otherwise the file is named
    /// "&lt;accountId&gt;.background.json" in that directory.
    /// </summary>
    internal static string? BackgroundPath(long accountId)
    {
        var root = Environment.GetEnvironmentVariable("IXLERIX_CAMPAIGN_HISTORY");
        return string.IsNullOrWhiteSpace(root)
            ? null
            : Path.Combine(root, $"{accountId}.background.json");
    }

    /// <summary>
    /// Returns true only when the finish callback accepts a run that matches the observation. Every
    /// other path returns false, including a successful retirement and every read failure.
    /// </summary>
    internal static bool TryFinishBackground(
        string path,
        MultibattleRewards.Observation observed,
        Func<CampaignQuest.BackgroundRun, bool> finish,
        Action<string> log)
    {
        if (!File.Exists(path)) return false;
        CampaignQuest.BackgroundRun run;
        try
        {
            run = JsonSerializer.Deserialize<CampaignQuest.BackgroundRun>(
                File.ReadAllText(path), BackgroundJson)
                ?? throw new IOException("Campaign background handoff is unreadable.");
            if (!run.IsValid || !MatchesPathAccount(path, run))
                throw new IOException("Campaign background handoff identity is invalid.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            log($"CAMPAIGN_BACKGROUND_UNAVAILABLE: {error.Message}");
            return false;
        }
        // Outside the idle state, the observed run id must be a non-empty GUID in "D" form, or the
        // file is left untouched.
        if ((!Guid.TryParseExact(observed.RunId, "D", out var observedRun) || observedRun == Guid.Empty)
            && observed.State != "idle")
            return false;
        string expectedHex = run.RunId;
        // The saved run id must be exactly 32 hex digits. Its 16 decoded bytes are passed to the
        // Guid byte-array constructor for comparison.
        if (expectedHex is not { Length: 32 } || !expectedHex.All(Uri.IsHexDigit))
        {
            log("CAMPAIGN_BACKGROUND_UNAVAILABLE: saved run identity is unreadable.");
            return false;
        }
        bool matches = observed.RunId is not null && observedRun == new Guid(Convert.FromHexString(expectedHex));
        // In a reward-bearing state, a matching run is finished only if its stage also matches. A
        // non-matching run is kept unless the observed stage is positive; a positive stage falls
        // through to retirement.
        if (observed.State is "background-complete" or "rewards-pending" or "rewards-ready")
        {
            if (matches) return observed.StageId == run.StageId && finish(run);
            if (observed.StageId is not > 0) return false;
        }
        else if (observed.State != "idle" && (observed.State is not "rewards-collected" || observed.StageId is not > 0))
            return false;
        // The client already released the battle without delivering our run.
        // Retire the orphan so it cannot block future account battles.
        try
        {
            // The file is renamed with a random suffix instead of deleted, so repeated retirements
            // at the same path do not collide.
            File.Move(path, path + $".{Guid.NewGuid():N}.retired");
            Console.WriteLine(DesktopActionOutcome.BackgroundResolution(
                "campaign-daily", run.RunId, run.StageId, "retired", "settled"));
            log($"multibattle-rewards: retired run={run.RunId} observed={observed.State} liveRun={observed.RunId ?? "none"}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // If archiving fails, the failure is only logged and the handoff stays in place, so it
            // keeps blocking later runs.
            log($"CAMPAIGN_BACKGROUND_UNAVAILABLE: could not archive the handoff: {error.Message}");
        }
        return false;
    }

    /// <summary>
    /// A handoff holding properties that BackgroundRun does not define throws JsonException, which
    /// TryFinishBackground logs as unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions BackgroundJson = new()
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// For example, "42.background.json" gives the stem "42.background", a separator at index 2 and
    /// the account 42. NumberStyles.None rejects signs and whitespace, and 0 is refused.
    /// </summary>
    private static bool TryPathAccount(string path, out long accountId)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        int separator = stem?.LastIndexOf('.') ?? -1;
        if (stem is null || separator <= 0)
        {
            accountId = 0;
            return false;
        }
        return long.TryParse(stem[..separator], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out accountId) && accountId > 0;
    }

    /// <summary>
    /// A run whose AccountId is 0 matches any valid account taken from the path.
    /// </summary>
    private static bool MatchesPathAccount(string path, CampaignQuest.BackgroundRun run) =>
        TryPathAccount(path, out var accountId) && (run.AccountId == 0 || run.AccountId == accountId);

    // The loss history lives in the handoff file's directory, for the account
    // named by the handoff file.
    private static CampaignQuest.LossLedger LossLedgerForPath(string path, CampaignQuest.BackgroundRun run)
    {
        // The ledger is rooted at the directory that holds the handoff file.
        if (TryPathAccount(path, out var accountId) && MatchesPathAccount(path, run)
            && Path.GetDirectoryName(path) is { Length: > 0 } root)
            return new CampaignQuest.LossLedger(root, accountId);
        throw new IOException("CAMPAIGN_LOSS_HISTORY_UNAVAILABLE: Campaign handoff path has no valid account history root.");
    }

    /// <summary>
    /// Collect a handed-off background battle over the given channel. False
    /// means the handoff file stays for shared pickup.
    /// </summary>
    internal static bool FinishBackground(
        string path,
        CampaignQuest.BackgroundRun run,
        EngineChannel channel,
        Action validate)
    {
        // An invalid or mismatched handoff throws instead of returning false, so it is never kept
        // for shared pickup.
        if (!run.IsValid || !MatchesPathAccount(path, run))
            throw new IOException("CAMPAIGN_BACKGROUND_UNAVAILABLE: saved run identity is invalid.");
        var campaignLock = LossLedgerForPath(path, run);
        // Becomes true on the first non-inspect step; the catch filter below reads it.
        bool mutationAttempted = false;
        CampaignQuest.Observation? final;
        try
        {
            final = CampaignQuest.FinishBackground(run,
                request => { if (request.Step is not "inspect") { mutationAttempted = true; channel.CloseOfferPopups(validate, Console.WriteLine); } return channel.CampaignStep(request); },
                validate, () => Thread.Sleep(500), campaignLock);
        }
        catch (ChannelException error) when (!mutationAttempted && !error.ClosesChannel
            && error.Code is "NAV_PRECONDITION_UNMET" or "STEP_OUTCOME_AMBIGUOUS")
        {
            // Nothing was submitted; keep the file for shared pickup.
            Console.WriteLine($"CAMPAIGN_BACKGROUND_UNAVAILABLE: {error.Message} Using shared pickup for the live report.");
            return false;
        }
        // A null result means the battle is still running. The file stays, and true tells the
        // caller this pickup owned it.
        if (final is null)
        {
            Console.WriteLine("multibattle-rewards: deferred (battle active)");
            return true;
        }
        // The file is deleted before any reporting, so a loss reported below cannot leave it to be
        // collected twice.
        File.Delete(path);
        Console.WriteLine(DesktopActionOutcome.BackgroundResolution(
            "multibattle-rewards", run.RunId, run.StageId, "collected", "settled"));
        Console.WriteLine($"multibattle-rewards: settled run={run.RunId} (Campaign {final.CountCollected}/{final.CountRequired})");
        // A loss prints a failure record and then throws IOException, even though the battle was
        // already collected.
        if (final.BattleResult == "loss")
        {
            // A lost battle was collected: report the failure and stop
            // further campaign spending.
            string message = $"Campaign fight LOST: background run {run.RunId} was collected. Further campaign spending stopped.";
            Console.WriteLine(DesktopActionOutcome.Failure("campaign-daily",
                "CAMPAIGN_BATTLE_LOST", message));
            throw new IOException(message);
        }
        Console.WriteLine(DesktopActionOutcome.Campaign(final));
        return true;
    }
}
