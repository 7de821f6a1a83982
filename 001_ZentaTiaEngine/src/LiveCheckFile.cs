/*
 * Turns the text of a live-check sets file into one LiveCheckSets value, or throws a
 * PAYLOAD_INVALID ChannelException from Refuse at the first offence it meets. Parse reads the
 * whole JSON document and collects each known root member in one pass. It type-checks the array
 * members, then hands each entry to a per-shape parser: sets and action sets to ParseSetCore and
 * on to ParseElement, invokes to ParseInvokes, ParseInvokeLeg and ParseInvokeArgument. Every
 * object parser scans its properties against a closed name set, refusing an unknown name at once,
 * and then validates what it collected, sending string members through BoundedString. Each refusal
 * carries a location prefix such as 'set 2 element 0', and no state is kept between calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// The parsed, bounds-checked capability-set file of the <c>live-check sets</c> command.
/// The file is ONE JSON object with the closed member set <c>sets</c> / <c>demoDisabled</c> /
/// <c>actionSets</c> / <c>activates</c> / <c>namespaces</c> / <c>members</c> /
/// <c>staticFields</c> / <c>draftSnapshot</c> / <c>invokes</c> / <c>travelHome</c> —
/// <c>sets</c> is required; every other member is optional.
/// <para>
/// This class is pure data transposition: no bot, no I/O.
/// </para>
/// <para>
/// Beyond strict well-formedness this parse enforces the file-level bounds, in this order:
/// the JSON is read first (invalid JSON and a non-object root refuse first); the parse walks
/// the root members in file order and refuses on the first unknown member or wrong-JSON type;
/// then the <c>activates</c> count (1..64) is checked; then the file's total gate
/// capabilities are counted across <c>sets</c>, <c>actionSets</c> and <c>demoDisabled</c>
/// against the 64-per-invocation cap (64 exactly is accepted; 65 is not); then the
/// <c>namespaces</c>, <c>members</c>, <c>staticFields</c> and <c>invokes</c> counts
/// (each 1..64; an empty array is refused as a bound violation) are checked.
/// </para>
/// </summary>
public static class LiveCheckFile {
    /// <summary>
    /// Command name embedded in every refusal message through ErrorMessages.PayloadInvalid.
    /// </summary>
    private const string Cmd = "live-check sets";

    /// <summary>The maximum number of <c>activates</c> entries per invocation.</summary>
    private const int MaxActivates = 64;
    /// <summary>The maximum number of <c>namespaces</c> entries per invocation.</summary>
    private const int MaxNamespaceProbes = 64;
    /// <summary>The maximum number of <c>members</c> entries per invocation.</summary>
    private const int MaxMemberProbes = 64;
    /// <summary>The maximum number of <c>staticFields</c> entries per invocation.</summary>
    private const int MaxStaticFieldProbes = 64;

    // Refuses the file as one whole with reason text. Every refusal shares this shape;
    // the wrapped message is the offending item's offence, unquoted.
    private static ChannelException Refuse(string reason) =>
        new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(Cmd, reason), false);

    /// <summary>
    /// Returns the assembled LiveCheckSets or throws the refusal of the first check that fails.
    /// Which offence a file with several faults reports depends entirely on the order of the
    /// statements below, so moving a block changes the reported message.
    /// </summary>
    public static LiveCheckSets Parse(string json) {
        JsonDocument doc;
        // Only JsonException is turned into a refusal; the parser's own message passes through
        // ErrorMessages.Truncate before it is embedded in the reason text.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) {
            throw Refuse($"the set file is not valid JSON: {ErrorMessages.Truncate(e.Message)}");
        }
        // The document is disposed when this block ends; the returned value is built only from
        // strings, booleans, numbers and lists read out of the elements, never from a JsonElement,
        // so it stays usable afterwards.
        using (doc) {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) {
                throw Refuse("the set file is not a JSON object");
            }
            // One pass over the root members in file order: the closed member set is
            // checked as each property is visited, so an unknown member refuses before
            // the required-member and kind checks (the bounds checks form the later
            // passes, below).
            JsonElement? sets = null;
            // Each slot stays null while its member is absent; the later checks use null versus
            // non-null to tell an absent member from a present one.
            JsonElement? demoDisabled = null;
            JsonElement? actionSets = null;
            JsonElement? activates = null;
            JsonElement? namespaces = null;
            JsonElement? members = null;
            JsonElement? staticFields = null;
            JsonElement? draftSnapshot = null;
            JsonElement? invokes = null;
            bool travelHome = false;
            // Each case only assigns, so if the enumeration yields a name twice the later value
            // replaces the earlier one without a refusal.
            foreach (JsonProperty prop in root.EnumerateObject()) {
                switch (prop.Name) {
                    case "sets":
                        sets = prop.Value;
                        break;
                    case "demoDisabled":
                        demoDisabled = prop.Value;
                        break;
                    case "actionSets":
                        actionSets = prop.Value;
                        break;
                    case "activates":
                        activates = prop.Value;
                        break;
                    case "namespaces":
                        namespaces = prop.Value;
                        break;
                    case "members":
                        members = prop.Value;
                        break;
                    case "staticFields":
                        staticFields = prop.Value;
                        break;
                    case "draftSnapshot":
                        draftSnapshot = prop.Value;
                        break;
                    case "invokes":
                        invokes = prop.Value;
                        break;
                    case "travelHome":
                        {
                            JsonElement v = prop.Value;
                            // travelHome is the only member whose JSON type is checked inside this
                            // loop, so a non-boolean travelHome refuses before a missing 'sets'
                            // and before an unknown member that appears later in the file.
                            if (v.ValueKind != JsonValueKind.True && v.ValueKind != JsonValueKind.False) {
                                throw Refuse("member 'travelHome' is not a JSON boolean");
                            }
                            travelHome = prop.Value.GetBoolean();
                            break;
                        }
                    default:
                        throw Refuse($"unknown member '{prop.Name}'");
                }
            }
            // 'sets' is required; its array typing follows its presence.
            if (sets is null) { throw Refuse("member 'sets' is missing"); }
            // An empty 'sets' array passes this check and nothing below refuses it; the set loop
            // then simply produces no entries.
            if (sets.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'sets' is not a JSON array");
            }
            // Optional array members are type-checked only when present; demoDisabled and
            // draftSnapshot get no kind check here and are checked by their own parsers further
            // down.
            if (actionSets is not null && actionSets.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'actionSets' is not a JSON array");
            }
            if (activates is not null && activates.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'activates' is not a JSON array");
            }
            // The 'namespaces' member's array typing mirrors the other array-valued
            // members: a non-array value is a wrong-JSON-type refusal, made before the
            // bound validations below.
            if (namespaces is not null && namespaces.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'namespaces' is not a JSON array");
            }
            // The 'members' member's array typing mirrors 'namespaces'.
            if (members is not null && members.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'members' is not a JSON array");
            }
            if (staticFields is not null && staticFields.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'staticFields' is not a JSON array");
            }
            if (invokes is not null && invokes.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse("member 'invokes' is not a JSON array");
            }
            // demoDisabled is fully parsed, object shape and element included, before any action
            // set, the activates bound or the gate cap, so a fault inside it is reported ahead of
            // all of those.
            LiveCheckSet? demoDisabledSet = demoDisabled is null
                ? null : ParseDemoDisabled(demoDisabled.Value);
            var actionSetList = new List<LiveCheckSet>();
            if (actionSets is not null) {
                int actionSetIndex = 0;
                // Action sets reuse ParseSetCore, so each needs a capability and 1..64 elements
                // exactly like a regular set; only the prefix differs, e.g. 'action set 1 element
                // 3'.
                foreach (JsonElement actionSetItem in actionSets.Value.EnumerateArray()) {
                    string actionSetPrefix = $"action set {actionSetIndex}";
                    actionSetIndex++;
                    actionSetList.Add(
                        ParseSetCore(actionSetPrefix, actionSetItem));
                }
            }
            var activateList = new List<ActionElement>();
            if (activates is not null) {
                int activateCount = activates.Value.GetArrayLength();
                // A present but empty 'activates' array is refused here just like an over-long
                // one: 0 entries and 65 entries both fail, while absence leaves an empty list.
                if (activateCount < 1 || activateCount > MaxActivates) {
                    throw Refuse(
                        $"member 'activates' must hold 1..{MaxActivates} entries (got {activateCount})");
                }
                int activateIndex = 0;
                foreach (JsonElement activateItem in activates.Value.EnumerateArray()) {
                    string activatePrefix = $"activation {activateIndex}";
                    activateIndex++;
                    // Entries are parsed in array order, so the first malformed activation refuses
                    // and the rest are not examined.
                    activateList.Add(ParseActivation(activatePrefix, activateItem));
                }
            }
            // The per-invocation gate-capability cap counts the file's gate
            // capabilities across sets, actionSets and demoDisabled
            // (64 exactly is accepted; 65 refuses).
            int gateCapabilityCount = sets.Value.GetArrayLength()
                + actionSetList.Count + (demoDisabledSet is null ? 0 : 1);
            // The count uses the raw 'sets' array length because no set entry has been parsed yet.
            // For example 60 sets, 3 action sets and a demoDisabled object give 64 and pass; 61
            // sets with the same others give 65 and refuse before any set entry is inspected.
            if (gateCapabilityCount > 64) {
                throw Refuse($"the file declares {gateCapabilityCount} gate capabilities; the maximum is 64");
            }
            // The namespace probes are read before the sets, so a bound violation on
            // 'namespaces' outranks a refusal on a set entry.
            var namespaceProbes = new List<string>();
            if (namespaces is not null) {
                int probeCount = namespaces.Value.GetArrayLength();
                if (probeCount < 1 || probeCount > MaxNamespaceProbes) {
                    throw Refuse($"member 'namespaces' must hold 1..{MaxNamespaceProbes} entries (got {probeCount})");
                }
                int probeIndex = 0;
                // Each entry must itself be a JSON string, validated under the member label
                // 'name', so a non-string entry refuses as e.g. "namespace 2: member 'name' is not
                // a JSON string".
                foreach (JsonElement probeItem in namespaces.Value.EnumerateArray()) {
                    string probePrefix = $"namespace {probeIndex}";
                    probeIndex++;
                    // 1..128 code points.
                    namespaceProbes.Add(BoundedString(probePrefix, "name", probeItem, present: true, minimum: 1));
                }
            }
            // Regular sets are parsed only after the gate cap and the namespace probes, and before
            // the member and static-field probes.
            var result = new List<LiveCheckSet>();
            int setIndex = 0;
            foreach (JsonElement item in sets.Value.EnumerateArray()) {
                string prefix = $"set {setIndex}";
                setIndex++;
                result.Add(
                        ParseSetCore(prefix, item));
            }
            // members and staticFields follow the same pattern: absence leaves an empty list,
            // presence requires 1..64 entries, and entries are parsed in array order with an index
            // prefix starting at 0.
            var memberProbes = new List<ClassMemberProbe>();
            if (members is not null) {
                int probeCount = members.Value.GetArrayLength();
                if (probeCount < 1 || probeCount > MaxMemberProbes) {
                    throw Refuse($"member 'members' must hold 1..{MaxMemberProbes} entries (got {probeCount})");
                }
                int probeIndex = 0;
                foreach (JsonElement probeItem in members.Value.EnumerateArray()) {
                    string probePrefix = $"member {probeIndex}";
                    probeIndex++;
                    memberProbes.Add(ParseMemberProbe(probePrefix, probeItem));
                }
            }
            var staticFieldProbes = new List<StaticFieldProbe>();
            if (staticFields is not null) {
                int probeCount = staticFields.Value.GetArrayLength();
                if (probeCount < 1 || probeCount > MaxStaticFieldProbes) {
                    throw Refuse($"member 'staticFields' must hold 1..{MaxStaticFieldProbes} entries (got {probeCount})");
                }
                int probeIndex = 0;
                foreach (JsonElement probeItem in staticFields.Value.EnumerateArray()) {
                    string probePrefix = $"staticField {probeIndex}";
                    probeIndex++;
                    staticFieldProbes.Add(ParseStaticFieldProbe(probePrefix, probeItem));
                }
            }
            // Arguments are evaluated left to right, so the draftSnapshot string bound (1..128,
            // null when absent) is checked before ParseInvokes runs. When invokes is absent, a
            // default JsonElement is passed with present false and is never read.
            return new LiveCheckSets(
                result,
                demoDisabledSet,
                actionSetList,
                travelHome,
                activateList,
                namespaceProbes,
                memberProbes,
                staticFieldProbes,
                draftSnapshot is null ? null : BoundedString(
                    "draftSnapshot", "capability", draftSnapshot.Value,
                    present: true, minimum: 1),
                ParseInvokes(invokes is not null, invokes ?? default));
        }
    }

    /// <summary>
    /// Parses the <c>demoDisabled</c> member's single <c>{ capability, element }</c>
    /// object into its one-element <see cref="LiveCheckSet"/>.
    /// </summary>
    private static LiveCheckSet ParseDemoDisabled(JsonElement item) {
        const string prefix = "demoDisabled";
        // demoDisabled's object check happens here, since Parse performs no kind check on it.
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"member 'demoDisabled' is not a JSON object");
        }
        JsonElement? capability = null;
        bool capabilityPresent = false;
        bool elementPresent = false;
        JsonElement? element = null;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "capability":
                    capabilityPresent = true;
                    capability = prop.Value;
                    break;
                case "element":
                    elementPresent = true;
                    element = prop.Value;
                    break;
                default:
                    throw Refuse($"member 'demoDisabled' has an unknown member '{prop.Name}'");
            }
        }
        // capability is validated before the presence of element, so an object lacking both
        // refuses on capability; the default element passed for an absent capability is never read
        // because BoundedString tests presence first.
        string capabilityText = BoundedString(prefix, "capability", capability ?? default,
            present: capabilityPresent, minimum: 1);
        if (!elementPresent) {
            throw Refuse($"{prefix}: member 'element' is missing");
        }
        // The single element goes through ParseElement with the prefix 'demoDisabled element 0',
        // so the kind, name, class and namespace rules match those of set elements; the result
        // always holds exactly one element.
        ResolutionElement element0 = ParseElement($"{prefix} element 0", element!.Value);
        return new LiveCheckSet(capabilityText, [element0]);
    }

    /// <summary>
    /// Builds one ActionElement from a closed { class, name, namespace } object. class and name
    /// must each be 1..128 code points; namespace is optional and may be empty. An absent namespace
    /// becomes null rather than the empty string, so the two stay distinguishable.
    /// </summary>
    private static ActionElement ParseActivation(string prefix, JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        JsonElement? className = null, elementName = null, namespaceName = null;
        bool classPresent = false, namePresent = false, namespacePresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "class":
                    classPresent = true;
                    className = prop.Value;
                    break;
                case "name":
                    namePresent = true;
                    elementName = prop.Value;
                    break;
                case "namespace":
                    namespacePresent = true;
                    namespaceName = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // The class value is held in the variable named command and passed as the ActionElement's
        // first argument; the checks run class, name, namespace in that order.
        string command = BoundedString(prefix, "class", className ?? default, classPresent, minimum: 1);
        string name = BoundedString(prefix, "name", elementName ?? default, namePresent, minimum: 1);
        string? namespaceText = namespacePresent
            ? BoundedString(prefix, "namespace", namespaceName!.Value, present: true, minimum: 0)
            : null;
        return new ActionElement(command, name, namespaceText);
    }

    /// <summary>
    /// Shared by 'sets' and 'actionSets' entries; the caller's prefix records which array and index
    /// the entry came from, and it is extended with the element index for nested refusals.
    /// </summary>
    private static LiveCheckSet ParseSetCore(
        string prefix,
        JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        // The per-set closed member set: every set carries exactly 'capability'
        // plus 'elements' and nothing else.
        JsonElement? capability = null, elements = null;
        bool capabilityPresent = false, elementsPresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "capability":
                    capabilityPresent = true;
                    capability = prop.Value;
                    break;
                case "elements":
                    elementsPresent = true;
                    elements = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // capability is checked before 'elements', so an entry missing both refuses on capability.
        string capText = BoundedString(prefix, "capability", capability ?? default, capabilityPresent, minimum: 1);
        if (!elementsPresent) {
            throw Refuse($"{prefix}: member 'elements' is missing");
        }
        if (elements!.Value.ValueKind != JsonValueKind.Array) {
            throw Refuse($"{prefix}: member 'elements' is not a JSON array");
        }
        int count = elements.Value.GetArrayLength();
        // Per-set bound, separate from the file-wide gate cap, which counts sets rather than
        // elements: 0 and 65 elements both refuse, 1 and 64 pass.
        if (count < 1 || count > 64) {
            throw Refuse($"{prefix}: 'elements' must hold 1..64 entries (got {count})");
        }
        // The capacity is preset from the count, which is already known to lie in 1..64.
        var resultElements = new List<ResolutionElement>(count);
        int elIndex = 0;
        foreach (JsonElement el in elements.Value.EnumerateArray()) {
            string elPrefix = $"{prefix} element {elIndex}";
            elIndex++;
            resultElements.Add(ParseElement(elPrefix, el));
        }
        return new LiveCheckSet(capText, resultElements);
    }

    /// <summary>
    /// The property scan accepts kind, class, name and namespace for every kind; which of them are
    /// then required depends on the kind value.
    /// </summary>
    private static ResolutionElement ParseElement(string prefix, JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        JsonElement? kind = null, className = null, elementName = null, namespaceName = null;
        bool kindPresent = false, classPresent = false, namePresent = false, namespacePresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "kind":
                    kindPresent = true;
                    kind = prop.Value;
                    break;
                case "class":
                    classPresent = true;
                    className = prop.Value;
                    break;
                case "name":
                    namePresent = true;
                    elementName = prop.Value;
                    break;
                case "namespace":
                    namespacePresent = true;
                    namespaceName = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // kind is validated right after the scan, so a missing or non-string kind refuses before
        // any name or class fault, and it gets the same message as an unrecognized kind string.
        if (!kindPresent || kind!.Value.ValueKind != JsonValueKind.String) {
            throw Refuse($"{prefix}: 'kind' must be class, field or method");
        }
        ResolutionKind elementKind = kind.Value.GetString() switch {
            "class" => ResolutionKind.Class,
            "field" => ResolutionKind.Field,
            "method" => ResolutionKind.Method,
            _ => throw Refuse($"{prefix}: 'kind' must be class, field or method"),
        };
        if (!namePresent) {
            throw Refuse($"{prefix}: member 'name' is missing");
        }
        string nameText = BoundedString(prefix, "name", elementName!.Value, present: true, minimum: 1);
        // A class element uses its name for both the class and name slots, and any 'class' member
        // it carried is ignored: { kind: class, name: 'Foo', namespace: '' } yields (Class, 'Foo',
        // 'Foo', '').
        if (elementKind == ResolutionKind.Class) {
            // Class capabilities are (namespace, name) pairs; an empty 'namespace' is a
            // valid value, not an absent member.
            if (!namespacePresent) {
                // Unlike fields and methods, a class element must have namespace present, though
                // an empty value is accepted.
                throw Refuse($"{prefix} kind class requires the 'namespace' member");
            }
            string namespaceText = BoundedString(prefix, "namespace", namespaceName!.Value,
                present: true, minimum: 0);
            return new ResolutionElement(elementKind, nameText, nameText, namespaceText);
        }
        // Field and method elements require class to be 1..128 code points; an absent namespace
        // becomes null, while a present empty one stays the empty string.
        string classText = BoundedString(prefix, "class", className ?? default, classPresent, minimum: 1);
        string? fieldNamespace = namespacePresent
            ? BoundedString(prefix, "namespace", namespaceName!.Value, present: true, minimum: 0)
            : null;
        return new ResolutionElement(elementKind, classText, nameText, fieldNamespace);
    }

    /// <summary>
    /// Parses a <c>staticFields</c> entry: required <c>name</c> (the class's final
    /// component) and <c>field</c>, optional <c>namespace</c> (absent is the
    /// empty (un-namespaced) form).
    /// </summary>
    private static StaticFieldProbe ParseStaticFieldProbe(string prefix, JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        // In this object the 'name' member holds the class, so it is collected into className and
        // checked under the member label 'name'.
        JsonElement? className = null, namespaceName = null, fieldName = null;
        bool classPresent = false, namespacePresent = false, fieldPresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "name":
                    classPresent = true;
                    className = prop.Value;
                    break;
                case "namespace":
                    namespacePresent = true;
                    namespaceName = prop.Value;
                    break;
                case "field":
                    fieldPresent = true;
                    fieldName = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // Checks run name, namespace, field regardless of property order in the file, so with
        // several faults the first in that sequence is reported.
        string classText = BoundedString(prefix, "name", className ?? default, classPresent, minimum: 1);
        // An absent namespace becomes the empty string here, unlike ParseActivation and the field
        // or method branch of ParseElement, which produce null.
        string namespaceText = namespacePresent
            ? BoundedString(prefix, "namespace", namespaceName!.Value, present: true, minimum: 0)
            : "";
        string fieldText = BoundedString(prefix, "field", fieldName ?? default, fieldPresent, minimum: 1);
        return new StaticFieldProbe(classText, namespaceText, fieldText);
    }

    /// <summary>
    /// Parses a <c>members</c> entry: required <c>name</c> (the final
    /// component), optional <c>namespace</c> (absent is the empty
    /// (un-namespaced) form).
    /// </summary>
    private static ClassMemberProbe ParseMemberProbe(string prefix, JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        JsonElement? name = null, namespaceName = null;
        bool namePresent = false, namespacePresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "name":
                    namePresent = true;
                    name = prop.Value;
                    break;
                case "namespace":
                    namespacePresent = true;
                    namespaceName = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // name must be 1..128 code points; namespace, when present, may be empty, and its absence
        // also yields the empty string, so the two cases cannot be told apart afterwards.
        string nameText = BoundedString(prefix, "name", name ?? default, namePresent, minimum: 1);
        string namespaceText = namespacePresent
            ? BoundedString(prefix, "namespace", namespaceName!.Value, present: true, minimum: 0)
            : "";
        return new ClassMemberProbe(nameText, namespaceText);
    }

    /// <summary>
    /// Parses the <c>invokes</c> member's array form (absent → the empty list, so
    /// callers iterate unconditionally). The caller's own member-kind check has
    /// already refused a present non-array value as a wrong-JSON-type refusal;
    /// the count bounds (1..64) follow that check.
    /// </summary>
    private static IReadOnlyList<InvokeLeg> ParseInvokes(bool present, JsonElement member) {
        // A fresh empty list is returned when invokes is absent, so the result is never null.
        var result = new List<InvokeLeg>();
        if (!present) {
            return result;
        }
        // member is known to be an array here because Parse already refused a non-array 'invokes';
        // GetArrayLength throws for any other kind.
        int count = member.GetArrayLength();
        if (count < 1 || count > 64) {
            throw Refuse($"member 'invokes' must hold 1..64 entries (got {count})");
        }
        int index = 0;
        foreach (JsonElement item in member.EnumerateArray()) {
            // Prefixes count from 0, so the first leg's refusals read 'invoke 0: ...' and its
            // arguments 'invoke 0 argument 0: ...'.
            result.Add(ParseInvokeLeg($"invoke {index}", item));
            index++;
        }
        return result;
    }

    /// <summary>
    /// Parses one argument's <c>{type, value}</c> object into its
    /// <see cref="InvokeArgument"/> payload form. The per-type cap bounds
    /// apply here. Each refusal names the 'invokes'-prefixed location and the
    /// offence.
    /// </summary>
    private static InvokeArgument ParseInvokeArgument(string prefix, JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        JsonElement? typeElement = null, valueElement = null;
        bool typePresent = false, valuePresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "type":
                    typePresent = true;
                    typeElement = prop.Value;
                    break;
                case "value":
                    valuePresent = true;
                    valueElement = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // A missing or non-string type gets the same message as an unrecognized type name.
        if (!typePresent || typeElement!.Value.ValueKind != JsonValueKind.String) {
            throw Refuse($"{prefix}: 'type' must be one of bool, i32, i64, f32, f64, string, null, list<i32>");
        }
        string typeText = typeElement.Value.GetString()!;
        // 'null' is handled before the value-presence check because it is the one type that must
        // omit value; { type: 'null', value: null } therefore refuses.
        if (typeText == "null") {
            if (valuePresent) {
                throw Refuse($"{prefix}: a 'null' argument must carry no 'value' member");
            }
            return InvokeArgument.Null();
        }
        // This check precedes the type switch, so an unrecognized type with no value, such as {
        // type: 'bool?' }, refuses as a missing value rather than as a bad type.
        if (!valuePresent) {
            throw Refuse($"{prefix}: member 'value' is missing for type '{typeText}'");
        }
        JsonElement value = valueElement!.Value;
        switch (typeText) {
            case "bool": {
                JsonValueKind k = value.ValueKind;
                if (k != JsonValueKind.True && k != JsonValueKind.False) {
                    throw Refuse($"{prefix}: 'value' is not a JSON boolean for type 'bool'");
                }
                return InvokeArgument.Bool(value.GetBoolean());
            }
            case "i32": {
                // A number token with no fraction or exponent, within int32.
                if (value.ValueKind != JsonValueKind.Number
                    || !int.TryParse(value.GetRawText(), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int i)) {
                    // The raw token is parsed with only AllowLeadingSign, which rejects any
                    // fraction or exponent: 7 and -7 pass, 7.0 and 7e0 refuse, and 2147483648
                    // refuses as outside int32.
                    throw Refuse($"{prefix}: 'value' is not an int32 JSON integer for type 'i32'");
                }
                return InvokeArgument.I32(i);
            }
            case "i64": {
                // The string form, inside int64's closed range (exactness).
                if (value.ValueKind != JsonValueKind.String
                    || !long.TryParse(value.GetString(), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out long l)) {
                    // The value must be a JSON string, not a JSON number: "9223372036854775807"
                    // and "+5" pass, the bare number 5 refuses, and so does " 5" because
                    // whitespace is not allowed.
                    throw Refuse(
                        $"{prefix}: 'value' is not a decimal string within the int64 range for type 'i64'");
                }
                return InvokeArgument.I64(l);
            }
            case "f32": {
                // A JSON number, convertible to a finite single.
                if (value.ValueKind != JsonValueKind.Number
                    || !value.TryGetSingle(out float f) || !float.IsFinite(f)) {
                    // Unlike i32, fractions and exponents are accepted here; IsFinite refuses any
                    // non-finite result the conversion yields.
                    throw Refuse($"{prefix}: 'value' is not a finite number for type 'f32'");
                }
                return InvokeArgument.F32(f);
            }
            case "f64": {
                // Same rule as f32, read as a double and refused unless finite.
                if (value.ValueKind != JsonValueKind.Number
                    || !value.TryGetDouble(out double d) || !double.IsFinite(d)) {
                    throw Refuse($"{prefix}: 'value' is not a finite number for type 'f64'");
                }
                return InvokeArgument.F64(d);
            }
            case "string": {
                if (value.ValueKind != JsonValueKind.String) {
                    throw Refuse($"{prefix}: 'value' is not a JSON string for type 'string'");
                }
                string s = value.GetString()!;
                // The limit here is 4096 code points, not BoundedString's 128, and there is no
                // minimum, so an empty string argument passes.
                if (FrameJson.CountCodePoints(s) > 4096) {
                    throw Refuse(
                        $"{prefix}: a string argument exceeds the maximum of 4096 code points");
                }
                return InvokeArgument.Str(s);
            }
            case "list<i32>": {
                if (value.ValueKind != JsonValueKind.Array) {
                    throw Refuse($"{prefix}: 'value' is not a JSON array for type 'list<i32>'");
                }
                // The item count is checked before any item, so a 33-item list refuses whatever it
                // holds, while an empty list passes.
                if (value.GetArrayLength() > 32) {
                    throw Refuse(
                        $"{prefix}: a 'list<i32>' argument exceeds the maximum of 32 items");
                }
                var items = new List<int>();
                foreach (JsonElement itemElement in value.EnumerateArray()) {
                    if (itemElement.ValueKind != JsonValueKind.Number
                        || !int.TryParse(itemElement.GetRawText(), NumberStyles.AllowLeadingSign,
                            CultureInfo.InvariantCulture, out int i)) {
                        // Items follow the same raw-token int32 rule as the i32 type; the first
                        // bad item refuses, and the message does not name its index.
                        throw Refuse($"{prefix}: every 'list<i32>' item must be an int32 JSON integer");
                    }
                    items.Add(i);
                }
                return InvokeArgument.ListI32(items);
            }
            default:
                // Any other name - e.g. 'OpenOptions', 'bool?'.
                throw Refuse(
                    $"{prefix}: 'type' must be one of bool, i32, i64, f32, f64, string, null, list<i32>");
        }
    }

    /// <summary>
    /// Parses one <c>{ capability, class, method }</c> object of the
    /// <c>invokes</c> member's array into its <see cref="InvokeLeg"/> form.
    /// </summary>
    private static InvokeLeg ParseInvokeLeg(string prefix, JsonElement item) {
        // The closed member set is capability, class, method, namespace and arguments.
        if (item.ValueKind != JsonValueKind.Object) {
            throw Refuse($"{prefix} is not a JSON object");
        }
        JsonElement? capability = null, className = null, method = null, namespaceName = null,
            arguments = null;
        bool capabilityPresent = false, classPresent = false, methodPresent = false,
            namespacePresent = false, argumentsPresent = false;
        foreach (JsonProperty prop in item.EnumerateObject()) {
            switch (prop.Name) {
                case "capability":
                    capabilityPresent = true;
                    capability = prop.Value;
                    break;
                case "class":
                    classPresent = true;
                    className = prop.Value;
                    break;
                case "method":
                    methodPresent = true;
                    method = prop.Value;
                    break;
                case "namespace":
                    namespacePresent = true;
                    namespaceName = prop.Value;
                    break;
                case "arguments":
                    argumentsPresent = true;
                    arguments = prop.Value;
                    break;
                default:
                    throw Refuse($"{prefix} has an unknown member '{prop.Name}'");
            }
        }
        // Validation runs capability, class, method, namespace, then arguments, whatever the
        // property order in the object; capability, class and method each need 1..128 code points.
        string capabilityText = BoundedString(
            prefix, "capability", capability ?? default, capabilityPresent, minimum: 1);
        string classText = BoundedString(prefix, "class", className ?? default, classPresent, minimum: 1);
        string methodText = BoundedString(prefix, "method", method ?? default, methodPresent, minimum: 1);
        // An absent namespace becomes the empty string, matching the member and static-field
        // probes.
        string namespaceText = namespacePresent
            ? BoundedString(prefix, "namespace", namespaceName!.Value, present: true, minimum: 0)
            : "";
        var argumentList = new List<InvokeArgument>();
        // arguments is optional; absence gives an empty list, and a present empty array is equally
        // valid.
        if (argumentsPresent) {
            if (arguments!.Value.ValueKind != JsonValueKind.Array) {
                throw Refuse($"{prefix}: member 'arguments' is not a JSON array");
            }
            int argumentCount = arguments.Value.GetArrayLength();
            if (argumentCount > 16) {
                // The count is checked before any argument's type or cap, so a
                // 17-entry array refuses here regardless of its contents.
                throw Refuse(
                    $"{prefix}: 'arguments' must hold 0..16 entries (got {argumentCount})");
            }
            int argumentIndex = 0;
            // Arguments are parsed in array order, so the first invalid one refuses and the rest
            // are not examined.
            foreach (JsonElement argumentItem in arguments.Value.EnumerateArray()) {
                argumentList.Add(
                    ParseInvokeArgument($"{prefix} argument {argumentIndex}", argumentItem));
                argumentIndex++;
            }
        }
        // The constructor takes namespace before class and method, an order different from the
        // validation order above.
        return new InvokeLeg(capabilityText, namespaceText, classText, methodText, argumentList);
    }

    /// <summary>
    /// Validates a string member against the shared bound: the un-JSON-escaped
    /// value between <paramref name="minimum"/>..128 code points inclusive. A missing
    /// member refuses as missing; non-string JSON values refuse with the wrong-JSON-type
    /// message.
    /// </summary>
    private static string BoundedString(
        string prefix,
        string member,
        JsonElement item,
        bool present,
        int minimum) {
        // Presence is tested before the element is read, which lets callers pass a default
        // JsonElement for an absent member.
        if (!present) {
            throw Refuse($"{prefix}: member '{member}' is missing");
        }
        if (item.ValueKind != JsonValueKind.String) {
            throw Refuse($"{prefix}: member '{member}' is not a JSON string");
        }
        int cps = FrameJson.CountCodePoints(item.GetString()!);
        // With minimum 0 an empty string passes; with minimum 1 it refuses; 129 code points refuse
        // for every caller.
        if (cps < minimum || cps > 128) {
            throw Refuse($"{prefix}: '{member}' is not within {minimum}..128 code points");
        }
        return item.GetString()!;
    }
}
