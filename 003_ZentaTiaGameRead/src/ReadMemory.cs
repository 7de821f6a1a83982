/*
 * Defines the memory-reading contract: implementers supply Read, default methods build fixed-width
 * little-endian reads on it through ReadInto, and IScanMemory adds region scanning and search for
 * qword values.
 */
using System.Buffers.Binary;

namespace ZentaTia.GameRead;

/// <summary>Minimal width-specific target memory surface.</summary>
public interface IReadMemory
{
    byte[] Read(long address, int count);
    void ReadInto(long address, Span<byte> destination)
    {
        var read=Read(address,destination.Length);
        // A shorter result throws IOException, so the width-specific readers never decode partial
        // data.
        if(read.Length!=destination.Length)throw new IOException("Short memory read.");
        ((ReadOnlySpan<byte>)read).CopyTo(destination);
    }
    public byte ReadByte(long address){Span<byte>raw=stackalloc byte[1];ReadInto(address,raw);return raw[0];}
    /// <summary>
    /// Bytes are decoded little-endian whatever the host's byte order.
    /// </summary>
    public int ReadInt32(long address){Span<byte>raw=stackalloc byte[4];ReadInto(address,raw);return BinaryPrimitives.ReadInt32LittleEndian(raw);}
    public long ReadInt64(long address){Span<byte>raw=stackalloc byte[8];ReadInto(address,raw);return BinaryPrimitives.ReadInt64LittleEndian(raw);}
}
public interface IScanMemory:IReadMemory
{
    void ScanRegions(bool writable,Action<long,byte[]> scan);
    /// <summary>Scans region snapshots as read-only spans.</summary>
    void ScanRegionSpans(bool writable,MemoryRegionScan scan)=>ScanRegions(writable,(address,bytes)=>scan(address,bytes));
    IReadOnlyList<long> FindQwords(ISet<long> values);
}
