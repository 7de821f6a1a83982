using System.Runtime.InteropServices;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The stand-in's memory side: the object graph the GameRead readers walk (G/Walk.cs,
/// G/AccountReader.cs), laid out from the state in this process's unmanaged memory, and the mapped
/// GameAssembly.dll whose app-model slot points at it.
///
/// API for command handlers (state.Memory, set before any command runs):
///   Refresh()                  after a handler changed the state: rewrites every section laid
///                              here (account, quests, views, arena lists, roster) and runs the
///                              writers added with OnRefresh(write); the next read sees the change.
///   Layout                     the writer (NativeLayout: Alloc, Write&lt;T&gt;, CString, Class ...).
///   Module.SetSlot(rva, value) a static slot of GameAssembly.dll (ModuleImage's slot constants).
///   Class(name, ns, parent?, staticsSize?)  one class block per (name, namespace), laid once;
///                              ClassLocator finds it by name and namespace.
///   Singleton(name, ns, size)  a class and its instance; Publish(class, instance) puts the
///                              instance at +8 of its SingleInstance`1 parent's statics.
///   Object(klass, size)        a zeroed object with its class at +0.
///   Text(text)                 a managed string (length +16, UTF-16 from +20), one per text.
///   Array(items, className?) / List(items)   an array (length +0x18, items from +0x20) / a
///                              List`1 (items +0x10, count +0x18); Dictionary(rows) a Dictionary`2.
///   ViewContext(contextClass)  the payload object of the views whose context is that class.
///   SharedStatics() / Field(field, name, ns, size)   SharedModelManager's statics; the object a
///                              field holds, laid there when it holds none (the shared trunk).
///   App, UserWrapper, User, SocialData, AccountWrapper, UserAccount   the account's objects,
///                              laid once at fixed addresses; a family hangs its wrapper off
///                              UserWrapper at its manifest offset.
/// The state sections laid here: Account, OpenViews, Quests, Roster (GameState.Memory.cs), and
/// the classic and Tag arena opponents (GameState.Arena.cs). Offsets and class names are those of
/// layouts/arena-manifest.json, the manifest of this build.
/// Blocks are never freed, so an address once handed out stays readable; a rewrite of a list or
/// string lays a new block and repoints the field.
/// </summary>
public sealed partial class StandInMemory
{
    /// <summary>The UserWrapper field of the AppModel instance for a build other than Raid 1.200
    /// (G/Walk.cs probes +0x1D0 and +0x1D8; this build uses the first).</summary>
    public const int AppUserWrapper = 0x1D0;

    private readonly GameState _state;
    private readonly Dictionary<(string, string), nint> _classes = [];
    private readonly Dictionary<string, nint> _texts = [];

    public NativeLayout Layout { get; } = new();
    public ModuleImage Module { get; }

    public nint App { get; }
    public nint UserWrapper { get; }
    public nint User { get; }
    public nint SocialWrapper { get; }
    public nint SocialData { get; }
    public nint AccountWrapper { get; }
    public nint UserAccount { get; }
    private readonly nint _resources;

    public StandInMemory(GameState state)
    {
        _state = state;
        Module = new ModuleImage();
        var (appModel, app) = Singleton("AppModel", "Client.Model", 0x400);
        App = app;
        UserWrapper = Object(Class("UserWrapper", "Client.Model"), 0x400);
        User = Object(Class("User", "SharedModel.Meta.Account"), 0x40);
        SocialWrapper = Object(Class("SocialWrapper", "Client.Model"), 0x40);
        SocialData = Object(Class("UserSocialData", "SharedModel.Meta.Social"), 0x80);
        AccountWrapper = Object(Class("AccountWrapper", "Client.Model"), 0x40);
        UserAccount = Object(Class("UserAccount", "SharedModel.Meta.Account"), 0x80);
        _resources = Object(Class("Resources", "SharedModel.Meta.Resources"), 0x20);
        Layout.Write(App + AppUserWrapper, UserWrapper);
        Layout.Write(UserWrapper + 0x10, User);
        Layout.Write(UserWrapper + 0x18, SocialWrapper);
        Layout.Write(UserWrapper + 0x20, AccountWrapper);
        Layout.Write(User + 0x18, SocialData);
        Layout.Write(AccountWrapper + 0x20, UserAccount);
        Layout.Write(UserAccount + 0x60, _resources);
        Refresh();
        Publish(appModel, app);
        Module.SetSlot(ModuleImage.AppModelSlot, appModel);
        state.Memory = this;
    }

    /// <summary>Rewrites every section from the state, then runs the writers added with
    /// <see cref="OnRefresh"/>.</summary>
    public void Refresh()
    {
        WriteAccount();
        WriteQuests();
        WriteViews();
        WriteRoster();
        foreach (var write in _writers) write();
    }

    /// <summary>Adds a family's writer to every later <see cref="Refresh"/>.</summary>
    public void OnRefresh(Action write) => _writers.Add(write);

    private readonly List<Action> _writers = [];

