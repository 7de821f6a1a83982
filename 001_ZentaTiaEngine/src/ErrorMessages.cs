using System.Globalization;

namespace ZentaTia.Engine;

/// <summary>
/// The stable reason strings and the operator message templates the engine puts at <c>LastError.Text</c>,
/// parameterized with the requested and observed value. Identifiers inside a message are capped at
/// <see cref="IdentifierCodePoints"/> Unicode code points.
/// </summary>
public static class ErrorMessages
{
    /// <summary>MetadataUnavailable: the metadata surface of the game process cannot be used.</summary>
    public const string MetadataUnavailable = "Metadata surface unavailable: the IL2CPP metadata surface in this process is not available; resolution stays disabled.";

    /// <summary>DraftStateUnavailable: the Live Arena draft snapshot cannot be reported whole.</summary>
    public const string DraftStateUnavailable = "The Live Arena draft snapshot is incomplete or unvalidated on this build; no partial snapshot is reported.";

    /// <summary>ScreenNotRecognized: the current screen matches no validated screen.</summary>
    public const string ScreenNotRecognized = "Screen not recognized: the current screen matches no validated screen on this build; the step was not attempted.";

    /// <summary>PopupUnclassified: a popup is showing that matches no validated classification.</summary>
    public const string PopupUnclassified = "Popup unclassified: a popup is showing that matches no validated classification on this build; it was left untouched and dependent actions stay blocked.";

    /// <summary>The reason given for the arena exemption.</summary>
    public const string PopupArenaExemptionReason = "arena modes never show the background battle review window";

    /// <summary>The contract's operator-message cap (SPEC lines 1203-1206).</summary>
    public const int PayloadReasonCodePoints = 512;

    /// <summary>Cap on identifiers inside a message.</summary>
    public const int IdentifierCodePoints = 64;

    /// <summary>
    /// The invariant culture makes a fractional timeout print as "2.5" rather than "2,5" on a
    /// machine whose culture uses a decimal comma, so operator text reads the same everywhere.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Names the stable reason set (SPEC lines 1188-1202) as values, so the engine maps a gate value or a failed
    /// step to a reason present in the set rather than to a synonym.
    /// </summary>
    public static class ElementReasons
    {
        /// <summary>
        /// Reasons are written as lowercase clauses so they read as the tail after a colon, as in
        /// ElementNotActionable. This one is 51 code points, under the 64 cap, so the Truncate
        /// there keeps it whole.
        /// </summary>
        public const string OutsideGateSet = "it is not part of any gate-validated capability set";

        /// <summary>
        /// This is also shorter than IdentifierCodePoints, so it passes through Truncate unchanged.
        /// </summary>
        public const string NotPresent = "it is not present on this screen";

        /// <summary>
        /// This is kept in the same clause form as the other reasons, so any of them can take the
        /// same slot in a message.
        /// </summary>
        public const string NotEnabled = "it is not enabled for this step";
    }

    // ---------------------------------------------------------------- transport reasons (SPEC lines 1324-1349)

    /// <summary>ChannelNotFound: there is no live channel to open, or the request happened before it was ready.</summary>
    public static string ChannelNotFound(string name, int pid) =>
        $"Channel '{name}' not found for PID {pid}: the helper has not finished initializing or the process is gone.";

    /// <summary>
    /// ChannelInUse (SPEC lines 1256-1263): another engine process holds the per-PID lease, so this session is
    /// refused. Names both PIDs so the operator knows which Ixlerix session owns the process.
    /// </summary>
    public static string ChannelInUse(int pid, uint ownerPid) =>
        $"Raid PID {pid} is controlled by engine PID {ownerPid}. Let that command finish or close the other Ixlerix session that owns it.";

    /// <summary>HandshakeTimeout: the per-session bounded wait for the hello round-trip expired.</summary>
    public static string HandshakeTimeout(int pid, double seconds) =>
        $"Handshake with the helper for PID {pid} timed out after {FormatSeconds(seconds)} s.";

    /// <summary>ReplyTimeout: no reply arrived for a command in flight (SPEC lines 1551-1563).</summary>
    public static string ReplyTimeout(long id, string cmd, double seconds) =>
        $"No reply to request {id} ({cmd}) within {FormatSeconds(seconds)} s; the helper may be stuck or gone.";

