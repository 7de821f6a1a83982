using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Performs one bounded Grim Forest pass from configured idle, rotates to the account's enabled
/// difficulty, executes one discovered frontier step, verifies one fresh observation, then exits.
/// </summary>
internal static partial class GrimForestDailyCli
{
    internal const string OpenTeamAction = "open-team";
    internal const string CollectAction = "collect";
    internal const string FinishDismissAction = "finish-dismiss";
    private const int OpenTeamReadbackPolls = 12;
    private const int FinishDismissReadbackPolls = 12;
    private const string TransitionReadCause =
        "GRIM_FOREST_SNAPSHOT_UNAVAILABLE: Game state changed during the sample; discarded. Take a fresh sample.";
    private const string InvalidCandidateReadCause =
        "GRIM_FOREST_SNAPSHOT_UNAVAILABLE: Invalid candidate pointer.";
    private const int AdvancedEnergyGoal = 10;
    private const int NavigationReadbackPolls = 12;

    internal static bool TryParseArguments(string[] args, out Arguments? parsed)
    {
        parsed = null;
        // Four arguments run a step. A fifth is accepted only when it is "--inspect". The fourth
        // argument may not itself be "--inspect", and the account id must be positive.
        if (args.Length is < 4 or > 5 || args[0] != "--grim-forest-daily")
            return false;
        if (!PidGrammar.TryParse(args[1], out int pid) || !long.TryParse(args[2], out long accountId) || accountId <= 0)
            return false;
        if (string.IsNullOrWhiteSpace(args[3]) || args[3] == "--inspect")
            return false;
        if (args.Length == 5 && args[4] != "--inspect")
            return false;
        // Command-line runs always pass false as the last value, while RunDesktopAction passes
        // true.
        parsed = new Arguments(pid, accountId, args[3], args.Length == 5, false);
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing rule names the refusal. Null means
    /// admitted. Matching the start time refuses a restarted client that reuses the process id.
    /// </summary>
    internal static string? Admit(ClientObservation snapshot, long accountId, DateTime startedUtc)
    {
        if (snapshot.Status != "candidate-state-validated")
            return $"GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the fresh read is '{snapshot.Status}' ({snapshot.Detail ?? "no detail"}).";
        if (snapshot.StartedUtc is null || snapshot.Account is null)
            return "GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the fresh read lacks process or account identity.";
        if (snapshot.StartedUtc != startedUtc)
            return $"GRIM_FOREST_PROCESS_CHANGED: expected lifetime {startedUtc:O}, observed {snapshot.StartedUtc:O}.";
        if (snapshot.Account.AccountId != accountId)
            return $"GRIM_FOREST_ACCOUNT_CHANGED: expected account {accountId}, observed {snapshot.Account.AccountId}.";
        if (snapshot.GameAssemblySha256 != ResourceCatalog.BuildSha256)
            return "GRIM_FOREST_BUILD_UNSUPPORTED: the game build is not admitted for Grim Forest.";
        return null;
    }

    /// <summary>
    /// Only these four codes count as refused. Any other failure maps to UnknownReceipt, because
    /// delivery is then uncertain. A null failure means the command was dispatched.
    /// </summary>
    internal static OpenTeamSubmit OpenTeamDecision(ChannelException? failure) => failure?.Code switch
    {
        "NAV_PRECONDITION_UNMET" or "UNKNOWN_COMMAND"
            or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" => OpenTeamSubmit.Refused,
        null => OpenTeamSubmit.Dispatched,
        _ => OpenTeamSubmit.UnknownReceipt
    };

    /// <summary>
    /// Same mapping as OpenTeamDecision. Keep the four refusal codes in step across all three
    /// decisions.
    /// </summary>
    internal static FinishDismissSubmit FinishDismissDecision(ChannelException? failure) =>
        failure?.Code switch
        {
            "NAV_PRECONDITION_UNMET" or "UNKNOWN_COMMAND"
                or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" => FinishDismissSubmit.Refused,
            null => FinishDismissSubmit.Dispatched,
            _ => FinishDismissSubmit.UnknownReceipt
        };

    /// <summary>
    /// Same mapping as OpenTeamDecision, expressed in the collect submit states.
    /// </summary>
    internal static GrimForestCollect.Submit CollectDecision(ChannelException? failure) =>
        failure?.Code switch
        {
            "NAV_PRECONDITION_UNMET" or "UNKNOWN_COMMAND"
                or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" => GrimForestCollect.Submit.Refused,
            null => GrimForestCollect.Submit.Dispatched,
            _ => GrimForestCollect.Submit.UnknownReceipt
        };

    /// <summary>
    /// Null or empty input leaves the cache untouched. Entries with no name or a non-positive
    /// address are dropped before Restore.
    /// </summary>
    internal static void SeedMetadataCache(ClassMetadataCache cache, IReadOnlyList<ClassMetadataEntry>? entries)
    {
        if (entries is null || entries.Count == 0)
            return;
        cache.Restore(entries
            .Where(e => e is not null && !string.IsNullOrEmpty(e.Name) && e.Address > 0)
            .Select(e => (e.Name, e.Namespace, e.Address)));
    }

    internal static ViewLegs ReadViewLegs(IScanMemory memory, ClassMetadataCache metadataCache, string digest)
    {
        ClassLocator locator = new(memory, metadataCache);
        // For a build outside the catalogue, no open views are captured and each leg holds only a
        // cause.
        if (digest != ResourceCatalog.BuildSha256)
            return ReadBuildUnsupportedLegs(memory, locator, digest);

        GrimForestOpenViews openViews;
        // If the open views cannot be captured, every leg gets the same cause and no observation.
        try { openViews = GrimForestOpenViews.Capture(memory, locator); }
        catch (Exception e) when (IsReadError(e))
        {
            string cause = e.Message;
            return new ViewLegs(null, cause, null, cause, null, cause,
                null, cause, null, cause, null, cause);
        }

        return ReadViewLegs(memory, locator, digest, openViews);
    }

    internal static ViewLegs ReadViewLegs(IReadMemory memory, IClassLocator locator, string digest)
    {
        if (digest != ResourceCatalog.BuildSha256)
            return ReadBuildUnsupportedLegs(memory, locator, digest);

        GrimForestOpenViews openViews;
        try { openViews = GrimForestOpenViews.Capture(memory, locator); }
        catch (Exception e) when (IsReadError(e))
        {
            string cause = e.Message;
            return new ViewLegs(null, cause, null, cause, null, cause,
                null, cause, null, cause, null, cause);
        }
        return ReadViewLegs(memory, locator, digest, openViews);
    }

    /// <summary>
    /// Each cause comes from Unsupported running that reader's digest-only Read. No observation is
    /// produced for this build.
    /// </summary>
    private static ViewLegs ReadBuildUnsupportedLegs(
        IReadMemory memory, IClassLocator locator, string digest) =>
        new(null, Unsupported(() => new GrimForestMapViewReader(memory, locator).Read(digest)),
            null, Unsupported(() =>
                new GrimForestChestPopupReader(memory, locator).Read(digest)),
            null, Unsupported(() =>
                new GrimForestTeamDialogReader(memory, locator).Read(digest)),
            null, Unsupported(() =>
                new GrimForestRollOverlayReader(memory, locator).Read(digest)),
            null, Unsupported(() =>
                new GrimForestSquadSelectionReader(memory, locator).Read(digest)),
            null, Unsupported(() =>
                new GrimForestResultDialogReader(memory, locator).Read(digest)));

    /// <summary>
    /// Each view is read in its own try, so one unreadable view does not hide the others. Only read
    /// errors are caught. Each leg carries either an observation or the cause it is missing.
    /// </summary>
    private static ViewLegs ReadViewLegs(IReadMemory memory, IClassLocator locator,
        string digest, GrimForestOpenViews openViews)
    {
        GrimForestMapViewObservation? map = null;
        string? mapMissing = null;
        try { map = new GrimForestMapViewReader(memory, locator).Read(digest, openViews); }
        catch (Exception e) when (IsReadError(e)) { mapMissing = e.Message; }

        GrimForestChestPopupObservation? chest = null;
        string? chestMissing = null;
        try { chest = new GrimForestChestPopupReader(memory, locator).Read(digest, openViews); }
        catch (Exception e) when (IsReadError(e)) { chestMissing = e.Message; }

        GrimForestTeamDialogObservation? team = null;
        string? teamMissing = null;
        try { team = new GrimForestTeamDialogReader(memory, locator).Read(digest, openViews); }
        catch (Exception e) when (IsReadError(e)) { teamMissing = e.Message; }

        GrimForestRollOverlayObservation? rollOverlay = null;
        string? rollOverlayMissing = null;
        try { rollOverlay = new GrimForestRollOverlayReader(memory, locator).Read(digest, openViews); }
        catch (Exception e) when (IsReadError(e)) { rollOverlayMissing = e.Message; }

        GrimForestSquadSelectionObservation? squadSelection = null;
        string? squadSelectionMissing = null;
        try
        {
            squadSelection = new GrimForestSquadSelectionReader(memory, locator)
                .Read(digest, openViews);
        }
        catch (Exception e) when (IsReadError(e)) { squadSelectionMissing = e.Message; }

        GrimForestResultDialogObservation? resultDialog = null;
        string? resultDialogMissing = null;
        try { resultDialog = new GrimForestResultDialogReader(memory, locator).Read(digest, openViews); }
        catch (Exception e) when (IsReadError(e)) { resultDialogMissing = e.Message; }
        return new ViewLegs(map, mapMissing, chest, chestMissing, team, teamMissing,
            rollOverlay, rollOverlayMissing, squadSelection, squadSelectionMissing,
            resultDialog, resultDialogMissing);
    }

    /// <summary>Starts the ordinary channel before one bounded game-read observation.</summary>
    public static int RunDesktopAction(DesktopActionRequest request, TextWriter? log = null)
    {
        // The variable fills the slot the command line takes from its fourth argument, and is
        // empty when unset.
        string history = Environment.GetEnvironmentVariable("IXLERIX_GRIM_FOREST_HISTORY") ?? string.Empty;
        Arguments args = new(request.Pid, request.AccountId, history, false, true);
        // Single throws unless a non-null squad list holds exactly one squad. A null list gives no
        // squad.
        return Run(args, request.StartedUtc, log, request.BattleSquads?.Single());
    }

    public static int Run(Arguments args, DateTime? expectedStartedUtc = null, TextWriter? log = null,
        BattleSquadAssignment? squad = null)
    {
        log ??= Console.Out;
        bool cancelled = false;
        // The handler cancels process termination and only sets the flag, so the run stops at the
        // next seam check instead of mid-command.
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            cancelled = true;
            e.Cancel = true;
            log.WriteLine("Interrupt received; stopping before the next Grim Forest command.");
        };
        Console.CancelKeyPress += onCancel;
        try
        {
#if REMOTING_CHANNEL
            ClientSubmitSource source = ActionSources.For(args.Pid);
            DateTime? started = expectedStartedUtc;
            long root = 0;
            long gameBase = 0;
            string? digest = null;
            ClassMetadataCache metadataCache = new();
            RemotingChannel? channel = null;
            bool readTraitCards = false;
            GrimForestFootprintCli.SubmitReceiptDiagnostic? footprintDiagnostic = null;
            (string Operation, ChannelException Failure)? submitFailure = null;
            DailySeams seams = new(
                () =>
                {
                    // newToken marks a channel opened by this call. A failed observation disposes
                    // only that channel, so the next Observe reconnects, while a channel from an
                    // earlier call survives a failed read.
                    bool newToken = false;
                    try
                    {
                        if (channel is null)
                        {
                            channel = DemandTyRemotingChannel.Connect(
                                args.Pid, started, root, metadataCache, source);
                            channel.SelectionEvidence = GrimForestTraitCardsCli.TraitEvidence;
                            newToken = true;
                            // Root, game base and digest are taken from the first connection and
                            // reused by every later observation and by the seams that read after
                            // the step.
                            root = channel.Root;
                            gameBase = channel.GameBase;
                            digest = channel.Digest;
                        }
                        return GrimForestDailyModel.ObserveChannel(
                            channel, root, gameBase, digest, args.Expedition,
                            metadataCache, readTraitCards);
                    }
                    catch
                    {
                        if (newToken)
                        {
                            channel?.Dispose();
                            channel = null;
                        }
                        throw;
                    }
                },
                chest =>
                {
                    submitFailure = null;
                    ChannelException? submitted = DemandTyCommands.TrySubmitChestClose(
                        chest, channel, out ulong entryId, source);
                    // These codes drop the channel so the next Observe opens a new one rather than
                    // reusing a broken transport.
                    if (submitted?.Code is "GAME_STATE_UNAVAILABLE" or "REMOTING_UNAVAILABLE"
                        or "TRANSPORT_FRAME_INVALID" or "COMMAND_MARKER_INVALID")
                    {
                        channel?.Dispose();
                        channel = null;
                    }
                    // The failure is kept under its operation name. The lookup seam returns it
                    // only for that same operation, and every submit clears it first.
                    submitFailure = submitted is null
                        ? null
                        : ("close-chest", submitted);
                    return CloseDecision(submitted);
                },
                (footprint, request) =>
                {
                    submitFailure = null;
                    ChannelException? submitted = DemandTyCommands.TrySubmitFootprint(
                        footprint, request.RequestId, request.AreaId, request.OrderId,
                        request.Difficulty, request.Slot, request.Cell, channel, source);
                    footprintDiagnostic = channel?.LastFootprintReceiptDiagnostic;
                    if (submitted?.Code is "GAME_STATE_UNAVAILABLE" or "REMOTING_UNAVAILABLE"
                        or "TRANSPORT_FRAME_INVALID" or "COMMAND_MARKER_INVALID")
                    {
                        channel?.Dispose();
                        channel = null;
                    }
                    submitFailure = submitted is null
                        ? null
                        : ("footprint", submitted);
                    // The result is Refused whenever TryValidate does not report Match, whatever
                    // the submit returned. Only a matching footprint reaches FootprintDecision.
                    return GrimForestFootprintCli.TryValidate(
                        footprint, request.RequestId, request.AreaId, request.Difficulty,
                        request.Slot, request.Cell, out _, out _) != GrimForestFootprint.Sealing.Match
                        ? GrimForestFootprint.Submit.Refused
                        : FootprintDecision(submitted);
                },
                (observation, request) => GrimForestDrawLoopCli.Submit(
                    observation, request, channel, metadataCache, source),
                (observation, request) =>
                {
                    TycoonActionIntent intent =
                        new(request.RequestId, request.IntentKey, request.ExactCandidate);
                    // Reserve must succeed before anything is sent. A reservation failure returns
                    // Failed without a dispatch.
                    TaskFailure? failure = TycoonReducer.Reserve(ref intent,
                        request.PreSealProjection,
                        observation == null ? null : new TycoonModel(observation, request.AccountId),
                        request.DispatchAdmitted);
                    if (failure != null)
                        return GrimForestTeamLoop.Submit.Failed;
                    TycoonCandidate candidate = new(intent.Identity.AccountId, intent.Identity.AreaId,
                        intent.Identity.Kind, intent.Identity.TargetAction, intent.Identity.TargetIndex,
                        intent.Identity.BossCoolingOff, intent.Identity.StateCount, intent.Identity.StateSha256,
                        intent.Identity.CandidateSha256);
                    ExpeditionOption option = (ExpeditionOption)(int)intent.Identity.TargetAction;
                    switch (TeamChannelFacts.SubmitDispatch(channel, candidate, option,
                            intent.Identity.TargetIndex, source))
                    {
                        case DispatchSubmit.Confirmed:
                            return GrimForestTeamLoop.Submit.Committed;
                        // The Refused case is tested before the Failed case. PAYLOAD_INVALID maps
                        // to Failed here, unlike the other decisions, and any code outside both
                        // lists maps to Unknown.
                        case DispatchSubmit.Failure failed
                            when failed.Code is "NAV_PRECONDITION_UNMET"
                                or "UNKNOWN_COMMAND" or "CAPABILITY_DISABLED":
                            return GrimForestTeamLoop.Submit.Refused;
                        case DispatchSubmit.Failure failed
                            when failed.Code is "PAYLOAD_INVALID" or "INVALID_ARGUMENT"
                                || failed.Code.EndsWith("_UNAVAILABLE", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_INVALID", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_EXPIRED", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_CHANGED", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_MISMATCH", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_UNKNOWN", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_MISSING", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_TIMEOUT", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_MISSED", StringComparison.Ordinal)
                                || failed.Code.EndsWith("_FAILED", StringComparison.Ordinal)
                                || failed.Code == "CALL_TIMEOUT":
                            return GrimForestTeamLoop.Submit.Failed;
                        default:
                            return GrimForestTeamLoop.Submit.Unknown;
                    }
                },
                (observation, request) =>
                {
                    submitFailure = null;
                    ChannelException? failure = channel?.SubmitJssCommandByName(
                        GrimForestTeamDialogCli.CommandName, request.Payload,
                        observation.Dispatch.DispatchReadback, source);
                    if (failure is not null)
                        submitFailure = (GrimForestTeamDialogCli.CommandName, failure);
                    return OpenTeamDecision(failure);
                },
                () => cancelled,
                () => Thread.Sleep(250),
                () => DateTimeOffset.UtcNow,
                () => channel is null ? new DuplicateToken() : channel.DuplicateToken(),
                () => footprintDiagnostic,
                (observation, request) =>
                {
                    submitFailure = null;
                    GrimForestCollect.Candidate candidate =
                        observation.RollCollect.CandidateFor(request.Slots);
                    // Without a candidate nothing is submitted. The result is Pending while the
                    // roll overlay is in its Selected phase, otherwise Absent.
                    if (candidate.Count == 0)
                    {
                        return new CollectibleResult(
                            observation.RollOverlay?.Phase == GrimForestRollOverlayObservation.EvidencePhase.Selected
                                ? CollectibleStatus.Pending
                                : CollectibleStatus.Absent);
                    }

                    ChannelException? failure = channel?.SubmitJssCommandByName(
                        GrimForestCollect.CommandName, candidate.Encode(),
                        observation.Dispatch.DispatchReadback, source);
                    if (failure is not null)
                    {
                        if (failure.Code is "CAPABILITY_DISABLED" or "PAYLOAD_INVALID"
                            or "UNKNOWN_COMMAND")
                            channel?.Dispose();
                        submitFailure = (GrimForestCollect.CommandName, failure);
                    }
                    // Only a dispatched collect counts as Committed. Refused and unknown receipts
                    // are both reported as Refused, with the candidate count.
                    return new CollectibleResult(
                        candidate.Count == 0
                            ? CollectibleStatus.Absent
                            : CollectDecision(failure) == GrimForestCollect.Submit.Dispatched
                                ? CollectibleStatus.Committed
                                : CollectibleStatus.Refused,
                        candidate.Count);
                },
                (observation, request) => FinishDismissDecision(
                    observation.Team?.Submit(channel, squad.AdmittedFingerprint)),
                (observation, choice) => GrimForestTraitCardsCli.Submit(channel, observation, choice, source),
                (vendorSample, improvement, offer) =>
                {
                    submitFailure = null;
                    ChannelException? failure = GrimForestVendorCli.ReplayCommand(
                        vendorSample, improvement, offer, out GrimForestVendor.ReplayCommand cmd);
                    // When the replay command cannot be built, nothing is sent and the result is
                    // Refused with agreementFailed set.
                    if (failure is not null)
                        return new GrimForestVendor.Submission(
                            GrimForestVendor.Submit.Refused, agreementFailed: true);
                    GrimForestVendor.Submission submission =
                        GrimForestVendorCli.SubmitConfirmedCommand(cmd,
                            vendorSample, improvement, readback =>
                            {
                                ChannelException? submitted = channel?.SubmitJssCommandByName(
                                    GrimForestVendor.CommandName, cmd.Payload, readback, source);
                                if (submitted is not null)
                                    submitFailure = (GrimForestVendor.CommandName, submitted);
                                return submitted;
                            });
                    return submission;
                },
                (observation, operation) =>
                {
                    submitFailure = null;
                    ChannelException? failure = observation.LocationDispatch.Submit(
                        channel, source, operation,
                        readback => submitFailure = (operation, readback));
                    return NavigationDecision(failure);
                },
                operation => submitFailure is { } failed && failed.Operation == operation
                    ? failed.Failure
                    : null,
                () => GrimForestTeamDescription.Read(channel, squad.Fingerprint.RosterSha256,
                    OpenTeamReadbackPolls),
                () =>
                {
                    // This flag is captured by the Observe seam as well. Once set, every later
                    // observation in this run also reads trait cards.
                    readTraitCards = true;
                    return GrimForestDailyModel.ObserveChannel(
                        channel, root, gameBase, digest, args.Expedition,
                        metadataCache, readTraitCards);
                },
                () => GrimForestTeamDescription.Read(channel, squad.Fingerprint.RosterSha256,
                    FinishDismissReadbackPolls),
                () =>
                {
                    try
                    {
                        // Without a channel this throws REMOTING_UNAVAILABLE. Read errors from
                        // this readback give null rather than failing the run.
                        ClientObservation snapshot = channel?.ReadFreshWritePath(2000) ??
                            throw new ChannelException("REMOTING_UNAVAILABLE",
                                "The Grim Forest perform-once preview has not connected.");
                        return ReadAdvancedEnergyQuest(snapshot);
                    }
                    catch (Exception e) when (IsReadError(e))
                    {
                        // The post-action readback cannot prove or disprove the hidden quest; the
                        // subsequent fresh observation retains ownership of the displayed detail.
                        return null;
                    }
                },
                (repository, issueKey) => AreaQuestClaim.AttestForceComplete(
                    issueKey, AreaQuestServer.ForceCompleteCommandName,
                    GrimForestAreaQuestClaimCli.ForceCompleteSchema, repository,
                    (manifestRepository, schema) => CurrentSnapshotAttestor
                        .ForGrimForestQuestClaim(channel, manifestRepository, schema).Write()));
#else
            // The daily run goes through the engine channel: the seams are those of the
            // engine-channel session (GrimForestDailyCli.ChannelSession.cs).
            ChannelSession forest = new(new RunContext(args, log, squad, () => cancelled), expectedStartedUtc,
                ActionSources.For(args.Pid));
            DailySeams seams = forest.Seams();
#endif
            try
            {
                return RunWithSeams(args, seams, log);
            }
            finally
            {
                // Disposes whichever channel is current when the run ends, including one opened
                // after an earlier channel was dropped.
#if REMOTING_CHANNEL
                channel?.Dispose();
#else
                forest.channel?.Dispose();
#endif
            }
        }
        finally
        {
            // The handler is removed even on failure, so repeated runs in one process do not stack
            // handlers.
            Console.CancelKeyPress -= onCancel;
        }
    }

