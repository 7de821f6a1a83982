/*
 * Builds the request frame for each command the engine sends to the game-side plugin, builds reply
 * frames in the same envelope, and parses and validates reply frames. Every encoder passes a
 * command name and a payload-writing callback to EncodeRequest or EncodeReply. Those two write the
 * shared envelope ('v', 'id', then 'cmd', or 'ok' and 'err') around the payload and return the
 * UTF-8 bytes. TryParseReply works the other way. It loads one reply into a member dictionary and
 * runs the version checks first, then the envelope, error and payload checks in a fixed order,
 * returning a ReplyFrame or null with a reason. The class keeps no state, so its methods may be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZentaTia.Engine
{
    /// <summary>
    /// The engine half of the runtime IPC contract: builds request frames and parses
    /// and validates the reply frames of the game-side plugin. A reply that violates
    /// the contract is a protocol error and is never guessed at.
    ///
    /// Success payloads are checked against the payload shape expected for their
    /// command. Failure replies must carry a known error code, a bounded message and
    /// an empty payload.
    /// </summary>
    public static partial class FrameJson
    {
        // --------------------------------------------------------------- requests

        public static byte[] EncodeCampaignRequest(long id, CampaignQuest.Request request)
            => EncodeRequest(id, "campaign", w =>
            {
                // Campaign fields are written in a fixed order. A null HeroIds or QueueIds list
                // becomes an empty array, so both arrays are always present in the payload.
                w.WriteString("step", request.Step);
                w.WriteNumber("questId", request.QuestId);
                w.WriteNumber("expectedProgress", request.ExpectedProgress);
                w.WriteNumber("stageId", request.StageId);
                w.WriteStartArray("heroIds");
                foreach (int heroId in request.HeroIds ?? Array.Empty<int>())
                    w.WriteNumberValue(heroId);
                w.WriteEndArray();
                w.WriteStartArray("queueIds");
                foreach (int queueId in request.QueueIds ?? Array.Empty<int>())
                    w.WriteNumberValue(queueId);
                w.WriteEndArray();
                w.WriteNumber("battleLimit", request.BattleLimit);
                // expectedHeroIds is left out entirely when null, so an absent list stays distinct
                // from an empty list, which is written as [].
                if (request.ExpectedHeroIds != null)
                {
                    w.WriteStartArray("expectedHeroIds");
                    foreach (int heroId in request.ExpectedHeroIds)
                        w.WriteNumberValue(heroId);
                    w.WriteEndArray();
                }
            });

        public static byte[] EncodeTavernUpgradeRequest(
            long id, string step, int questId, int heroId)
            => EncodeRequest(id, "tavern_upgrade", w =>
            {
                w.WriteString("step", step);
                w.WriteNumber("questId", questId);
                w.WriteNumber("heroId", heroId);
            });

        public static byte[] EncodeArtifactUpgradeRequest(
            long id, string step, int questId, int artifactId,
            ArtifactUpgrade.AccessoryApproval accessory = null)
            => EncodeRequest(id, "artifact_upgrade", w =>
            {
                w.WriteString("step", step);
                w.WriteNumber("questId", questId);
                w.WriteNumber("artifactId", artifactId);
                // The accessory object is written only when an approval is given; without one the
                // payload carries just step, questId and artifactId.
                if (accessory != null)
                {
                    w.WriteStartObject("accessory");
                    w.WriteNumber("accountId", accessory.AccountId);
                    w.WriteNumber("maxSilver", accessory.MaxSilver);
                    w.WriteEndObject();
                }
            });

        public static byte[] EncodeGearSellRequest(
            long id, string step, long accountId,
            IReadOnlyList<int> storageArtifactIds, IReadOnlyList<int> inboxItemIds)
            => EncodeRequest(id, "gear_sell", w =>
            {
                w.WriteString("step", step);
                w.WriteNumber("accountId", accountId);
                w.WriteStartArray("storageArtifactIds");
                // Unlike the campaign lists, these two lists have no null guard, so a caller must
                // pass a list for each, possibly an empty one.
                foreach (int artifactId in storageArtifactIds)
                    w.WriteNumberValue(artifactId);
                w.WriteEndArray();
                w.WriteStartArray("inboxItemIds");
                foreach (int inboxId in inboxItemIds)
                    w.WriteNumberValue(inboxId);
                w.WriteEndArray();
            });

        public static byte[] EncodeSummonChampionsRequest(
            long id, string step, int questId, int expectedProgress, bool reserve)
            => EncodeRequest(id, "summon_champions", w =>
            {
                w.WriteString("step", step);
                w.WriteNumber("questId", questId);
                w.WriteNumber("expectedProgress", expectedProgress);
                w.WriteBoolean("reserve", reserve);
            });

        /// <summary>
        /// Commands without arguments still send an empty payload object, because EncodeRequest
        /// always writes 'payload'.
        /// </summary>
        public static byte[] EncodeReleaseSessionRequest(long id)
            => EncodeRequest(id, "release_session", _ => { });

        /// <summary>
        /// The envelope's 'v' already carries the contract version, so the payload is empty.
        /// </summary>
        public static byte[] EncodeHelloRequest(long id)
            => EncodeRequest(id, "hello", _ => { });

        public static byte[] EncodePingRequest(long id)
            => EncodeRequest(id, "ping", _ => { });

        public static byte[] EncodeEchoRequest(long id, string text)
            => EncodeRequest(id, "echo", w => w.WriteString("text", text));

        /// <summary>
        /// Here the namespace member is written unconditionally, whereas the member resolver below
        /// drops it when it is null.
        /// </summary>
        public static byte[] EncodeResolveClassRequest(long id, string name, string namespc)
            => EncodeRequest(id, "resolve_class", w =>
            {
                w.WriteString("name", name);
                w.WriteString("namespace", namespc);
            });

        /// <summary>
        /// The caller supplies the command name, so one encoder serves every command that shares
        /// this class, name and optional namespace payload.
        /// </summary>
        public static byte[] EncodeResolveMemberRequest(
            long id, string cmd, string className, string name, string namespc)
            => EncodeRequest(id, cmd, w =>
            {
                w.WriteString("class", className);
                w.WriteString("name", name);
                if (namespc != null) w.WriteString("namespace", namespc);
            });

        public static byte[] EncodeResolveClassNamespaceRequest(long id, string name)
            => EncodeRequest(id, "resolve_class_namespace", w => w.WriteString("name", name));

        public static byte[] EncodeListClassMembersRequest(long id, string name, string namespc)
            => EncodeRequest(id, "list_class_members", w =>
            {
                w.WriteString("name", name);
                w.WriteString("namespace", namespc);
            });

        public static byte[] EncodeReadStaticFieldRequest(
            long id, string name, string namespc, string field)
            => EncodeRequest(id, "read_static_field", w =>
            {
                w.WriteString("name", name);
                w.WriteString("namespace", namespc);
                w.WriteString("field", field);
            });

        public static byte[] EncodeInvokeMethodRequest(
            long id, string capability, string namespc, string className, string method,
            IReadOnlyList<InvokeArgument> arguments)
            => EncodeRequest(id, "invoke_method", w =>
            {
                w.WriteString("capability", capability);
                w.WriteString("namespace", namespc);
                w.WriteString("class", className);
                w.WriteString("method", method);
                w.WritePropertyName("arguments");
                w.WriteStartArray();
                foreach (var argument in arguments)
                {
                    w.WriteStartObject();
                    w.WriteString("type", argument.Type);
                    // The Type tag selects how the value is written, and Value is cast to the
                    // matching CLR type. A Value of any other type makes the cast throw
                    // InvalidCastException.
                    switch (argument.Type)
                    {
                        case "bool":
                            w.WriteBoolean("value", (bool)argument.Value);
                            break;
                        case "i32":
                            w.WriteNumber("value", (int)argument.Value);
                            break;
                        // An i64 is sent as an invariant-culture decimal string, not a JSON
                        // number, because a reader that holds numbers as doubles would lose digits
                        // above 2^53. For example, 9007199254740993 is sent as "9007199254740993".
                        case "i64":
                            w.WriteString("value",
                                ((long)argument.Value).ToString(CultureInfo.InvariantCulture));
                            break;
                        case "f32":
                            w.WriteNumber("value", (float)argument.Value);
                            break;
                        case "f64":
                            w.WriteNumber("value", (double)argument.Value);
                            break;
                        case "string":
                            w.WriteString("value", (string)argument.Value);
                            break;
                        // A null argument carries only its type member and no value member.
                        case "null":
                            break;
                        // Any tag not matched above falls through to this branch, not only
                        // i32_array, and its Value is written as an int array.
                        default: // i32_array
                            w.WritePropertyName("value");
                            w.WriteStartArray();
                            foreach (var element in (IReadOnlyList<int>)argument.Value)
                                w.WriteNumberValue(element);
                            w.WriteEndArray();
                            break;
                    }
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            });

        public static byte[] EncodeReadDraftSnapshotRequest(long id, string capability)
            => EncodeRequest(id, "read_draft_snapshot", w => w.WriteString("capability", capability));

        public static byte[] EncodeGateEvaluateRequest(
            long id, string capability, IReadOnlyList<ResolutionElement> elements)
            => EncodeRequest(id, "gate_evaluate", w =>
            {
                w.WriteString("capability", capability);
                w.WritePropertyName("elements");
                w.WriteStartArray();
                // Each element goes through ElementJson, so that method's namespace rules apply to
                // every element here.
                foreach (var element in elements)
                    ElementJson(w, element);
                w.WriteEndArray();
            });

        public static byte[] EncodeGateStateRequest(long id)
            => EncodeRequest(id, "gate_state", _ => { });

        public static byte[] EncodeObserveScreenRequest(long id)
            => EncodeRequest(id, "observe_screen", _ => { });

        public static byte[] EncodeTravelHomeRequest(long id)
            => EncodeRequest(id, "travel_home", _ => { });

        public static byte[] EncodeActionGateStateRequest(long id)
            => EncodeRequest(id, "action_gate_state", _ => { });

        public static byte[] EncodeOpenViewRequest(long id, string target)
            => EncodeRequest(id, "open_view", w => w.WriteString("target", target));

        public static byte[] EncodeQuestClaimRequest(long id, int questId)
            => EncodeRequest(id, "quest_claim", w => w.WriteNumber("questId", questId));

        public static byte[] EncodeQuestClaimAllRequest(long id, string step, string section)
            => EncodeRequest(id, "quest_claim_all", w =>
            {
                w.WriteString("step", step);
                w.WriteString("section", section);
            });

        public static byte[] EncodeDoomTowerRequest(long id, DoomTowerBlock.Request request)
            => EncodeRequest(id, "doom_tower", w =>
            {
                w.WriteString("step", request.Step);
                w.WriteNumber("stageId", request.StageId);
                w.WriteNumber("difficulty", request.Difficulty);
                w.WriteNumber("battleCount", request.BattleCount);
            });

        public static byte[] EncodeQuestPreflightRequest(long id, int questId)
            => EncodeRequest(id, "quest_preflight", w => w.WriteNumber("questId", questId));

        /// <summary>
        /// The element is sent as the method kind: class, name and an optional
        /// namespace.
        /// </summary>
        public static byte[] EncodeActivateElementRequest(long id, ActionElement element)
            => EncodeRequest(id, "activate_element", w =>
            {
                // Unlike ElementJson, this method fixes kind to method and omits namespace when it
                // is null, instead of writing an empty string.
                w.WritePropertyName("element");
                w.WriteStartObject();
                w.WriteString("kind", "method");
                w.WriteString("class", element.Class);
                w.WriteString("name", element.Name);
                if (element.Namespc != null) w.WriteString("namespace", element.Namespc);
                w.WriteEndObject();
            });

        private static void ElementJson(Utf8JsonWriter w, ResolutionElement element)
        {
            w.WriteStartObject();
            w.WriteString("kind", element.Kind.ToContractName());
            w.WriteString("class", element.Class);
            w.WriteString("name", element.Name);
            // A method element always carries 'namespace', as an empty string when none is set,
            // while other kinds carry it only when it is set. For example, a method with a null
            // Namespc gets "namespace":"", and a non-method element with a null Namespc gets no
            // namespace member.
            if (element.Kind == ResolutionKind.Method || element.Namespc != null)
                w.WriteString("namespace", element.Namespc ?? "");
            w.WriteEndObject();
        }

        // --------------------------------------------------------------- replies

        public static byte[] EncodeHelloSuccessReply(long id, long contractVersion, string impl)
            => EncodeReply(id, true, null, null, w =>
            {
                // contract_version is the payload member that TryParseReply checks on a hello
                // success before any structural check.
                w.WriteNumber("contract_version", contractVersion);
                w.WriteString("impl", impl);
            });

        /// <summary>
        /// EncodeReply itself writes "err":null for success, so these success helpers only supply
        /// payload members.
        /// </summary>
        public static byte[] EncodeEmptySuccessReply(long id)
            => EncodeReply(id, true, null, null, _ => { });

        public static byte[] EncodeEchoSuccessReply(long id, string text)
            => EncodeReply(id, true, null, null, w => w.WriteString("text", text));

        public static byte[] EncodeNamespaceSuccessReply(long id, string namespc)
            => EncodeReply(id, true, null, null, w => w.WriteString("namespace", namespc));

        /// <summary>
        /// The payload callback writes nothing, which matches the parser's rule that a failure
        /// reply carries an empty payload.
        /// </summary>
        public static byte[] EncodeErrorReply(long id, string code, string message)
            => EncodeReply(id, false, code, message, _ => { });

        /// <summary>
        /// The success reply for <c>observe_screen</c>: the game's screen identity and
        /// the popup identity, written as null when there is none.
        /// </summary>
        public static byte[] EncodeObservedStateReply(long id, string screen, string popup)
            => EncodeReply(id, true, null, null, w =>
            {
                w.WriteString("screen", screen);
                // popup is always present. An explicit JSON null means there is no popup, rather
                // than the member being left out.
                if (popup == null) w.WriteNull("popup");
                else w.WriteString("popup", popup);
            });

        /// <summary>
        /// The <c>action_gate_state</c> success reply: one entry per capability, in the
        /// given order, each carrying its name, the gate verdict, and a cause object
        /// when both code and message are present, or an explicit null otherwise.
        /// </summary>
        public static byte[] EncodeActionGateStateReply(
            long id, IEnumerable<(string Capability, bool Enabled, string Code, string Message)> entries)
            => EncodeReply(id, true, null, null, w =>
            {
                w.WritePropertyName("capabilities");
                w.WriteStartArray();
                foreach (var (capability, enabled, code, message) in entries)
                {
                    w.WriteStartObject();
                    w.WriteString("capability", capability);
                    w.WriteBoolean("enabled", enabled);
                    // If either part is missing, the cause is null; a half-filled cause object is
                    // never written.
                    if (code == null || message == null)
                    {
                        w.WriteNull("cause");
                    }
                    else
                    {
                        w.WriteStartObject("cause");
                        w.WriteString("code", code);
                        w.WriteString("message", message);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            });

        /// <summary>
        /// The success reply for open_view carries the target and an int token.
        /// </summary>
        public static byte[] EncodeOpenViewSuccessReply(long id, string target, int token)
            => EncodeReply(id, true, null, null, w =>
            {
                w.WriteString("target", target);
                w.WriteNumber("token", token);
            });

        private static byte[] EncodeRequest(
            long id, string cmd, Action<Utf8JsonWriter> writePayloadMembers)
        {
            using var stream = new MemoryStream();
            // The writer has its own using block so that disposing it flushes its buffered output
            // into the stream before ToArray reads the bytes. Without that, the array could come
            // back short.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                // 'v' is written first and holds the contract version that the parser checks for,
                // followed by the caller's id and the command name.
                writer.WriteNumber("v", 63u);
                writer.WriteNumber("id", id);
                writer.WriteString("cmd", cmd);
                writer.WritePropertyName("payload");
                writer.WriteStartObject();
                // The callback writes only members inside the payload object that is already open;
                // the envelope closes both objects after it returns.
                writePayloadMembers(writer);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            return stream.ToArray();
        }

        private static byte[] EncodeReply(
            long id, bool ok, string errCode, string errMessage,
            Action<Utf8JsonWriter> writePayloadMembers)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                // Replies use the same 'v' as requests, so a reply built here passes the version
                // check in TryParseReply.
                writer.WriteNumber("v", 63u);
                writer.WriteNumber("id", id);
                writer.WriteBoolean("ok", ok);
                // err is null on success and an object with code and message on failure, which are
                // the only two shapes TryParseReply accepts.
                if (ok)
                {
                    writer.WriteNull("err");
                }
                else
                {
                    writer.WriteStartObject("err");
                    writer.WriteString("code", errCode);
                    writer.WriteString("message", errMessage);
                    writer.WriteEndObject();
                }
                writer.WritePropertyName("payload");
                writer.WriteStartObject();
                writePayloadMembers(writer);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            return stream.ToArray();
        }

        // --------------------------------------------------------------- parsing

        /// <summary>
        /// Parses a reply frame and validates it in the contract's order. Returns the
        /// parsed frame, or null with <paramref name="detail"/> (and, for a version
        /// mismatch, <paramref name="versionActual"/>) set when the reply is malformed,
        /// or when it carries a 'v' that is not the integer 63.
        /// A top-level 'v' that is present with another value, or a hello success whose
        /// payload carries a 'contract_version' that is missing or not that integer, is
        /// a distinct mismatch and sets <paramref name="versionActual"/> to the rendered
        /// actual value, so a caller can close the non-retryable mismatch durably
        /// instead of retrying. A success reply may not carry id 0, and its payload must
        /// match the success payload shape for <paramref name="cmd"/>.
        /// </summary>
        public static ReplyFrame TryParseReply(
            ReadOnlySpan<byte> bytes, string cmd, out string detail, out string versionActual)
        {
            // The out parameters get defaults first, so every early return leaves them defined:
            // detail starts empty, and versionActual stays null unless a version check fails.
            detail = "";
            versionActual = null;
            JsonDocument document = null;
            try
            {
                // JsonDocument.Parse takes memory rather than a span, so the bytes are copied into
                // an array first.
                document = JsonDocument.Parse(bytes.ToArray());
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    detail = "reply is not a JSON object";
                    return null;
                }

                // Members are collected into a dictionary so later checks can look them up by
                // name. If a name appears twice, its last occurrence wins.
                var members = new Dictionary<string, JsonElement>();
                foreach (var property in root.EnumerateObject())
                    members[property.Name] = property.Value;

                // The version check runs before every structural check, so a frame with a wrong
                // 'v' is reported as a version mismatch even when other members are missing. An
                // absent 'v' passes this step; RequiredReplyMembers decides whether it is needed.
                if (members.TryGetValue("v", out var vValue) && !IsContractVersion(vValue))
                {
                    versionActual = RenderVersionValue(vValue);
                    detail = $"member 'v' is not the integer {63u}";
                    return null;
                }

                // A hello success must also report the expected contract version in its
                // payload; a mismatch is reported as a version mismatch, not a frame error.
                if (cmd == "hello"
                    && members.TryGetValue("ok", out var helloOk) && helloOk.ValueKind == JsonValueKind.True
                    && members.TryGetValue("payload", out var helloPayload)
                    && helloPayload.ValueKind == JsonValueKind.Object)
                {
                    // Only a hello reply with ok true and an object payload reaches this check. A
                    // failed or malformed hello falls through to the general checks below.
                    var handshakeVersion = ReadPayloadMember(helloPayload, "contract_version");
                    if (!handshakeVersion.HasValue)
                    {
                        // A missing payload version is reported to callers as the word "missing"
                        // in versionActual.
                        versionActual = "missing";
                        detail = "member 'payload.contract_version' is missing";
                        return null;
                    }
                    if (!IsContractVersion(handshakeVersion.Value))
                    {
                        versionActual = RenderVersionValue(handshakeVersion.Value);
                        detail = "member 'payload.contract_version' is not the integer "
                                 + $"{63u}";
                        return null;
                    }
                }

                // After the version checks, every required member must be present, because the
                // code below reads several of them by index without a lookup guard.
                foreach (var required in RequiredReplyMembers)
                    if (!members.ContainsKey(required))
                    {
                        detail = $"missing member '{required}'";
                        return null;
                    }

                // Any top-level member outside these six names rejects the frame. rewardGear is
                // accepted here and validated on its own further down.
                foreach (var name in members.Keys)
                    if (name != "v" && name != "id" && name != "ok" && name != "err"
                        && name != "payload" && name != "rewardGear")
                    {
                        detail = $"unknown member '{name}'";
                        return null;
                    }

                // ParseIdMember returns null for any id outside the range named in the message. An
                // id of 0 passes here and is rejected later only on success replies.
                var id = ParseIdMember(members["id"]);
                if (id == null)
                {
                    detail = "member 'id' is not an integer in the reply range 0..2^53-1";
                    return null;
                }

                var okValue = members["ok"];
                // ok must be a JSON boolean; a string "true" or the number 1 is rejected.
                if (okValue.ValueKind != JsonValueKind.True && okValue.ValueKind != JsonValueKind.False)
                {
                    detail = "member 'ok' has the wrong type (expected boolean)";
                    return null;
                }
                bool ok = okValue.GetBoolean();

                (long accountId, long count)? rewardGear = null;
                // rewardGear is read after ok has been validated, so its check can require a
                // successful reply.
                if (members.TryGetValue("rewardGear", out var rewardGearValue))
                {
                    long? accountId = rewardGearValue.ValueKind == JsonValueKind.Object
                        ? ReadPayloadInteger(rewardGearValue, "accountId") : null;
                    long? count = rewardGearValue.ValueKind == JsonValueKind.Object
                        ? ReadPayloadInteger(rewardGearValue, "count") : null;
                    // Each pattern parses as (not >= 1) or (> bound), so a null from a missing or
                    // non-integer member also fails. For example, {"accountId":5,"count":3} gives
                    // (5, 3), while a count of 0 or 257, a third member, or ok false rejects the
                    // frame.
                    if (!ok || rewardGearValue.ValueKind != JsonValueKind.Object
                        || rewardGearValue.EnumerateObject().Count() != 2
                        || accountId is not >= 1 or > MaxRequestId
                        || count is not >= 1 or > 256)
                    {
                        detail = "member 'rewardGear' requires a successful reply, a positive"
                                 + " accountId and a count in 1..256";
                        return null;
                    }
                    rewardGear = (accountId.Value, count.Value);
                }

                string errCode = null;
                string errMessage = null;
                // err must be null or an object; any other kind, such as a string or a number, is
                // a frame error.
                switch (members["err"].ValueKind)
                {
                    case JsonValueKind.Null:
                        break;
                    case JsonValueKind.Object:
                    {
                        var eMembers = new Dictionary<string, JsonElement>();
                        foreach (var property in members["err"].EnumerateObject())
                            eMembers[property.Name] = property.Value;
                        // Because the dictionary merges duplicate names, counting its keys means
                        // the object must hold code and message and nothing else.
                        if (eMembers.Count != 2
                            || !eMembers.ContainsKey("code") || !eMembers.ContainsKey("message"))
                        {
                            detail = "member 'err' must carry exactly 'code' and 'message'";
                            return null;
                        }
                        if (eMembers["code"].ValueKind != JsonValueKind.String)
                        {
                            detail = "member 'err.code' has the wrong type (expected string)";
                            return null;
                        }
                        if (eMembers["message"].ValueKind != JsonValueKind.String)
                        {
                            detail = "member 'err.message' has the wrong type (expected string)";
                            return null;
                        }
                        errCode = eMembers["code"].GetString();
                        errMessage = eMembers["message"].GetString();
                        // The code is checked against the known set before the message length, so
                        // an unknown code is reported even when the message is also out of range.
                        if (!KnownErrCodes.Contains(errCode))
                        {
                            detail = $"member 'err.code' is not a known error code ({errCode})";
                            return null;
                        }
                        // The message must be non-empty and no longer than
                        // MaxErrMessageCodePoints, as measured by CountCodePoints.
                        int messageCodePoints = CountCodePoints(errMessage);
                        if (messageCodePoints < 1 || messageCodePoints > MaxErrMessageCodePoints)
                        {
                            detail = "string 'err.message' is not within 1..512 code points";
                            return null;
                        }
                        break;
                    }
                    default:
                        detail = "member 'err' has the wrong type (expected null or an error object)";
                        return null;
                }

                // Only the kind of payload is checked here. Its contents are judged below,
                // depending on ok.
                if (members["payload"].ValueKind != JsonValueKind.Object)
                {
                    detail = "member 'payload' has the wrong type (expected object)";
                    return null;
                }

                // Together with the err switch, these branches tie ok to err: success needs err to
                // be null, and failure needs an error object.
                if (ok)
                {
                    // Only success replies are barred from id 0; a failure reply with id 0 passes.
                    if (id == 0)
                    {
                        detail = "success reply may not carry id 0";
                        return null;
                    }
                    if (errCode != null)
                    {
                        detail = "member 'err' must be null on a success reply";
                        return null;
                    }
                }
                else
                {
                    if (errCode == null)
                    {
                        detail = "member 'err' must be an error object on a failure reply";
                        return null;
                    }
                    // A failure reply's payload must be an empty object, the same form
                    // EncodeErrorReply writes.
                    if (HasMembers(members["payload"]))
                    {
                        detail = "member 'payload' must be empty on a failure reply";
                        return null;
                    }
                }

                // The payload is cloned because the document is disposed in the finally block. The
                // clone stays valid after that, while the original element would not.
                var payload = members["payload"].Clone();

                // A success reply's payload must match the payload shape expected for
                // its command; anything else fails the frame.
                if (ok)
                {
                    // The shape check runs last, once the envelope is known to be sound.
                    // ValidateSuccessPayload returns null when the payload fits cmd, and otherwise
                    // a description of the problem.
                    var successProblem = ValidateSuccessPayload(cmd, payload);
                    if (successProblem != null)
                    {
                        detail = "member 'payload' does not match a contract "
                                 + $"v{63u} success payload shape"
                                 + $" for command '{cmd}': {successProblem}";
                        return null;
                    }
                }

                // RewardGear is set only when the member was present and valid; otherwise it stays
                // null.
                return new ReplyFrame(id.Value, ok, errCode, errMessage, payload)
                {
                    RewardGear = rewardGear,
                };
            }
            catch (JsonException)
            {
                // Only malformed JSON ends up here. Well-formed JSON that breaks the contract
                // returns earlier through one of the detail messages above.
                detail = "reply is not valid JSON";
                return null;
            }
            finally
            {
                // document is still null if Parse threw, so the dispose uses the null-conditional
                // operator.
                document?.Dispose();
            }
        }
    }
}