    /// <summary>ChannelFault: one malformed/undecodable reply frame; other in-flight requests are unaffected.</summary>
    public static string ChannelFault(int pid, string detail) =>
        TruncateTo($"Malformed or unattributable reply on the channel for PID {pid}: {detail}.", PayloadReasonCodePoints);

    /// <summary>ChannelClosed: the helper closed the input direction or closing the channel ended everything (183-187).</summary>
    public static string ChannelClosed(int pid, string detail) =>
        $"Channel for PID {pid} closed: {Truncate(detail)}.";

    /// <summary>ChannelExists: a new helper finds channel objects already present (SPEC lines 1351-1357).</summary>
    public static string ChannelExists(int pid, string detail) =>
        $"Channel objects for PID {pid} already exist: {Truncate(detail)}.";

    /// <summary>VersionMismatch: the helper answered hello with a different contract version (SPEC lines 275-284).</summary>
    public static string VersionMismatch(long expected, long actual) =>
        VersionMismatch(expected, actual.ToString(Invariant));

    /// <summary>VersionMismatch: the helper's version text when it is not a whole number.</summary>
    public static string VersionMismatch(long expected, string actual) =>
        $"Contract version mismatch: expected {expected}, got {Truncate(actual)}. Channel closed; this capability stays disabled.";

    // --------------------------------------------------------------- request/response reasons (SPEC lines 1157-1180)

    /// <summary>PayloadInvalid: missing/extra/mistyped fields, unknown request IDs or unscoped payload values (SPEC lines 699-701).</summary>
    public static string PayloadInvalid(string cmd, string reason) =>
        $"Payload for '{Truncate(cmd)}' is invalid: {Truncate(reason)}.";

    /// <summary>Internal: a helper fault that is not version, gate or channel related (SPEC lines 1162-1164).</summary>
    public static string Internal(string cmd, string detail) =>
        $"Internal helper error while processing '{Truncate(cmd)}': {Truncate(detail)}.";

    /// <summary>BadFrame (SPEC lines 125-135).</summary>
    public static string BadFrame(string reason) => "Frame rejected: " + Truncate(reason) + ".";

    /// <summary>UnknownCommand (SPEC lines 547-551, 1180).</summary>
    public static string UnknownCommand(string cmd) =>
        $"Unknown command '{Truncate(cmd)}': this helper implements contract v63 commands only.";

    // ------------------------------------------------------------------- resolution reasons (SPEC lines 1197-1201, 331-340)

    /// <summary>The element named in every Helper error message: the kind, the class, and the member, each part capped.</summary>
    public static string Element(string kind, string className, string name, string namespc) => kind switch
    {
        "class"  => namespc is { Length: > 0 } ? $"class '{Truncate(namespc)}.{Truncate(name)}'" : $"class '{Truncate(name)}'",
        "field"  => $"field '{Truncate(className)}.{Truncate(name)}'",
        "method" => $"method '{Truncate(className)}.{Truncate(name)}'",
        _        => $"{Truncate(kind)} '{Truncate(className)}.{Truncate(name)}'"
    };

    /// <summary>ClassNotFound (SPEC lines 333).</summary>
    public static string ClassNotFound(string name, string namespc) =>
        $"Class '{Truncate(name)}' was not found in namespace '{Truncate(namespc)}' in this build.";

    /// <summary>FieldNotFound (SPEC lines 334).</summary>
    public static string FieldNotFound(string name, string className) =>
        $"Field '{Truncate(name)}' of class '{Truncate(className)}' was not found in this build.";

    /// <summary>MethodNotFound (SPEC lines 336).</summary>
    public static string MethodNotFound(string name, string className) =>
        $"Method '{Truncate(name)}' of class '{Truncate(className)}' was not found in this build.";

    /// <summary>MethodHandleMismatch (lines 337-340): the handle does not resolve to a method of the named class.</summary>
    public static string MethodHandleMismatch(string name, string className) =>
        $"Method '{Truncate(name)}' of class '{Truncate(className)}' resolved to a handle that does not belong to that class in this build; resolution stays disabled.";

    /// <summary>MembersUnavailable (SPEC line 332): a class whose member shape cannot be read on this build.</summary>
    public static string MembersUnavailable(string name) =>
        "Members of class '" + Truncate(name) + "' cannot be read on this build; no member list is reported.";

    /// <summary>AmbiguousCandidate (SPEC lines 208-213): the name matched more than one candidate.</summary>
    public static string AmbiguousCandidate(string element, long count) =>
        $"Resolution of {element} is ambiguous: {count} candidates matched in this build.";