    internal static int RunWithSeams(Arguments args, DailySeams seams, TextWriter? log = null)
    {
        log ??= Console.Out;
        // One clock reading serves the whole run, so ledger, recovery and inspection agree on the
        // same instant.
        DateTimeOffset now = seams.UtcNow();
        (GrimForestPolicy policy, string? policyError) = LoadPolicy(args.PolicyDirectory, args.AccountId);
        // Policy is checked before the ledgers and the game, so a disabled or unreadable policy
        // refuses with status 3 before anything is observed. Inspection skips the enabled check.
        if (policyError is not null)
            return EmitTerminal(log, 3, "refused", "none", policyError, args.AccountId);
        if (!args.Inspect && !policy.Enabled)
            return EmitTerminal(log, 3, "refused", "none",
                "GRIM_FOREST_DISABLED: Grim Forest is disabled in the account policy.", args.AccountId);

        GrimForestEnergyLedger ledger;
        GrimForestBossHoldLedger bossHolds;
        try
        {
            ledger = new GrimForestEnergyLedger(args.PolicyDirectory, args.AccountId);
            bossHolds = new GrimForestBossHoldLedger(args.PolicyDirectory, args.AccountId);
            ledger.Read();
            bossHolds.Read();
            ReadVendorLedger(args);
        }
        catch (Exception e) when (IsReadError(e))
        {
            return EmitTerminal(log, 3, "refused", "none",
                "GRIM_FOREST_LEDGER_INVALID: " + e.Message, args.AccountId);
        }

        DailyObservation sample = ObserveAfterTransition(seams, log);
        if (!sample.SnapshotAvailable || sample.Model is null)
            return EmitTerminal(log, 3, "refused", "none",
                sample.SnapshotCause ?? "GRIM_FOREST_OBSERVATION_UNAVAILABLE: FoggyForest observation is unreadable.",
                args.AccountId);
        // Both the sample's account and the model's account must equal the requested account.
        if (sample.AccountId != args.AccountId || sample.Model.AccountId != args.AccountId)
            return EmitTerminal(log, 3, "refused", "none",
                $"GRIM_FOREST_ACCOUNT_CHANGED: observed account {sample.Model.AccountId} differs from requested {args.AccountId}.",
                args.AccountId);
        // Inspection returns before the ledger observes energy and before any command or
        // navigation.
        if (args.Inspect)
            return PrintInspect(log, policy, ledger, bossHolds, sample, now);

        GrimForestObservation model = sample.Model;
        // Rotation is tracked only unattended. Attended runs pass null to the energy ledger
        // instead of a revision.
        if (args.Unattended) bossHolds.ObserveRotation(model.RotationRevision);
        GrimForestEnergyLedger.State energyBefore = ledger.Observe(model.DistortedEnergy, now,
            args.Unattended ? model.RotationRevision : null);
        // Recovering a footprint reveal can write the ledger, so the energy state is read again
        // when an entry comes back.
        GrimForestEnergyLedger.Entry? recovered = RecoverFootprintReveal(
            sample, energyBefore, ledger, bossHolds, seams, log, now);
        if (recovered is not null)
            energyBefore = ledger.Read();
        // A recovered reveal with no observed energy debit counts as this run's step and ends with
        // status 0 without issuing another command.
        if (recovered?.Status == "complete" && recovered.ObservedSpend == 0)
            return EmitTerminal(log, 0, "complete", "reveal",
                "GRIM_FOREST_REVEAL_RECOVERED: The same tile is revealed and no energy debit was observed.",
                args.AccountId, recovered.DifficultyId, recovered.SlotId, model.RotationRevision,
                recovered.EnergyBefore, model.DistortedEnergy, energyBefore.SpentToday);
        // An active battle refuses the run before any quest claim, routing or step.
        string? battleState = ActiveForegroundBattle(sample);
        if (battleState is not null)
            return RefuseActiveBattle(log, sample, battleState, energyBefore.SpentToday);

        if (args.Unattended)
        {
            int? claimResult = TryClaimQuest(args, seams, log, sample);
            if (claimResult.HasValue) return claimResult.Value;
        }

        bool navigationAttempted = false;
        // Wraps navigation only to record that it was attempted. That record, not the status,
        // decides later whether the visit may be left.
        if (args.Unattended && seams.SubmitNavigation is { } innerSubmitNavigation)
            seams = seams with { SubmitNavigation = (sample, operation) =>
            {
                navigationAttempted = true;
                return innerSubmitNavigation(sample, operation);
            } };
        bool forestMutationAttempted = false;
        // Unattended runs route first. A null result means routing did not finish the run and the
        // observed step runs. When routing returns a status, no forest mutation is recorded.
        int? beforeLoop = args.Unattended
            ? RouteBeforeStep(args, seams, log, policy, ledger, bossHolds, sample, now)
            : null;
        int status = beforeLoop ?? RunObservedStep(args, seams, log, policy, ledger, bossHolds,
            sample, now, energyBefore, out forestMutationAttempted);
        // Quest progress is reported only after success, with no result dialog showing and the
        // quest still open.
        if (status == 0 && sample.ResultDialog?.Available != true &&
            OpenEnergyQuest(sample) is { } before)
            ReportEnergyQuest(ledger, energyBefore, before, seams, log);
        // The visit is left only when an unattended run failed, no navigation or forest command
        // was attempted, the forest foreground was owned at the start and the run was not
        // cancelled. The returned status is the same whether or not it leaves.
        if (args.Unattended && status != 0 && !navigationAttempted && !forestMutationAttempted &&
            OwnsForestForeground(sample) && !seams.Cancelled())
        {
            DailyObservation current = seams.Observe();
            // A fresh observation must show the same client still owning the forest foreground,
            // with no roll overlay or battle, before leaving. Otherwise the failed status is
            // returned alone.
            if (SameClient(sample, current) && OwnsForestForeground(current) &&
                !HasRollOverlay(current) && ActiveForegroundBattle(current) is null)
                LeaveVisit(args, seams, log, bossHolds, current,
                    "the current Grim Forest step is blocked");
        }
        return status;
    }

