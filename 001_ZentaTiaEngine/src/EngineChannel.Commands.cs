/*
 * Carries typed commands to a bridge process over two memory-mapped regions, one per direction,
 * and named events, checking each argument locally before sending and each reply against its
 * request before building a result. Every command method goes through SendCommand, which calls
 * SendRequest: under the _gate lock it writes the frame into the cmd region, publishes the next
 * seq and signals the bridge, then AwaitReply polls the rsp region, acknowledges each frame it
 * reads, parses it and matches its id. Failures pass through FailChannel, which records the first
 * one in _fault so that FailureGuard rethrows it on later sends. Dispose sends release_session
 * only when both regions are balanced and no closing fault is recorded, then disposes every
 * handle.
 */
using System.IO.MemoryMappedFiles;
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// The engine channel: the adapter between the view layers and the bridge.
/// Owns the Win32 named events (ready, cmd wake, rsp wake, attach) and one
/// memory-mapped region per direction.
///
/// <para>Sends are serialized by a lock, and a send publishes seq only once
/// its predecessor's turn has been passed through ack.</para>
/// </summary>
public sealed partial class EngineChannel : IDisposable
{
    /// <summary>
    /// The attach in progress on the current thread. While alive it is the
    /// thread's current attempt; disposing it restores the previous one.
    /// </summary>
    internal sealed class AttachAttempt : IDisposable
    {
        /// <summary>
        /// Process id this attempt targets; AwaitReply credits a reward window to the attempt only
        /// when this equals the channel's own _pid.
        /// </summary>
        internal readonly int Pid;
        internal bool Opened;
        internal ChannelException? Failure;
        /// <summary>
        /// The identity instance whose generated-gear windows this attempt counts, captured
        /// when the attempt is prepared for a <em>new</em> identity load (the
        /// <see cref="Engine.IEngineChannel.ConnectAsync(int)"/> path). A fresh channel object
        /// per render means a window elapsed under an earlier render of the same identity is
        /// never counted into the new instance's <c>count.gear_generated</c> floor; attaching
        /// to an already-loaded identity (the
        /// <see cref="Engine.IEngineChannel.ConnectAttachedAsync()"/> path) leaves this
        /// <c>0</c>, exactly as before.
        /// </summary>
        internal long RewardAccountId { get; init; }
        /// <summary>
        /// Sum of every reward-increase window the bridge reported while this attempt was the
        /// live channel (see <see cref="AwaitReply"/>): the generated-gear delta under the
        /// configured collection route whose open this drove. Folded back into the channel the
        /// caller receives, so the open path reads the real delta off that channel rather than
        /// the channel's own (all-zero) baseline.
        /// </summary>
        internal long RewardGearCount { get; set; }

        /// <summary>
        /// Field initializers run before the constructor body, so this captures whatever attempt
        /// was current before the constructor makes this one current, chaining nested attempts into
        /// a stack.
        /// </summary>
        private readonly AttachAttempt? _previous = EngineChannel._attachAttempt;

        internal AttachAttempt(int pid)
        {
            Pid = pid;
            // From here on, any channel's AwaitReply sees this attempt as the current one until
            // Dispose puts back _previous.
            EngineChannel._attachAttempt = this;
        }

        /// <summary>
        /// Restores the attempt captured at construction, so nested attempts unwind correctly only
        /// when disposed in reverse order of creation.
        /// </summary>
        public void Dispose() => EngineChannel._attachAttempt = _previous;
    }

    /// <summary>
    /// Fallback timeouts; AwaitReply uses the instance's _replyTimeout as the one deadline for each
    /// request, with waits shortened as time passes.
    /// </summary>
    private static readonly TimeSpan DefaultReadyTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DefaultReplyTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns the list stored by the most recent ActionGateState call, so it stays stale until
    /// that command is sent again.
    /// </summary>
    public IReadOnlyList<ActionGateEntry>? ActionGate => _actionGate;

