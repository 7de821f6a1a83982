using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Standalone post-fight gear seller. It deliberately uses only channel commands.</summary>
public static class PostFightGearCli
{
    public const string RootEnv = "IXLERIX_GEAR_SELL_ROOT";

    /// <summary>Per-account policy. The sidecar is a safety boundary: a bare enabled flag without
    /// an existing account-scoped sell-setup file is rejected.</summary>
    public sealed record AccountPolicy(bool Enabled, string? SellFilePath);

    /// <summary>Magnetized items occupy the inbox together with unread cosmetics and non-sellable
    /// parcels. Probe upward in five-screen increments, but stop only after an observation proves
    /// an empty inbox rather than merely reaching the fixed inspection ceiling.</summary>
    internal static void RunBatches(bool capturedOnly, bool inspectOnly,
        Func<int, PostFightGearSell.RunSummary> runBatch,
        Action<PostFightGearSell.RunSummary> report)
    {
        // Capture-only mutation runs allow five inspection attempts per batch. Inspect-only runs
        // and normal runs allow one.
        int inspectAttempts = capturedOnly && !inspectOnly ? 5 : 1;
        // The loop advances only by what each batch examined, and an empty batch breaks out, so it
        // cannot spin at zero. For example, four full 64-item windows reach 256 and stop.
        for (int totalExamined = 0; totalExamined < 256; )
        {
            PostFightGearSell.RunSummary summary = runBatch(inspectAttempts);
            // In capture-only mode, empty batches are neither printed nor emitted as outcomes.
            if (summary.Examined > 0 || !capturedOnly)
                report(summary);

            // Mutation runs are capture-only. A full 64-item window may leave non-magnet
            // parcels beneath itself; a short window is the actual end-of-inbox proof.
            if (inspectOnly || summary.State == "paused" || summary.Examined == 0
                || (!capturedOnly && summary.Examined < 64))
                break;
            totalExamined += summary.Examined;
        }
    }

    /// <param name="explicitSellFile">A test/manual sell-file override. Normal startup passes null
    /// and requires both the account's enabled=true flag and its account-scoped sell file.</param>
    /// <param name="outcome">When supplied, the bounded structured result is emitted exactly once:
    /// normal completion or a normally handled unavailable/validation failure.</param>
    /// <param name="freshObservation">A caller's own fresh client read; null reads the pid's snapshot.</param>
    public static int Run(int pid, long accountId, bool simulate,
        string? explicitSellFile = null, Action<string>? log = null, bool sellRequested = false,
        Func<ClientObservation>? freshObservation = null)
    {
        // Names as the desktop seam passes them: simulate is inspect, log the outcome sink,
        // sellRequested the capture-only sale.
        bool inspectOnly = simulate, capturedOnly = sellRequested; Action<string>? outcome = log;
        ClientSnapshotSource source = ActionSources.For(pid);
        return RunWithSeams(accountId, inspectOnly, explicitSellFile,
            Environment.GetEnvironmentVariable(RootEnv),
            freshObservation ?? (() =>
            {
                SnapshotRouter.SnapshotOutcome served = source.Serve();
                if (served.Gone || served.Snapshot is null)
                    throw new IOException("The client is unavailable.");
                return served.Snapshot.State;
            }),
            () => EngineChannel.Open(pid), outcome, null, capturedOnly);
    }

    internal static AccountPolicy LoadAccountPolicy(string root, long accountId)
    {
        // The policy lives at "<accountId>.json" under the root. An absent file means disabled
        // with no sell file, not an error.
        string accountFile = Path.Combine(root, $"{accountId}.json");
        if (!File.Exists(accountFile))
            return new AccountPolicy(false, null);
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(accountFile));
        JsonElement changes = document.RootElement;
        if (changes.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Post-fight gear policy file is not a JSON object.");
        // Only a JSON true enables selling. A missing key, a string "true" or 1 all count as
        // disabled.
        bool enabled = changes.TryGetProperty("enabled", out JsonElement value)
            && value.ValueKind == JsonValueKind.True;
        string sellFile = Path.Combine(root, $"{accountId}.sell-setup.json");
        // The sell-setup path is kept only if the file exists when the policy is loaded.
        return new AccountPolicy(enabled, File.Exists(sellFile) ? sellFile : null);
    }

