namespace ZentaTia.Engine;

public sealed partial class EngineChannel : IDisposable
{
    [ThreadStatic] private static AttachAttempt? _attachAttempt;

    private readonly int _pid;
    private readonly RegionView _cmd;
    private readonly RegionView _rsp;
    private readonly ChannelSignal _ready;
    private readonly ChannelSignal _cmdWake;
    private readonly ChannelSignal _rspWake;
    private readonly ChannelSignal _attach;
    private readonly object _gate = new();
    private readonly TimeSpan _replyTimeout;
    // A success reply may not carry id 0, so ids start at 1.
    private long _nextId = 1;
    private long _consumedReply;
    private bool _cmdSlotOccupied;
    private ChannelException? _fault;
    private bool _disposing;
    private bool _sessionClosed;
    // Nothing to release until the ready event has been taken.
    private bool _sessionReleased = true;
    private List<ActionGateEntry>? _actionGate;

    /// <summary>The helper's implementation name from its hello reply.</summary>
    public string HelperImpl { get; private set; } = "";

    /// <summary>
    /// Attaches to the helper inside game process <paramref name="pid"/>: opens the two regions and
    /// four events, takes the one-shot ready event, signals attach and exchanges hello. The
    /// outcome is recorded on the thread's <see cref="AttachAttempt"/> for the same pid.
    /// </summary>
    public static EngineChannel Open(int pid, TimeSpan? readyTimeout = null, TimeSpan? replyTimeout = null)
    {
        var attempt = _attachAttempt is { } current && current.Pid == pid ? current : null;
        try
        {
            var channel = new EngineChannel(pid, replyTimeout ?? DefaultReplyTimeout);
            try
            {
                channel.Handshake(readyTimeout ?? DefaultReadyTimeout);
            }
            catch
            {
                channel.Dispose();
                throw;
            }
            if (attempt != null) attempt.Opened = true;
            return channel;
        }
        catch (ChannelException failure)
        {
            if (attempt != null) attempt.Failure = failure;
            throw;
        }
    }

    private EngineChannel(int pid, TimeSpan replyTimeout)
    {
        _pid = pid;
        _replyTimeout = replyTimeout;
        var opened = new List<IDisposable>();
        try
        {
            _cmd = OpenRegion(ChannelNames.Cmd(pid), 1u, opened);
            _rsp = OpenRegion(ChannelNames.Rsp(pid), 2u, opened);
            _ready = OpenSignal(ChannelNames.Ready(pid), opened);
            _cmdWake = OpenSignal(ChannelNames.CmdWake(pid), opened);
            _rspWake = OpenSignal(ChannelNames.RspWake(pid), opened);
            _attach = OpenSignal(ChannelNames.Attach(pid), opened);
        }
        catch
        {
            foreach (var handle in opened) handle.Dispose();
            throw;
        }
    }

    private RegionView OpenRegion(string name, uint direction, List<IDisposable> opened)
    {
        var view = RegionView.OpenExisting(name, direction)
            ?? throw new ChannelException("CHANNEL_NOT_FOUND", ErrorMessages.ChannelNotFound(name, _pid), true);
        opened.Add(view);
        var header = view.ReadHeader();
        if (header.Magic != RegionView.Magic || header.FrameMax != RegionView.FrameMax ||
            header.RegionSize != RegionView.RegionSize || header.Direction != direction)
            throw new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid,
                $"region {name} has an invalid header (magic 0x{header.Magic:X8}, frame_max {header.FrameMax}, " +
                $"region_size {header.RegionSize}, direction {header.Direction})"), true);
        if (header.ContractVersion != RegionView.ContractVersion)
            throw new ChannelException("VERSION_MISMATCH",
                ErrorMessages.VersionMismatch(RegionView.ContractVersion, header.ContractVersion), true);
        if (header.State == 2u)
            throw new ChannelException("CHANNEL_CLOSED", ErrorMessages.ChannelClosed(_pid,
                $"region {name} reports state 2 (closed) before attach"), true);
        return view;
    }

    private ChannelSignal OpenSignal(string name, List<IDisposable> opened)
    {
        try
        {
            var signal = ChannelSignal.OpenExisting(name);
            opened.Add(signal);
            return signal;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            throw new ChannelException("CHANNEL_NOT_FOUND", ErrorMessages.ChannelNotFound(name, _pid), true);
        }
    }

    private void Handshake(TimeSpan readyTimeout)
    {
        // The ready event is one-shot: the engine that takes it holds the session, and a second
        // engine attaching meanwhile waits out its timeout.
        if (!_ready.WaitOne(readyTimeout))
            throw new ChannelException("HANDSHAKE_TIMEOUT",
                ErrorMessages.HandshakeTimeout(_pid, readyTimeout.TotalSeconds), true);
        _sessionReleased = false;
        _attach.Set();
        // A reply left unread by an earlier session is acknowledged and never read, so the helper
        // may publish again and the first reply awaited is the next seq.
        _consumedReply = _rsp.GetSeq();
        _rsp.PublishAck(_consumedReply);
        var reply = SendCommand("hello", FrameJson.EncodeHelloRequest);
        AssertShape("hello", reply);
        HelperImpl = FrameJson.ReadPayloadString(reply.Payload!.Value, "impl")!;
    }
}
