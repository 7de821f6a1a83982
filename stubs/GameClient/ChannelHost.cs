using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The helper's side of the engine channel, through the Engine's own platform layer: the six
/// objects of <see cref="ChannelNames"/> created under this process's pid, the one-shot ready
/// event, and one request answered at a time. The request is copied out and acknowledged before
/// its reply is published, and each reply waits until the engine has acknowledged the last one.
/// </summary>
public sealed class ChannelHost : IDisposable
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);

    private readonly int _pid = Environment.ProcessId;
    private readonly RegionView _cmd;
    private readonly RegionView _rsp;
    private readonly ChannelSignal _ready;
    private readonly ChannelSignal _cmdWake;
    private readonly ChannelSignal _rspWake;
    private readonly ChannelSignal _attach;

    public ChannelHost()
    {
        _cmd = RegionView.Create(ChannelNames.Cmd(_pid), 1u);
        _rsp = RegionView.Create(ChannelNames.Rsp(_pid), 2u);
        _cmdWake = ChannelSignal.Create(ChannelNames.CmdWake(_pid));
        _rspWake = ChannelSignal.Create(ChannelNames.RspWake(_pid));
        _attach = ChannelSignal.Create(ChannelNames.Attach(_pid));
        // Created last: an engine that finds ready finds the rest.
        _ready = ChannelSignal.Create(ChannelNames.Ready(_pid));
    }

    /// <summary>Lets the next engine attach.</summary>
    public void Arm() => _ready.Set();

    public void Serve(CommandTable commands, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            _cmdWake.WaitOne(Poll);
            var seq = _cmd.GetSeq();
            if (seq == _cmd.GetAck()) continue;
            var length = (uint)_cmd.ReadLengthAtomic();
            var frame = length is >= 1 and <= RegionView.FrameMax ? _cmd.ReadFrame(length) : [];
            var requestId = _cmd.ReadLastRequestId();
            _cmd.PublishAck(seq);
            var (cmd, reply) = commands.Answer(frame, requestId);
            while (_rsp.GetAck() != _rsp.GetSeq())
            {
                if (stop.IsCancellationRequested) return;
                Thread.Sleep(1);
            }
            _rsp.WriteLastRequestId(requestId);
            _rsp.WriteFrameSlot(reply);
            _rsp.PublishSeq(_rsp.GetSeq() + 1);
            _rspWake.Set();
            // The session is over; the next engine may take ready.
            if (cmd == "release_session") Arm();
        }
    }

    public void Dispose()
    {
        _cmd.State = 2u;
        _rsp.State = 2u;
        foreach (var handle in new IDisposable[] { _cmd, _rsp, _ready, _cmdWake, _rspWake, _attach })
            handle.Dispose();
        ChannelObjects.Remove(_pid);
    }
}
