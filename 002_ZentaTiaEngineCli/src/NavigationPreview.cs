/*
 * Checks a saved engine snapshot file and writes an indented JSON report to standard output about
 * what that file can establish for each declared navigation destination. Run checks its arguments,
 * resolves an optional destination against the declared route table, reads the file's bytes and
 * hands them to Parse. Parse pre-checks the raw JSON for the ok flag and the version, deserializes
 * it strictly into the private records and then applies ordered shape checks. Every shape or
 * version problem Parse detects becomes a PreviewRefusal, which Run prints to standard error with
 * exit code 2. Compose builds the report, where only the combat verdict and the per-destination
 * route coverage depend on data; the other verdicts are fixed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// <c>--nav-preview &lt;snapshot.json&gt; [destination]</c> — a side-effect-free mode. It reads a
/// snapshot that an operator saved earlier and reports, in one machine-readable document, what that
/// saved snapshot can and cannot establish about every declared navigation destination.
///
/// <para>
/// This is a PREVIEW, for diagnosis only.
/// </para>
/// <para>
/// It reads one file and writes its report to standard output. It never attaches to a game process,
/// opens no helper/control channel and attempts no invocation. A snapshot file is the ONLY input: no
/// live game client is consulted.
/// </para>
/// <para>
/// Top-level layout, in order:
/// </para>
/// <list type="bullet">
/// <item><c>mode</c> = <c>"nav-preview"</c>; <c>previewOnly</c> = <c>true</c>;
/// <c>executionEnabled</c> = <c>false</c>; <c>notice</c> (the fixed notice sentence).</item>
/// <item><c>snapshot</c>: the snapshot FILE'S own content, labelled as historical. Captured
/// time, status, product version, image path, the snapshot's RECORDED
/// <c>game_assembly_sha256</c>, the action gate and the visible views are echoed so a reader sees
/// which snapshot was inspected.</item>
/// <item><c>routeTable</c>: the declared home screen and home route, and a
/// <c>digestBinding</c> that is always <c>unbound</c> / <c>NAV_PREVIEW_ROUTE_DIGEST_UNBOUND</c>;
/// the declared table is static code and is never bound to the snapshot's
/// <c>game_assembly_sha256</c>.</item>
/// <item><c>readiness</c>: a combat-derived DENIAL (never authority), an unlock verdict that is
/// always unknown, a screen-registry mapping verdict that is always unmapped, a live
/// invocation-surface verdict that is always unknown, and an action-gate verdict that is always
/// historical-only.</item>
/// <item><c>destinations</c>: one entry per destination of <see cref="NavigationRouteTable.Declared"/>,
/// in declared order, or exactly one when a <c>[destination]</c> argument is given. Each entry lists
/// BOTH routes, shortcut then battle tree, each with its own per-step record;
/// <c>structuralRouteCoverage</c> means a route has every step bound, nothing more, and
/// <c>executionReady</c> is literally false on every entry. Each step's screen reconciliation is
/// always <c>unmapped</c>.</item>
/// </list>
/// </summary>
public static class NavigationPreview
{
    private const string Mode = "nav-preview";

    /// <summary>
    /// Refusal codes go to standard error through PreviewRefusal, and report codes appear inside
    /// the JSON output. The version code covers three cases: an absent version, a version that is
    /// not an Int32 number, and any number other than 29.
    /// </summary>
    private const string VersionMismatchCode = "ENGINE_API_VERSION_MISMATCH";
    private const string SchemaInvalidCode = "ENGINE_SCHEMA_INVALID";
    private const string FileUnreadableCode = "NAV_PREVIEW_FILE_UNREADABLE";
    private const string BattleObservedCode = "NAV_PREVIEW_BATTLE_OBSERVED";
    private const string CombatUnknownCode = "NAV_PREVIEW_COMBAT_UNKNOWN";
    private const string UnlockUnknownCode = "NAV_PREVIEW_UNLOCK_UNKNOWN";
    private const string ScreenUnmappedCode = "NAV_PREVIEW_SCREEN_REGISTRY_UNMAPPED";
    private const string InvocationUnknownCode = "NAV_PREVIEW_INVOCATION_SURFACE_UNKNOWN";
    private const string DigestUnboundCode = "NAV_PREVIEW_ROUTE_DIGEST_UNBOUND";

    private const string GateHistoricalCode = "NAV_PREVIEW_GATE_HISTORICAL";

    /// <summary>
    /// Written verbatim as the report's notice member on every successful run.
    /// </summary>
    private const string Notice = "preview only: no action was attempted and none is enabled by this tool; no client is attached, no helper channel was opened, nothing was injected and no input was sent. " +
        "A captured snapshot is historical evidence, never live action authorization.";

    /// <summary>
    /// Uses ordinal, case-sensitive matching. If any visible view's ContextClass is in this set,
    /// the combat verdict becomes deny. For example, a snapshot showing BattleHUDContext and
    /// HomeContext yields deny with observedContextClasses ["BattleHUDContext"].
    /// </summary>
    private static readonly HashSet<string> BattleContextClasses = new(StringComparer.Ordinal)
    {
        "ClientBattleViewContext", "BattleHUDContext", "BattleLoadingDialogContext",
        "BattleFinishArenaDialogContext", "BattleFinishDungeonDialogContext",
        "LiveArenaBattleFinishOverlayContext", "LiveBattlePauseOverlayContext",
    };

    // The four capability statuses the contract allows.
    private static readonly HashSet<string> CapabilityStatuses = new(StringComparer.Ordinal) { "available", "inactive", "unsupported", "error" };

    // Rejects unknown, missing, wrongly null and duplicate members.
    private static readonly JsonSerializerOptions StrictJson = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        AllowDuplicateProperties = false,
    };

    /// <summary>
    /// <paramref name="destination"/> is <c>null</c> to report every declared destination, or names
    /// exactly one within the declared table.
    /// </summary>
    public static int Run(string? snapshotPath, string? destination)
    {
        // Exit code 2 marks every refusal path, and 0 is returned only after a full report is
        // written. A blank or whitespace path is refused before anything else runs.
        if (string.IsNullOrWhiteSpace(snapshotPath))
        {
            Console.Error.WriteLine("nav-preview: a snapshot file path is required; usage: --nav-preview <snapshot.json> [destination]");
            return 2;
        }

        // The destination is resolved before the file is read, so an unknown name fails with
        // NAV_DESTINATION_UNKNOWN even when the snapshot path is also bad.
        var routes = NavigationRouteTable.Declared();
        NavigationDestination? target = null;
        if (destination is not null)
        {
            target = routes.Find(destination);
            if (target is null)
            {
                Console.Error.WriteLine($"NAV_DESTINATION_UNKNOWN: {ErrorMessages.NavigationDestinationUnknown(destination)}");
                return 2;
            }
        }

        byte[] bytes;
        // Any exception from reading the file is reported under one code, including a missing file
        // or denied access. Both the path and the exception text are truncated.
        try { bytes = File.ReadAllBytes(snapshotPath); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{FileUnreadableCode}: snapshot file '{ErrorMessages.Truncate(snapshotPath)}' could not be read: {ErrorMessages.Truncate(ex.Message)}.");
            return 2;
        }

        Snapshot snapshot;
        // Only PreviewRefusal is caught here, and any other exception type propagates out of Run.
        try { snapshot = Parse(bytes); }
        catch (PreviewRefusal refusal)
        {
            Console.Error.WriteLine($"{refusal.Code}: {refusal.Message}");
            return 2;
        }

        // Composition starts only after Parse has returned, so validation never leaves a partly
        // written report on standard output.
        Console.WriteLine(Compose(snapshotPath, snapshot, routes, target));
        return 0;
    }

    // ── core ────────────────────────────────────────────────────────────────

    private static Snapshot Parse(byte[] bytes)
    {
        JsonDocument document;
        // This first, loose parse serves only the ok and version pre-checks. A version mismatch
        // therefore gets its own code instead of surfacing as a shape error from the strict
        // deserializer below.
        try { document = JsonDocument.Parse(bytes); }
        catch (JsonException ex)
        {
            throw Schema("the snapshot is not valid JSON: " + ErrorMessages.Truncate(ex.Message));
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Schema("the snapshot body is not a JSON object");

            // An ok member of false is refused here as an error body. An absent ok passes this
            // check, but the strict deserializer then refuses it because Envelope requires the ok
            // member.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind != JsonValueKind.True)
                throw Schema("the snapshot body carries ok !== true (an error body is not a snapshot)");

            // ReadVersion returns null only when no engine_api_version member exists. A present
            // member that is not an Int32 number is refused inside ReadVersion itself.
            var version = ReadVersion(root);
            if (!version.HasValue)
                throw new PreviewRefusal(VersionMismatchCode,
                    "the snapshot carries no engine_api_version; this preview implements 29. " +
                    "The preview refuses a body that does not match the supported envelope version.");

            // Only exactly 29 is accepted. For example, 28 and 30 are both refused under the
            // version-mismatch code, and no range is tolerated.
            if (version.Value != 29)
                throw new PreviewRefusal(VersionMismatchCode,
                    $"the snapshot carries engine_api_version {version}; this preview implements 29. " +
                    "The preview refuses the body until the saved snapshot and this tool are updated together.");

            Envelope envelope;
            try
            {
                // The cast selects the UTF-8 span overload, so the same bytes are parsed a second
                // time, now with StrictJson.
                envelope = JsonSerializer.Deserialize<Envelope>((ReadOnlySpan<byte>)bytes, StrictJson)
                    ?? throw Schema("the snapshot body is empty");
            }
            catch (JsonException ex)
            {
                throw Schema("the body does not match the engine-api v4 shape: " + ex.Message.Trim());
            }

            // The order here matters. ValidateCapabilities must run before ValidateRoster, because
            // ValidateRoster looks up the roster capability without its own null checks.
            ValidateIdentity(envelope);
            ValidateViews(envelope.State);
            ValidateCapabilities(envelope.State);
            ValidateRoster(envelope.State);

            // Account is optional. When it is present, ArenaInbox must be non-null, while
            // MarketStock and PlaytimeRewards are validated only if present. Their Validate
            // methods signal failure with IOException, which is recast as a schema refusal.
            var account = envelope.State.Account;
            if (account is not null)
            {
                if (account.ArenaInbox is null) throw Schema("Account.ArenaInbox is null");
                try
                {
                    account.ArenaInbox.Validate();
                    account.MarketStock?.Validate();
                    account.PlaytimeRewards?.Validate();
                }
                catch (IOException ex) { throw Schema(ex.Message); }
            }

            ValidateGate(envelope.ActionGate);
            // A null Views is only allowed when ViewsError is named, and it is stored as an empty
            // list. Compose therefore never has to handle a null view list.
            return new Snapshot(envelope, envelope.State.Views ?? []);
        }
    }

    private static int? ReadVersion(JsonElement root)
    {
        // Properties are scanned by name, and the first engine_api_version encountered decides the
        // outcome here. Duplicate members are refused later by the strict deserializer.
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name != "engine_api_version") continue;
            // The value must be a JSON number that fits Int32. For example, the string "29" or a
            // fractional 29.5 is refused with its raw text echoed after truncation.
            if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var number))
                return number;
            throw new PreviewRefusal(VersionMismatchCode,
                $"the snapshot carries engine_api_version {ErrorMessages.Truncate(property.Value.GetRawText())}; " +
                "this preview implements 29. The preview refuses the body until the saved " +
                "snapshot and this tool are updated together.");
        }

        return null;
    }

    // pid must be positive and agree with state.Pid; timestamps must be UTC.
    private static void ValidateIdentity(Envelope envelope)
    {
        // A pid of 0 or below is refused. The envelope's pid must then equal state.Pid exactly, so
        // for example an envelope pid of 4120 with a state pid of 4121 is refused.
        if (envelope.Pid < 1) throw Schema($"envelope pid {envelope.Pid} is not a positive process id");
        if (envelope.Pid != envelope.State.Pid) throw Schema($"pid-consistency violation: envelope pid {envelope.Pid} disagrees with state.Pid {envelope.State.Pid}");
        // Only a DateTime whose Kind is Utc passes. A timestamp string without a UTC designator
        // deserializes with another Kind and is refused.
        if (envelope.CapturedUtc.Kind != DateTimeKind.Utc) throw Schema("captured_utc is not an ISO-8601 UTC instant");
        if (envelope.State.StartedUtc is { Kind: not DateTimeKind.Utc }) throw Schema("state.StartedUtc is not an ISO-8601 UTC instant");
        if (string.IsNullOrWhiteSpace(envelope.ReaderVersion)) throw Schema("member 'reader_version' is empty");
        if (string.IsNullOrWhiteSpace(envelope.State.Status)) throw Schema("member 'state.Status' is empty");
    }

    private static void ValidateViews(ClientObservation state)
    {
        // A missing inventory is told apart from an empty one. Null requires a named ViewsError,
        // while a successful read with no views must be [] with a null ViewsError.
        if (state.Views is null)
        {
            if (string.IsNullOrWhiteSpace(state.ViewsError))
                throw Schema("Views is null without a named ViewsError (a successful empty inventory is [], not null)");
            return;
        }

        if (state.ViewsError is not null)
            throw Schema("Views and ViewsError are both non-null (a §6 impossible state)");
        if (state.Views.Any(view => view is null)) throw Schema("state.Views contains a null entry");
        // Every published view must have Visibility exactly 1. A single entry with 0 rejects the
        // whole snapshot rather than being filtered out.
        if (state.Views.Any(view => view.Visibility != 1)) throw Schema("state.Views carries an entry whose Visibility is not 1; only visible entries are published");
        // A chest reward type is accepted only on a GachaChestOverlayContext view whose State is
        // 1, and only when GrimForestChestPopupReader reports the type as supported.
        if (state.Views.Any(view => view.GrimForestChestRewardType is { } rewardType &&
            (view.ContextClass != "GachaChestOverlayContext" ||
             view.State != 1 ||
             !GrimForestChestPopupReader.IsSupportedChest(rewardType))))
            throw Schema("state.Views carries an invalid GrimForestChestRewardType");
    }

    private static void ValidateRoster(ClientObservation state)
    {
        // Single throws unless exactly one capability has id roster. This method therefore depends
        // on ValidateCapabilities having run first.
        var capability = state.Capabilities.Single(c => c.Id == "roster");
        if (state.Roster is null)
        {
            // An absent roster needs both a non-blank RosterError and a roster capability whose
            // status is not available. If either is missing, it is refused.
            if (string.IsNullOrWhiteSpace(state.RosterError) || capability.Status == "available")
                throw Schema("unavailable roster requires a named error and non-available capability");
            return;
        }

        // A present roster needs three things together: a null RosterError, an available roster
        // capability and a state.Status of candidate-state-validated. For example, an available
        // capability with any other status is refused.
        if (state.RosterError is not null || capability.Status != "available" || state.Status != "candidate-state-validated")
            throw Schema("roster value requires validated state, available capability and null RosterError");

        // The account id, which may be null when Account is absent, is passed so that
        // Roster.Validate can check against it. Its IOException becomes a schema refusal.
        try { state.Roster.Validate(state.Account?.AccountId); }
        catch (IOException ex) { throw Schema(ex.Message); }
    }

    // validates the declared shape (fixed ids, in order, every non-available status names its cause), never a capability's truth
    private static void ValidateCapabilities(ClientObservation state)
    {
        var capabilities = state.Capabilities ?? throw Schema("state.Capabilities is null");
        if (capabilities.Any(capability => capability is null))
            throw Schema("state.Capabilities contains a null entry");
        // The count check plus the ordered comparison require exactly the fixed ids in exactly
        // their order. A reordered, extra or missing id is refused.
        if (capabilities.Count != CapabilityReport.FixedIds.Count
            || !capabilities.Select(c => c.Id).SequenceEqual(CapabilityReport.FixedIds))
            throw Schema("state.Capabilities is not the fixed engine-api v4 capability list in contract order");

        foreach (var capability in capabilities)
        {
            if (!CapabilityStatuses.Contains(capability.Status))
                throw Schema($"capability '{capability.Id}' reports status '{capability.Status}', not one of available/inactive/unsupported/error");
            // An available capability must carry neither Code nor Message. Every other allowed
            // status needs both to be non-empty; for example, inactive with a Code but a null
            // Message is refused.
            if (capability.Status == "available")
            {
                if (capability.Code is not null || capability.Message is not null)
                    throw Schema($"capability '{capability.Id}' is available but carries a named cause");
            }
            else if (string.IsNullOrEmpty(capability.Code) || string.IsNullOrEmpty(capability.Message))
            {
                throw Schema($"capability '{capability.Id}' is {capability.Status} without a non-empty Code and Message " +
                    "(every non-available status names its cause)");
            }
        }
    }

    // the whole gate is either reported or unavailable, never partly
    private static void ValidateGate(Gate gate)
    {
        // Null entries are refused before the status switch, so the loops below never dereference
        // a null capability or flap.
        if (gate.Capabilities.Any(capability => capability is null) || gate.Flaps.Any(flap => flap is null))
            throw Schema("action_gate contains a null capability or flap entry");

        switch (gate.Status)
        {
            // An unavailable gate must carry the ACTION_GATE_UNAVAILABLE code, a non-blank message
            // and empty capability and flap lists.
            case "unavailable":
                if (gate.Code != "ACTION_GATE_UNAVAILABLE")
                    throw Schema("action_gate status unavailable without the §7 ACTION_GATE_UNAVAILABLE code");
                if (string.IsNullOrWhiteSpace(gate.Message))
                    throw Schema("action_gate status unavailable without its human sentence");
                if (gate.Capabilities.Count > 0 || gate.Flaps.Count > 0)
                    throw Schema("action_gate status unavailable carries registry entries (a §5.1 impossible state)");
                return;
            // A reported gate must have a null Code and Message. Each capability needs a name, and
            // Enabled must be true exactly when Cause is null. Any Cause present must have a
            // non-empty code and message.
            case "reported":
                if (gate.Code is not null || gate.Message is not null)
                    throw Schema("action_gate status reported carries a named leg (a §5.1 impossible state)");
                foreach (var capability in gate.Capabilities)
                {
                    if (string.IsNullOrWhiteSpace(capability.Capability))
                        throw Schema("action_gate.capabilities entry carries no capability name");
                    if (capability.Enabled && capability.Cause is not null)
                        throw Schema($"action capability '{capability.Capability}' is enabled but carries a cause (a §5.1 impossible state)");
                    if (!capability.Enabled && capability.Cause is null)
                        throw Schema($"action capability '{capability.Capability}' is disabled without a named cause (a §5.1 impossible state)");
                    if (capability.Cause is { } cause && (string.IsNullOrEmpty(cause.Code) || string.IsNullOrEmpty(cause.Message)))
                        throw Schema($"action capability '{capability.Capability}' carries an empty cause code or sentence");
                }
                foreach (var flap in gate.Flaps)
                {
                    // Each flap must carry the ACTION_GATE_FLAP code and positive Transitions and
                    // WindowSeconds. For example, a flap with 0 transitions is refused.
                    if (flap.Code != "ACTION_GATE_FLAP" || flap.Transitions < 1 || flap.WindowSeconds < 1)
                        throw Schema($"flap entry for '{flap.Capability}' does not carry a §5.1 ACTION_GATE_FLAP report");
                }
                return;
            // The string switch is case-sensitive, so a status such as "Reported" falls through to
            // this branch and is refused.
            default:
                throw Schema($"action_gate status '{gate.Status}' is neither \"reported\" nor \"unavailable\"");
        }
    }

    /// <summary>
    /// This returns the exception rather than throwing it. Callers write throw Schema(...), which
    /// also lets it be used inside ?? throw expressions.
    /// </summary>
    private static PreviewRefusal Schema(string reason) => new(SchemaInvalidCode,
        "snapshot body rejected: " + reason + ". This preview refuses to interpret a body that does not match the contract's declared shape.");

    // ── report ──────────────────────────────────────────────────────────────

    private static string Compose(string snapshotPath, Snapshot snapshot, NavigationRouteTable routes, NavigationDestination? target)
    {
        // Destinations are reported in declared order; their names or member order are never chosen here.
        IReadOnlyList<NavigationDestination> destinations = target is not null ? [target] : routes.Destinations;

        var state = snapshot.Envelope.State;
        // Empty ContextClass names are dropped and duplicates are collapsed ordinally. The result
        // feeds both the combat check and the echoed observedContextClasses list.
        var contextClasses = snapshot.Views.Select(view => view.ContextClass).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        // This is the intersection of the observed classes with BattleContextClasses, and it alone
        // decides whether combat is deny or unknown.
        var battleObserved = contextClasses.Where(BattleContextClasses.Contains).ToArray();
        var combatCapability = state.Capabilities.First(capability => capability.Id == "combat");

        // The writer targets an in-memory buffer, and the buffer is only read after the writer's
        // using block ends.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            // The previewOnly and executionEnabled flags are written as constants, and no snapshot
            // content can change them.
            writer.WriteStartObject();
            writer.WriteString("mode", Mode);
            writer.WriteBoolean("previewOnly", true);
            writer.WriteBoolean("executionEnabled", false);
            writer.WriteString("notice", Notice);

            writer.WritePropertyName("snapshot");
            WriteSnapshot(writer, snapshot, snapshotPath);

            writer.WritePropertyName("routeTable");
            writer.WriteStartObject();
            writer.WriteString("source", "NavigationRouteTable.Declared()");
            writer.WriteString("homeScreen", routes.HomeScreenName);
            writer.WritePropertyName("homeRouteElement");
            // A bound home element is written as Class.Name, and a missing element becomes JSON
            // null.
            if (routes.HomeRoute.Element is { } homeElement) writer.WriteStringValue(homeElement.Class + "." + homeElement.Name);
            else writer.WriteNullValue();
            // HomeRoute.IsBound is echoed here and also decides each destination's verdict in
            // WriteDestination.
            writer.WriteBoolean("homeRouteBound", routes.HomeRoute.IsBound);
            // The verdict is always unbound. The file's recorded digest is echoed as
            // snapshotDigest, but nothing compares it with the route table.
            writer.WritePropertyName("digestBinding");
            writer.WriteStartObject();
            writer.WriteString("verdict", "unbound");
            writer.WriteString("code", DigestUnboundCode);
            writer.WritePropertyName("snapshotDigest");
            if (state.GameAssemblySha256 is null) writer.WriteNullValue(); else writer.WriteStringValue(state.GameAssemblySha256);
            writer.WriteString("message", "the declared route table is static engine code and is not bound to the snapshot's GameAssemblySha256; " +
                "the digest above is historical evidence only, so no route is validated for this build");
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.WritePropertyName("readiness");
            writer.WriteStartObject();
            // Combat is the only readiness member whose verdict depends on snapshot content. The
            // four members after it are always written with fixed verdicts.
            WriteCombatReadiness(writer, battleObserved, combatCapability);

            writer.WritePropertyName("unlock");
            writer.WriteStartObject();
            writer.WriteString("verdict", "unknown");
            writer.WriteString("code", UnlockUnknownCode);
            writer.WriteString("message", "unlock state is not read or validated anywhere in this preview; no captured snapshot, absence of a lock view or account level establishes it, " +
                "so unlock readiness stays unknown");
            writer.WriteEndObject();

            writer.WritePropertyName("screenRegistryMapping");
            writer.WriteStartObject();
            writer.WriteString("verdict", "unmapped");
            writer.WriteString("code", ScreenUnmappedCode);
            // The observed classes are listed for the reader only, and no lookup against route
            // screens is made.
            writer.WritePropertyName("observedContextClasses");
            WriteStrings(writer, contextClasses);
            writer.WriteString("message", "no evidenced mapping exists between the snapshot's observed ContextClass values and the route table's screen identifiers " +
                "(home, battle-map, destination names); observed views are never matched to a route screen");
            writer.WriteEndObject();

            writer.WritePropertyName("liveInvocationSurface");
            writer.WriteStartObject();
            writer.WriteString("verdict", "unknown");
            writer.WriteString("code", InvocationUnknownCode);
            writer.WriteString("message", "no production helper surface publishes a navigation capability on a real client; this preview opens no channel and attempts no invocation, " +
                "so a live invocation surface stays unknown");
            writer.WriteEndObject();

            writer.WritePropertyName("actionGate");
            writer.WriteStartObject();
            writer.WriteString("verdict", "historical-only");
            writer.WriteString("code", GateHistoricalCode);
            writer.WriteString("message", "the action_gate content is the saved file's own historical claim; " +
                "even a reported-enabled gate never enables execution here, and executionEnabled stays false whatever the file says");
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.WritePropertyName("destinations");
            writer.WriteStartArray();
            // The destinations are either the single resolved target or the full declared list in
            // its declared order.
            foreach (var destination in destinations) WriteDestination(writer, routes, destination, snapshot);
            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        // By this point the writer's using block has ended and flushed it, so the buffer holds the
        // complete document.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static void WriteSnapshot(Utf8JsonWriter writer, Snapshot snapshot, string snapshotPath)
    {
        var envelope = snapshot.Envelope;
        var state = envelope.State;
        writer.WriteStartObject();
        // Only a truncated form of the path is echoed, matching how the refusal messages report
        // it.
        writer.WriteString("file", ErrorMessages.Truncate(snapshotPath));
        writer.WriteNumber("pid", envelope.Pid);
        writer.WritePropertyName("capturedUtc");
        writer.WriteStringValue(envelope.CapturedUtc);
        writer.WritePropertyName("startedUtc");
        // StartedUtc may be absent, and it is then written as JSON null. When present, it has
        // already been checked as UTC.
        if (state.StartedUtc is { } started) writer.WriteStringValue(started);
        else writer.WriteNullValue();
        writer.WriteString("status", state.Status);
        writer.WritePropertyName("detail");
        WriteNullableString(writer, state.Detail);
        writer.WritePropertyName("productVersion");
        WriteNullableString(writer, state.ProductVersion);
        writer.WritePropertyName("imagePath");
        WriteNullableString(writer, state.ImagePath);
        writer.WritePropertyName("gameAssemblySha256");
        WriteNullableString(writer, state.GameAssemblySha256);
        writer.WritePropertyName("readerVersion");
        WriteNullableString(writer, envelope.ReaderVersion);

        // The gate's status, code, message and capabilities are echoed from the file, and flaps
        // are not echoed. The historical flag is always true.
        writer.WritePropertyName("actionGate");
        writer.WriteStartObject();
        writer.WriteString("status", envelope.ActionGate.Status);
        writer.WritePropertyName("code");
        WriteNullableString(writer, envelope.ActionGate.Code);
        writer.WritePropertyName("message");
        WriteNullableString(writer, envelope.ActionGate.Message);
        writer.WriteBoolean("historical", true);
        writer.WritePropertyName("capabilities");
        writer.WriteStartArray();
        foreach (var capability in envelope.ActionGate.Capabilities)
        {
            writer.WriteStartObject();
            writer.WriteString("capability", capability.Capability);
            writer.WriteBoolean("enabled", capability.Enabled);
            writer.WritePropertyName("cause");
            if (capability.Cause is { } cause)
            {
                writer.WriteStartObject();
                writer.WriteString("code", cause.Code);
                writer.WriteString("message", cause.Message);
                writer.WriteEndObject();
            }
            else writer.WriteNullValue();
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteEndObject();

        // Each view is echoed with only its Key, State, Visibility and ContextClass, and no other
        // view member is written.
        writer.WritePropertyName("views");
        writer.WriteStartArray();
        foreach (var view in snapshot.Views)
        {
            writer.WriteStartObject();
            writer.WriteNumber("Key", view.Key);
            writer.WriteNumber("State", view.State);
            writer.WriteNumber("Visibility", view.Visibility);
            writer.WriteString("ContextClass", view.ContextClass);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        // After ValidateViews, either views is empty with a named viewsError here, or views was
        // read successfully and viewsError is null.
        writer.WritePropertyName("viewsError");
        WriteNullableString(writer, state.ViewsError);
        writer.WriteEndObject();
    }

    private static void WriteCombatReadiness(Utf8JsonWriter writer, IReadOnlyList<string> battleObserved, ReadCapability combatCapability)
    {
        writer.WritePropertyName("combat");
        writer.WriteStartObject();
        // The verdict is either deny or unknown, and no branch ever writes a positive combat
        // verdict.
        if (battleObserved.Count > 0)
        {
            // Battle evidence can only deny; it establishes nothing else.
            writer.WriteString("verdict", "deny");
            writer.WriteString("code", BattleObservedCode);
            writer.WritePropertyName("observedContextClasses");
            WriteStrings(writer, battleObserved);
            writer.WriteString("message", "positive battle/loading/finish evidence is visible in the snapshot, so navigation is denied; " +
                "this is a denial only and establishes nothing about unlock or invocation readiness");
        }
        else
        {
            writer.WriteString("verdict", "unknown");
            writer.WriteString("code", CombatUnknownCode);
            // An empty array is written so that observedContextClasses has the same type in both
            // branches.
            writer.WritePropertyName("observedContextClasses");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WriteString("message", "no battle/loading/finish view appeared in this snapshot; absence alone never proves navigable state, so combat readiness stays unknown");
        }

        // The combat read capability is echoed raw for context, and its status has no influence on
        // the verdict above.
        writer.WritePropertyName("readCapability");
        writer.WriteStartObject();
        writer.WriteString("status", combatCapability.Status);
        writer.WritePropertyName("code");
        WriteNullableString(writer, combatCapability.Code);
        writer.WritePropertyName("message");
        WriteNullableString(writer, combatCapability.Message);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static void WriteDestination(Utf8JsonWriter writer, NavigationRouteTable routes, NavigationDestination destination, Snapshot snapshot)
    {
        writer.WriteStartObject();
        writer.WriteString("destination", destination.Name);

        // Report the first fully bound declared route; even then the entry is never execution-ready.
        var unboundRoutes = new List<string>();
        NavigationRoute? boundRoute = null;
        // Routes are tried shortcut first, then battle tree, and the first one with every step
        // bound wins. For example, if the shortcut's third step is unbound and the battle tree is
        // fully bound, the battle tree is chosen and the shortcut's reason is kept.
        foreach (var (route, label) in Routes(destination))
        {
            if (route is null)
            {
                unboundRoutes.Add("no " + label + " route is declared for it");
                continue;
            }

            // Only the first unbound step of a route is named. A declared route with no steps has
            // no unbound step, so it counts as bound.
            if (route.Steps.FirstOrDefault(leg => !leg.IsBound) is { } boundary)
            {
                unboundRoutes.Add($"the {label} route is unbound at '{boundary.ExpectedScreen}': {boundary.UnboundReason}");
                continue;
            }

            boundRoute = route;
            break;
        }

        // Structural coverage is true when some declared route is fully bound, but executionReady
        // is false on every entry regardless.
        writer.WriteBoolean("structuralRouteCoverage", boundRoute is not null);
        writer.WriteBoolean("executionReady", false);
        writer.WritePropertyName("verdict");
        writer.WriteStartObject();
        // An unbound home route takes precedence. Even with a fully bound destination route, the
        // verdict is then NAV_ROUTE_UNAVAILABLE citing the home route's reason.
        if (boundRoute is not null && !routes.HomeRoute.IsBound)
        {
            writer.WriteString("code", "NAV_ROUTE_UNAVAILABLE");
            writer.WriteString("message", ErrorMessages.NavigationHomeRouteUnavailable(routes.HomeRoute.UnboundReason ?? "no element is bound for it"));
        }
        else if (boundRoute is null)
        {
            writer.WriteString("code", "NAV_ROUTE_UNAVAILABLE");
            // Each route's reason is joined with "; ", in shortcut then battle-tree order.
            writer.WriteString("message", ErrorMessages.NavigationRouteUnavailable(destination.Name, string.Join("; ", unboundRoutes)));
        }
        else
        {
            writer.WriteString("code", "STRUCTURALLY_ROUTABLE");
            writer.WriteString("message", "a fully bound route exists in the declared table; no capability, screen or live precondition has been evaluated, " +
                "so this is route coverage only and is never execution readiness");
        }

        writer.WriteEndObject();

        writer.WritePropertyName("routes");
        writer.WriteStartArray();
        // This second pass writes both routes whichever one was chosen above, so a reader sees
        // every route's steps.
        foreach (var (route, label) in Routes(destination))
        {
            writer.WriteStartObject();
            // An undeclared route is listed under its label, with declared false and an empty legs
            // list.
            writer.WriteString("name", route?.Name ?? label);
            writer.WriteBoolean("declared", route is not null);
            writer.WriteBoolean("structurallyRoutable", route is not null && route.Steps.All(leg => leg.IsBound));
            var steps = route?.Steps ?? [];

            writer.WritePropertyName("legs");
            writer.WriteStartArray();
            for (var index = 0; index < steps.Count; index++)
            {
                var leg = steps[index];
                writer.WriteStartObject();
                writer.WriteNumber("index", index);
                writer.WriteString("capability", leg.Capability);
                writer.WritePropertyName("element");
                if (leg.Element is { } element) writer.WriteStringValue(element.Class + "." + element.Name);
                else writer.WriteNullValue();
                writer.WriteBoolean("bound", leg.IsBound);
                writer.WriteString("expectedScreen", leg.ExpectedScreen);
                // Always unmapped, because no mapping between observed views and route screens is
                // attempted.
                writer.WriteString("screenReconciliation", "unmapped");
                writer.WritePropertyName("unboundReason");
                WriteNullableString(writer, leg.UnboundReason);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            // Gaps are listed by whether a step carries an UnboundReason, and each index matches
            // that step's position in legs.
            writer.WritePropertyName("bindingGaps");
            writer.WriteStartArray();
            for (var index = 0; index < steps.Count; index++)
            {
                var leg = steps[index];
                if (leg.UnboundReason is null) continue;
                writer.WriteStartObject();
                writer.WriteNumber("index", index);
                writer.WriteString("capability", leg.Capability);
                writer.WriteString("expectedScreen", leg.ExpectedScreen);
                writer.WriteString("reason", leg.UnboundReason);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WritePropertyName("gateEvidence");
            writer.WriteStartArray();
            // Gate evidence is written once per distinct capability named by the route's steps,
            // compared ordinally, in first-appearance order.
            foreach (var capability in steps.Select(leg => leg.Capability).Distinct(StringComparer.Ordinal))
                WriteGateEvidence(writer, snapshot.Envelope.ActionGate, capability);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static void WriteGateEvidence(Utf8JsonWriter writer, Gate gate, string capability)
    {
        writer.WriteStartObject();
        writer.WriteString("capability", capability);
        writer.WriteBoolean("historical", true);
        // Any status other than reported gives unknown. After ValidateGate that status can only be
        // unavailable, which always carries a message.
        if (gate.Status != "reported")
        {
            writer.WriteString("gateStatus", "unknown");
            writer.WriteString("cause", gate.Message ?? "the saved snapshot carries no action gate report for this capability");
        }
        else
        {
            // A capability that the reported gate does not list is written as unreported rather
            // than treated as enabled or disabled.
            var entry = gate.Capabilities.FirstOrDefault(entry => entry.Capability == capability);
            if (entry is null)
            {
                writer.WriteString("gateStatus", "unreported");
                writer.WriteString("cause", "this snapshot's helper build did not report the capability, so it is treated as unknown");
            }
            else if (entry.Enabled)
            {
                writer.WriteString("gateStatus", "reported-enabled");
                writer.WriteString("cause", "historical file content only; a reported-enabled gate never enables execution " +
                    "and never substitutes for a live gate report");
            }
            else
            {
                writer.WriteString("gateStatus", "reported-disabled");
                // ValidateGate has already refused disabled entries without a cause, so Cause is
                // non-null here.
                writer.WriteString("cause", entry.Cause!.Code + ": " + entry.Cause.Message);
            }
        }

        writer.WriteEndObject();
    }

    private static void WriteStrings(Utf8JsonWriter writer, IEnumerable<string> values)
    {
        writer.WriteStartArray();
        foreach (var value in values) writer.WriteStringValue(value);
        writer.WriteEndArray();
    }

    private static void WriteNullableString(Utf8JsonWriter writer, string? value)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }

    /// <summary>
    /// Both loops in WriteDestination rely on this fixed order, shortcut menu then battle tree, for
    /// both the route choice and the reported routes order.
    /// </summary>
    private static IEnumerable<(NavigationRoute? Route, string Label)> Routes(NavigationDestination target)
    {
        yield return (target.ShortcutRoute, "shortcut menu");
        yield return (target.BattleTreeRoute, "battle tree");
    }

    // One read-only snapshot and the views inside it, presented side by side.
    private sealed record Snapshot(Envelope Envelope, IReadOnlyList<ViewIdentity> Views);

    // A snapshot that cannot be used, carrying the fixed preview code.
    private sealed class PreviewRefusal(string code, string message) : Exception(message)
    {
        /// <summary>
        /// Run prints this code before the message on standard error.
        /// </summary>
        public string Code { get; } = code;
    }

    // The contract's top-level JSON body as stored in the saved file.
    private sealed record Envelope(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("engine_api_version")] int EngineApiVersion,
        [property: JsonPropertyName("reader_version")] string ReaderVersion,
        [property: JsonPropertyName("pid")] int Pid,
        [property: JsonPropertyName("captured_utc")] DateTime CapturedUtc,
        [property: JsonPropertyName("action_gate")] Gate ActionGate,
        [property: JsonPropertyName("state")] ClientObservation State);

    // The historical action-gate report carried by the saved file.
    private sealed record Gate(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("capabilities")] IReadOnlyList<GateCapability> Capabilities,
        [property: JsonPropertyName("flaps")] IReadOnlyList<GateFlap> Flaps);

    // One action as the saved snapshot reported it, either enabled or disabled.
    private sealed record GateCapability(
        [property: JsonPropertyName("capability")] string Capability,
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("cause")] GateCause? Cause);

    // The named reason one action is reported as disabled.
    private sealed record GateCause(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("message")] string Message);

    // A reported flap: repeated transitions of one action within a time window.
    private sealed record GateFlap(
        [property: JsonPropertyName("capability")] string Capability,
        [property: JsonPropertyName("transitions")] int Transitions,
        [property: JsonPropertyName("window_seconds")] int WindowSeconds,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("message")] string Message);
}
