using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The resolution commands, answered from the classes laid out in memory (addresses, offsets and
/// handles are real addresses of this process), the gate registry, the static values and the draft
/// snapshot of the state. A class namespace that is absent or null matches any namespace; a given
/// one, even "", must match exactly.
/// </summary>
public sealed class MetadataCommands(GameState state, ClassMetadata metadata)
{
    private const int MaxMembers = 256;
    private const int MaxGateElements = 256;

    public static void Register(CommandTable table, GameState state, ClassMetadata metadata)
    {
        var commands = new MetadataCommands(state, metadata);
        // Without a metadata surface nothing resolves, and each of these says so by name.
        void Resolution(string cmd, CommandHandler handler) => table.Add(cmd, (id, payload) => state.Metadata
            ? handler(id, payload)
            : throw new Refusal("METADATA_UNAVAILABLE", ErrorMessages.MetadataUnavailable));
        Resolution("resolve_class", commands.ResolveClass);
        Resolution("resolve_field", (id, payload) => CommandTable.Success(id, w => w.WriteNumber("offset",
            commands.FieldOffset(Member("resolve_field", payload, out var name, out var namespc), name, namespc))));
        Resolution("resolve_method", (id, payload) => CommandTable.Success(id, w => w.WriteNumber("handle",
            commands.MethodHandle(Member("resolve_method", payload, out var name, out var namespc), name, namespc))));
        Resolution("resolve_class_namespace", commands.ResolveClassNamespace);
        Resolution("list_class_members", commands.ListClassMembers);
        Resolution("read_static_field", commands.ReadStaticField);
        Resolution("invoke_method", commands.InvokeMethod);
        Resolution("gate_evaluate", commands.GateEvaluate);
        table.Add("gate_state", commands.GateState);
        table.Add("read_draft_snapshot", commands.ReadDraftSnapshot);
    }

    /// <summary>Reads a member request's class, name and optional namespace; returns the class.</summary>
    private static string Member(string cmd, JsonElement payload, out string name, out string? namespc)
    {
        name = CommandTable.Text(cmd, payload, "name");
        namespc = CommandTable.OptionalText(cmd, payload, "namespace");
        return CommandTable.Text(cmd, payload, "class");
    }

    private ClassMetadata.LaidClass Class(string name, string? namespc)
    {
        var found = metadata.Named(name, namespc);
        return found.Count switch
        {
            1 => found[0],
            0 => throw new Refusal("CLASS_NOT_FOUND", ErrorMessages.ClassNotFound(name, namespc ?? "")),
            _ => throw new Refusal("AMBIGUOUS_CANDIDATE",
                ErrorMessages.AmbiguousCandidate(ErrorMessages.Element("class", name, name, namespc ?? ""), found.Count)),
        };
    }

    /// <summary>An instance field's offset, or a static field's offset in the statics block.</summary>
    private long FieldOffset(string className, string name, string? namespc)
    {
        var type = Class(className, namespc);
        if (type.State.Fields.TryGetValue(name, out var offset))
            return offset ?? throw new Refusal("MANIFEST_VALUE_MISSING", ErrorMessages.ManifestValueMissing(
                $"{className}.{name}", ErrorMessages.Element("field", className, name, namespc ?? "")));
        return type.StaticOffsets.TryGetValue(name, out var place)
            ? place
            : throw new Refusal("FIELD_NOT_FOUND", ErrorMessages.FieldNotFound(name, className));
    }

    private long MethodHandle(string className, string name, string? namespc) =>
        Class(className, namespc).Methods.TryGetValue(name, out var handle)
            ? handle
            : throw new Refusal("METHOD_NOT_FOUND", ErrorMessages.MethodNotFound(name, className));

    private byte[] ResolveClass(long id, JsonElement payload)
    {
        var type = Class(CommandTable.Text("resolve_class", payload, "name"),
            CommandTable.OptionalText("resolve_class", payload, "namespace"));
        return CommandTable.Success(id, w => w.WriteNumber("address", (long)type.Address));
    }

    private byte[] ResolveClassNamespace(long id, JsonElement payload)
    {
        var name = CommandTable.Text("resolve_class_namespace", payload, "name");
        var namespaces = metadata.Named(name, null).Select(type => type.State.Namespace).Distinct().ToArray();
        return namespaces.Length switch
        {
            1 => FrameJson.EncodeNamespaceSuccessReply(id, namespaces[0]),
            0 => throw new Refusal("CLASS_NAME_NOT_FOUND", ErrorMessages.ClassNameNotFound(name)),
            _ => throw new Refusal("CLASS_NAME_AMBIGUOUS", ErrorMessages.ClassNameAmbiguous(name, namespaces.Length)),
        };
    }

    private byte[] ListClassMembers(long id, JsonElement payload)
    {
        var type = Class(CommandTable.Text("list_class_members", payload, "name"),
            CommandTable.Text("list_class_members", payload, "namespace"));
        // A field without a manifest value has no offset to list.
        var members = type.State.Fields.Where(field => field.Value != null)
            .Select(field => (Kind: "field", Name: field.Key, Number: field.Value!.Value))
            .Concat(type.StaticOffsets.Select(field => (Kind: "field", Name: field.Key, Number: (long)field.Value)))
            .Concat(type.Methods.Select(method => (Kind: "method", Name: method.Key, Number: (long)method.Value)))
            .ToArray();
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("count", members.Length);
            w.WriteBoolean("truncated", members.Length > MaxMembers);
            w.WriteStartArray("members");
            foreach (var member in members.Take(MaxMembers))
            {
                w.WriteStartObject();
                w.WriteString("kind", member.Kind);
                w.WriteString("name", member.Name);
                w.WriteNumber("number", member.Number);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    private byte[] ReadStaticField(long id, JsonElement payload)
    {
        const string cmd = "read_static_field";
        var name = CommandTable.Text(cmd, payload, "name");
        var field = CommandTable.Text(cmd, payload, "field");
        var type = Class(name, CommandTable.Text(cmd, payload, "namespace"));
        if (!type.State.Statics.TryGetValue(field, out var value))
            throw type.State.Fields.ContainsKey(field)
                ? new Refusal("NOT_STATIC", ErrorMessages.NotStatic(field, name))
                : new Refusal("FIELD_NOT_FOUND", ErrorMessages.FieldNotFound(field, name));
        if (value.Type is not ("bool" or "i32" or "i64" or "f32" or "f64"))
            throw new Refusal("UNSUPPORTED_VALUE_TYPE", ErrorMessages.UnsupportedValueType(field, name));
        if (value.Value is not { ValueKind: not JsonValueKind.Null } raw)
            throw new Refusal("VALUE_UNAVAILABLE", ErrorMessages.ValueUnavailable(field, name));
        return CommandTable.Success(id, w =>
        {
            w.WriteString("type", value.Type);
            w.WritePropertyName("value");
            raw.WriteTo(w);
        });
    }

    /// <summary>Runs a method of a gate-validated capability: the arguments must match the state's
    /// parameter types (null fits a string or list), and the result is the state's return value.</summary>
    private byte[] InvokeMethod(long id, JsonElement payload)
    {
        const string cmd = "invoke_method";
        var capability = CommandTable.Text(cmd, payload, "capability");
        var namespc = CommandTable.Text(cmd, payload, "namespace");
        var className = CommandTable.Text(cmd, payload, "class");
        var method = CommandTable.Text(cmd, payload, "method");
        if (!state.Gates.GetValueOrDefault(capability))
            throw new Refusal("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled(capability,
                ErrorMessages.Element("method", className, method, namespc)));
        if (!Class(className, namespc).State.Methods.TryGetValue(method, out var target))
            throw new Refusal("METHOD_NOT_FOUND", ErrorMessages.MethodNotFound(method, className));
        var arguments = payload.TryGetProperty("arguments", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToArray()
            : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'arguments' is missing"));
        if (arguments.Length != target.Parameters.Count)
            throw new Refusal("ARGUMENT_COUNT_MISMATCH", ErrorMessages.ArgumentCountMismatch(method, className,
                target.Parameters.Count, arguments.Length));
        for (int i = 0; i < arguments.Length; i++)
        {
            var type = arguments[i].TryGetProperty("type", out var typeValue) ? typeValue.GetString() : null;
            if (type != target.Parameters[i] && !(type == "null" && target.Parameters[i] is "string" or "list<i32>"))
                throw new Refusal("ARGUMENT_TYPE_MISMATCH", ErrorMessages.ArgumentTypeMismatch(i, method, className));
        }
        var result = target.Returns;
        return CommandTable.Success(id, w =>
        {
            w.WriteStartObject("result");
            w.WriteString("type", result?.Type ?? "void");
            if (result?.Value is { ValueKind: not JsonValueKind.Null } value)
            {
                w.WritePropertyName("value");
                value.WriteTo(w);
            }
            w.WriteEndObject();
        });
    }

    /// <summary>Resolves every element of the set; the verdict is recorded in the gate registry, and
    /// a set that fails is refused naming its first failing element.</summary>
    private byte[] GateEvaluate(long id, JsonElement payload)
    {
        const string cmd = "gate_evaluate";
        var capability = CommandTable.Text(cmd, payload, "capability");
        if (!payload.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array)
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'elements' is missing"));
        string? failure = null;
        foreach (var element in elements.EnumerateArray())
        {
            var kind = CommandTable.Text(cmd, element, "kind");
            var name = CommandTable.Text(cmd, element, "name");
            var className = CommandTable.Text(cmd, element, "class");
            var namespc = CommandTable.OptionalText(cmd, element, "namespace");
            try
            {
                _ = kind switch
                {
                    "class" => (long)Class(name, namespc).Address,
                    "field" => FieldOffset(className, name, namespc),
                    "method" => MethodHandle(className, name, namespc),
                    _ => throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"element kind '{kind}'")),
                };
            }
            catch (Refusal) when (kind is "class" or "field" or "method")
            {
                failure = ErrorMessages.Element(kind, className, name, namespc ?? "");
                break;
            }
        }
        state.Gates[capability] = failure == null;
        if (failure != null)
            throw new Refusal("RESOLUTION_SET_INVALID", ErrorMessages.ResolutionSetInvalid(capability, failure));
        return CommandTable.Success(id, w =>
        {
            w.WriteString("capability", capability);
            w.WriteBoolean("enabled", true);
        });
    }

    private byte[] GateState(long id, JsonElement payload) => CommandTable.Success(id, w =>
    {
        w.WriteStartArray("capabilities");
        foreach (var (capability, enabled) in state.Gates.Take(MaxGateElements))
        {
            w.WriteStartObject();
            w.WriteString("capability", capability);
            w.WriteBoolean("enabled", enabled);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    });

    private byte[] ReadDraftSnapshot(long id, JsonElement payload)
    {
        CommandTable.Text("read_draft_snapshot", payload, "capability");
        if (state.Draft is not { ValueKind: JsonValueKind.Object } draft)
            throw new Refusal("DRAFT_STATE_UNAVAILABLE", ErrorMessages.DraftStateUnavailable);
        return CommandTable.Success(id, w =>
        {
            foreach (var member in draft.EnumerateObject()) member.WriteTo(w);
        });
    }
}