    /// <summary>Seams keep the client-unavailable wrapper and pause-aware sleeping honest in tests
    /// without opening a real game process or reading the environment.</summary>
    internal static int RunWithSeams(long accountId, bool inspectOnly, string? explicitSellFile,
        string? policyRoot, Func<ClientObservation> read, Func<EngineChannel> openChannel,
        Action<string>? outcome = null, Action<int>? delay = null, bool capturedOnly = false)
    {
        delay ??= Thread.Sleep;
        // Records whether a sell step was issued. It decides between exit code 3 (nothing could
        // have changed) and 1.
        bool sellMayHaveRun = false;
        try
        {
            string sellFile;
            // An explicit sell file bypasses the policy root and the enabled flag entirely.
            if (!string.IsNullOrWhiteSpace(explicitSellFile))
                sellFile = explicitSellFile;
            else
            {
                if (string.IsNullOrWhiteSpace(policyRoot))
                    throw new InvalidOperationException("Post-fight gear sell root is not configured.");
                AccountPolicy policy = LoadAccountPolicy(policyRoot, accountId);
                // Inspect-only runs continue for a disabled account, but they still need its sell
                // file.
                if (!inspectOnly && !policy.Enabled)
                {
                    Console.WriteLine("post-fight-gear: disabled for this account; nothing examined.");
                    return 0;
                }
                if (string.IsNullOrWhiteSpace(policy.SellFilePath))
                    throw new InvalidOperationException("No validated RSL-Xtender sell file is configured for this account.");
                sellFile = policy.SellFilePath;
            }

            // The rules load before any client read, so a bad sell file fails before a channel is
            // opened.
            RslXtenderSellRules rules = RslXtenderSellRules.LoadFile(sellFile);
            // Keep this gate explicit: a mutation is never the beginning of this command.
            DateTime started = SnapshotPoll.Read(read, Console.WriteLine, 4, 500, delay).StartedUtc
                ?? throw new IOException("The process creation time is unavailable.");
            ClientObservation FreshCapture()
            {
                ClientObservation observation = SnapshotPoll.Read(read, Console.WriteLine, 4, 500, delay);
                if (observation.Status != "candidate-state-validated")
                    throw new IOException("The client snapshot is '" + observation.Status + "' (" + (observation.Detail ?? "no detail") + ").");
                if (observation.StartedUtc != started)
                    throw new IOException("The client process session changed.");
                if (observation.Account?.AccountId != accountId)
                    throw new IOException("The client account does not match this run or is unreadable.");
                if (observation.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The game build is not admitted for post-fight gear selling.");
                return observation;
            }
            // Identity must hold before the channel opens, not only before later steps.
            FreshCapture();
            using EngineChannel channel = openChannel();
            PostFightGearSell.Observation Step(string step, int[]? storageIds, int[]? inboxIds)
            {
                // An inspect with both id lists empty (not null) in capture-only mode is routed to
                // "inspect-rewards", which takes no ids.
                if (capturedOnly && step == "inspect" && storageIds is { Length: 0 } && inboxIds is { Length: 0 })
                    return channel.GearSellStep("inspect-rewards", accountId);
                if (step != "sell")
                    return channel.GearSellStep(step, accountId, storageIds, inboxIds);
                // The batch processor performs its own fresh account/build guard immediately before an
                // apply, deliberately covering the many seconds between bounded sale batches.
                bool priorRisk = sellMayHaveRun;
                // Set before the call, so a sell that fails partway still counts as possibly
                // applied.
                sellMayHaveRun = true;
                try
                {
                    return channel.GearSellStep(step, accountId, storageIds, inboxIds);
                }
                catch (ChannelException exception) when (exception.Code == "NAV_PRECONDITION_UNMET")
                {
                    // A navigation precondition failure means the sell never started, so the flag
                    // reverts to its prior value.
                    sellMayHaveRun = priorRisk;
                    throw;
                }
            }
            Func<int, PostFightGearSell.RunSummary> runBatch = inspectAttempts =>
                PostFightGearSell.Run(accountId, rules, Step, () => FreshCapture(),
                    () => delay(250), Console.WriteLine, inspectOnly,
                    initialInspectAttempts: inspectAttempts,
                    shouldPause: () => ActionPause.Requested(accountId),
                    readAdvancedQuest: capturedOnly ? () => GearSaleObjective.Read(FreshCapture().Quests, DateTime.UtcNow) : null);
            Action<PostFightGearSell.RunSummary> reportSummary = summary =>
            {
                Console.WriteLine($"post-fight-gear: state={summary.State} examined={summary.Examined} sold={summary.Sold} kept={summary.Kept} silverEarned={summary.SilverEarned} silver={summary.SilverBalance}");
                // Inspect-only runs never emit an outcome.
                if (!inspectOnly)
                    outcome?.Invoke(DesktopActionOutcome.PostFightGear(summary));
            };
            RunBatches(capturedOnly, inspectOnly, runBatch, reportSummary);
            return 0;
        }
        catch (ChannelException exception)
        {
            Console.Error.WriteLine(exception.Code + ": " + exception.Message);
            outcome?.Invoke(DesktopActionOutcome.Failure(
                "post-fight-gear-sell", exception.Code, exception.Message));
            // Exit 3 is returned only for a navigation precondition failure with no sell possibly
            // run. Every other channel error returns 1.
            return exception.Code == "NAV_PRECONDITION_UNMET" && !sellMayHaveRun ? 3 : 1;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("POST_FIGHT_GEAR_UNAVAILABLE: " + exception.Message);
            outcome?.Invoke(DesktopActionOutcome.Failure(
                "post-fight-gear-sell", "POST_FIGHT_GEAR_UNAVAILABLE", exception.Message));
            // Unavailable or validation failures return 3 before any sell step and 1 after one.
            return sellMayHaveRun ? 1 : 3;
        }
    }
}
