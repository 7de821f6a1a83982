using System.Text.Json;
using Xunit;
using ZentaTia.Engine;

namespace ZentaTia.Tests;

/// <summary>
/// The engine channel against a fake helper thread that creates the channel objects through the
/// platform layer and answers each command with the frames a test gives.
/// </summary>
public sealed class EngineChannelTests
{
    /// <summary>Pids far above any real one, one per test, so the objects never collide.</summary>
    private static int _nextPid = 3_900_000 + Environment.ProcessId % 1000 * 100;

    private sealed class FakeHelper : IDisposable
    {
        public readonly int Pid = Interlocked.Increment(ref _nextPid);
        private readonly RegionView _cmd, _rsp;
        private readonly ChannelSignal _ready, _cmdWake, _rspWake, _attach;
        private readonly Thread _thread;
        private volatile bool _stop;

        /// <summary><paramref name="answer"/> gets each command and its id, and replies through
        /// <see cref="Reply"/>.</summary>
        public FakeHelper(Action<FakeHelper, string, long> answer)
        {
            _cmd = RegionView.Create(ChannelNames.Cmd(Pid), 1u);
            _rsp = RegionView.Create(ChannelNames.Rsp(Pid), 2u);
            _ready = ChannelSignal.Create(ChannelNames.Ready(Pid));
            _cmdWake = ChannelSignal.Create(ChannelNames.CmdWake(Pid));
            _rspWake = ChannelSignal.Create(ChannelNames.RspWake(Pid));
            _attach = ChannelSignal.Create(ChannelNames.Attach(Pid));
            _ready.Set();
            _thread = new Thread(() =>
            {
                while (!_stop)
                {
                    _cmdWake.WaitOne(TimeSpan.FromMilliseconds(20));
                    var seq = _cmd.GetSeq();
                    if (seq == _cmd.GetAck()) continue;
                    var frame = _cmd.ReadFrame((uint)_cmd.ReadLengthAtomic());
                    _cmd.PublishAck(seq);
                    var request = JsonDocument.Parse(frame).RootElement;
                    answer(this, request.GetProperty("cmd").GetString()!, request.GetProperty("id").GetInt64());
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>Publishes a reply once the engine has read the previous one; a step above 1
        /// skips seq numbers.</summary>
        public void Reply(byte[] frame, long step = 1)
        {
            while (_rsp.GetAck() != _rsp.GetSeq() && !_stop) Thread.Sleep(1);
            _rsp.WriteFrameSlot(frame);
            _rsp.PublishSeq(_rsp.GetSeq() + step);
            _rspWake.Set();
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
            foreach (var handle in new IDisposable[] { _cmd, _rsp, _ready, _cmdWake, _rspWake, _attach })
                handle.Dispose();
            ChannelObjects.Remove(Pid);
        }
    }

    private static void Hello(FakeHelper helper, long id) =>
        helper.Reply(FrameJson.EncodeHelloSuccessReply(id, 63, "fake-helper"));

    [Fact]
    public void LateReplyForAnEarlierIdIsDropped()
    {
        using var helper = new FakeHelper((h, cmd, id) =>
        {
            if (cmd == "hello") { Hello(h, id); return; }
            // A late answer to the hello (id 1) comes first; the ping's own reply follows.
            h.Reply(FrameJson.EncodeEmptySuccessReply(id - 1));
            h.Reply(FrameJson.EncodeEmptySuccessReply(id));
        });
        using var channel = EngineChannel.Open(helper.Pid);
        Assert.Equal("fake-helper", channel.HelperImpl);
        channel.Ping();
        channel.Ping();
    }

    [Fact]
    public void SkippedSeqClosesTheChannel()
    {
        using var helper = new FakeHelper((h, cmd, id) =>
        {
            if (cmd == "hello") Hello(h, id);
            else h.Reply(FrameJson.EncodeEmptySuccessReply(id), step: 2);
        });
        using var channel = EngineChannel.Open(helper.Pid);
        var closed = Assert.Throws<ChannelException>(channel.Ping);
        Assert.Equal("CHANNEL_CLOSED", closed.Code);
        Assert.True(closed.ClosesChannel);
    }

    [Fact]
    public void TimeoutLatchesReplyTimeout()
    {
        using var helper = new FakeHelper((h, cmd, id) =>
        {
            if (cmd == "hello") Hello(h, id);
        });
        using var channel = EngineChannel.Open(helper.Pid, replyTimeout: TimeSpan.FromMilliseconds(200));
        var timeout = Assert.Throws<ChannelException>(channel.Ping);
        Assert.Equal("REPLY_TIMEOUT", timeout.Code);
        Assert.False(timeout.ClosesChannel);
        // Latched: the next send fails at once with the same fault.
        Assert.Same(timeout, Assert.Throws<ChannelException>(channel.Ping));
    }

    [Fact]
    public void HelloWithAnotherContractVersionIsAVersionMismatch()
    {
        using var helper = new FakeHelper((h, cmd, id) =>
            h.Reply(FrameJson.EncodeHelloSuccessReply(id, 62, "old-helper")));
        var mismatch = Assert.Throws<ChannelException>(() => EngineChannel.Open(helper.Pid));
        Assert.Equal("VERSION_MISMATCH", mismatch.Code);
        Assert.True(mismatch.ClosesChannel);
    }
}
