/*
 * Collects the exact strings that a ChannelException's Code is compared against. The first group
 * are codes the helper may send back in a reply. The second group are raised on the engine's own
 * side when the channel faults, closes or cannot be found, or when a reply or handshake does not
 * arrive in time.
 */
namespace ZentaTia.Engine.Cli;

/// <summary>
/// The codes a ChannelException can carry: those the helper may answer with (the reply
/// validator's list) and those the engine raises on its own side of the channel.
/// </summary>
internal static class ErrorCodes
{
    // Helper reply codes.
    public const string VersionMismatch = "VERSION_MISMATCH";
    /// <summary>
    /// The values are the literal wire text, and some callers match the literals directly rather
    /// than these constants, so changing a value here silently breaks those matches.
    /// </summary>
    public const string BadFrame = "BAD_FRAME";
    /// <summary>
    /// This code, together with PayloadInvalid, CapabilityDisabled and NavPreconditionUnmet, is one
    /// of the four that the Grim Forest decisions read as a refusal proven before any call.
    /// </summary>
    public const string UnknownCommand = "UNKNOWN_COMMAND";
    public const string PayloadInvalid = "PAYLOAD_INVALID";
    public const string Internal = "INTERNAL";
    public const string ClassNotFound = "CLASS_NOT_FOUND";
    public const string FieldNotFound = "FIELD_NOT_FOUND";
    public const string MethodNotFound = "METHOD_NOT_FOUND";
    public const string AmbiguousCandidate = "AMBIGUOUS_CANDIDATE";
    public const string ManifestValueMissing = "MANIFEST_VALUE_MISSING";
    public const string ResolutionSetInvalid = "RESOLUTION_SET_INVALID";
    public const string MetadataUnavailable = "METADATA_UNAVAILABLE";
    public const string MethodHandleMismatch = "METHOD_HANDLE_MISMATCH";
    public const string MembersUnavailable = "MEMBERS_UNAVAILABLE";
    public const string ScreenNotRecognized = "SCREEN_NOT_RECOGNIZED";
    public const string PopupUnclassified = "POPUP_UNCLASSIFIED";
    public const string ElementNotActionable = "ELEMENT_NOT_ACTIONABLE";
    public const string StepOutcomeAmbiguous = "STEP_OUTCOME_AMBIGUOUS";
    public const string CapabilityDisabled = "CAPABILITY_DISABLED";
    public const string HookOptInAbsent = "HOOK_OPT_IN_ABSENT";
    public const string ClassNameNotFound = "CLASS_NAME_NOT_FOUND";
    public const string ClassNameAmbiguous = "CLASS_NAME_AMBIGUOUS";
    public const string NotStatic = "NOT_STATIC";
    public const string UnsupportedValueType = "UNSUPPORTED_VALUE_TYPE";
    public const string ValueUnavailable = "VALUE_UNAVAILABLE";
    public const string ArgumentUnsupported = "ARGUMENT_UNSUPPORTED";
    public const string ArgumentCountMismatch = "ARGUMENT_COUNT_MISMATCH";
    public const string ArgumentTypeMismatch = "ARGUMENT_TYPE_MISMATCH";
    public const string InstanceUnavailable = "INSTANCE_UNAVAILABLE";
    public const string ResultUnsupported = "RESULT_UNSUPPORTED";
    public const string InvocationFailed = "INVOCATION_FAILED";
    public const string DraftStateUnavailable = "DRAFT_STATE_UNAVAILABLE";
    public const string QuestReceiverUnresolved = "QUEST_RECEIVER_UNRESOLVED";
    public const string QuestReceiverMismatch = "QUEST_RECEIVER_MISMATCH";
    public const string QuestDispatchCancelled = "QUEST_DISPATCH_CANCELLED";
    public const string ClassicArenaDispatchCancelled = "CLASSIC_ARENA_DISPATCH_CANCELLED";
    public const string NavTargetUnsupported = "NAV_TARGET_UNSUPPORTED";
    public const string NavPreconditionUnmet = "NAV_PRECONDITION_UNMET";

    // Engine-side channel codes.
    public const string ChannelFault = "CHANNEL_FAULT";
    public const string ChannelClosed = "CHANNEL_CLOSED";
    public const string ChannelNotFound = "CHANNEL_NOT_FOUND";
    public const string ReplyTimeout = "REPLY_TIMEOUT";
    public const string HandshakeTimeout = "HANDSHAKE_TIMEOUT";
}
