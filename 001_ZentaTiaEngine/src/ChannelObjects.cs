using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace ZentaTia.Engine;

/// <summary>
/// Where the channel objects live. On Windows they are named kernel objects. Elsewhere each
/// object is one file named exactly as <see cref="ChannelNames"/> says, in
/// <see cref="Directory"/>: <c>$ZENTATIA_CHANNEL_DIR</c>, else <c>/dev/shm/zentatia</c>, else
/// <c>zentatia</c> under the temp path. The helper side creates the objects, the engine opens
/// existing ones.
/// </summary>
public static class ChannelObjects
{
    public const string DirectoryVariable = "ZENTATIA_CHANNEL_DIR";

    public static string Directory =>
        Environment.GetEnvironmentVariable(DirectoryVariable) is { Length: > 0 } configured
            ? configured
            : System.IO.Directory.Exists("/dev/shm")
                ? "/dev/shm/zentatia"
                : Path.Combine(Path.GetTempPath(), "zentatia");

    public static string PathOf(string name) => Path.Combine(Directory, name);

    /// <summary>Maps an existing object file, or returns null when there is none.</summary>
    internal static MemoryMappedFile? MapExisting(string name, long size)
    {
        try
        {
            return MemoryMappedFile.CreateFromFile(PathOf(name), FileMode.Open, null, size,
                MemoryMappedFileAccess.ReadWrite);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates a zero-filled object file, lets <paramref name="initialize"/> fill it, and only
    /// then moves it under its name, so an opener never sees a half-written header.
    /// </summary>
    internal static MemoryMappedFile MapNew(string name, long size, Action<MemoryMappedViewAccessor> initialize)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var path = PathOf(name);
        var staging = path + "." + Environment.ProcessId + ".new";
        using (var file = new FileStream(staging, FileMode.Create, FileAccess.ReadWrite))
            file.SetLength(size);
        var map = MemoryMappedFile.CreateFromFile(staging, FileMode.Open, null, size,
            MemoryMappedFileAccess.ReadWrite);
        using (var view = map.CreateViewAccessor(0, size))
            initialize(view);
        File.Move(staging, path, true);
        return map;
    }

    /// <summary>Deletes the six object files of a process (the helper does so on exit). Windows
    /// objects go away with their last handle, so there is nothing to delete there.</summary>
    public static void Remove(int pid)
    {
        if (OperatingSystem.IsWindows()) return;
        foreach (var name in new[] { ChannelNames.Cmd(pid), ChannelNames.Rsp(pid), ChannelNames.Ready(pid),
                                     ChannelNames.CmdWake(pid), ChannelNames.RspWake(pid), ChannelNames.Attach(pid) })
            File.Delete(PathOf(name));
    }

    /// <summary>A reference to shared memory at an address of a mapped view, for atomic access.</summary>
    internal static ref T At<T>(nint address) where T : unmanaged =>
        ref Unsafe.As<byte, T>(ref Unsafe.AddByteOffset(ref Unsafe.NullRef<byte>(), address));

    /// <summary>The address of a view's first byte; valid while the view is open.</summary>
    internal static nint BaseOf(MemoryMappedViewAccessor view) =>
        view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (nint)view.PointerOffset;
}

/// <summary>
/// An auto-reset event of the channel. On Windows a named kernel event; elsewhere a 64-byte file
/// whose first int is the signaled flag: <see cref="Set"/> raises it and <see cref="WaitOne"/>
/// takes it down, polling with a short sleep.
/// </summary>
public sealed class ChannelSignal : IDisposable
{
    private const long FileSize = 64;
    private readonly EventWaitHandle? _event;
    private readonly MemoryMappedFile? _map;
    private readonly MemoryMappedViewAccessor? _view;
    private readonly nint _flag;

    private ChannelSignal(EventWaitHandle handle) => _event = handle;

    private ChannelSignal(MemoryMappedFile map)
    {
        _map = map;
        _view = map.CreateViewAccessor(0, FileSize);
        _flag = ChannelObjects.BaseOf(_view);
    }

    /// <summary>Opens an existing event; throws WaitHandleCannotBeOpenedException when absent, as
    /// EventWaitHandle.OpenExisting does.</summary>
    public static ChannelSignal OpenExisting(string name)
    {
        if (OperatingSystem.IsWindows()) return new(EventWaitHandle.OpenExisting(name));
        return new(ChannelObjects.MapExisting(name, FileSize)
            ?? throw new WaitHandleCannotBeOpenedException($"No channel event '{name}' exists."));
    }

    /// <summary>Creates the event, not signaled.</summary>
    public static ChannelSignal Create(string name)
    {
        if (OperatingSystem.IsWindows()) return new(new EventWaitHandle(false, EventResetMode.AutoReset, name));
        return new(ChannelObjects.MapNew(name, FileSize, _ => { }));
    }

    public void Set()
    {
        if (_event != null) _event.Set();
        else Interlocked.Exchange(ref ChannelObjects.At<int>(_flag), 1);
    }

    public bool WaitOne(TimeSpan timeout)
    {
        if (_event != null) return _event.WaitOne(timeout);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // Taking the flag down in one step keeps the event auto-reset: one waiter wins a Set.
            if (Interlocked.CompareExchange(ref ChannelObjects.At<int>(_flag), 0, 1) == 1) return true;
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(1);
        }
    }

    public void Dispose()
    {
        _event?.Dispose();
        _view?.Dispose();
        _map?.Dispose();
    }
}