    /// <summary>ManifestValueMissing (SPEC lines 311-318): the manifest does not carry a named figure this build needs.</summary>
    public static string ManifestValueMissing(string name, string element) =>
        $"Manifest value '{Truncate(name)}' required for {element} is absent for this build; fail closed.";

    /// <summary>The capability left disabled with the failing member attributed to its element (SPEC lines 208-213).</summary>
    public static string ResolutionSetInvalid(string capability, string element) =>
        $"Resolution set for capability '{Truncate(capability)}' fails at {element}: the capability stays disabled.";

    // --------------------------------------------------------------- class-name reasons (SPEC lines 1215-1227)

    /// <summary>ClassNameNotFound (SPEC lines 1219-1221): the simple name matched no discovered class.</summary>
    public static string ClassNameNotFound(string name) =>
        "Class name '" + Truncate(name) + "' matched no discovered class in this build.";

    /// <summary>ClassNameAmbiguous (SPEC lines 1222-1225): two or more distinct classes share the simple name.</summary>
    public static string ClassNameAmbiguous(string name, long count) =>
        $"Class name '{Truncate(name)}' matched {count} discovered classes in this build; no namespace is reported.";

    /// <summary>NotStatic (SPEC lines 1227-1234): the path is resolvable but the field is not a static field.</summary>
    public static string NotStatic(string field, string className) =>
        $"Field '{Truncate(field)}' of class '{Truncate(className)}' is not static, so no static value is read; instance fields are not read by this contract.";

    /// <summary>UnsupportedValueType (SPEC lines 975, 1235-1242): the static field's type is outside the closed read set.</summary>
    public static string UnsupportedValueType(string field, string className) =>
        $"Field '{Truncate(field)}' of class '{Truncate(className)}' has a type this contract does not read; only bool, int32, int64, float32 and float64 are read.";

    /// <summary>ValueUnavailable (SPEC lines 976-982, 1243-1252): the static field resolved but its value cannot be read.</summary>
    public static string ValueUnavailable(string field, string className) =>
        $"The static value of field '{Truncate(field)}' of class '{Truncate(className)}' cannot be read on this build; no value is reported.";

    // ----------------------------------------------------------- method-invocation reasons (SPEC lines 1125-1140+, 1238-1239)

    /// <summary>ArgumentUnsupported (SPEC lines 1135-1140): an argument type the contract does not support in this phase.</summary>
    public static string ArgumentUnsupported(string method, string className) =>
        $"Method '{Truncate(method)}' of class '{Truncate(className)}' requires an argument type this contract does not support; no invocation was attempted.";

    /// <summary>ArgumentCountMismatch: the supplied argument count differs from the resolved parameter count.</summary>
    public static string ArgumentCountMismatch(string method, string className, long expected, long actual) =>
        $"Method '{Truncate(method)}' of class '{Truncate(className)}' expects {expected} arguments but received {actual}; no invocation was attempted.";

    /// <summary>Argument type or value does not satisfy the resolved parameter contract.</summary>
    public static string ArgumentTypeMismatch(int index, string method, string className) =>
        $"Argument {index} for method '{Truncate(method)}' of class '{Truncate(className)}' does not match the resolved parameter type; no invocation was attempted.";

    /// <summary>The required instance or receiver could not be produced by the Helper.</summary>
    public static string InstanceUnavailable(string method, string className) =>
        $"The Helper could not obtain a validated instance for method '{Truncate(method)}' of class '{Truncate(className)}'; no invocation was attempted.";

    /// <summary>The resolved method returns a type this contract does not encode as a value.</summary>
    public static string ResultUnsupported(string method, string className) =>
        $"Method '{Truncate(method)}' of class '{Truncate(className)}' returns a type this contract cannot encode; no invocation was attempted.";

    /// <summary>The runtime exception occurred during invocation; any game work may already have happened, so the outcome is ambiguous.</summary>
    public static string InvocationFailed(string method, string className) =>
        $"Invocation of method '{Truncate(method)}' of class '{Truncate(className)}' failed in the runtime; reconcile game state before any further action.";

    /// <summary>ElementNotActionable (SPEC lines 1194-1196): a gate-validated element failed its step-time re-resolution.</summary>
    public static string ElementNotActionable(string element, string reason) =>
        $"Element {element} is not actionable on this screen: {Truncate(reason)}.";