    private void WriteAccount()
    {
        var account = _state.Account;
        Layout.Write(User + 0x10, account.Id);
        Layout.Write(SocialWrapper + 0x20, account.Id);
        Layout.Write(SocialData + 0x10, account.Key is { } key ? Text(key) : 0);
        Layout.Write(SocialData + 0x68, account.Name.Length == 0 ? 0 : Text(account.Name));
        Layout.Write(UserAccount + 0x30, account.Level);
        Layout.Write(_resources + 0x10, Dictionary(account.Resources.Select(pair => (pair.Key, BitConverter.DoubleToInt64Bits(pair.Value))).ToArray()));
    }

    public nint Class(string name, string namespc, nint parent = 0, int staticsSize = 0)
    {
        if (!_classes.TryGetValue((name, namespc), out var klass))
            _classes[(name, namespc)] = klass = Layout.Class(name, namespc, parent, staticsSize);
        return klass;
    }

    /// <summary>The class and its instance; the instance is found once published.</summary>
    public (nint Class, nint Instance) Singleton(string name, string namespc, int size)
    {
        var parent = Layout.Class("SingleInstance`1", "", 0, 16);
        var klass = Class(name, namespc, parent);
        return (klass, Object(klass, size));
    }

    /// <summary>Makes <paramref name="instance"/> the singleton's instance (its parent's statics +8).</summary>
    public void Publish(nint klass, nint instance) =>
        Layout.Write(Layout.StaticsOf(Marshal.ReadIntPtr(klass + NativeLayout.ClassParent)) + 8, instance);

    public nint Object(nint klass, int size)
    {
        var obj = Layout.Alloc(size);
        Layout.Write(obj, klass);
        return obj;
    }

    public nint Text(string text)
    {
        if (_texts.TryGetValue(text, out var found)) return found;
        var obj = Object(Class("String", "System"), 20 + 2 * text.Length + 2);
        Layout.Write(obj + 16, text.Length);
        for (int i = 0; i < text.Length; i++) Layout.Write(obj + 20 + 2 * i, text[i]);
        return _texts[text] = obj;
    }

    public nint Array(IReadOnlyList<nint> items, string className = "Object[]")
    {
        var array = Object(Class(className, "System"), 0x20 + 8 * Math.Max(items.Count, 1));
        Layout.Write(array + 0x18, (long)items.Count);
        for (int i = 0; i < items.Count; i++) Layout.Write(array + 0x20 + 8 * i, items[i]);
        return array;
    }

    public nint List(IReadOnlyList<nint> items)
    {
        var list = Object(Class("List`1", "System.Collections.Generic"), 0x28);
        Layout.Write(list + 0x10, Array(items));
        Layout.Write(list + 0x18, items.Count);
        return list;
    }

    /// <summary>A Dictionary`2 of int keys to 8-byte values (an address, or a double's bits):
    /// entries at +0x18 (Entry[], 24-byte entries {hash, next, key, value} from +0x20), count at
    /// +0x20, freeCount at +0x2C.</summary>
    public nint Dictionary(IReadOnlyList<(int Key, long Value)> rows)
    {
        var entries = Object(Class("Entry[]", "System.Collections.Generic"), 0x20 + 24 * Math.Max(rows.Count, 1));
        Layout.Write(entries + 0x18, (long)rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            Layout.Write(entries + 0x20 + 24 * i, rows[i].Key & int.MaxValue);
            Layout.Write(entries + 0x20 + 24 * i + 4, -1);
            Layout.Write(entries + 0x20 + 24 * i + 8, rows[i].Key);
            Layout.Write(entries + 0x20 + 24 * i + 16, rows[i].Value);
        }
        var dictionary = Object(Class("Dictionary`2", "System.Collections.Generic"), 0x50);
        Layout.Write(dictionary + 0x18, entries);
        Layout.Write(dictionary + 0x20, rows.Count);
        return dictionary;
    }

    /// <summary>SharedModelManager's statics block, through the class the module's slots hold
    /// (both the Raid 1.200 slot the forest reader reads and this build's).</summary>
    public nint SharedStatics()
    {
        var klass = Marshal.ReadIntPtr(Module.Base + (nint)ModuleImage.Raid1200SharedModelManagerSlot);
        if (klass == 0)
        {
            klass = Class("SharedModelManager", "SharedModel", 0, 0x20);
            Module.SetSlot(ModuleImage.Raid1200SharedModelManagerSlot, klass);
            Module.SetSlot(ModuleImage.SharedModelManagerSlot, klass);
        }
        if (Layout.StaticsOf(klass) == 0) Layout.Write(klass + NativeLayout.ClassStatics, Layout.Alloc(0x20));
        return Layout.StaticsOf(klass);
    }

    /// <summary>The object a field holds, laid there (of the named class) when it holds none.</summary>
    public nint Field(nint field, string name, string namespc, int size)
    {
        var value = Marshal.ReadIntPtr(field);
        if (value == 0) Layout.Write(field, value = Object(Class(name, namespc), size));
        return value;
    }
}
