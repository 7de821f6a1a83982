using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The stand-in's GameAssembly.dll (beside the executable, fixed content, so a fixed SHA-256 that
/// layouts/raid-action-profile.sha256 names) mapped the way a loader maps an image: the module's
/// range is reserved inaccessible and each section's file pages are mapped private at their RVA,
/// .text read-execute and .data read-write. Writing a slot copies its page, so the file on disk,
/// and its digest, never change. The .text holds RIP-relative loads (48 8B 05 disp32) of each
/// slot below, the way the game's code loads its statics.
/// </summary>
public sealed unsafe class ModuleImage
{
    public const string FileName = "GameAssembly.dll";

    /// <summary>The slot that holds the AppModel class (found through its load in .text).</summary>
    public const long AppModelSlot = 0x4FCA100;

    /// <summary>The SharedModelManager class slot that G/Walk.cs reads for builds other than Raid 1.200.</summary>
    public const long SharedModelManagerSlot = 0x4FCA458;

    /// <summary>The slots the code hard-codes for the Raid 1.200 build (its SharedModelManager and
    /// artifact storage resolver); this build holds them too, with the same loads.</summary>
    public const long Raid1200SharedModelManagerSlot = 0x52235D0;
    public const long Raid1200ArtifactStorageResolverSlot = 0x51E57F8;

    private const int Page = 0x1000;
    private const long Size = 0x5224000;
    private const int ProtNone = 0, ProtRead = 1, ProtWrite = 2, ProtExec = 4;
    private const int MapPrivate = 0x02, MapFixed = 0x10, MapAnonymous = 0x20, MapNoReserve = 0x4000;

    /// <summary>Sections: RVA, file offset, protection (each one page).</summary>
    private static readonly (long Rva, long File, int Prot)[] Sections =
    [
        (0, 0, ProtRead | ProtExec),
        (0x4FCA000, 0x1000, ProtRead | ProtWrite),
        (0x51E5000, 0x2000, ProtRead | ProtWrite),
        (0x5223000, 0x3000, ProtRead | ProtWrite),
    ];

    public nint Base { get; }

    public ModuleImage() : this(Path.Combine(AppContext.BaseDirectory, FileName)) { }

    public ModuleImage(string path)
    {
        Base = mmap(0, (nuint)Size, ProtNone, MapPrivate | MapAnonymous | MapNoReserve, -1, 0);
        if (Base == -1) throw new IOException($"cannot reserve the {FileName} range (errno {Marshal.GetLastPInvokeError()})");
        using SafeFileHandle file = File.OpenHandle(path);
        foreach (var (rva, offset, prot) in Sections)
        {
            if (mmap(Base + (nint)rva, Page, prot, MapPrivate | MapFixed, (int)file.DangerousGetHandle(), offset) == -1)
                throw new IOException($"cannot map {FileName} at +0x{rva:X} (errno {Marshal.GetLastPInvokeError()})");
        }
    }

    /// <summary>Stores <paramref name="value"/> (a class or object address) in the static slot at <paramref name="rva"/>.</summary>
    public void SetSlot(long rva, nint value)
    {
        if (!Sections.Any(section => section.Prot == (ProtRead | ProtWrite) && rva >= section.Rva && rva + 8 <= section.Rva + Page))
            throw new ArgumentOutOfRangeException(nameof(rva), $"+0x{rva:X} is not in a {FileName} data section");
        *(nint*)(Base + (nint)rva) = value;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern nint mmap(nint address, nuint length, int prot, int flags, int fd, long offset);
}
