using System.Runtime.InteropServices;
using System.Text;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Token-free process queries with their Win32 meanings: kernel32 on Windows, /proc on Linux. A Linux
/// "handle" is the pid's /proc entry as it was found at open time.
/// </summary>
public static class ProcessGate
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;
    private const int StillActive = 259;

    /// <summary>
    /// Opens the process for limited queries. An invalid handle carries the Win32 error in
    /// <paramref name="error"/>: 87 (ERROR_INVALID_PARAMETER) when no process has the pid.
    /// </summary>
    public static ProcessQueryHandle OpenQueryLimited(int pid, out int error)
    {
        if (OperatingSystem.IsWindows())
        {
            var opened = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            error = opened == IntPtr.Zero ? Marshal.GetLastPInvokeError() : 0;
            return new ProcessQueryHandle(opened, pid, opened != IntPtr.Zero);
        }
        if (pid <= 0 || !Directory.Exists($"/proc/{pid}"))
            error = ErrorInvalidParameter;
        else
            error = File.Exists($"/proc/{pid}/stat") ? 0 : ErrorAccessDenied;
        return new ProcessQueryHandle(IntPtr.Zero, pid, error == 0);
    }

    /// <summary>Creation and exit time as FILETIME; the exit time is 0 while the process runs.</summary>
    public static bool TryGetProcessTimes(ProcessQueryHandle handle, out long creationTime, out long exitTime)
    {
        if (OperatingSystem.IsWindows())
            return GetProcessTimes(handle, out creationTime, out exitTime, out _, out _);
        // Linux keeps no exit time; an exited process is reported by HasExited.
        exitTime = 0;
        creationTime = LinuxCreationFileTime(handle.Pid) ?? 0;
        return creationTime != 0;
    }

    public static bool HasExited(ProcessQueryHandle handle)
    {
        if (OperatingSystem.IsWindows())
            return GetExitCodeProcess(handle, out int code) && code != StillActive;
        // A vanished entry, a zombie (Z) or a dead task (X) has exited.
        return LinuxStatFields(handle.Pid) is not { } fields || fields[0] is "Z" or "X";
    }

    /// <summary>The full image path, or null when it cannot be queried.</summary>
    public static string? ImageName(ProcessQueryHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            var buffer = new StringBuilder(1024);
            int size = buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        try { return new FileInfo($"/proc/{handle.Pid}/exe").LinkTarget; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>True for a 32-bit process on a 64-bit system, null when it cannot be told.</summary>
    public static bool? IsWow64(ProcessQueryHandle handle)
    {
        if (OperatingSystem.IsWindows())
            return IsWow64Process(handle, out bool wow64) ? wow64 : null;
        // The ELF class byte of the image: 1 is 32-bit, 2 is 64-bit.
        try
        {
            using var image = File.OpenRead($"/proc/{handle.Pid}/exe");
            Span<byte> header = stackalloc byte[5];
            if (image.ReadAtLeast(header, 5, throwOnEndOfStream: false) < 5 || !header[..4].SequenceEqual("\u007fELF"u8))
                return null;
            return header[4] switch { 1 => true, 2 => false, _ => null };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The process creation time as FILETIME, or null when the process cannot be queried.</summary>
    public static long? CreationFileTime(int pid)
    {
        if (!OperatingSystem.IsWindows())
            return LinuxCreationFileTime(pid);
        using var handle = OpenQueryLimited(pid, out _);
        return !handle.IsInvalid && TryGetProcessTimes(handle, out long created, out _) ? created : null;
    }

    /// <summary>
    /// /proc/stat btime plus /proc/&lt;pid&gt;/stat starttime as FILETIME, by the one formula the memory
    /// reader uses too, so every start time of a process compares equal.
    /// </summary>
    private static long? LinuxCreationFileTime(int pid)
    {
        try { return ProcessMemory.CreationTimeFileTime(pid); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException
            or InvalidOperationException or IndexOutOfRangeException or ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// The fields of /proc/&lt;pid&gt;/stat after the parenthesised command name, so index 0 is the state
    /// (field 3) and index 19 is starttime (field 22). Null when the entry cannot be read.
    /// </summary>
    private static string[]? LinuxStatFields(int pid)
    {
        try
        {
            var text = File.ReadAllText($"/proc/{pid}/stat");
            int close = text.LastIndexOf(')');
            var fields = close < 0 ? [] : text[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return fields.Length > 19 ? fields : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(ProcessQueryHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(ProcessQueryHandle process, out int exitCode);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(ProcessQueryHandle process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsWow64Process(ProcessQueryHandle process, out bool wow64);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);
}

/// <summary>A limited-query process handle: a kernel handle on Windows, the pid's /proc entry on Linux.</summary>
public sealed class ProcessQueryHandle : SafeHandle
{
    private readonly bool valid;

    internal ProcessQueryHandle(IntPtr handle, int pid, bool valid) : base(IntPtr.Zero, ownsHandle: true)
    {
        SetHandle(handle);
        Pid = pid;
        this.valid = valid;
    }

    public int Pid { get; }

    public override bool IsInvalid => !valid;

    protected override bool ReleaseHandle() => !OperatingSystem.IsWindows() || ProcessGate.CloseHandle(handle);
}