    /// <summary>StepOutcomeAmbiguous (SPEC lines 639-642): the step had an effect with no valid completion record.</summary>
    public static string StepOutcomeAmbiguous(string detail) =>
        "Step outcome is ambiguous: " + Truncate(detail) + ". Dependent actions stay blocked until game state reconciles; the step was not retried.";

    /// <summary>CapabilityDisabled (SPEC lines 208-213, 1246): the step named an element in a disabled capability set.</summary>
    public static string CapabilityDisabled(string capability, string element) =>
        $"Capability '{Truncate(capability)}' is disabled: {element} did not validate on this build; the step was not attempted.";

    /// <summary>The navigation target names no closed navigation target of this helper build (SPEC 906-912, 2803-2806).</summary>
    public static string NavigationTargetUnsupported(string target) =>
        "Navigation target '" + Truncate(target) + "' is not supported by this helper build: it names no closed navigation target, so the step was not attempted.";

    /// <summary>Gate preconditions failed (SPEC lines 905-912, 2810-2813).</summary>
    public static string NavigationPreconditionUnmet(string target, string detail) =>
        $"Navigation preconditions for target '{Truncate(target)}' are unmet: {Truncate(detail)}; the step was not attempted.";

    /// <summary>The method element a step's element set is gated on (SPEC lines 2861-2878).</summary>
    public static string ActionElement(string className, string name) =>
        Element("method", className, name, null);

    /// <summary>NavigationDestinationUnknown: no screen-graph edge lists the requested destination (SPEC line 2473, 1192-1193).</summary>
    public static string NavigationDestinationUnknown(string destination) =>
        "Navigation destination '" + Truncate(destination) + "' is not declared on this build: no screen-graph edge exists for it, so nothing was attempted.";

    /// <summary>NavigationRouteUnavailable: the destination is declared but no acceptable edge is open or available (SPEC lines 2389, 2475, 1192-1193).</summary>
    public static string NavigationRouteUnavailable(string destination, string reason) =>
        $"No navigation route to '{Truncate(destination)}' is available on this build: {reason}. Navigation is blocked; reads and other clients are unaffected.";

    /// <summary>The Home (Bastion) route is unavailable on this build (SPEC line 2047).</summary>
    public static string NavigationHomeRouteUnavailable(string reason) =>
        "The Home (Bastion) route is unavailable on this build: " + reason + ". Navigation is blocked; reads and other clients are unaffected.";

    /// <summary>A capability not reported in the action gate state, so treated as disabled (SPEC 62).</summary>
    public static string NavigationCapabilityUnreported(string capability) =>
        "Capability '" + Truncate(capability) + "' is not reported by this helper build's action gate state, so it is treated as disabled; the step was not attempted.";

    /// <summary>The popup classification declaration's declared screens, as Truncate-capped quoted identifiers joined
    /// by ", " (SPEC lines 1104-1110): the single named piece the popup-reason grammars (SPEC lines 1025,
    /// 1046-1048, 1066-1067) vary around.</summary>
    public static string PopupDeclaredScreens(System.Collections.Generic.IEnumerable<string> screens) =>
        "this classification is declared for screens " + string.Join(", ", screens.Select(screen => "'" + Truncate(screen) + "'")) + " only";

    /// <summary>PopupScreenMismatch (SPEC lines 1046-1048): the popup was recognized only outside its declared
    /// <c>screens</c>; not replaceable by <see cref="PopupUnclassified"/>.</summary>
    public static string PopupScreenMismatch(string popup, string screen, string reason) =>
        $"Popup '{Truncate(popup)}' is not classifiable on screen '{Truncate(screen)}': {reason}. It was left untouched and dependent actions stay blocked.";

    // -------------------------------------------------------- action-surface reasons (SPEC 62, 1007-1026, 3114-3133)

    /// <summary>ActionNotApproved (SPEC lines 3214-3221): the plan's approved list omits this action.</summary>
    public static string ActionNotApproved(string action) =>
        "Action '" + Truncate(action) + "' is not approved for this run: no per-action approval is recorded for it, so nothing was attempted for it.";

    /// <summary>ApprovalUnknownAction (SPEC lines 3115-3122): the approval register would mean nothing.</summary>
    public static string ApprovalUnknownAction(string action) =>
        "The approval register names action '" + Truncate(action) + "', which this build has no implementation for; the run was refused before any action was attempted and nothing was clicked.";

