namespace ZentaTia.Engine;

/// <summary>
/// Stable claim diagnostic codes. Each entry names its provenance layer:
/// <para><b>Admission</b> (process-only, no dispatch):</para>
/// <list type="bullet">
/// <item><see cref="WrongProcess"/> — read PID does not match the Unity process.</item>
/// <item><see cref="ProcessStale"/> — handle no longer names the game process.</item>
/// <item><see cref="AccountUnread"/> — ConfigApi account id is invalid/missing.</item>
/// <item><see cref="WrongAccount"/> — grant/observation account differs from target.</item>
/// </list>
/// <para><b>Data proof</b> (static tables + quest observation):</para>
/// <list type="bullet">
/// <item><see cref="QuestNotFound"/> — quest id absent from same-account observation.</item>
/// <item><see cref="QuestIdentityMismatch"/> — descriptor/progress identity or geometry differs.</item>
/// <item><see cref="NotDaily"/> — <c>QuestsStaticLinkDataList.questID</c> not contiguous in <c>IsDaily</c>.</item>
/// <item><see cref="NotCompleted"/> — <c>isComplited</c> false.</item>
/// <item><see cref="AlreadyClaimed"/> — <c>isAchieved</c> true.</item>
/// <item><see cref="SessionUnproven"/> — missing/mismatched session epoch or identity hash.</item>
/// </list>
/// <para><b>Pre-write</b> (fail-closed before application):</para>
/// <list type="bullet">
/// <item><see cref="ReadStateInvalid"/> — periodic reset field not in a valid semantic state.</item>
/// <item><see cref="HoldPolicyUnavailable"/> — hold/user-hold vocabulary not static-admissible.</item>
/// <item><see cref="HoldActive"/> — a positive hold was observed.</item>
/// <item><see cref="HoldUnknown"/> — observed hold could not be mapped to a policy entry.</item>
/// </list>
/// <para><b>Write attempt</b> (authority crossed):</para>
/// <list type="bullet">
/// <item><see cref="DispatchUnavailable"/> — authority not acquired or boundary construction failed.</item>
/// <item><see cref="OutcomeUnreconciled"/> — zero or multiple receipt-shaped rows; no receipt verified.</item>
/// <item><see cref="ReceiptMismatch"/> — receipt present but not sent+accepted or account mismatch.</item>
/// <item><see cref="ResultUnreconciled"/> — receipt verified but independent post-write invariant failed.</item>
/// </list>
/// </summary>
public static class ClaimCodes
{
    /// <summary>
    /// Callers match on these strings, so keep each value fixed. The constant name may change, the
    /// text may not.
    /// </summary>
    public const string WrongProcess = "CLAIM_WRONG_PROCESS";

    public const string ProcessStale = "CLAIM_PROCESS_STALE";

    public const string AccountUnread = "CLAIM_ACCOUNT_UNREAD";

    public const string WrongAccount = "CLAIM_WRONG_ACCOUNT";

    /// <summary>
    /// Data-proof codes follow the admission codes. The order mirrors the layers in the summary.
    /// </summary>
    public const string QuestNotFound = "CLAIM_QUEST_NOT_FOUND";

    public const string QuestIdentityMismatch = "CLAIM_QUEST_IDENTITY_MISMATCH";

    public const string NotDaily = "CLAIM_NOT_DAILY";

    public const string NotCompleted = "CLAIM_NOT_COMPLETED";

    public const string AlreadyClaimed = "CLAIM_ALREADY_CLAIMED";

    public const string SessionUnproven = "CLAIM_SESSION_UNPROVEN";

    /// <summary>
    /// Pre-write codes mean nothing was dispatched. A retry starts from fresh reads.
    /// </summary>
    public const string ReadStateInvalid = "CLAIM_READ_STATE_INVALID";

    public const string HoldPolicyUnavailable = "CLAIM_HOLD_POLICY_UNAVAILABLE";

    public const string HoldActive = "CLAIM_HOLD_ACTIVE";

    public const string HoldUnknown = "CLAIM_HOLD_UNKNOWN";

    /// <summary>
    /// From here on a write may have been attempted. These codes must not be treated as proof that
    /// nothing changed.
    /// </summary>
    public const string DispatchUnavailable = "CLAIM_DISPATCH_UNAVAILABLE";

    /// <summary>
    /// Either zero or several candidate rows give this code. Neither case verifies a receipt.
    /// </summary>
    public const string OutcomeUnreconciled = "CLAIM_OUTCOME_UNRECONCILED";

    public const string ReceiptMismatch = "CLAIM_RECEIPT_MISMATCH";

    /// <summary>
    /// The receipt was accepted, yet the state check after the write still failed.
    /// </summary>
    public const string ResultUnreconciled = "CLAIM_RESULT_UNRECONCILED";
}
