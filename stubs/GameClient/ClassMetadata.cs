using System.Globalization;
using System.Text.Json;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The state's classes laid out in memory: a class block each (parents linked), a method block per
/// method (its address is the method handle), and the static values written 8 bytes apart into the
/// class's statics block (a static field's offset is its place there).
/// </summary>
public sealed class ClassMetadata
{
    public sealed record LaidClass(ClassState State, nint Address, IReadOnlyDictionary<string, nint> Methods,
        IReadOnlyDictionary<string, int> StaticOffsets);

    public IReadOnlyList<LaidClass> Classes { get; }

    public ClassMetadata(GameState state, NativeLayout layout)
    {
        var addresses = state.Classes.Select(type => layout.Class(type.Name, type.Namespace, 0, type.Statics.Count * 8))
            .ToArray();
        var classes = new List<LaidClass>();
        for (int i = 0; i < addresses.Length; i++)
        {
            var type = state.Classes[i];
            var klass = addresses[i];
            if (type.Parent != null)
            {
                var parent = state.Classes.FindIndex(other => other.Name == type.Parent);
                if (parent < 0) throw new JsonException($"class '{type.Name}' names parent '{type.Parent}', which the state lacks");
                layout.Write(klass + NativeLayout.ClassParent, addresses[parent]);
            }
            var offsets = new Dictionary<string, int>();
            foreach (var (field, value) in type.Statics)
            {
                offsets[field] = offsets.Count * 8;
                WriteStatic(layout, layout.StaticsOf(klass) + offsets[field], value);
            }
            classes.Add(new(type, klass, type.Methods.Keys.ToDictionary(name => name, name => layout.Method(klass, name)),
                offsets));
        }
        Classes = classes;
    }

    /// <summary>The classes named <paramref name="name"/>; a null namespace matches any.</summary>
    public IReadOnlyList<LaidClass> Named(string name, string? namespc) =>
        Classes.Where(type => type.State.Name == name && (namespc == null || type.State.Namespace == namespc)).ToArray();

    private static void WriteStatic(NativeLayout layout, nint at, WireValue value)
    {
        if (value.Value is not { ValueKind: not JsonValueKind.Null } raw) return;
        switch (value.Type)
        {
            case "bool": layout.Write(at, raw.GetBoolean() ? (byte)1 : (byte)0); break;
            case "i32": layout.Write(at, raw.GetInt32()); break;
            case "i64":
                layout.Write(at, raw.ValueKind == JsonValueKind.String
                    ? long.Parse(raw.GetString()!, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)
                    : raw.GetInt64());
                break;
            case "f32": layout.Write(at, raw.GetSingle()); break;
            case "f64": layout.Write(at, raw.GetDouble()); break;
        }
    }
}
