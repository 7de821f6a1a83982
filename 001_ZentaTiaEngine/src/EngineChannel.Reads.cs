/*
 * Carries the read-only and query commands of the engine channel. Each public method first checks
 * its names locally with ValidateName, then sends one frame through SendCommand with an encoder
 * that is given the request id. It checks the reply with AssertShape and copies the payload into
 * the records declared at the top. Typed wire values are boxed by WireValue, and 64-bit values go
 * through WireLong because they may arrive as strings or as numbers.
 */
using System.Globalization;
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed partial class EngineChannel : IDisposable
{
    /// <summary>
    /// ValueType is the wire type name as received; Value is boxed by WireValue and is null for a
    /// type name it does not list.
    /// </summary>
    public sealed record StaticFieldValue(string ValueType, object? Value);
    /// <summary>
    /// Ticks is read through WireLong, so the helper may send it either as a decimal string or as a
    /// number.
    /// </summary>
    public sealed record DraftDeadline(long Ticks, string Kind);
    /// <summary>
    /// Each nullable member is null when its payload member is absent; the two hero lists are
    /// required arrays, and a missing one throws from GetProperty.
    /// </summary>
    public sealed record DraftSnapshot(
        int? Phase,
        int? LastRevision,
        string? TurnOwnerUserId,
        DraftDeadline? FinishTurnTime,
        IReadOnlyList<int> PlayerSelectedHeroIds,
        IReadOnlyList<int> EnemySelectedHeroIds,
        int? PlayerBlockedSlotIndex,
        int? EnemyBlockedSlotIndex,
        int? BestEnemyBlockedSlotIndex,
        int? PlayerLeaderSlotIndex,
        int? EnemyLeaderSlotIndex);
    /// <summary>
    /// Type is the wire type name; Value stays null when the result has no value member.
    /// </summary>
    public sealed record InvokeResultValue(string Type, object? Value);
    public sealed record InvokeMethodResult(InvokeResultValue Result);
    /// <summary>
    /// One capability and whether the helper reports it enabled, as listed by GateState.
    /// </summary>
    public sealed record GateStateEntry(string Capability, bool Enabled);

    /// <summary>
    /// Only the reply shape is checked; the payload is not read.
    /// </summary>
    public void Ping() => AssertShape("ping", SendCommand("ping", FrameJson.EncodePingRequest));

    public string Echo(string text)
    {
        var reply = SendCommand("echo", id => FrameJson.EncodeEchoRequest(id, text));
        AssertShape("echo", reply);
        // An absent or null text member gives an empty string rather than null.
        return FrameJson.ReadPayloadString(reply.Payload!.Value, "text") ?? "";
    }

    public long ResolveClass(string name, string namespc)
    {
        // The last argument of ValidateName is 1 for the class name and 0 for the namespace, here
        // and in every validation below.
        ValidateName("resolve_class", "name", name, 1);
        ValidateName("resolve_class", "namespace", namespc, 0);
        var reply = SendCommand("resolve_class", id => FrameJson.EncodeResolveClassRequest(id, name, namespc));
        AssertShape("resolve_class", reply);
        // ReadReplyInteger receives 1 here and for method handles, but 0 for field offsets.
        return ReadReplyInteger(reply, "address", 1);
    }

    /// <summary>
    /// Fields and methods share ResolveMember and differ only in the reply member read: offset for
    /// a field, handle for a method.
    /// </summary>
    public long ResolveField(string className, string name, string? namespc = null) =>
        ReadReplyInteger(ResolveMember("resolve_field", className, name, namespc), "offset", 0);

    public long ResolveMethod(string className, string name, string? namespc = null) =>
        ReadReplyInteger(ResolveMember("resolve_method", className, name, namespc), "handle", 1);

    /// <summary>
    /// A null namespace passes ValidateName with its 0 argument and reaches the encoder through the
    /// null-forgiving operator.
    /// </summary>
    private ReplyFrame ResolveMember(string cmd, string className, string name, string? namespc)
    {
        ValidateName(cmd, "class", className, 1);
        ValidateName(cmd, "name", name, 1);
        ValidateName(cmd, "namespace", namespc, 0);
        var reply = SendCommand(cmd, id => FrameJson.EncodeResolveMemberRequest(id, cmd, className, name, namespc!));
        AssertShape(cmd, reply);
        return reply;
    }

    public string ResolveClassNamespace(string name)
    {
        ValidateName("resolve_class_namespace", "name", name, 1);
        var reply = SendCommand("resolve_class_namespace",
            id => FrameJson.EncodeResolveClassNamespaceRequest(id, name));
        AssertShape("resolve_class_namespace", reply);
        // An absent namespace member is returned as an empty string.
        return FrameJson.ReadPayloadString(reply.Payload!.Value, "namespace") ?? "";
    }

    public ClassMembers ListClassMembers(string name, string namespc)
    {
        ValidateName("list_class_members", "name", name, 1);
        ValidateName("list_class_members", "namespace", namespc, 0);
        var reply = SendCommand("list_class_members",
            id => FrameJson.EncodeListClassMembersRequest(id, name, namespc));
        AssertShape("list_class_members", reply);
        var payload = reply.Payload!.Value;
        // The count and truncated flag are taken as reported; a member element missing kind, name
        // or number throws KeyNotFoundException from GetProperty.
        return new(payload.GetProperty("count").GetInt64(),
            payload.GetProperty("truncated").GetBoolean(),
            payload.GetProperty("members").EnumerateArray().Select(member => new ClassMember(
                member.GetProperty("kind").GetString()!,
                member.GetProperty("name").GetString()!,
                member.GetProperty("number").GetInt64())).ToArray());
    }

    public StaticFieldValue ReadStaticField(string name, string namespc, string field)
    {
        ValidateName("read_static_field", "name", name, 1);
        ValidateName("read_static_field", "namespace", namespc, 0);
        ValidateName("read_static_field", "field", field, 1);
        var reply = SendCommand("read_static_field",
            id => FrameJson.EncodeReadStaticFieldRequest(id, name, namespc, field));
        AssertShape("read_static_field", reply);
        var payload = reply.Payload!.Value;
        var type = payload.GetProperty("type").GetString()!;
        // The type name is read first because WireValue uses it to pick the JSON accessor for
        // value.
        return new(type, WireValue(type, payload.GetProperty("value")));
    }

    public InvokeMethodResult InvokeMethod(string capability, string namespc, string className,
        string method, IReadOnlyList<InvokeArgument> arguments)
    {
        ValidateName("invoke_method", "capability", capability, 1);
        ValidateName("invoke_method", "namespace", namespc, 0);
        ValidateName("invoke_method", "class", className, 1);
        ValidateName("invoke_method", "method", method, 1);
        // Arguments are checked in order, so the first invalid one throws with its index, and
        // nothing is sent.
        for (int i = 0; i < arguments.Count; i++)
            if (arguments[i].InvalidReason(i) is { } reason)
                throw LocalPayloadInvalid("invoke_method", reason);
        var reply = SendCommand("invoke_method",
            id => FrameJson.EncodeInvokeMethodRequest(id, capability, namespc, className, method, arguments));
        AssertShape("invoke_method", reply);
        // The result object is required even for a method with no return value.
        var result = reply.Payload!.Value.GetProperty("result");
        var type = result.GetProperty("type").GetString()!;
        // void and null results carry no value member.
        return new(new(type, result.TryGetProperty("value", out var value) ? WireValue(type, value) : null));
    }

    public DraftSnapshot ReadDraftSnapshot(string capability)
    {
        ValidateName("read_draft_snapshot", "capability", capability, 1);
        var reply = SendCommand("read_draft_snapshot",
            id => FrameJson.EncodeReadDraftSnapshotRequest(id, capability));
        AssertShape("read_draft_snapshot", reply);
        var payload = reply.Payload!.Value;
        // Slot keeps absent members as null and narrows with checked: phase 3 gives 3, while
        // 3000000000 throws OverflowException instead of wrapping.
        int? Slot(string member) => FrameJson.ReadPayloadInteger(payload, member) is { } value
            ? checked((int)value) : null;
        // Each hero id must fit in an int, or GetInt32 throws.
        int[] Heroes(string member) => payload.GetProperty(member).EnumerateArray()
            .Select(hero => hero.GetInt32()).ToArray();
        // finishTurnTime is optional, but when it is present both ticks and kind are required.
        var finish = FrameJson.ReadPayloadObject(payload, "finishTurnTime");
        return new(Slot("phase"), Slot("lastRevision"),
            FrameJson.ReadPayloadString(payload, "turnOwnerUserId"),
            finish is { } deadline
                ? new DraftDeadline(WireLong(deadline.GetProperty("ticks")),
                    deadline.GetProperty("kind").GetString()!)
                : null,
            Heroes("playerSelectedHeroIds"), Heroes("enemySelectedHeroIds"),
            Slot("playerBlockedSlotIndex"), Slot("enemyBlockedSlotIndex"), Slot("bestEnemyBlockedSlotIndex"),
            Slot("playerLeaderSlotIndex"), Slot("enemyLeaderSlotIndex"));
    }

    /// <summary>
    /// True once the helper has validated every element of the set. A set that fails is refused by
    /// name (RESOLUTION_SET_INVALID), so a success reply always says enabled.
    /// </summary>
    public bool GateEvaluate(string capability, IReadOnlyList<ResolutionElement> elements)
    {
        ValidateName("gate_evaluate", "capability", capability, 1);
        // Each element is checked locally before anything is sent, so an invalid element at index
        // i throws without a request.
        for (int i = 0; i < elements.Count; i++)
            ValidateElement("gate_evaluate", i, elements[i]);
        var reply = SendCommand("gate_evaluate",
            id => FrameJson.EncodeGateEvaluateRequest(id, capability, elements));
        AssertShape("gate_evaluate", reply);
        // The reply must echo the requested capability; otherwise FailChannel marks the channel
        // failed and its returned exception is thrown.
        if (FrameJson.ReadPayloadString(reply.Payload!.Value, "capability") != capability)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "gate_evaluate reply capability differs from the request"), true));
        return true;
    }

    public IReadOnlyList<GateStateEntry> GateState()
    {
        // The encoder is passed as a method group because the request carries nothing but its id.
        var reply = SendCommand("gate_state", FrameJson.EncodeGateStateRequest);
        AssertShape("gate_state", reply);
        // Every entry must carry both capability and enabled.
        return reply.Payload!.Value.GetProperty("capabilities").EnumerateArray()
            .Select(item => new GateStateEntry(item.GetProperty("capability").GetString()!,
                item.GetProperty("enabled").GetBoolean()))
            .ToArray();
    }

    /// <summary>
    /// Unlike the other reads, the shape check and parsing are left to ReadObservedState, which
    /// receives the command name.
    /// </summary>
    public ObservedState ObserveScreen() =>
        ReadObservedState("observe_screen", SendCommand("observe_screen", FrameJson.EncodeObserveScreenRequest));

    /// <summary>
    /// A wire value boxed as exactly the CLR type its type name gives; i64 may travel as a decimal
    /// string (as i64 arguments do) or as a number.
    /// </summary>
    private static object? WireValue(string type, JsonElement value) => type switch
    {
        "bool" => value.GetBoolean(),
        "i32" => value.GetInt32(),
        "i64" => WireLong(value),
        "f32" => value.GetSingle(),
        "f64" => value.GetDouble(),
        "string" => value.GetString(),
        _ => null,
    };

    /// <summary>
    /// A string is parsed with only a leading sign allowed, in the invariant culture, so "-42"
    /// gives -42 while " 42" or "4e1" throw FormatException; a number goes through GetInt64.
    /// </summary>
    private static long WireLong(JsonElement value) => value.ValueKind == JsonValueKind.String
        ? long.Parse(value.GetString()!, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)
        : value.GetInt64();
}
