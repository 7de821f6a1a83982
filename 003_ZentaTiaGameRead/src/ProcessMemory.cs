using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZentaTia.GameRead;

/// <summary>
/// Read-only view of another process's memory: /proc/&lt;pid&gt;/mem and /proc/&lt;pid&gt;/maps on Linux,
/// kernel32 on Windows. Nothing is ever written to the target.
/// </summary>
public sealed class ProcessMemory : IScanMemory, IClassNameCachedMemory, IDisposable
{
    private const int ChunkSize = 4 << 20;
    /// <summary>
    /// Scan chunks of one region overlap by this many bytes, so a pattern or instruction that
    /// crosses a chunk edge is still seen whole in one of them.
    /// </summary>
    private const int ChunkOverlap = 256;
    private const long FileTimeUnixEpoch = 116444736000000000L;
    private readonly int pid;
    private readonly SafeFileHandle? mem;
    private readonly SafeProcessHandle? process;

    public ConcurrentDictionary<long, string> ClassNameCache { get; } = new();

    public ProcessMemory(int pid)
    {
        this.pid = pid;
        if (OperatingSystem.IsWindows())
        {
            process = OpenProcess(0x0010 | 0x0400 | 0x1000, false, pid);
            if (process.IsInvalid) throw new IOException($"OpenProcess failed for pid {pid} (error {Marshal.GetLastPInvokeError()}).");
        }
        else mem = File.OpenHandle($"/proc/{pid}/mem", FileMode.Open, FileAccess.Read);
    }

    public byte[] Read(long address, int count)
    {
        var data = new byte[count];
        ReadInto(address, data);
        return data;
    }

    public void ReadInto(long address, Span<byte> destination)
    {
        if (address <= 0) throw new IOException($"Unreadable address 0x{address:X}.");
        var done = 0;
        while (done < destination.Length)
        {
            int read;
            if (process is not null)
                read = ReadProcessMemory(process, (nint)(address + done), ref MemoryMarshal.GetReference(destination[done..]), destination.Length - done, out var got) ? (int)got : 0;
            else read = RandomAccess.Read(mem!, destination[done..], address + done);
            if (read <= 0) throw new IOException($"Short memory read at 0x{address + done:X}.");
            done += read;
        }
    }

    /// <summary>
    /// With writable false every readable region is scanned; with true only regions that are
    /// also writable. A chunk that fails to read is skipped.
    /// </summary>
    public void ScanRegions(bool writable, Action<long, byte[]> scan)
    {
        foreach (var region in Regions())
            if (region.Readable && (!writable || region.Writable)) ScanRange(region.Start, region.End, scan);
    }

    public IReadOnlyList<long> FindQwords(ISet<long> values)
    {
        var found = new SortedSet<long>();
        if (values.Count == 0) return [];
        ScanRegions(false, (address, bytes) =>
        {
            // Regions start page-aligned, so offsets that are multiples of 8 are 8-aligned addresses.
            var qwords = MemoryMarshal.Cast<byte, long>(bytes.AsSpan(0, bytes.Length & ~7));
            for (var i = 0; i < qwords.Length; i++)
                if (qwords[i] != 0 && values.Contains(qwords[i])) found.Add(address + i * 8L);
        });
        return found.ToArray();
    }

    /// <summary>Reads the mapped parts of [moduleBase, moduleBase + size), skipping holes.</summary>
    public void ScanModuleChunks(long moduleBase, long size, Action<long, byte[]> scan)
    {
        long end = moduleBase + size;
        foreach (var region in Regions())
            if (region.Readable && region.End > moduleBase && region.Start < end)
                ScanRange(Math.Max(region.Start, moduleBase), Math.Min(region.End, end), scan);
    }

    /// <summary>
    /// File-backed mappings grouped by path, named by file name; the base is the lowest mapping
    /// and the size spans to the end of the highest.
    /// </summary>
    public IReadOnlyList<ModuleInfo> Modules()
    {
        if (OperatingSystem.IsWindows())
        {
            using var target = Process.GetProcessById(pid);
            return target.Modules.Cast<ProcessModule>()
                .Select(module => new ModuleInfo(module.ModuleName, module.BaseAddress.ToInt64(), module.ModuleMemorySize)).ToArray();
        }
        return Regions().Where(region => region.Path.StartsWith('/'))
            .GroupBy(region => region.Path)
            .Select(group => (group.Key, Start: group.Min(r => r.Start), End: group.Max(r => r.End)))
            .OrderBy(module => module.Start)
            .Select(module => new ModuleInfo(Path.GetFileName(module.Key), module.Start, module.End - module.Start))
            .ToArray();
    }