    /// <summary>
    /// A complete or missing quest yields null, so no progress is reported.
    /// </summary>
    private static ResourceSpendQuest.Progress? OpenEnergyQuest(DailyObservation sample) =>
        sample.AdvancedEnergyQuest is { Complete: false } quest ? quest : null;

    /// <summary>Reads only the current observation's already-decoded wire quests.</summary>
    private static ResourceSpendQuest.Progress? ReadAdvancedEnergyQuest(ClientObservation snapshot)
    {
        // A quest decode error is treated as no quest, never as zero progress.
        if (snapshot.QuestsError != null)
            return null;
        return ResourceSpendQuest.Read(snapshot.Quests, DateTime.UtcNow, 5368001, 10000, AdvancedEnergyGoal);
    }

    private static void ReportEnergyQuest(
        GrimForestEnergyLedger ledger,
        GrimForestEnergyLedger.State beforeEnergy,
        ResourceSpendQuest.Progress quest,
        DailySeams seams,
        TextWriter log)
    {
        try
        {
            GrimForestEnergyLedger.State after = ledger.Read();
            // Credit is counted only when the ledger day and rotation are unchanged and the day is
            // still today. A rollover would make the difference meaningless. For example,
            // SpentToday 4 before and 6 after gives a spend of 2.
            if (after.Day != beforeEnergy.Day ||
                after.RotationRevision != beforeEnergy.RotationRevision ||
                after.Day != GrimForestEnergyLedger.DayNumber(seams.UtcNow()))
                return;

            int spent = after.SpentToday - beforeEnergy.SpentToday;
            ReportEnergyQuestCredit(quest, spent, null, seams, log);
        }
        catch (Exception e) when (IsReadError(e))
        {
            log.WriteLine("Grim Forest Advanced quest readback unavailable. " + e.Message);
        }
    }