    /// <summary>ApprovalDuplicate (SPEC lines 3123-3126): one approval is one action run once.</summary>
    public static string ApprovalDuplicate(string action) =>
        "The approval register names action '" + Truncate(action) + "' more than once: an approval is one action run once, so the run was refused before any action was attempted.";

    /// <summary>The popup an approved dismissal was approved against is not the one on screen (SPEC line 3141).</summary>
    public static string PopupNotShowing(string expected, string observed) =>
        $"Popup '{Truncate(expected)}' is not showing (observed: {(observed == null ? "no popup" : "'" + Truncate(observed) + "'")}): the dismissal step was not attempted, so the approved action is deferred rather than guessed at.";

    /// <summary>The arena exemption is not asserted for the screen the approved action would run on (SPEC lines 1017-1022,
    /// 3144-3147).</summary>
    public static string ArenaExemptionUnasserted(string screen) =>
        "Arena exemption is not asserted for screen '" + Truncate(screen) + "': the Battle review policy would tap that window's Results button there, so the approved action was not run.";

    /// <summary>ApprovalPrefixChanged (SPEC lines 3126-3130): the re-fetched plan's approved list does not keep
    /// this run's recorded executed sequence as a prefix, so the re-run is refused before anything is attempted.</summary>
    public static string ApprovalPrefixChanged(string alreadyRan, string nowFirst) =>
        $"The plan's approved list no longer begins with the actions this run already executed ({Truncate(alreadyRan)}; it now begins with {Truncate(nowFirst)}): an approval cannot be re-scoped after it ran, so the run was refused and nothing further was attempted.";

    /// <summary>PlanRoutesChanged (SPEC lines 3122-3126): the re-fetched plan does not carry the approved-against
    /// route table this run holds, so its approvals are not valid against it.</summary>
    public static string PlanRoutesChanged() =>
        "The plan's route table changed while the run held the channel open: an approved action would then click different elements than the ones it was approved against, so the run was refused and nothing further was attempted.";

    // ------------------------------------------------------------------------------------------- fidelity caps

    /// <summary>Field/method/destination identifier cap, applying to the identifier wherever it appears (SPEC line 973).</summary>
    public static string Truncate(string value) => TruncateTo(value, IdentifierCodePoints);

    /// <summary>Generic cap: keeps at most <paramref name="maximum"/> Unicode code points and appends a marker when cut.</summary>
    public static string TruncateTo(string value, int maximum)
    {
        // The cap is counted in Unicode code points, not UTF-16 chars, so text outside the Basic
        // Multilingual Plane gets the same number of characters as plain ASCII before it is cut.
        var count = 0;
        // A null value throws NullReferenceException here, so every caller must pass a non-null
        // string.
        for (var i = 0; i < value.Length; i++)
        {
            // The check runs before the next code point is taken, so a cut happens only when at
            // least one more code point remains. A value of exactly maximum code points falls
            // through and is returned whole. With maximum 0, any non-empty value becomes just the
            // marker.
            if (count == maximum)
            {
                // Here i always sits on a code-point boundary, because a surrogate pair is stepped
                // over whole, so the kept prefix never ends in half a pair. The marker is added
                // beyond the cap, so the result can be up to 11 chars longer than the kept prefix.
                // For example, maximum 3 on "abcde" gives "abc(truncated)", and maximum 2 on "a"
                // followed by one surrogate pair and "bc" keeps "a" plus the whole pair, then the
                // marker.
                return string.Concat(value.AsSpan(0, i), "(truncated)");
            }

            // At the last char, '\0' is passed as the partner, and it is never a low surrogate. So
            // a trailing lone high surrogate counts as one code point by itself, and a lone low
            // surrogate anywhere also counts alone.
            if (char.IsSurrogatePair(value[i], i + 1 < value.Length ? value[i + 1] : '\0'))
            {
                // This steps over the low half, so a pair moves i forward by two but adds only one
                // to count.
                i++;
            }

            count++;
        }

        // No cut was needed, so the same instance comes back without a marker, and an empty string
        // comes back empty.
        return value;
    }

    /// <summary>An integral-valued timeout stays "60"; a fractional one keeps up to three decimals.</summary>
    private static string FormatSeconds(double seconds) => seconds.ToString("0.###", Invariant);
}
