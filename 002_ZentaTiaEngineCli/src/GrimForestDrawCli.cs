using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class GrimForestDrawCli
{
    internal static bool TryParseArguments(
        string[] args,
        out Arguments? parsed)
    {
        parsed = null;
        // Accepts exactly five or six arguments: mode flag, pid, account id above zero, difficulty
        // 1 or 2, and slot 1 to 403. The difficulty test reads as (is 1 or 2) == false, so any
        // other difficulty is rejected.
        if (args.Length is < 5 or > 6 ||
            args[0] != "--grim-forest-draw" ||
            !PidGrammar.TryParse(args[1], out int processId) ||
            !long.TryParse(args[2], out long accountId) ||
            accountId <= 0 ||
            !int.TryParse(args[3], out int difficultyId) ||
            difficultyId is 1 or 2 == false ||
            !int.TryParse(args[4], out int slotId) ||
            slotId is < 1 or > 403)
        {
            return false;
        }
        // A sixth argument is accepted only as "--inspect"; any other value fails the whole parse.
        if (args.Length == 6)
        {
            if (args[5] != "--inspect")
            {
                return false;
            }
        }
        parsed = new Arguments(
            processId,
            accountId,
            difficultyId,
            slotId,
            args.Length == 6);
        return true;
    }

    /// <summary>
    /// Returns null when the snapshot is admitted, otherwise the refusal text. The checks run in a
    /// fixed order, so the first failing rule names the error.
    /// </summary>
    internal static string? Admit(
        ClientObservation snapshot,
        long accountId,
        DateTime startedUtc)
    {
        if (snapshot.Status != "candidate-state-validated")
        {
            return "GRIM_FOREST_DRAW_SNAPSHOT_UNAVAILABLE: the fresh read" +
                   $" is '{snapshot.Status}' ({snapshot.Detail ?? "no detail"}).";
        }
        if (snapshot.StartedUtc != startedUtc)
        {
            return "GRIM_FOREST_PROCESS_CHANGED: the process start time" +
                   " differs from the bound lifetime.";
        }
        if (snapshot.Account is null || snapshot.Account.AccountId != accountId)
        {
            return $"GRIM_FOREST_ACCOUNT_CHANGED: the fresh read does not publish account {accountId}.";
        }
        if (snapshot.GameAssemblySha256 !=
            ResourceCatalog.BuildSha256)
        {
            return "GRIM_FOREST_DRAW_BUILD_UNSUPPORTED: the game build is" +
                   " not admitted for this draw layout.";
        }
        return null;
    }

    /// <summary>
    /// NAV_PRECONDITION_UNMET is the only helper failure treated as not sent. Any other channel
    /// error may have reached the client, so it counts as uncertain.
    /// </summary>
    internal static GrimForestDrawLoop.Submit Decision(
        ChannelException? failure)
    {
        return failure is null
            ? GrimForestDrawLoop.Submit.Dispatched
            : failure.Code == "NAV_PRECONDITION_UNMET"
                ? GrimForestDrawLoop.Submit.BeforeSend
                : GrimForestDrawLoop.Submit.Uncertain;
    }

    /// <summary>
    /// Exit codes: complete 0, noop 4, refused 3, and any other state 1. The catch in Run uses the
    /// same 3 and 1.
    /// </summary>
    internal static int ExitCode(GrimForestDrawLoop.Result result) =>
        result.State switch
        {
            "complete" => 0,
            "noop" => 4,
            "refused" => 3,
            _ => 1
        };

    /// <summary>
    /// Only difficulties 1 and 2 get past parsing, so any value other than 1 maps to 10204.
    /// </summary>
    internal static int RedrawResourceId(int difficulty) =>
        difficulty == 1 ? 10104 : 10204;

    public static int Run(Arguments args)
    {
        ClientSnapshotSource source = ActionSources.For(args.Pid);
        DateTime? started = null;
        long root = 0, gameBase = 0;
        string? digest = null;
        // Set just before the dispatch call. From then on, a thrown error is reported as uncertain
        // (exit 1), not refused (exit 3).
        bool submitted = false;
        var cancelled = false;
        void OnCancel(object? sender, ConsoleCancelEventArgs e)
        {
            // Keeps the process alive on Ctrl+C. The loop sees the flag and stops before sending,
            // instead of being killed mid-dispatch.
            e.Cancel = true;
            cancelled = true;
        }

        Console.CancelKeyPress += OnCancel;
        try
        {
            // The first call binds the process start time, the anchor root, the GameAssembly base
            // and the build digest. Later calls must match that start time, or they throw.
            ClientObservation snapshot()
            {
                ClientObservation observation = SnapshotPoll.Read(
                    () => source.Serve().Snapshot?.State ??
                          throw new IOException(
                              "GRIM_FOREST_DRAW_SNAPSHOT_UNAVAILABLE: the client has no fresh snapshot."));
                // Before anything is bound, the observation's own start time is used. A snapshot
                // without one is refused.
                if ((started ?? observation.StartedUtc) is not { } processStarted)
                {
                    throw new IOException(
                        "GRIM_FOREST_PROCESS_CHANGED: the snapshot has no process start time.");
                }
                string? rejected = Admit(
                    observation, args.AccountId, processStarted);
                if (rejected is not null)
                {
                    throw new IOException(rejected);
                }
                if (started is null)
                {
                    started = observation.StartedUtc;
                    ClientResolutionState resolution = source.Resolution(started.Value) ??
                        throw new IOException(
                            "GRIM_FOREST_DRAW_ANCHOR_UNAVAILABLE: the read session has no validated AppModel root.");
                    // The resolution must belong to the same pid and process start. Otherwise the
                    // anchor could come from a reused pid.
                    if (resolution.Pid != args.Pid ||
                        resolution.ProcessStartedUtc != started.Value)
                    {
                        throw new IOException(
                            "GRIM_FOREST_PROCESS_CHANGED: the resolution state belongs to another process generation.");
                    }
                    root = resolution.AnchorSlot;
                    ModuleInfo module = observation.Modules.FirstOrDefault(
                        m => m.Name.Equals(
                            "GameAssembly.dll", StringComparison.OrdinalIgnoreCase)) ??
                        throw new IOException(
                            "GRIM_FOREST_DRAW_GAME_MODULE_MISSING: GameAssembly.dll is not in the snapshot.");
                    gameBase = module.Base;
                    digest = observation.GameAssemblySha256;
                }
                return observation;
            }

            GrimForestTeamDialogObservation? dialogInspection = null;
            // Always calls snapshot() first, so started, root and digest are set before the reads
            // below use them.
            GrimForestDrawLoop.Observation sample()
            {
                snapshot();
                using var memory = new ProcessMemory(args.Pid);
                // The creation time is checked before and after each memory read. A restart or pid
                // reuse in between makes the read fail instead of mixing two processes.
                long beforeCreation = memory.CreationTimeFileTime();
                if (beforeCreation != started!.Value.ToFileTimeUtc())
                {
                    throw new IOException(
                        "GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");
                }
                GrimForestObservation model = new GrimForestReader(memory)
                    .Read(root, gameBase, digest, false);
                AccountState account = new AccountReader(memory)
                    .Read(root, false, digest);
                // The model, the account read and the requested account must all agree. Otherwise
                // the sample is discarded as a changed account.
                if (account.AccountId != model.AccountId ||
                    model.AccountId != args.AccountId)
                {
                    throw new IOException(
                        "GRIM_FOREST_ACCOUNT_CHANGED: the account changed between the model and dialog reads.");
                }
                GrimForestTeamDialogObservation? dialog = null;
                string? dialogError = null;
                // Dialog read errors are recorded, not thrown. The sample still publishes, and the
                // error text takes precedence over the dialog's own cause.
                try
                {
                    dialog = new GrimForestTeamDialogReader(
                            memory, new ClassLocator(memory))
                        .Read(digest);
                }
                catch (Exception ex) when (
                    ex is IOException or InvalidOperationException or
                    ArgumentException or UnauthorizedAccessException)
                {
                    dialogError = ex.Message;
                }
                long afterCreation = memory.CreationTimeFileTime();
                if (afterCreation != started!.Value.ToFileTimeUtc())
                {
                    throw new IOException(
                        "GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");
                }
                GrimForestRollOverlayObservation? overlay = null;
                string? overlayError = null;
                try
                {
                    overlay = new GrimForestRollOverlayReader(
                            memory, new ClassLocator(memory))
                        .Read(digest);
                }
                catch (Exception ex) when (
                    ex is IOException or InvalidOperationException or
                    ArgumentException or UnauthorizedAccessException)
                {
                    overlayError = ex.Message;
                }
                long overlayAfterCreation = memory.CreationTimeFileTime();
                if (overlayAfterCreation != started!.Value.ToFileTimeUtc())
                {
                    throw new IOException(
                        "GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the roll overlay read.");
                }
                // A visible overlay counts only when it matches this target.
                // An overlay the reader classifies as absent falls back to the
                // dialog's own overlay count, like an overlay that was never
                // read; any other unavailable read publishes no count.
                bool overlayConfirmedAbsent = overlay is not null &&
                    !overlay.Available &&
                    overlay.Cause is not null &&
                    overlay.Cause.StartsWith(
                        "GRIM_FOREST_ROLL_OVERLAY_ABSENT",
                        StringComparison.Ordinal);
                // An available overlay yields 2520 only when it matches the requested difficulty
                // and slot; otherwise it yields null. If the overlay is unavailable for any reason
                // other than confirmed absence, or its read failed, no count is published.
                int? visibleOverlays = overlay is { Available: true }
                    ? (overlay.MatchesTarget(
                        args.DifficultyId, args.SlotId) ? 2520 : null)
                    : !overlayConfirmedAbsent &&
                      (overlay is not null || overlayError is not null)
                        ? null
                        : dialog?.Available == true
                            ? dialog.VisibleRollOverlayCount
                            : null;
                // Null only when the overlay was neither read nor failed.
                GrimForestDrawLoop.OverlayBinding? overlayBinding =
                    overlay is null && overlayError is null
                    ? null
                    : new GrimForestDrawLoop.OverlayBinding(
                        overlay?.Available == true,
                        overlay?.Cause ?? overlayError,
                        overlay?.ViewKey,
                        overlay?.DifficultyId,
                        overlay?.ForestSlotId);
                GrimForestDifficulty? difficulty = model.Difficulties
                    .FirstOrDefault(d => d.DifficultyId == args.DifficultyId);
                GrimForestSlotProgress? slot =
                    difficulty?.Progress?.FirstOrDefault(
                        p => p.SlotId == args.SlotId);
                // A missing difficulty or progress list counts as a present row, as does a slot
                // with a rolled count or a bonus hero.
                bool durableRowPresent =
                    difficulty?.Progress is null |
                    slot is
                      { RolledHeroCount: not null } or
                      { BonusRolledHeroPresent: true };
                // SingleOrDefault throws InvalidOperationException on duplicate resource rows. The
                // outer catch then reports that as refused or uncertain.
                int? redrawKey = (int?)account.ResourceBalances
                    .SingleOrDefault(r =>
                        r.ResourceTypeId ==
                        RedrawResourceId(args.DifficultyId))?.Amount;
                dialogInspection = dialog;
                return new GrimForestDrawLoop.Observation(
                    model.AccountId,
                    started!.Value.ToFileTimeUtc(),
                    model.RotationRevision,
                    dialog?.DifficultyId,
                    dialog?.ForestSlotId,
                    dialog?.StageId,
                    dialog?.Available ?? false,
                    dialogError ?? dialog?.Cause,
                    dialog?.RolledHeroCount,
                    dialog?.HadRolledHeroes,
                    durableRowPresent,
                    slot?.RolledHeroCount,
                    model.DistortedEnergy,
                    redrawKey,
                    visibleOverlays,
                    overlayBinding);
            }

            // The lifetime must be bound before the loop starts, so the request carries the same
            // start time the samples check against.
            snapshot();
            long lifetime = started!.Value.ToFileTimeUtc();
            EngineChannel? channel = null;
            // Inspect takes one sample and returns 0 without opening the helper channel, so
            // nothing is sent.
            if (args.Inspect)
            {
                GrimForestDrawLoop.Observation samp = sample();
                PrintInspection(dialogInspection, samp, args);
                return 0;
            }
            channel = EngineChannel.Open(args.Pid);
            try
            {
                GrimForestDrawLoop.Result result = GrimForestDrawLoop.Run(
                    new GrimForestDrawLoop.Request(
                        args.AccountId,
                        lifetime,
                        args.DifficultyId,
                        args.SlotId),
                    sample,
                    observation =>
                    {
                        // After cancel, the loop is told the draw was never sent, and no dispatch
                        // happens.
                        if (cancelled)
                        {
                            return GrimForestDrawLoop.Submit.BeforeSend;
                        }
                        submitted = true;
                        try
                        {
                            channel.DispatchFoggyForestDraw(
                                args.AccountId,
                                args.DifficultyId,
                                args.SlotId,
                                observation.RotationRevision);
                            return Decision(null);
                        }
                        catch (ChannelException failure)
                        {
                            Console.Error.WriteLine(
                                $"  helper: {failure.Code}: {failure.Message}");
                            return Decision(failure);
                        }
                    },
                    () => cancelled,
                    () => Thread.Sleep(250));
                Report(result);
                return ExitCode(result);
            }
            finally
            {
                channel?.Dispose();
            }
        }
        catch (Exception ex) when
            (ex is IOException or UnauthorizedAccessException or
             InvalidOperationException or ArgumentException or
             ChannelException or Win32Exception)
        {
            // Any error before the dispatch attempt is a refusal. Once a dispatch was attempted,
            // the outcome is unknown.
            string state = submitted
                ? "GRIM_FOREST_DRAW_UNCERTAIN"
                : "GRIM_FOREST_DRAW_REFUSED";
            Console.Error.WriteLine(
                $"{state}: {ex.Message} (account {args.AccountId}, " +
                $"difficulty {args.DifficultyId}, slot {args.SlotId})");
            return submitted ? 1 : 3;
        }
    }

    private static void PrintInspection(
        GrimForestTeamDialogObservation? dialog,
        GrimForestDrawLoop.Observation sample,
        Arguments args)
    {
        Console.WriteLine(
            "GRIM_FOREST_DRAW_INSPECT " +
            $"account={args.AccountId} " +
            $"requested={args.DifficultyId}/{args.SlotId} " +
            $"rotation={sample.RotationRevision} " +
            $"dialogAvailable={sample.DialogAvailable} " +
            $"dialogTarget={sample.DifficultyId?.ToString() ?? "none"}/" +
            $"{sample.SlotId?.ToString() ?? "none"} " +
            $"stage={sample.StageId?.ToString() ?? "none"} " +
            $"hadRolled={sample.HadRolledHeroes?.ToString() ?? "unreadable"} " +
            $"dialogRolled={sample.DialogRolledCount?.ToString() ?? "unreadable"} " +
            $"durableRolled={(sample.DurableRowPresent ? sample.DurableRolledCount?.ToString() ?? "unreadable" : "absent")} " +
            $"energy={sample.DistortedEnergy?.ToString() ?? "unavailable"} " +
            $"redrawKey={sample.RedrawKeyBalance?.ToString() ?? "unavailable"} " +
            $"collection={sample.CollectionState?.ToString() ?? "none"} " +
            $"rollOverlay={sample.Overlay?.Available.ToString() ?? "not-read"} " +
            $"rollOverlayTarget={sample.Overlay?.DifficultyId?.ToString() ?? "none"}/" +
            $"{sample.Overlay?.SlotId?.ToString() ?? "none"} " +
            $"rollOverlayKey={sample.Overlay?.ViewKey?.ToString() ?? "none"}");
        Console.WriteLine(
            $"  cause: {sample.DialogCause ?? "none"}");
        // No row, unreadable, zero rolled, or drawn; the same distinction as the durableRolled
        // field above.
        string durableState = !sample.DurableRowPresent
            ? "NO_ROW"
            : sample.DurableRolledCount is not { } durableCount
                ? "unreadable"
                : durableCount == 0 ? "NO_DRAW" : "DRAWN";
        Console.WriteLine(
            $"  durableState: {durableState}");
        Console.WriteLine(
            $"  dialogState: {dialog?.RolledHeroState ?? "unavailable"}");
        Console.WriteLine(
            $"  rollOverlayCause: {sample.Overlay?.Cause ?? "none"}");
        Console.WriteLine(
            "  limitation: ROLL_OVERLAY_BOUND: a visible roll overlay is" +
            " collection evidence only when its exact class, key 2520," +
            " difficulty and slot match this target; a foreign overlay is" +
            " never accepted.");
        Console.WriteLine(
            "  limitation: PRICE_PROVEN_BY_HELPER: the null RollPrice that" +
            " authorizes the free initial draw is proved only on the Unity" +
            " thread; this read-only inspect does not authorize a dispatch.");
        Console.WriteLine(
            "  limitation: NO_ACCEPT_NO_START: no Accept, squad fill or" +
            " StartBattle is performed; this slice proves one initial draw" +
            " and its observation only.");
    }

    private static void Report(GrimForestDrawLoop.Result result)
    {
        string message =
            $"GRIM_FOREST_DRAW_{result.State.ToUpperInvariant()}: {result.Cause} " +
            $"(account={result.Request.AccountId} difficulty={result.Request.DifficultyId} slot={result.Request.SlotId} " +
            $"rotation={result.RotationRevision} durable={result.DurableRolledBefore?.ToString() ?? "unknown"}->{result.DurableRolledAfter?.ToString() ?? "none"} " +
            $"energy={result.EnergyBefore?.ToString() ?? "unknown"}->{result.EnergyAfter?.ToString() ?? "unknown"} " +
            $"redrawKey={result.RedrawKeyBefore?.ToString() ?? "unknown"}->{result.RedrawKeyAfter?.ToString() ?? "unknown"} " +
            $"polls={result.Polls})";
        if (result.ReadbackDetail is not null)
        {
            message = $"{message} {result.ReadbackDetail}.";
        }
        // Complete and noop go to stdout; every other state goes to stderr.
        if (result.State is "complete" or "noop")
        {
            Console.WriteLine(message);
        }
        else
        {
            Console.Error.WriteLine(message);
        }
    }

    internal sealed record Arguments(
        int Pid,
        long AccountId,
        int DifficultyId,
        int SlotId,
        bool Inspect);
}
