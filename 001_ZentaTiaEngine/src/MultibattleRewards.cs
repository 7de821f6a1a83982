using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Picks up the rewards of a completed Multibattle through the helper's step channel. The ledgers
/// that own the run settle its accounting before anything is picked up; each mutating step is sent
/// at most once and confirmed only by later inspections, never replayed.
/// </summary>
public static class MultibattleRewards
{
    public static bool IsStep(string? step) => step is "inspect" or "open-rewards" or "collect-rewards";

    public static bool IsState(string? state) => state is
        "idle" or "background-running" or "background-complete" or "rewards-pending" or "rewards-ready"
        or "rewards-collected" or "unknown";

    /// <summary>One inspection: RunId and StageId are both set for a background or rewards state.</summary>
    public sealed record Observation(string State, string? RunId, int? StageId, bool AtBastion);

    /// <summary>
    /// State is "pickup-collected" (this run picked the rewards up), "accounting-settled" (the client had
    /// already released them), "handled" (the run's own owner finished it), "accounting-pending", or the
    /// inspected state when nothing was due ("idle", "background-running"). Report is the last inspection.
    /// </summary>
    public sealed record Result(string State, Observation? Report, bool AccountingPending, string? Cause);

    /// <summary>What one ledger concluded for one background run.</summary>
    public sealed record BackgroundResolution(string RunId, int StageId, string Status, string Accounting);

    /// <summary>A quest readback a ledger left for the moment the run's rewards are confirmed picked up.</summary>
    public sealed class QuestReadback(string runId, int stageId, Func<ClientObservation, DateTimeOffset, bool> confirm)
    {
        public string RunId { get; } = runId;
        public int StageId { get; } = stageId;

        /// <summary>True when the read confirms the quest progress the run was expected to make.</summary>
        public bool Confirm(ClientObservation observation, DateTimeOffset confirmedUtc) => confirm(observation, confirmedUtc);
    }

    /// <summary>A ledger could not prove a run's accounting; its rewards must not be picked up yet.</summary>
    public sealed class AccountingPendingException(string message) : Exception(message);

    public static Result Collect(
        Func<string, Observation> step,
        Action validateIdentity,
        Action delay,
        Action<string> log,
        int attempts = 40,
        Action<Observation>? beforePickup = null,
        Func<Observation, bool>? tryHandle = null,
        Action<Observation>? afterPickup = null)
    {
        if (attempts < 1) throw new ArgumentOutOfRangeException(nameof(attempts));
        var observed = Inspect();
        try { beforePickup?.Invoke(observed); }
        catch (AccountingPendingException pending)
        {
            log(pending.Message);
            return new Result("accounting-pending", observed, true, pending.Message);
        }
        switch (observed.State)
        {
            case "idle" or "background-running":
                log($"multibattle-rewards: {observed.State}; nothing to pick up.");
                return new Result(observed.State, observed, false, null);
            case "rewards-collected":
                // The client already released the rewards; only the ledgers' retirement is left.
                afterPickup?.Invoke(observed);
                return new Result("accounting-settled", observed, false, null);
            case "unknown":
                throw new ChannelException("NAV_PRECONDITION_UNMET",
                    "Multibattle rewards: the current game state cannot be identified. No action was submitted.", false);
        }
        if (tryHandle?.Invoke(observed) == true)
            return new Result("handled", observed, false, null);
        if (observed.State is "background-complete" or "rewards-pending")
            observed = Act("open-rewards", observed, ["rewards-ready", "rewards-collected"]);
        if (observed.State == "rewards-ready")
            observed = Act("collect-rewards", observed, ["rewards-collected"]);
        log($"multibattle-rewards: collected run={observed.RunId} stage={observed.StageId}");
        afterPickup?.Invoke(observed);
        return new Result("pickup-collected", observed, false, null);

        Observation Inspect()
        {
            validateIdentity();
            var current = step("inspect");
            if (!IsState(current.State)) throw new InvalidOperationException("Invalid Multibattle rewards observation.");
            return current;
        }

        Observation Act(string action, Observation before, string[] expected)
        {
            validateIdentity();
            step(action);
            log($"Sent {action}; waiting for game state.");
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                if (attempt > 0) delay();
                var current = Inspect();
                // Another run appearing means this run's outcome can no longer be told.
                if (current.RunId != before.RunId || current.StageId != before.StageId)
                    break;
                if (Array.IndexOf(expected, current.State) >= 0) return current;
                if (current.State is not ("background-complete" or "rewards-pending" or "rewards-ready")) break;
            }
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                $"Multibattle {action} was sent once for run {before.RunId}, but '{string.Join("' or '", expected)}' was not observed; no action was retried.", false);
        }
    }
}
