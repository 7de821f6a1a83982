using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The first daily-claim slice: a dry run over the plan file alone, the claim run on one bound
/// client through <see cref="QuestClaimRunner"/>, and the read-only receiver preflight.
/// </summary>
internal static class QuestClaimCli
{
    /// <summary>The hold settings file the claim run consults; unset leaves the hold unknown, which refuses.</summary>
    private const string HoldsVariable = "ZENTATIA_QUEST_CLAIM_HOLDS";

    /// <summary>How often the preflight re-asks while the helper's metadata discovery warms.</summary>
    private const int AvailabilityPolls = 10;

    /// <summary>Parses the plan and prints the admitted-entry verdict. No pid, no channel, no process contact.</summary>
    public static int DryRun(string planPath)
    {
        if (Load(planPath) is not { } plan)
            return 2;
        Console.WriteLine($"plan: {(plan.RunLabel is { } run ? run + ": " : "")}account {plan.AccountId}, quest {plan.QuestId} " +
                          $"(prototype {plan.PrototypeId}), process {plan.ProcessId}" +
                          (plan.ProcessStartedUtc is { } started ? $" started {started:O}" : ""));
        IReadOnlyList<QuestClaimEntry> entries = Admitted();
        if (entries.Count == 0)
            Console.WriteLine($"entry: REFUSED: {QuestClaimEntries.UnadmittedCode}: {QuestClaimEntries.UnadmittedSentence}");
        foreach (QuestClaimEntry entry in entries)
            Console.WriteLine($"entry: ADMITTED '{entry.Namespace}.{entry.Class}.{entry.Method}' " +
                              $"(capability '{entry.Capability}') for build '{entry.GameAssemblySha256}'");
        Console.WriteLine($"dry run: no pid, no channel and no process contact; quest {plan.QuestId} was not claimed");
        return 0;
    }

    /// <summary>One fresh read, the gate sample, at most one quest_claim and the read-back, then the outcome.</summary>
    public static int Run(int pid, string planPath)
    {
        if (Load(planPath) is not { } plan)
            return 2;
        string? holdsPath = Environment.GetEnvironmentVariable(HoldsVariable);
        ClientSnapshotSource source = ActionSources.For(pid);
        // The gate source owns the one helper channel; the dispatch reuses it, because a second
        // attach would not be answered.
        using ClientActionGateSource gate = new(pid);
        QuestClaimSeams seams = new(
            FreshRead: () => SnapshotPoll.Read(() => FreshRead(source, pid), Console.WriteLine),
            Clock: () => DateTime.UtcNow,
            HoldPolicy: () => QuestClaimHoldPolicy.FromSettings(string.IsNullOrWhiteSpace(holdsPath)
                ? null
                : QuestClaimHoldSettingsFile.Parse(File.ReadAllText(holdsPath))),
            GateSample: () => gate.Sample(DateTime.UtcNow),
            Dispatch: (entry, questId) =>
            {
                EngineChannel channel = gate.OwnedChannel
                    ?? throw new IOException("the helper channel the gate sample opened is gone");
                EngineChannel.QuestClaimReceipt receipt = channel.QuestClaim(questId);
                return new QuestClaimDispatchReceipt(entry.Capability, entry.Namespace, entry.Class, entry.Method, receipt.QuestId);
            },
            ReadBackDelay: () => Thread.Sleep(500));

        QuestClaimOutcome outcome = QuestClaimRunner.Run(plan, seams, Admitted());
        foreach (QuestClaimStep step in outcome.Steps)
            Console.WriteLine($"{step.Name}: {step.Detail}");
        Console.WriteLine($"dispatch: {outcome.Dispatched.ToString().ToLowerInvariant()}");
        // A refusal already closes the step trail with its code; only the verified result adds a line.
        if (outcome.Verified)
            Console.WriteLine(outcome.Message);
        return outcome.Verified ? 0 : 1;
    }

    /// <summary>
    /// Read-only: samples the action gate (re-asking while the helper warms) and walks the quest's
    /// receiver in the helper. Never claims and needs no hold settings.
    /// </summary>
    public static int Preflight(int pid, int questId)
    {
        using ClientActionGateSource gate = new(pid);
        ActionGateStatus status = gate.Sample(DateTime.UtcNow);
        // A kept channel with an unreported gate is the helper's metadata discovery warming; an
        // attach failure leaves no channel and is reported as it is.
        for (int poll = 1; !status.Reported && gate.OwnedChannel is not null && poll < AvailabilityPolls; poll++)
        {
            Console.WriteLine($"waiting: the helper's action gate is not available yet ({status.Message}); poll {poll}/{AvailabilityPolls}");
            Thread.Sleep(500);
            status = gate.Sample(DateTime.UtcNow);
        }

        if (!status.Reported || gate.OwnedChannel is not { } channel)
        {
            Console.WriteLine($"{status.Code}: {status.Message}");
            return 1;
        }

        foreach (ActionGateCapability capability in status.Capabilities)
            Console.WriteLine($"action gate: '{capability.Capability}' {(capability.Enabled ? "enabled" : "disabled")}" +
                              (capability.Cause is { } cause ? $" ({cause.Code}: {cause.Message})" : ""));
        try
        {
            EngineChannel.QuestPreflightReceipt receipt = channel.QuestPreflight(questId);
            Console.WriteLine($"quest_preflight: ok (quest {receipt.QuestId}; the receiver walk resolved; nothing was claimed)");
            return 0;
        }
        catch (ChannelException refusal)
        {
            Console.WriteLine($"{refusal.Code}: {refusal.Message}");
            return 1;
        }
    }

    /// <summary>Entries pinned to an empty digest (no readable action profile) admit no build.</summary>
    private static IReadOnlyList<QuestClaimEntry> Admitted()
        => QuestClaimEntries.Admitted().Where(entry => entry.GameAssemblySha256.Length > 0).ToArray();

    private static QuestClaimPlan? Load(string planPath)
    {
        QuestClaimPlan plan;
        try { plan = QuestClaimPlanFile.Parse(File.ReadAllText(planPath)); }
        catch (ChannelException e)
        {
            Console.Error.WriteLine(e.Code + ": " + e.Message);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Console.Error.WriteLine("PAYLOAD_INVALID: " + ErrorMessages.PayloadInvalid("quest claim plan",
                "the plan file could not be read: " + ErrorMessages.Truncate(e.Message)));
            return null;
        }

        Console.WriteLine($"quest claim: {planPath}");
        return plan;
    }

    private static ClientObservation FreshRead(ClientSnapshotSource source, int pid)
    {
        SnapshotRouter.SnapshotOutcome outcome = source.Serve();
        if (outcome.Gone || outcome.Snapshot is null)
            throw new IOException($"the bound client is gone (PID {pid}).");
        return outcome.Snapshot.State;
    }
}
