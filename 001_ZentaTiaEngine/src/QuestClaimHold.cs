namespace ZentaTia.Engine;

// The verdict of the reward-claim hold gate: whether the host configuration
// holds reward-eligible claims for this instance.
public enum QuestClaimHoldVerdict
{
    Held,
    Allowed,
    /// <summary>
    /// Only null settings yield this verdict, and its reason calls unknown hold requirements
    /// fail-closed.
    /// </summary>
    Unknown,
}

// The host hold gate's decision with its reason.
public sealed record QuestClaimHoldDecision(
    QuestClaimHoldVerdict Verdict,
    string Reason);

/// <summary>
/// A declared Reason replaces the default sentence for both Held and Allowed. Absent settings never
/// reach RewardClaimsHeld, so a missing declaration never reads as Allowed.
/// </summary>
public static class QuestClaimHoldPolicy
{
    // Pure: the host configuration's declared words map to the gate's verdict
    // — absent settings are Unknown (fail-closed for reward requirements).
    public static QuestClaimHoldDecision FromSettings(QuestClaimHoldSettings? settings) =>
        settings is null
            ? new QuestClaimHoldDecision(
                QuestClaimHoldVerdict.Unknown,
                "no reward-claim hold settings are available; whether this claim is held is "
                + "unknown, and unknown hold requirements are fail-closed.")
            : settings.RewardClaimsHeld
                ? new QuestClaimHoldDecision(
                    QuestClaimHoldVerdict.Held,
                    settings.Reason ?? "the operator's hold settings hold reward claims.")
                : new QuestClaimHoldDecision(
                    QuestClaimHoldVerdict.Allowed,
                    settings.Reason ?? "the operator's hold settings do not hold reward claims.");
}