    public string ImagePath()
    {
        if (!OperatingSystem.IsWindows())
            return new FileInfo($"/proc/{pid}/exe").LinkTarget ?? throw new IOException($"No image for pid {pid}.");
        using var target = Process.GetProcessById(pid);
        return target.MainModule?.FileName ?? throw new IOException($"No image for pid {pid}.");
    }

    /// <summary>
    /// Reads the image file's header: a 64-bit x86-64 ELF, or a PE whose machine is AMD64.
    /// </summary>
    public bool IsNativeX64()
    {
        Span<byte> header = stackalloc byte[64];
        Span<byte> pe = stackalloc byte[6];
        using var image = File.OpenHandle(ImagePath());
        if (RandomAccess.Read(image, header, 0) < header.Length) return false;
        if (header[..4].SequenceEqual("\u007fELF"u8))
            return header[4] == 2 && BitConverter.ToUInt16(header[18..]) == 62;
        if (header[0] != (byte)'M' || header[1] != (byte)'Z') return false;
        return RandomAccess.Read(image, pe, BitConverter.ToUInt32(header[0x3C..])) == pe.Length &&
            pe[..4].SequenceEqual("PE\0\0"u8) && BitConverter.ToUInt16(pe[4..]) == 0x8664;
    }

    public long CreationTimeFileTime() => CreationTimeFileTime(pid);

    /// <summary>
    /// The one start-time formula: on Linux btime from /proc/stat plus starttime (field 22 of
    /// /proc/&lt;pid&gt;/stat, in clock ticks), as a FILETIME; on Windows the process creation time.
    /// </summary>
    public static long CreationTimeFileTime(int pid)
    {
        if (OperatingSystem.IsWindows())
        {
            using var target = Process.GetProcessById(pid);
            return target.StartTime.ToFileTimeUtc();
        }
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        // The command name may hold spaces and parentheses, so fields are counted after the last ')'.
        var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
        long ticks = long.Parse(fields[22 - 3], CultureInfo.InvariantCulture);
        long btime = long.Parse(File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ")).AsSpan(6), CultureInfo.InvariantCulture);
        long hertz = sysconf(2);
        return FileTimeUnixEpoch + btime * 10_000_000L + ticks * 10_000_000L / hertz;
    }

    public void Dispose()
    {
        mem?.Dispose();
        process?.Dispose();
    }

    private void ScanRange(long start, long end, Action<long, byte[]> scan)
    {
        for (long at = start; at < end; at += ChunkSize)
        {
            var length = (int)Math.Min(ChunkSize + ChunkOverlap, end - at);
            byte[] bytes;
            try { bytes = Read(at, length); }
            catch (IOException) { continue; }
            scan(at, bytes);
        }
    }

    private sealed record Region(long Start, long End, bool Readable, bool Writable, string Path);

    private IEnumerable<Region> Regions()
    {
        if (OperatingSystem.IsWindows())
        {
            // Committed pages only; PAGE_NOACCESS and PAGE_GUARD are not readable.
            for (long at = 0x10000; at < 0x7FFFFFFF0000; )
            {
                if (VirtualQueryEx(process!, (nint)at, out var info, Marshal.SizeOf<MemoryBasicInformation>()) == 0) yield break;
                long next = (long)info.BaseAddress + (long)info.RegionSize;
                if (info.State == 0x1000 && (info.Protect & 0x101) == 0)
                    yield return new Region((long)info.BaseAddress, next, (info.Protect & 0xEE) != 0, (info.Protect & 0xCC) != 0, "");
                at = next;
            }
            yield break;
        }
        foreach (var line in File.ReadAllLines($"/proc/{pid}/maps"))
        {
            // start-end perms offset dev inode [path]
            var parts = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
            var range = parts[0].Split('-');
            var path = parts.Length > 5 ? parts[5].Trim() : "";
            // The kernel's [vvar] and [vsyscall] pages cannot be read through /proc/<pid>/mem.
            if (path.StartsWith("[vvar") || path == "[vsyscall]") continue;
            yield return new Region(long.Parse(range[0], NumberStyles.HexNumber), long.Parse(range[1], NumberStyles.HexNumber),
                parts[1][0] == 'r', parts[1][1] == 'w', path);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public nint BaseAddress, AllocationBase;
        public uint AllocationProtect, PartitionId;
        public nint RegionSize;
        public uint State, Protect, Type, Alignment;
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool ReadProcessMemory(SafeProcessHandle process, nint address, ref byte buffer, nint size, out nint read);

    [DllImport("kernel32", SetLastError = true)]
    private static extern nint VirtualQueryEx(SafeProcessHandle process, nint address, out MemoryBasicInformation info, int length);

    [DllImport("libc", SetLastError = true)]
    private static extern long sysconf(int name);
}
