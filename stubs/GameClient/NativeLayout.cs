using System.Runtime.InteropServices;
using System.Text;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// Writes blocks into this process's unmanaged memory in the conventions the GameRead readers walk
/// (G/Walk.cs): a class block with its name char* at +0x10, namespace char* at +0x18, parent class
/// at +0x58 and static-fields block at +0xB8. Blocks are zeroed and never freed, so every address
/// stays put and readable through /proc/&lt;pid&gt;/mem for the life of the process.
/// </summary>
public sealed unsafe class NativeLayout
{
    public const int ClassSize = 0xC0;
    public const int ClassName = 0x10;
    public const int ClassNamespace = 0x18;
    public const int ClassParent = 0x58;
    public const int ClassStatics = 0xB8;

    /// <summary>An il2cpp-style method block: name char* at +0x10, declaring class at +0x18.</summary>
    public const int MethodSize = 0x20;
    public const int MethodName = 0x10;
    public const int MethodClass = 0x18;

    public nint Alloc(int size) => (nint)NativeMemory.AllocZeroed((nuint)size);

    public void Write<T>(nint address, T value) where T : unmanaged => *(T*)address = value;

    /// <summary>A NUL-terminated UTF-8 string; the readers take at most 127 bytes.</summary>
    public nint CString(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > 127) throw new ArgumentException($"'{text}' exceeds 127 UTF-8 bytes");
        var address = Alloc(Math.Max(bytes.Length + 1, 128)); // G/Walk.cs reads 128 bytes whatever the length
        bytes.CopyTo(new Span<byte>((void*)address, bytes.Length));
        return address;
    }

    /// <summary>A class block, with a zeroed statics block of <paramref name="staticsSize"/> bytes
    /// when that is above 0.</summary>
    public nint Class(string name, string namespc, nint parent, int staticsSize)
    {
        var klass = Alloc(ClassSize);
        Write(klass + ClassName, CString(name));
        Write(klass + ClassNamespace, CString(namespc));
        Write(klass + ClassParent, parent);
        if (staticsSize > 0) Write(klass + ClassStatics, Alloc(staticsSize));
        return klass;
    }

    public nint Method(nint klass, string name)
    {
        var method = Alloc(MethodSize);
        Write(method + MethodName, CString(name));
        Write(method + MethodClass, klass);
        return method;
    }

    public nint StaticsOf(nint klass) => *(nint*)(klass + ClassStatics);
}