    public QuestClaimAll.Result QuestClaimAllStep(string step, string section)
    {
        // Rejects bad arguments locally before anything is sent: ("claim", "weekly") passes, but
        // ("open", "weekly") fails because the menu steps open, inspect-menu and close are only
        // allowed for the daily section.
        if ((step is not ("inspect" or "claim" or "open" or "inspect-menu" or "close")) ||
            section is not ("daily" or "weekly" or "monthly" or "advanced") ||
            ((step is "open" or "inspect-menu" or "close") && section != "daily"))
            throw LocalPayloadInvalid("quest_claim_all", "step or section is unsupported");
        var reply = SendCommand("quest_claim_all",
            id => FrameJson.EncodeQuestClaimAllRequest(id, step, section));
        AssertShape("quest_claim_all", reply);
        var payload = reply.Payload!.Value;
        // The reply must echo the command, step and section; a reply carrying a different step is
        // treated as a broken contract and faults the channel instead of being returned.
        if (FrameJson.ReadPayloadString(payload, "command") != "quest_claim_all" ||
            FrameJson.ReadPayloadString(payload, "step") != step ||
            FrameJson.ReadPayloadString(payload, "section") != section)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "quest_claim_all reply differs from the requested step or section"), true));
        // The null-forgiving read assumes AssertShape has already required the member; the checked
        // cast throws OverflowException if the value does not fit an int.
        var remaining = checked((int)FrameJson.ReadPayloadInteger(payload, "remaining")!.Value);
        // Menu steps report at most one outstanding item, so a menu reply with remaining 2 faults
        // the channel while a non-menu step accepts any count.
        if ((step is "open" or "inspect-menu" or "close") && remaining > 1)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "quest_claim_all menu reply remaining is not a boolean count"), true));
        return new(step, section, remaining);
    }

    public SummonChampions.Result SummonChampionsStep(string step, int questId = 0,
        int expectedProgress = 0, bool reserve = false)
    {
        // questId must be non-negative and expectedProgress within 0..3; every step but inspect
        // also needs a real quest and progress below 3, so ("summon", 12, 3) is rejected while
        // ("inspect", 0, 3) is sent.
        if ((step is not ("inspect" or "switch-location" or "summon")) ||
            questId < 0 || expectedProgress is < 0 or > 3 || (step != "inspect" &&
                (questId == 0 || expectedProgress == 3)))
            throw LocalPayloadInvalid("summon_champions", "step, questId or expectedProgress is outside its allowed range");
        var reply = SendCommand("summon_champions",
            id => FrameJson.EncodeSummonChampionsRequest(id, step, questId,
                expectedProgress, reserve));
        AssertShape("summon_champions", reply);
        var payload = reply.Payload!.Value;
        // The quest echo is only checked when the caller named a quest; an inspect with questId 0
        // accepts whatever quest the bridge reports and returns it as resultQuest.
        if (FrameJson.ReadPayloadString(payload, "step") != step ||
            (questId != 0 && FrameJson.ReadPayloadInteger(payload, "questId") != questId)) {
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "summon_champions reply differs from the requested step or quest"), true));
        }
        // Each member is read with a null-forgiving access, relying on AssertShape; each integer
        // goes through a checked cast, so a value beyond int range throws OverflowException rather
        // than wrapping.
        var state = FrameJson.ReadPayloadString(payload, "state")!;
        var resultQuest = checked((int)FrameJson.ReadPayloadInteger(payload, "questId")!.Value);
        var collected = checked((int)FrameJson.ReadPayloadInteger(payload, "countCollected")!.Value);
        var required = checked((int)FrameJson.ReadPayloadInteger(payload, "countRequired")!.Value);
        var shardCount = checked((int)FrameJson.ReadPayloadInteger(payload, "shardCount")!.Value);
        var collectionCount = checked((int)FrameJson.ReadPayloadInteger(payload, "collectionCount")!.Value);
        var collectionCapacity = checked((int)FrameJson.ReadPayloadInteger(payload, "collectionCapacity")!.Value);
        var reserveCount = checked((int)FrameJson.ReadPayloadInteger(payload, "reserveCount")!.Value);
        var reserveCapacity = checked((int)FrameJson.ReadPayloadInteger(payload, "reserveCapacity")!.Value);
        var summonToReserve = FrameJson.ReadPayloadBoolean(payload, "summonToReserve")!.Value;
        return new(state, resultQuest, collected, required, shardCount,
            collectionCount, collectionCapacity, reserveCount, reserveCapacity,
            summonToReserve);
    }

    /// <summary>Navigates to the hall screen. The reply's success IS the CONFIRMED
    /// evidence (hall observed at the target); collection navigation is a
    /// separate command and will carry its own shape checks.</summary>
    public ObservedState TravelHome() =>
        ReadObservedState("travel_home", SendCommand("travel_home", FrameJson.EncodeTravelHomeRequest));

    public EngineChannel.ObservedState ActivateElement(ActionElement element)
    {
        // A null element is refused locally as PAYLOAD_INVALID, which does not close the channel.
        if (element == null)
        {
            throw LocalPayloadInvalid("activate_element", "element is absent");
        }
        // Class and name must hold 1 to 128 code points; namespace passes minimum 0, so it may be
        // null or empty.
        ValidateName("activate_element", "class", element.Class, 1);
        ValidateName("activate_element", "name", element.Name, 1);
        ValidateName("activate_element", "namespace", element.Namespc, 0);
        // The encoder receives the id that SendRequest assigns under its lock, so it is only known
        // once the send has started.
        var reply = SendCommand("activate_element", (long id) => FrameJson.EncodeActivateElementRequest(id, element));
        return ReadObservedState("activate_element", reply);
    }

    public IReadOnlyList<ActionGateEntry> ActionGateState()
    {
        var reply = SendCommand("action_gate_state", FrameJson.EncodeActionGateStateRequest);
        AssertShape("action_gate_state", reply);
        // Starts as a default JsonElement; when payload members repeat, the last "capabilities"
        // member wins because each match overwrites the previous one, and the loop below relies on
        // AssertShape having required the member.
        JsonElement capabilitiesElement = default;
        foreach (var member in reply.Payload!.Value.EnumerateObject())
        {
            if (member.Name == "capabilities")
            {
                var outer = member.Value;
                capabilitiesElement = outer;
            }
        }
        var items = new List<ActionGateEntry>();
        foreach (var item in capabilitiesElement.EnumerateArray())
        {
            var cause = FrameJson.ReadPayloadObject(item, "cause");
            // A missing capability name becomes the empty string, enabled counts only when it
            // reads exactly true, and code and message stay null when the entry carries no cause
            // object.
            items.Add(new(FrameJson.ReadPayloadString(item, "capability") ?? "",
                FrameJson.ReadPayloadBoolean(item, "enabled") == true,
                cause == null ? null : FrameJson.ReadPayloadString(cause.Value, "code"),
                cause == null ? null : FrameJson.ReadPayloadString(cause.Value, "message")));
        }
        // Stores the fresh list so the ActionGate property returns it until the next call.
        _actionGate = items;
        return items;
    }

    public OpenViewDispatchReceipt OpenView(string target)
    {
        ValidateName("open_view", "target", target, 1);
        // Only ClassicArenaTarget is sent; any other name fails locally with a non-closing
        // NAV_TARGET_UNSUPPORTED before a request id is spent.
        if (target != ClassicArenaTarget)
            throw new ChannelException("NAV_TARGET_UNSUPPORTED",
                ErrorMessages.NavigationTargetUnsupported(target), false);
        var reply = SendCommand("open_view", id => FrameJson.EncodeOpenViewRequest(id, target));
        AssertShape("open_view", reply);
        var payload = reply.Payload!.Value;
        var back = FrameJson.ReadPayloadString(payload, "target") ?? "";
        // A reply naming a different target faults the channel, since the dispatch token would
        // then belong to another view.
        if (back != target)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "open_view reply target differs from the request"), true));
        var tokenElement = FrameJson.ReadPayloadMember(payload, "token");
        // The token must be a JSON number that fits Int32, so 3000000000 or 1.5 both fault the
        // channel instead of being truncated.
        if (tokenElement is not { ValueKind: JsonValueKind.Number } token ||
            !token.TryGetInt32(out var dispatchToken))
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "open_view reply token is not a signed 32-bit integer"), true));
        return new(back, dispatchToken);
    }

    public QuestClaimReceipt QuestClaim(int questId)
    {
        // Zero and negative ids are refused locally; the upper bound is int's own maximum, so no
        // further check is needed.
        if (questId < 1)
            throw LocalPayloadInvalid("quest_claim", $"member 'questId' must be an integer in 1..2147483647 (got {questId})");

        var reply = SendCommand("quest_claim", id => FrameJson.EncodeQuestClaimRequest(id, questId));
        AssertShape("quest_claim", reply);
        var questIdElement = FrameJson.ReadPayloadMember(reply.Payload!.Value, "questId");
        // The reply's questId must be a JSON number that fits Int32 and must equal the request;
        // either failure faults the channel.
        if (questIdElement is not { ValueKind: JsonValueKind.Number } questIdNumber ||
            !questIdNumber.TryGetInt32(out var resultQuestId))
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "quest_claim reply questId is not an integer"), true));
        if (resultQuestId != questId)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                "quest_claim reply questId differs from the request"), true));
        return new(resultQuestId);
    }

    /// <summary>
    /// Follows the same steps as QuestClaim: local id check, send, shape check, then an exact echo
    /// of the quest id.
    /// </summary>
    public EngineChannel.QuestPreflightReceipt QuestPreflight(int questId)
    {
        if (questId < 1)
        {
            throw LocalPayloadInvalid("quest_preflight", $"member 'questId' must be an integer in 1..2147483647 (got {questId})");
        }
        var reply = SendCommand("quest_preflight", (long id) => FrameJson.EncodeQuestPreflightRequest(id, questId));
        AssertShape("quest_preflight", reply);
        var questIdElement = FrameJson.ReadPayloadMember(reply.Payload!.Value, "questId");
        if (questIdElement is not { ValueKind: JsonValueKind.Number } questIdNumber ||
            !questIdNumber.TryGetInt32(out var resultQuestId))
        {
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "quest_preflight reply questId is not an integer"), true));
        }
        if (resultQuestId != questId)
        {
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "quest_preflight reply questId differs from the request"), true));
        }
        return new(resultQuestId);
    }

    private EngineChannel.ObservedState ReadObservedState(string cmd, ReplyFrame reply)
    {
        AssertShape(cmd, reply);
        // A missing screen reads as the empty string, while a missing popup stays null.
        return new(FrameJson.ReadPayloadString(reply.Payload!.Value, "screen") ?? "",
                   FrameJson.ReadPayloadString(reply.Payload!.Value, "popup"));
    }

    /// <summary>Re-checks a successful reply's payload against its command's
    /// declared shape. A mismatch here means the engine broke its own
    /// contract, so the channel faults.</summary>
    private void AssertShape(string cmd, ReplyFrame reply)
    {
        // A non-null result from ValidateSuccessPayload means the payload broke the shape; it
        // faults the channel as a closing CHANNEL_FAULT.
        if (FrameJson.ValidateSuccessPayload(cmd, reply.Payload!.Value) != null)
            throw FailChannel(new ChannelException("CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, cmd + " reply payload does not match its shape"), true));
    }

    /// <summary>
    /// Reads an integer member from the reply payload; a missing or non-integer member faults the
    /// channel, and when minimal is 1 a value of 0 also faults it, with zeroDetail replacing the
    /// default text.
    /// </summary>
    private long ReadReplyInteger(ReplyFrame reply, string member, int minimal,
                                  string? zeroDetail = null)
    {
        var value = FrameJson.ReadPayloadInteger(reply.Payload!.Value, member);
        if (value == null)
            throw FailChannel(new ChannelException("CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, member + " is not a JSON integer"), true));
        if (minimal == 1 && value == 0)
            throw FailChannel(new ChannelException("CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid,
                    zeroDetail ?? member + " is 0 but the shape requires a non-zero value"), true));
        return value.Value;
    }

    /// <summary>
    /// Null passes only when minimum is 0; otherwise the length is measured with
    /// FrameJson.CountCodePoints and must lie within minimum..128, so with minimum 1 the empty
    /// string fails.
    /// </summary>
    private static void ValidateName(string cmd, string member, string? value, int minimum = 1)
    {
        if (value == null)
        {
            if (minimum == 0)
            {
                return;
            }
            throw LocalPayloadInvalid(cmd, "string '" + member + "' is absent");
        }
        int chars = FrameJson.CountCodePoints(value);
        if (chars < minimum)
        {
            throw LocalPayloadInvalid(cmd, $"string '{member}' is shorter than the minimum of {minimum} code points");
        }
        // The upper bound is fixed at 128 whatever minimum the caller passed.
        if (chars > 128)
        {
            throw LocalPayloadInvalid(cmd, $"string '{member}' exceeds the maximum of {128} code points");
        }
    }

    /// <summary>
    /// Checks one element of a resolution list: it must be non-null, of kind Class, Field or
    /// Method, and have a class and a name of 1..128 code points each.
    /// </summary>
    private static void ValidateElement(string cmd, int index, ResolutionElement element)
    {
        if (element == null)
        {
            throw LocalPayloadInvalid(cmd, $"element {index} is null");
        }
        var kind = element.Kind;
        if (kind != ResolutionKind.Class && kind != ResolutionKind.Field && kind != ResolutionKind.Method)
        {
            throw LocalPayloadInvalid(cmd, $"element {index} kind is not one of 'class', 'field', 'method'");
        }
        ValidateName(cmd, "class", element.Class, 1);
        ValidateName(cmd, "name", element.Name, 1);
        if (kind == ResolutionKind.Class)
        {
            // The member is present and the empty string is the global
            // namespace; absence is spelled null.
            ValidateName(cmd, "namespace", element.Namespc ?? "", 0);
            if (element.Namespc == null)
            {
                throw LocalPayloadInvalid(cmd, "a class element requires the 'namespace' member (the empty string is the global namespace)");
            }
        }
        else
        {
            // For field and method elements the namespace member is optional and may be null.
            ValidateName(cmd, "namespace", element.Namespc, 0);
        }
    }

    /// <summary>A local payload problem: maps to PAYLOAD_INVALID (non-fatal, connects).</summary>
    private static ChannelException LocalPayloadInvalid(string cmd, string reason) =>
        new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, reason), false);

    /// <summary>
    /// Sends a command and waits for its result. A failed reply becomes a
    /// ChannelException; a version or action-profile mismatch also faults the channel.
    /// </summary>
    private ReplyFrame SendCommand(string cmd, Func<long, byte[]> encodeFrame,
        bool allowWhenFaulted = false, bool retryable = true)
    {
        // An ok reply returns as is; only error replies go on to the mapping below.
        var reply = SendRequest(cmd, encodeFrame, allowWhenFaulted);
        if (reply.Ok) return reply;
        // These two codes mean the two sides disagree on the contract, so they fault and close the
        // channel and every later send fails in FailureGuard; any other error code stays
        // non-closing and carries the caller's retryable flag.
        if (reply.ErrCode is "VERSION_MISMATCH" or "ACTION_PROFILE_MISMATCH")
            throw FailChannel(new ChannelException(reply.ErrCode, reply.ErrMessage!, true) {
                RequestId = reply.Id
            });
        throw new ChannelException(reply.ErrCode!, reply.ErrMessage!, false, retryable: retryable) { RequestId = reply.Id };
    }

    private ReplyFrame SendRequest(string cmd, Func<long, byte[]> encodeFrame,
        bool allowWhenFaulted = false)
    {
        // The lock serializes whole request/reply turns, so only one request is ever in the cmd
        // slot.
        lock (_gate)
        {
            // Once a fault is recorded every send rethrows it, unless the caller passes
            // allowWhenFaulted.
            if (!allowWhenFaulted) FailureGuard();
            // The id is taken before any check, so ids are never reused even when the send then
            // fails.
            var id = _nextId++;
            // Ids past FrameJson.MaxRequestId fault the channel for good, at the limit the message
            // names.
            if (id > FrameJson.MaxRequestId)
                throw FailChannel(new ChannelException("INTERNAL", ErrorMessages.Internal(cmd,
                    "the engine cannot exceed request id 9007199254740991"), true));
            var frame = encodeFrame(id);
            // The encoded frame must fit the slot: 1..65536 bytes, the same frame_max the header
            // check below expects.
            if (frame.Length < 1 || frame.Length > 65536)
                throw FailChannel(new ChannelException("INTERNAL", ErrorMessages.Internal(cmd,
                    $"frame length {frame.Length} out of range 1..65536"), true));

            var cmdState = _cmd.State;
            // State 2 in the cmd region header means the bridge has closed it, so nothing is
            // written.
            if (cmdState == 2u)
                throw FailChannel(new ChannelException("CHANNEL_CLOSED", ErrorMessages.ChannelClosed(_pid,
                    $"cmd region reports state 2 (closed) before request {id} ({cmd})"), true));

            // Turn taking: the previous request must already be acknowledged, e.g. seq 7 with ack
            // 7 lets this send publish 8, while seq 8 with ack 7 faults.
            var seq = _cmd.GetSeq();
            var ack = _cmd.GetAck();
            if (seq != ack)
                throw FailChannel(new ChannelException("INTERNAL", ErrorMessages.Internal(cmd,
                    $"turn taking is broken: cmd region seq {seq} does not equal ack {ack}"), true));

            // The id and frame are written before the seq is published, so the bridge never sees a
            // new seq with a half-written slot.
            _cmd.WriteLastRequestId(id);
            _cmdSlotOccupied = true;
            _cmd.WriteFrameSlot(frame);
            _cmd.PublishSeq(seq + 1);
            // Wakes the bridge only after seq is published.
            _cmdWake.Set();
            try
            {
                return AwaitReply(cmd, id);
            }
            finally
            {
                // Recomputed even when AwaitReply throws; if the bridge never acknowledged, as
                // after a timeout, the slot stays marked as occupied.
                _cmdSlotOccupied = _cmd.GetSeq() != _cmd.GetAck();
            }
        }
    }

    private ReplyFrame AwaitReply(string cmd, long id)
    {
        // The deadline is fixed once per request, so stale replies and spurious wakes shorten the
        // remaining wait rather than restarting it.
        var deadline = DateTime.UtcNow + _replyTimeout;
        while (true)
        {
            var remaining = deadline - DateTime.UtcNow;
            // A timeout is recorded as the fault but does not close the session.
            if (remaining <= TimeSpan.Zero)
                throw FailChannel(new ChannelException("REPLY_TIMEOUT",
                    ErrorMessages.ReplyTimeout(id, cmd, _replyTimeout.TotalSeconds), false));

            // The wait's result is ignored; state and seq are read either way, so a timed-out wait
            // loops back to the deadline check.
            _rspWake.WaitOne(remaining);
            var state = _rsp.State;
            var seq = _rsp.GetSeq();

            // No new reply yet: a closed region faults, otherwise the loop waits again.
            if (seq == _consumedReply)
            {
                if (state == 2u)
                    throw FailChannel(new ChannelException("CHANNEL_CLOSED", ErrorMessages.ChannelClosed(_pid,
                        $"reply region reports state 2 (closed) while waiting for request {id} ({cmd})"), true));
                continue;
            }
            // The reply seq must be exactly one past the last consumed one; going from 4 to 6
            // means one message was skipped and closes the channel.
            if (seq != _consumedReply + 1)
                throw FailChannel(new ChannelException("CHANNEL_CLOSED", ErrorMessages.ChannelClosed(_pid,
                    $"reply region seq advanced from {_consumedReply} to {seq}, skipping {seq - _consumedReply - 1} published message(s)"), true));

            // The unsigned cast means a negative length lands above 65536 and fails the range
            // check below.
            var length = (uint)_rsp.ReadLengthAtomic();
            if (length < 1 || length > 65536)
            {
                _rsp.PublishAck(seq); // acknowledged so the engine can send again
                // Recording the consumed seq keeps the next comparison consistent even though this
                // reply is thrown away.
                _consumedReply = seq;
                throw FailChannel(new ChannelException("CHANNEL_FAULT",
                    ErrorMessages.ChannelFault(_pid, $"reply length {length} out of range 1..65536"), true));
            }
            // The frame is copied before the ack, since the ack lets the bridge overwrite the
            // slot.
            var bytes = _rsp.ReadFrame(length);
            _rsp.PublishAck(seq);
            _consumedReply = seq;

            // A non-null observedContract means the frame carried a different contract version
            // from 63 and becomes VERSION_MISMATCH; any other parse failure is a malformed reply.
            var reply = FrameJson.TryParseReply(bytes, cmd, out var reason, out var observedContract);
            if (reply == null)
            {
                if (observedContract != null)
                    throw FailChannel(new ChannelException("VERSION_MISMATCH",
                        ErrorMessages.VersionMismatch(63L, observedContract), true));
                throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, $"reply {id} malformed: {reason}"), true));
            }
            // A reply with id 0 is not tied to any request and faults the channel.
            if (reply.Id == 0)
            {
                throw FailChannel(new ChannelException("CHANNEL_FAULT",
                    ErrorMessages.ChannelFault(_pid, $"reply id 0 ({(reply.Ok ? "ok true" : reply.ErrCode)}) on request {id} ({cmd})"), true));
            }
            // A reply for another id, such as a late one for an earlier request, is consumed and
            // skipped while the wait goes on under the same deadline.
            if (reply.Id != id)
                continue;
            // A reward window the bridge reported on this reply is counted for the
            // attach attempt of this process and account.
            if (reply.RewardGear is { } reward && _attachAttempt is { } pinned &&
                pinned.Pid == _pid && pinned.RewardAccountId == reward.Item1)
                    pinned.RewardGearCount += reward.Item2;
            // The reward credit above needs a current attempt for this process whose account
            // matches: an attempt with account 5 and a reply carrying (5, 3) raises
            // RewardGearCount by 3, while (6, 3) is ignored.
            return reply;
        }
    }

    private ChannelException FailChannel(ChannelException exception)
    {
        // Only the first fault is kept; later ones are returned for throwing but do not replace
        // it.
        if (_fault == null) _fault = exception;
        // A closing fault marks the session closed, which stops ReleaseSessionIfPossible from
        // trying release_session.
        if (exception.ClosesChannel) _sessionClosed = true;
        return exception;
    }

    private void FailureGuard()
    {
        if (_fault == null) return;
        // Rethrows the same stored exception object on every later send.
        throw _fault;
    }

    private void ReleaseSessionIfPossible()
    {
        // Release is only tried when nothing is in flight in either direction, the session is
        // neither released nor closed, and no closing fault is recorded.
        if (_sessionReleased || _sessionClosed ||
            _cmd.GetSeq() != _cmd.GetAck() ||
            _rsp.GetSeq() != _consumedReply ||
            _fault is { ClosesChannel: true }) return;
        try
        {
            // Set before sending, so a failed release is never retried.
            _sessionReleased = true;
            // allowWhenFaulted is true whenever a fault exists, which here can only be a
            // non-closing one, so FailureGuard does not block the release.
            SendCommand("release_session", FrameJson.EncodeReleaseSessionRequest,
                _fault != null);
        }
        catch (Exception)
        {
            // Releasing the session is best effort; disposal goes on.
        }
    }

    public void Dispose()
    {
        // Holding _gate keeps disposal from overlapping a send, and _disposing makes repeated
        // calls no-ops.
        lock (_gate)
        {
            if (_disposing) return;
            _disposing = true;
            // The release needs the regions and events, so it runs before DisposeHandles.
            ReleaseSessionIfPossible();
            DisposeHandles();
        }
        GC.SuppressFinalize(this);
    }

    private void DisposeHandles()
    {
        _cmd.Dispose();
        _rsp.Dispose();
        _ready.Dispose();
        _cmdWake.Dispose();
        _rspWake.Dispose();
        _attach.Dispose();
    }

    /// <summary>
    /// Reports, for the <c>{pid}</c>-scoped kernel objects, whether each of the two
    /// channel regions (with its header checked) and each of the four named events
    /// can still be opened, closing each again.
    /// </summary>
    public static IReadOnlyList<string> CleanupStaleChannelObjects(int pid)
    {
        // Opens each object only to report on it and closes the handle again, giving one line per
        // region and per event.
        var lines = new List<string>();
        // Direction 1 opens the command region and 2 the reply region, matching how
        // RegionView.OpenExisting is called.
        foreach (var (name, direction) in new[] { (ChannelNames.Cmd(pid), 1u),
                                                  (ChannelNames.Rsp(pid), 2u) })
        {
            RegionView? view = null;
            try
            {
                view = RegionView.OpenExisting(name, direction);
                // A null view means the region does not exist.
                if (view == null) { lines.Add($"{name}: not found (already gone)"); continue; }
                var header = view.ReadHeader();
                var problems = new List<string>();
                // The header must carry the expected magic, contract version 63, a frame_max of
                // 65536 and a region_size of 1048576; every mismatch is listed rather than
                // stopping at the first.
                if (header.Magic != 826491476u)
                    problems.Add($"magic 0x{header.Magic:X8}");
                if (header.ContractVersion != 63u)
                    problems.Add($"contract_version {header.ContractVersion}");
                if (header.FrameMax != 65536u)
                    problems.Add($"frame_max {header.FrameMax}");
                if (header.RegionSize != 1048576u)
                    problems.Add($"region_size {header.RegionSize}");
                lines.Add(problems.Count == 0
                    ? $"{name}: opened and header-checked (state {header.State})"
                    : $"{name}: opened but header invalid ({string.Join(", ", problems)})");
            }
            finally
            {
                view?.Dispose();
            }
        }
        // Only WaitHandleCannotBeOpenedException counts as absent; any other exception from
        // opening an event leaves the method.
        foreach (var name in new[] { ChannelNames.Ready(pid), ChannelNames.CmdWake(pid),
                                     ChannelNames.RspWake(pid), ChannelNames.Attach(pid) })
        {
            ChannelSignal? handle = null;
            try
            {
                handle = ChannelSignal.OpenExisting(name);
                lines.Add($"{name}: opened and closed");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                lines.Add($"{name}: not found (already gone)");
            }
            finally
            {
                handle?.Dispose();
            }
        }
        return lines;
    }

    internal static int[] ReadIntArray(JsonElement obj, string name)
    {
        // GetProperty throws KeyNotFoundException when the member is missing, and GetInt32 throws
        // FormatException for an element that does not fit an int.
        var array = obj.GetProperty(name);
        var result = new int[array.GetArrayLength()];
        int i = 0;
        foreach (var element in array.EnumerateArray())
            result[i++] = element.GetInt32();
        return result;
    }

    public sealed record ClassMembers(long Count, bool Truncated,
        IReadOnlyList<ClassMember> Members);

    public sealed partial record ClassMember(string Kind, string Name, long Number);
}
