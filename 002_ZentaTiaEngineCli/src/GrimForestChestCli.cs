/*
 * Runs the --grim-forest-chest command against one client process. The first admitted snapshot
 * binds the process start time, the AppModel anchor, the GameAssembly.dll base and the digest, and
 * each sample then reads the Grim Forest model, account and reward popup from process memory
 * against those bindings. With --inspect it prints one sample and its admission verdict and stops.
 * Otherwise it opens the engine channel and hands the sampler and a close submitter to
 * GrimForestChestClose.Run, which polls until it reaches a result. A submitted flag and a Ctrl+C
 * flag, captured by the local functions, decide whether a failure is reported as refused or
 * uncertain and whether a close may still be sent.
 */
using System.ComponentModel;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// --grim-forest-chest: inspect the visible Grim Forest reward popup, or close one mapped reward
/// through the game's inherited OverlayContext.Close and verify it from later samples.
/// </summary>
internal static class GrimForestChestCli
{
    /// <summary>
    /// Pid comes from PidGrammar, AccountId must be positive, and Inspect is true exactly when the
    /// fourth argument is present.
    /// </summary>
    internal sealed record Arguments(int Pid, long AccountId, bool Inspect);

    /// <summary>
    /// Returns false with parsed null on any mismatch; for example "--grim-forest-chest &lt;pid&gt;
    /// 77 --inspect" yields AccountId 77 and Inspect true when the pid parses, while an account of
    /// 0 or a fourth word other than --inspect is rejected.
    /// </summary>
    internal static bool TryParseArguments(string[] args, out Arguments? parsed)
    {
        parsed = null;
        // Three or four arguments; a fourth is accepted only as "--inspect".
        if (args.Length is < 3 or > 4 || args[0] != "--grim-forest-chest"
            || !PidGrammar.TryParse(args[1], out int pid)
            || !long.TryParse(args[2], out long accountId) || accountId <= 0
            || args.Length == 4 && args[3] != "--inspect")
            return false;
        parsed = new Arguments(pid, accountId, args.Length == 4);
        return true;
    }

    /// <summary>
    /// The same four refusal codes as the daily run's open-team and finish decisions: they prove
    /// the close was declined before any call. Any other failure leaves the receipt unknown.
    /// </summary>
    internal static GrimForestChestClose.Submit Decision(ChannelException? failure) => failure?.Code switch
    {
        "NAV_PRECONDITION_UNMET" or "UNKNOWN_COMMAND"
            or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" => GrimForestChestClose.Submit.Refused,
        null => GrimForestChestClose.Submit.Dispatched,
        _ => GrimForestChestClose.Submit.UnknownReceipt
    };

    /// <summary>Exit codes: complete 0, replacement left 4, refused 3, anything else 1.</summary>
    internal static int ExitCode(GrimForestChestClose.Result result) => result.State switch
    {
        "complete" => 0,
        "replacement" => 4,
        "refused" => 3,
        _ => 1
    };

