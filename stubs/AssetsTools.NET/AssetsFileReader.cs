// Stand-in replacement for the AssetsTools.NET package: bounds-checked reads of either byte order.
using System.Buffers.Binary;
using System.Text;

namespace AssetsTools.NET;

public sealed class AssetsFileReader
{
    private readonly byte[] bytes;
    private readonly int start;

    /// <summary>
    /// Reads a slice of a byte array rather than a stream, unlike the library's BinaryReader-based
    /// reader. Running past the slice throws InvalidDataException, not EndOfStreamException.
    /// </summary>
    internal AssetsFileReader(byte[] bytes, long start, long length, bool bigEndian)
    {
        if (start < 0 || length < 0 || start > bytes.Length - length)
            throw new InvalidDataException("Range lies outside the data.");
        this.bytes = bytes;
        this.start = (int)start;
        Length = (int)length;
        BigEndian = bigEndian;
    }

    internal int Length { get; }
    internal bool BigEndian { get; set; }
    public long Position { get; set; }

    internal AssetsFileReader Slice(long offset, long length) =>
        offset < 0 || length < 0 || offset > Length - length
            ? throw new InvalidDataException("Range lies outside the data.")
            : new(bytes, start + offset, length, BigEndian);

    internal ReadOnlySpan<byte> Peek(long at, int count) =>
        at < 0 || count < 0 || at > Length - count
            ? throw new InvalidDataException("Read past the end of the data.")
            : bytes.AsSpan(start + (int)at, count);

    private ReadOnlySpan<byte> Take(int count)
    {
        var span = Peek(Position, count);
        Position += count;
        return span;
    }

    public byte[] ReadBytes(int count) => Take(count).ToArray();
    internal byte ReadByte() => Take(1)[0];
    internal ushort ReadUInt16() => BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(Take(2)) : BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    internal uint ReadUInt32() => BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(Take(4)) : BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    internal ulong ReadUInt64() => BigEndian ? BinaryPrimitives.ReadUInt64BigEndian(Take(8)) : BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    internal short ReadInt16() => (short)ReadUInt16();
    internal int ReadInt32() => (int)ReadUInt32();
    internal long ReadInt64() => (long)ReadUInt64();

    internal string ReadNullTerminated()
    {
        var rest = Peek(Position, checked(Length - (int)Position));
        int end = rest.IndexOf((byte)0);
        if (end < 0) throw new InvalidDataException("Unterminated string.");
        Position += end + 1;
        return Encoding.UTF8.GetString(rest[..end]);
    }

    // Pads the position up to a multiple of `to`, counted from `from`.
    internal void Align(int to, long from = 0) => Position += (to - (Position - from) % to) % to;
}
