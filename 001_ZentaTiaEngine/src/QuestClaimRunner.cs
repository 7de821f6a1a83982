/*
 * Decides whether one daily-quest reward claim may be sent into a running game client, sends it at
 * most once through injected seams, and then proves it by reading the client state back. Run
 * follows one fail-closed sequence. A fresh read must match the plan's process, start time,
 * account and quest row, and the row must be daily, Completed and unclaimed. Then the hold policy,
 * an admitted claim entry for the observed build hash and the helper's action gate must all allow
 * it before the dispatch seam is called. Every stage appends to one shared step list that ends up
 * in the outcome. Refusals before dispatch carry dispatch state None, refusals after it carry Sent
 * or Unknown, and only a same-session read-back seeing PrizeGiven true yields success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Verified daily-quest reward claim, fail-closed front to back. The verdict is built from a fresh
/// read against the plan's process: account = AccountId on that client, quest identity = QuestId
/// plus PrototypeId, eligibility = StateId 30 (Completed) with PrizeGiven false, "daily" = category 3
/// (Periodic) with a read PeriodicQuestGroupId of 1 (Daily). Before one claim is dispatched, the
/// hold policy, an admitted claim entry for the build and the helper's action gate must all allow it.
/// The receipt alone proves nothing: the claim counts as done only when a bounded read-back of the
/// same session and row observes PrizeGiven true. Nothing is ever retried or resubmitted.
/// </summary>
public static class QuestClaimRunner
{
    /// <summary>
    /// Compared with the row's own read PeriodicQuestGroupId in IsDaily and RowGroupSuffix; a null
    /// group never equals it.
    /// </summary>
    public const int PeriodicGroupDaily = 1;

    /// <summary>
    /// The initial read and every read-back must carry exactly this status; any other value,
    /// including null, is refused before dispatch or left unreconciled after it.
    /// </summary>
    const string ValidatedStatus = "candidate-state-validated";

    /// <summary>
    /// Bounded read-back: at most six fresh reads over observations of the SAME helper session and
    /// quest row — a transition on a different session, process, account, or row is never attributed.
    /// </summary>
    public const int ReadBackPolls = 6;

    /// <summary>
    /// Exceptions from the seams it wraps in try blocks become refusals instead of propagating.
    /// FreshRead is called without a null check, while HoldPolicy, GateSample, Dispatch and
    /// ReadBackDelay may be absent. The outcome's success flag is true only on the final return,
    /// after a verified read-back.
    /// </summary>
    public static QuestClaimOutcome Run(
        QuestClaimPlan plan,
        QuestClaimSeams seams,
        IReadOnlyList<QuestClaimEntry>? entries = null)
    {
        // Shared log handed to Refuse and RefuseUnverified, so a refused outcome still carries
        // every step recorded up to the refusal.
        var steps = new List<QuestClaimStep>();
        // A caller-supplied list, even an empty one, replaces the admitted set; an empty list
        // leads later to the "no claim entry is admitted" refusal.
        entries ??= QuestClaimEntries.Admitted();

        // Example: RunLabel "nightly", account 7, quest 42, prototype 900, process 1234 and no
        // start time gives "nightly: account 7, quest 42 (prototype 900), process 1234"; a start
        // time is appended in round-trip "O" format.
        steps.Add(new QuestClaimStep(
            "plan",
            (plan.RunLabel == null ? "" : plan.RunLabel + ": ")
            + $"account {plan.AccountId}, quest {plan.QuestId} (prototype {plan.PrototypeId}), "
            + $"process {plan.ProcessId}"
            + (plan.ProcessStartedUtc is { } startedPlan
                ? $" started {startedPlan:O}"
                : "")));

        ClientObservation initial;
        try
        {
            // Nothing has been dispatched yet, so a throwing read is an ordinary refusal with
            // dispatch state None.
            initial = seams.FreshRead();
        }
        catch (Exception exception)
        {
            return Refuse(
                steps,
                "CLIENT_GONE",
                "the fresh read failed before any eligibility check: " + ErrorMessages.Truncate(exception.Message));
        }

        // The PID only proves attachment to the planned process; the account is checked separately
        // below, since a PID is not accepted as identity.
        if (initial.Pid != plan.ProcessId)
        {
            return Refuse(
                steps,
                "CLAIM_WRONG_PROCESS",
                $"the fresh observation is PID {initial.Pid}, not the plan's process {plan.ProcessId}; nothing was dispatched.");
        }

        if (initial.Status != ValidatedStatus)
        {
            return Refuse(
                steps,
                "CLAIM_READ_STATE_INVALID",
                $"the fresh read is not a validated state read (status '{ErrorMessages.Truncate(initial.Status)}'"
                + (initial.Detail is { } detail ? $": {ErrorMessages.Truncate(detail)}" : "")
                + "); nothing was dispatched.");
        }

        // The observed start time is bound here and reused by every read-back to prove the same
        // session; a read without it cannot be attributed, so it is refused even when the plan
        // binds no start time.
        if (initial.StartedUtc is not { } observedStarted)
        {
            return Refuse(
                steps,
                "CLAIM_SESSION_UNPROVEN",
                "the fresh read carries no process start time, so the session cannot be positively "
                + "identified; a claim is never dispatched on an unproven session. Nothing was dispatched.");
        }

        // The plan's start time is optional: when it is null any observed start is accepted, but
        // an observed start is still required above.
        if (plan.ProcessStartedUtc is { } planned && observedStarted != planned)
        {
            return Refuse(
                steps,
                "CLAIM_PROCESS_STALE",
                $"the bound process restarted (started {observedStarted:O}, the plan binds {planned:O}); "
                + "a restarted client is a different session and the plan does not authorize it. Nothing was dispatched.");
        }

        var account = initial.Account;
        // Checked before the id comparison, so a missing account is reported as unread rather than
        // as a wrong account.
        if (account == null)
        {
            return Refuse(
                steps,
                "CLAIM_ACCOUNT_UNREAD",
                "the fresh read carries no account state, so the account identity cannot be verified; nothing was dispatched.");
        }

        if (account.AccountId != plan.AccountId)
        {
            return Refuse(
                steps,
                "CLAIM_WRONG_ACCOUNT",
                $"the fresh read reports account {account.AccountId}, not the plan's account {plan.AccountId}; "
                + "a PID is attachment context, not identity — no action is taken on the wrong account.");
        }

        // A null DisplayName is logged as 'unnamed'.
        steps.Add(new QuestClaimStep(
            "account",
            $"verified account {account.AccountId} ('{account.DisplayName ?? "unnamed"}') on PID {initial.Pid}"));

        // Checked before the row lookup, so a failed quests leg is reported as an invalid read
        // rather than as a missing quest.
        if (initial.QuestsError != null)
        {
            return Refuse(
                steps,
                "CLAIM_READ_STATE_INVALID",
                "the fresh read's quests leg failed (" + ErrorMessages.Truncate(initial.QuestsError)
                + "); quest eligibility cannot be verified on this read. Nothing was dispatched.");
        }

        // When Quests is null the lookup yields null and the message reports 0 opened quest
        // states; if several rows share the QuestId, only the first is examined.
        var quest = initial.Quests?.Quests.FirstOrDefault(quest => quest.QuestId == plan.QuestId);
        if (quest == null)
        {
            return Refuse(
                steps,
                "CLAIM_QUEST_NOT_FOUND",
                $"quest {plan.QuestId} is not among the {initial.Quests?.TotalCount ?? 0} opened quest states this fresh read carries; nothing was dispatched.");
        }

        // Both QuestId and PrototypeId must match; the same QuestId with another prototype is
        // treated as a different quest.
        if (quest.PrototypeId != plan.PrototypeId)
        {
            return Refuse(
                steps,
                "CLAIM_QUEST_IDENTITY_MISMATCH",
                $"quest {plan.QuestId} reads prototype {quest.PrototypeId}, not the plan's {plan.PrototypeId}; "
                + "the plan's quest identity does not match the client. Nothing was dispatched.");
        }

        // Example: a Periodic row whose group was not read yields "category Periodic with an
        // unread periodic group"; a category-16 row is refused here too, because IsDaily accepts
        // only category 3.
        if (!IsDaily(quest))
        {
            return Refuse(
                steps,
                "CLAIM_NOT_DAILY",
                $"quest {plan.QuestId} is not proven daily: category {RowLabel(quest.CategoryId)}"
                + RowGroupSuffix(quest) + ". A Periodic row needs its own read "
                + "PeriodicQuestGroupId value 1 (Daily); nothing is inferred from the enum table or a "
                + "deadline. Nothing was dispatched.");
        }

        // Eligibility is checked in order: daily, then state 30, then PrizeGiven. A row that is
        // not Completed is refused as not completed, whatever its PrizeGiven reads.
        if (quest.StateId != 30)
        {
            return Refuse(
                steps,
                "CLAIM_NOT_COMPLETED",
                $"quest {plan.QuestId} reads state {quest.StateId}, not Completed 30; "
                + "the reward cannot be claimed before the quest completes. Nothing was dispatched.");
        }

        if (quest.PrizeGiven)
        {
            return Refuse(
                steps,
                "CLAIM_ALREADY_CLAIMED",
                $"quest {plan.QuestId} reads PrizeGiven true on this fresh read: the reward was already claimed. "
                + "Nothing was dispatched.");
        }

        // Reached only when every read-based check passed; the policy, entry and gate checks below
        // take no further read.
        steps.Add(new QuestClaimStep(
            "eligible",
            $"quest {plan.QuestId} verified: {RowLabel(quest.CategoryId)}{RowGroupSuffix(quest)}, "
            + "state Completed, prize unclaimed"
            + (quest.TimeCompletedUtc is { } completed ? $", completed {completed:O}" : "")));

        // A missing hold policy and a throwing one end with the same code,
        // CLAIM_HOLD_POLICY_UNAVAILABLE.
        if (seams.HoldPolicy is not { } consultHold)
        {
            return Refuse(
                steps,
                "CLAIM_HOLD_POLICY_UNAVAILABLE",
                "no reward-claim hold policy is available to evaluate, and a claim is not dispatched without one; nothing was dispatched.");
        }

        QuestClaimHoldDecision hold;
        try
        {
            hold = consultHold();
        }
        catch (Exception exception)
        {
            return Refuse(
                steps,
                "CLAIM_HOLD_POLICY_UNAVAILABLE",
                "the reward-claim hold policy failed (" + ErrorMessages.Truncate(exception.Message)
                + "); the verdict is unknown and the claim is not dispatched. Nothing was dispatched.");
        }

        // Only Allowed continues; Held and any other verdict value return refusals, so an
        // unrecognised verdict is refused by the default branch.
        switch (hold.Verdict)
        {
            case QuestClaimHoldVerdict.Allowed:
                steps.Add(new QuestClaimStep("hold", "the hold policy allows this claim: " + ErrorMessages.Truncate(hold.Reason)));
                break;
            case QuestClaimHoldVerdict.Held:
                return Refuse(
                    steps,
                    "CLAIM_HOLD_ACTIVE",
                    "the reward-claim hold is active: " + ErrorMessages.Truncate(hold.Reason)
                    + ". Nothing was dispatched.");
            default:
                return Refuse(
                    steps,
                    "CLAIM_HOLD_UNKNOWN",
                    "the hold policy could not determine whether this claim is held (" + ErrorMessages.Truncate(hold.Reason)
                    + "); unknown hold requirements are fail-closed. Nothing was dispatched.");
        }

        // The entry is matched against the build hash from the initial read; a missing hash is
        // passed as an empty string.
        var entry = QuestClaimEntries.Find(entries, initial.GameAssemblySha256 ?? "");
        if (entry == null)
        {
            // Three explanations share one code. An empty entry list gives the first text. With a
            // non-empty list, a hash present but unmatched gives the second, and a read with no
            // hash gives the third.
            var matchReason = entries.Count == 0
                ? "No claim entry is admitted for this build: the game's own quest-claim path is not decoded "
                  + "to instruction level, so no method signature is callable and nothing was dispatched."
                : initial.GameAssemblySha256 is { } observedSha
                    ? $"no admitted claim entry matches this build's GameAssemblySha256 '{ErrorMessages.Truncate(observedSha)}'."
                    : "the fresh read carries no GameAssemblySha256, so no admitted entry can be bound to it.";
            return Refuse(
                steps,
                "CLAIM_ENTRY_UNADMITTED",
                matchReason + " Nothing was dispatched.");
        }

        steps.Add(new QuestClaimStep(
            "entry",
            $"admitted claim entry '{entry.Namespace}.{entry.Class}.{entry.Method}' "
            + $"(capability '{entry.Capability}') for build '{entry.GameAssemblySha256}'"));

        // The gate is sampled after the entry lookup because the capability it must enable is the
        // entry's own Capability.
        if (seams.GateSample is not { } sampleGate)
        {
            return Refuse(
                steps,
                "ACTION_GATE_UNAVAILABLE",
                "the runner carries no action-gate seam, so the helper's action gate cannot be sampled; "
                + "the invoke capability stays unproven. Nothing was dispatched.");
        }

        ActionGateStatus gate;
        try
        {
            gate = sampleGate();
        }
        catch (Exception exception)
        {
            return Refuse(
                steps,
                "ACTION_GATE_UNAVAILABLE",
                "the action gate sample failed (" + ErrorMessages.Truncate(exception.Message)
                + "); the invoke capability stays unproven. Nothing was dispatched.");
        }

        // When the gate was not reported, the gate's own Code becomes the refusal code, defaulting
        // to ACTION_GATE_UNAVAILABLE.
        if (!gate.Reported)
        {
            return Refuse(
                steps,
                gate.Code ?? "ACTION_GATE_UNAVAILABLE",
                "the helper action gate is not available: "
                + ErrorMessages.Truncate(gate.Message ?? "no cause reported")
                + ". Nothing was dispatched.");
        }

        // Flaps are checked before enablement, so a capability that flapped is refused even if its
        // current entry reads enabled.
        if (gate.Flaps.Any(flap => flap.Capability == entry.Capability))
        {
            return Refuse(
                steps,
                "ACTION_GATE_FLAP",
                $"the invoke capability '{entry.Capability}' flapped in the served gate report; "
                + "dependent actions are not trusted until it settles. Nothing was dispatched.");
        }

        var capability = gate.Capabilities.FirstOrDefault(capability => capability.Capability == entry.Capability);
        // The pattern covers both a capability absent from the report (null) and one present but
        // disabled; the refusal code comes from its Cause when set, otherwise CAPABILITY_DISABLED.
        if (capability is not { Enabled: true })
        {
            return Refuse(
                steps,
                capability?.Cause?.Code ?? "CAPABILITY_DISABLED",
                $"the helper's invoke capability '{entry.Capability}' is not enabled"
                + (capability?.Cause is { } cause ? $": {ErrorMessages.Truncate(cause.Message)}" : "")
                + ". Nothing was dispatched.");
        }

        steps.Add(new QuestClaimStep("gate", $"the helper's '{entry.Capability}' invoke capability is enabled"));

        // Last pre-dispatch check; every return above this point carries dispatch state None.
        if (seams.Dispatch is not { } dispatchRow)
        {
            return Refuse(
                steps,
                "CLAIM_DISPATCH_UNAVAILABLE",
                "the runner carries no dispatch seam, so the verified claim cannot be sent. Nothing was dispatched.");
        }

        // Logged before the call, so even a throwing dispatch leaves the intended invocation in
        // the steps.
        steps.Add(new QuestClaimStep(
            "dispatch",
            $"one quest_claim to '{entry.Namespace}.{entry.Class}.{entry.Method}' (quest {plan.QuestId}, capability '{entry.Capability}')"));

        QuestClaimDispatchReceipt receipt;
        try
        {
            // The only dispatch of the run; no later path calls dispatchRow again.
            receipt = dispatchRow(entry, plan.QuestId);
        }
        catch (Exception exception)
        {
            // A throw leaves it open whether the invoke reached the game, so the state is Unknown
            // rather than None or Sent.
            return RefuseUnverified(
                steps,
                QuestClaimDispatchState.Unknown,
                "CLAIM_OUTCOME_UNRECONCILED",
                "the dispatch did not produce a receipt (" + ErrorMessages.Truncate(exception.Message)
                + "); the claim's outcome is unknown (the invoke may have reached the game) and was not retried. "
                + "Reconcile with a fresh read before anything else.");
        }

        steps.Add(new QuestClaimStep(
            "receipt",
            $"dispatch receipt: {receipt.Capability}/{receipt.Namespc}.{receipt.Class}.{receipt.Method} "
            + $"(quest {receipt.QuestId})"));

        // Every receipt field must echo the entry and the plan's QuestId; any single difference
        // returns Sent but unverified without attempting a read-back.
        if (receipt.Capability != entry.Capability
            || receipt.Namespc != entry.Namespace
            || receipt.Class != entry.Class
            || receipt.Method != entry.Method
            || receipt.QuestId != plan.QuestId)
        {
            return RefuseUnverified(
                steps,
                QuestClaimDispatchState.Sent,
                "CLAIM_RECEIPT_MISMATCH",
                $"the dispatch receipt does not echo the admitted entry and quest ({receipt.Capability}/{receipt.Namespc}.{receipt.Class}.{receipt.Method}, quest {receipt.QuestId}); "
                + "the channel answered a different invocation, so this claim's outcome is unproven and nothing was retried.");
        }

        // Stays null unless a poll observes PrizeGiven true; tested after the loop.
        ClientObservation? verified = null;
        for (var poll = 1; poll <= ReadBackPolls; poll++)
        {
            // No delay before the first poll; six polls mean at most five delays, and a null
            // ReadBackDelay runs the polls back to back.
            if (poll > 1)
            {
                seams.ReadBackDelay?.Invoke();
            }

            ClientObservation observation;
            try
            {
                // Any failed check inside a poll returns at once instead of moving to the next
                // poll; only a still-false PrizeGiven lets the loop continue.
                observation = seams.FreshRead();
            }
            catch (Exception exception)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    "the dispatch receipt arrived but the read-back failed (" + ErrorMessages.Truncate(exception.Message)
                    + "); the claim's outcome is unproven and nothing was retried.");
            }

            if (observation.Pid != plan.ProcessId)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    $"the read-back is PID {observation.Pid}, not the plan's process {plan.ProcessId}; "
                    + "the claim's outcome is unproven and nothing was retried.");
            }

            // Compared with the initial read's start time, not the plan's, so a read-back of a
            // restarted client, or one with no start time, is never attributed.
            if (observation.StartedUtc is not { } readStarted || readStarted != observedStarted)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    "the read-back is not the same process session (a different or unknown process start); "
                    + "the PrizeGiven transition cannot be attributed to this claim. Nothing was retried.");
            }

            if (observation.Status != ValidatedStatus)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    $"the read-back is not a validated state read (status '{ErrorMessages.Truncate(observation.Status)}'), "
                    + "so the transition cannot be attributed; nothing was retried.");
            }

            if (observation.QuestsError != null)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    "the read-back's quests leg failed (" + ErrorMessages.Truncate(observation.QuestsError)
                    + "), so the row state cannot be attributed; nothing was retried.");
            }

            var observedAccount = observation.Account;
            // A missing account and a different account end with the same message.
            if (observedAccount == null || observedAccount.AccountId != plan.AccountId)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    "the read-back does not carry the same account on the same process, so the result cannot "
                    + "be attributed; nothing was retried and the claim's outcome is unproven.");
            }

            // The read-back does not re-check category, state or group; it needs the same QuestId
            // and PrototypeId row and watches only PrizeGiven.
            var observedQuest = observation.Quests?.Quests.FirstOrDefault(q => q.QuestId == plan.QuestId);
            if (observedQuest == null)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    $"the read-back no longer carries quest {plan.QuestId} (the server may have removed it after the claim), "
                    + "so the PrizeGiven transition cannot be observed on the row; nothing was retried.");
            }

            if (observedQuest.PrototypeId != plan.PrototypeId)
            {
                return RefuseUnverified(
                    steps,
                    QuestClaimDispatchState.Sent,
                    "CLAIM_RESULT_UNRECONCILED",
                    $"the read-back's quest {plan.QuestId} reads prototype {observedQuest.PrototypeId}, not the plan's {plan.PrototypeId}; "
                    + "the transition cannot be attributed to the plan's row. Nothing was retried.");
            }

            // The first poll with PrizeGiven true ends the loop; the kept observation only marks
            // that verification happened.
            if (observedQuest.PrizeGiven)
            {
                verified = observation;
                steps.Add(new QuestClaimStep(
                    "verified",
                    $"read-back observed the transition: quest {plan.QuestId} now reads PrizeGiven true"
                    + (observedQuest.TimeCompletedUtc is { } completedRead ? $" (completed {completedRead:O})" : "")
                    + ". The reward claim is complete."));
                break;
            }

            // Polls 1 to 5 log a still-false step; the sixth logs none, and the refusal after the
            // loop reports the poll count instead.
            if (poll < ReadBackPolls)
            {
                steps.Add(new QuestClaimStep(
                    "read-back",
                    $"poll {poll}: quest {plan.QuestId} still reads PrizeGiven false on the same session and row; "
                    + "the game's update is asynchronous, so the read-back polls again (bounded, never resubmitting)"));
            }
        }

        // Example: PrizeGiven false on all six polls leaves verified null and returns
        // CLAIM_RESULT_UNRECONCILED with dispatch state Sent.
        if (verified == null)
        {
            return RefuseUnverified(
                steps,
                QuestClaimDispatchState.Sent,
                "CLAIM_RESULT_UNRECONCILED",
                $"the read-back still reads PrizeGiven false on quest {plan.QuestId} after {ReadBackPolls} bounded polls; "
                + "the receipt alone proves nothing. Nothing was retried or resubmitted — reconcile game state before anything else.");
        }

        // The single successful return: dispatch state Sent, success true and no refusal code.
        return new QuestClaimOutcome(
            QuestClaimDispatchState.Sent,
            true,
            null,
            $"DONE: quest {plan.QuestId} on account {plan.AccountId} claimed and verified by read-back.",
            steps);
    }

    /// <summary>
    /// Pre-dispatch refusal: logs a "refused" step of code plus message and returns dispatch state
    /// None with success false, carrying the same steps list.
    /// </summary>
    static QuestClaimOutcome Refuse(List<QuestClaimStep> steps, string code, string message)
    {
        steps.Add(new QuestClaimStep("refused", code + ": " + message));
        return new QuestClaimOutcome(QuestClaimDispatchState.None, false, code, message, steps);
    }

    /// <summary>
    /// Post-dispatch refusal, where the caller supplies Sent or Unknown as the dispatch state.
    /// </summary>
    static QuestClaimOutcome RefuseUnverified(
        List<QuestClaimStep> steps,
        QuestClaimDispatchState dispatched,
        string code,
        string message)
    {
        // Example: Sent with CLAIM_RECEIPT_MISMATCH logs "CLAIM_RECEIPT_MISMATCH (dispatch sent,
        // unverified): ..."; the outcome's message itself has no such prefix.
        steps.Add(new QuestClaimStep("refused", $"{code} (dispatch {dispatched.ToString().ToLowerInvariant()}, unverified): {message}"));
        return new QuestClaimOutcome(dispatched, false, code, message, steps);
    }

    /// <summary>
    /// True only for category 3 with a read group of exactly 1; a null category or null group gives
    /// false. Category 16 is never daily here, even though RowLabel names it AdvancedDaily.
    /// </summary>
    public static bool IsDaily(QuestStateObservation row) =>
        row.CategoryId == 3
        && row.PeriodicQuestGroupId == PeriodicGroupDaily;

    /// <summary>
    /// Used only in messages and never affects eligibility; for example 7 gives "category 7" and
    /// null reports a missing prototype-cache entry.
    /// </summary>
    static string RowLabel(int? categoryId) => categoryId switch
    {
        3 => "Periodic",
        16 => "AdvancedDaily",
        null => "unknown (the prototype cache had no entry)",
        var other => $"category {other}",
    };

    /// <summary>
    /// Example: category 3 with group 2 gives " group 2", category 3 with a null group gives " with
    /// an unread periodic group", and category 16 gives "" so its label stands alone.
    /// </summary>
    static string RowGroupSuffix(QuestStateObservation row) =>
        row.CategoryId == 3
            ? (row.PeriodicQuestGroupId == null ? " with an unread periodic group" : $" group {row.PeriodicQuestGroupId}")
            : "";
}
