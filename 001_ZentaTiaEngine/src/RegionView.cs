using System.IO.MemoryMappedFiles;

namespace ZentaTia.Engine;

/// <summary>
/// One channel region (cmd: engine to helper, direction 1; rsp: helper to engine, direction 2),
/// mapped through <see cref="ChannelObjects"/>. Header, little-endian:
/// <code>
///  0 u32 magic 0x31434254 ("TBC1")    4 u32 contract_version 63
///  8 u32 frame_max 65536             12 u32 region_size 1048576
/// 16 u32 direction (1 cmd, 2 rsp)    20 u32 state (0 creating, 1 open, 2 closed)
/// 24 u64 seq (publisher)             32 u64 ack (consumer, = seq once the frame is copied)
/// 40 i64 last_request_id             48 i32 length (1..65536)
/// 52 u32 owner_pid (unused)          56 reserved
/// 64 the frame slot (frame_max bytes)
/// </code>
/// The publisher writes id, frame and length before it publishes seq.
/// </summary>
public sealed class RegionView : IDisposable
{
    public const uint Magic = 826491476u;
    public const uint ContractVersion = 63u;
    public const uint FrameMax = 65536u;
    public const uint RegionSize = 1048576u;
    private const int SlotOffset = 64;

    public sealed record Header(uint Magic, uint ContractVersion, uint FrameMax, uint RegionSize,
        uint Direction, uint State);

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly nint _base;

    private RegionView(MemoryMappedFile map)
    {
        _map = map;
        _view = map.CreateViewAccessor(0, RegionSize);
        _base = ChannelObjects.BaseOf(_view);
    }

    /// <summary>Opens an existing region, or returns null when none exists under the name. The
    /// direction is stored in the header; the caller checks it through <see cref="ReadHeader"/>.</summary>
    public static RegionView? OpenExisting(string name, uint direction)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return new(MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite));
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
        return ChannelObjects.MapExisting(name, RegionSize) is { } map ? new(map) : null;
    }

    /// <summary>Creates a region with its header written and state 1 (open), seq and ack 0.</summary>
    public static RegionView Create(string name, uint direction)
    {
        void Initialize(MemoryMappedViewAccessor view)
        {
            view.Write(0, Magic);
            view.Write(4, ContractVersion);
            view.Write(8, FrameMax);
            view.Write(12, RegionSize);
            view.Write(16, direction);
            view.Write(20, 1u);
        }
        if (OperatingSystem.IsWindows())
        {
            var map = MemoryMappedFile.CreateNew(name, RegionSize);
            using (var view = map.CreateViewAccessor(0, RegionSize))
                Initialize(view);
            return new(map);
        }
        return new(ChannelObjects.MapNew(name, RegionSize, Initialize));
    }

    public Header ReadHeader() => new(U32(0), U32(4), U32(8), U32(12), U32(16), State);

    public uint State
    {
        get => Volatile.Read(ref ChannelObjects.At<uint>(_base + 20));
        set => Volatile.Write(ref ChannelObjects.At<uint>(_base + 20), value);
    }

    public long GetSeq() => Volatile.Read(ref ChannelObjects.At<long>(_base + 24));

    public long GetAck() => Volatile.Read(ref ChannelObjects.At<long>(_base + 32));

    public void PublishSeq(long seq) => Volatile.Write(ref ChannelObjects.At<long>(_base + 24), seq);

    public void PublishAck(long ack) => Volatile.Write(ref ChannelObjects.At<long>(_base + 32), ack);

    public long ReadLastRequestId() => Volatile.Read(ref ChannelObjects.At<long>(_base + 40));

    public void WriteLastRequestId(long id) => Volatile.Write(ref ChannelObjects.At<long>(_base + 40), id);

    public int ReadLengthAtomic() => Volatile.Read(ref ChannelObjects.At<int>(_base + 48));

    /// <summary>Writes the frame into the slot, then its length.</summary>
    public void WriteFrameSlot(byte[] frame)
    {
        _view.WriteArray(SlotOffset, frame, 0, frame.Length);
        Volatile.Write(ref ChannelObjects.At<int>(_base + 48), frame.Length);
    }

    public byte[] ReadFrame(uint length)
    {
        var bytes = new byte[length];
        _view.ReadArray(SlotOffset, bytes, 0, bytes.Length);
        return bytes;
    }

    private uint U32(int offset) => Volatile.Read(ref ChannelObjects.At<uint>(_base + offset));

    public void Dispose()
    {
        _view.Dispose();
        _map.Dispose();
    }
}