    private static void ReportEnergyQuestCredit(
        ResourceSpendQuest.Progress? before, int spent, ResourceSpendQuest.Progress? observedAfter,
        DailySeams seams, TextWriter log)
    {
        // The quest must expire at the next UTC midnight. A quest read at 15:00 UTC needs a
        // deadline of 00:00 UTC the following day. Otherwise it belongs to another day and is not
        // reported.
        if (before is null || before.Complete || spent <= 0 ||
            before.DeadlineUtc != seams.UtcNow().UtcDateTime.Date.AddDays(1))
            return;
        // The caller's own after-observation is tried first. The seam is polled only when that
        // does not report completion.
        if (ReportAdvancedQuestCompletion(before, observedAfter))
            return;

        try
        {
            if (seams.ReadAdvancedEnergyQuest is not { } readAfter)
                return;
            // At most three reads, with a Delay only between them; in Run that is two waits of 250
            // ms. The deadline is rechecked each time, so crossing midnight stops polling.
            for (int poll = 0; poll < 3 && !seams.Cancelled(); poll++)
            {
                if (poll > 0) seams.Delay();
                if (seams.Cancelled() ||
                    before.DeadlineUtc != seams.UtcNow().UtcDateTime.Date.AddDays(1))
                    return;
                if (ReportAdvancedQuestCompletion(before, readAfter()))
                    return;
            }
        }
        catch (Exception e) when (IsReadError(e))
        {
            log.WriteLine("Grim Forest Advanced quest readback unavailable. " + e.Message);
        }
    }
}