    /// <summary>
    /// Returns ExitCode's value for a finished run; an expected exception returns 3 before the
    /// close call and 1 after it.
    /// </summary>
    public static int Run(Arguments args)
    {
        ClientSnapshotSource source = ActionSources.For(args.Pid);
        // These stay unset until the first Snapshot call binds them, and Sample relies on that
        // call having run.
        DateTime? started = null;
        long root = 0, gameBase = 0;
        string? digest = null;
        // Set just before the close call; from then on a thrown error is uncertain, not refused.
        bool submitted = false;
        // Set by the Ctrl+C handler, which also cancels the default termination so the process
        // keeps running and the loop sees the flag at its next check.
        var cancelled = false;
        void OnCancel(object? sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            cancelled = true;
        }

        // Registered before any work and removed in the finally block, so the handler never
        // outlives this run.
        Console.CancelKeyPress += OnCancel;
        try
        {
            // The first admitted snapshot binds the start time, anchor, module base and digest;
            // later snapshots must keep that start time.
            ClientObservation Snapshot()
            {
                // Reads through SnapshotPoll with 4 attempts 500 ms apart; a client with no
                // snapshot state raises the GRIM_FOREST_SNAPSHOT_UNAVAILABLE error inside that
                // poll.
                var snapshot = SnapshotPoll.Read(
                    () => source.Serve().Snapshot?.State
                          ?? throw new IOException("GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the client has no fresh snapshot."),
                    attempts: 4, delayMilliseconds: 500);
                // Before binding, the snapshot's own start time is the identity to admit against;
                // after binding, the stored one is, so every later snapshot is held to the first
                // process generation.
                var identity = started ?? snapshot.StartedUtc
                    ?? throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the snapshot has no process start time.");
                if (GrimForestFootprintCli.Admit(snapshot, args.AccountId, identity) is { } refusal)
                    throw new IOException(refusal);
                if (started is null)
                {
                    started = snapshot.StartedUtc;
                    // The resolution must name the same pid and start time; otherwise the anchor
                    // could belong to another process generation.
                    var resolution = source.Resolution(started!.Value)
                        ?? throw new IOException("GRIM_FOREST_ANCHOR_UNAVAILABLE: the read session has no validated AppModel root.");
                    if (resolution.Pid != args.Pid || resolution.ProcessStartedUtc != started.Value)
                        throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the resolution state belongs to another process generation.");
                    root = resolution.AnchorSlot;
                    // The module name is matched case-insensitively, and its base and the assembly
                    // digest feed every later reader.
                    var module = snapshot.Modules.FirstOrDefault(m => m.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
                        ?? throw new IOException("GRIM_FOREST_GAME_MODULE_MISSING: GameAssembly.dll is not in the snapshot.");
                    gameBase = module.Base;
                    digest = snapshot.GameAssemblySha256;
                }
                return snapshot;
            }

            GrimForestChestClose.Observation Sample()
            {
                // Called first so every sample re-checks admission and the bindings exist before
                // memory is read.
                Snapshot();
                using var memory = new ProcessMemory(args.Pid);
                // The process creation time is compared with the bound start both before and after
                // all reads; a mismatch either time means the pid now names another process, and
                // the sample is abandoned.
                var lifetime = started!.Value.ToFileTimeUtc();
                if (memory.CreationTimeFileTime() != lifetime)
                    throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");
                var model = new GrimForestReader(memory).Read(root, gameBase, digest!);
                // The account is read a second way and must agree with both the model and the
                // requested account, so a sample never mixes two accounts.
                if (new AccountReader(memory).Read(root, false, digest).AccountId != model.AccountId
                    || model.AccountId != args.AccountId)
                    throw new IOException("GRIM_FOREST_ACCOUNT_CHANGED: the account changed between the model and popup reads.");
                GrimForestChestPopupObservation? popup = null;
                string? popupCause = null;
                // A failed popup read is the sample's unreadable cause, not a crash.
                try { popup = new GrimForestChestPopupReader(memory, new ClassLocator(memory)).Read(digest!); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
                {
                    // The message becomes the observation's final field, so the close logic can
                    // see why the popup is missing.
                    popupCause = ex.Message;
                }
                if (memory.CreationTimeFileTime() != lifetime)
                    throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");
                // Without a popup, the sample carries zero map views and popups, no visible
                // contexts, and null reward, prize count and closing state.
                return popup is null
                    ? new GrimForestChestClose.Observation(model.AccountId, lifetime, model.RotationRevision,
                        model.DistortedEnergy, 0, 0, Array.Empty<string>(), null, null, null, popupCause)
                    : new GrimForestChestClose.Observation(model.AccountId, lifetime, model.RotationRevision,
                        model.DistortedEnergy, popup.MapViewCount, popup.PopupCount, popup.VisibleContexts,
                        popup.RewardType, popup.PrizeCount, popup.Closing, popup.UnreadableCause);
            }

            Snapshot();
            // The request pins the account and the bound start time as a file time, the same value
            // that each sample carries as its lifetime.
            var request = new GrimForestChestClose.Request(args.AccountId, started!.Value.ToFileTimeUtc());
            // Inspect reads one sample and never opens the channel.
            if (args.Inspect)
            {
                var sample = Sample();
                Console.WriteLine($"GRIM_FOREST_CHEST_INSPECT account={args.AccountId} rotation={sample.RotationRevision} " +
                    $"energy={sample.DistortedEnergy?.ToString() ?? "unavailable"} mapViews={sample.MapViewCount} popups={sample.PopupCount} " +
                    $"reward={sample.RewardType?.ToString() ?? "none"} prizes={sample.PrizeCount?.ToString() ?? "none"} " +
                    $"closing={sample.Closing?.ToString() ?? "unreadable"}");
                // Admit returns null when the sample would be admitted, which prints as
                // "admitted"; otherwise it prints the refusal text.
                Console.WriteLine($"  admit: {GrimForestChestClose.Admit(sample, request) ?? "admitted"}");
                Console.WriteLine($"  visibleContexts={string.Join(',', sample.VisibleContexts)}");
                return 0;
            }
            // The channel is opened only for a real close and is disposed when Run returns or
            // throws.
            using var channel = EngineChannel.Open(args.Pid);
            // GrimForestChestClose.Run gets the sampler, the submitter below, the cancel flag and
            // a 250 ms sleep between polls.
            var result = GrimForestChestClose.Run(request, Sample, sample =>
                {
                    // No call is made if Ctrl+C has arrived or the sample has no reward type; both
                    // count as a refusal.
                    if (cancelled || sample.RewardType is not int reward)
                        return GrimForestChestClose.Submit.Refused;
                    submitted = true;
                    try
                    {
                        // An unread prize count is sent as 0, and energy is passed on even when it
                        // is null.
                        channel.CloseFoggyForestChest(args.AccountId, reward, sample.PrizeCount ?? 0, sample.DistortedEnergy);
                        return Decision(null);
                    }
                    catch (ChannelException failure)
                    {
                        Console.Error.WriteLine($"  helper: {failure.Code}: {failure.Message}");
                        // The helper code is logged before Decision maps it; for example
                        // CAPABILITY_DISABLED gives Refused, while REPLY_TIMEOUT gives
                        // UnknownReceipt.
                        return Decision(failure);
                    }
                },
                () => cancelled, () => Thread.Sleep(250));
            // The state is upper-cased into the tag, so "replacement" prints as
            // GRIM_FOREST_CHEST_REPLACEMENT; missing values print as none or unknown.
            var line = $"GRIM_FOREST_CHEST_{result.State.ToUpperInvariant()}: {result.Cause} " +
                $"(account={args.AccountId} rotation={result.RotationRevision} " +
                $"reward={result.RewardTypeBefore?.ToString() ?? "none"}->{result.RewardTypeAfter?.ToString() ?? "none"} " +
                $"energy={result.EnergyBefore?.ToString() ?? "unknown"}->{result.EnergyAfter?.ToString() ?? "unknown"} polls={result.Polls})";
            // Only a complete result goes to standard output; every other state goes to standard
            // error.
            if (result.State == "complete") Console.WriteLine(line);
            else Console.Error.WriteLine(line);
            return ExitCode(result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or ChannelException or Win32Exception)
        {
            // Exit 3 matches ExitCode's refused value and exit 1 matches its catch-all, since a
            // failure after submission leaves the close unknown.
            var prefix = submitted ? "GRIM_FOREST_CHEST_UNCERTAIN" : "GRIM_FOREST_CHEST_REFUSED";
            Console.Error.WriteLine($"{prefix}: {ex.Message} (account {args.AccountId})");
            return submitted ? 1 : 3;
        }
        finally
        {
            Console.CancelKeyPress -= OnCancel;
        }
    }
}
