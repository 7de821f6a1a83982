// Stand-in replacement for the AssetsTools.NET package: one field of an asset, read by its type tree.
using System.Text;

namespace AssetsTools.NET;

public sealed class AssetTypeValueField
{
    private readonly AssetsFileReader data;
    private readonly long start;
    private long end;
    private long integer;
    private double real;
    private bool isReal;
    private string? text;

    private AssetTypeValueField(string name, AssetsFileReader data)
    {
        Name = name;
        this.data = data;
        start = data.Position;
    }

    public string Name { get; }
    public List<AssetTypeValueField> Children { get; } = [];

    /// <summary>
    /// A missing child throws here, whereas in AssetsTools.NET the indexer returns a dummy field.
    /// </summary>
    public AssetTypeValueField this[string name] =>
        Children.FirstOrDefault(child => child.Name == name) ??
        throw new InvalidDataException($"Field {Name} has no child {name}.");

    public string AsString => text ?? throw new InvalidDataException($"Field {Name} is not a string.");
    public long AsLong => isReal ? (long)real : integer;
    public int AsInt => (int)AsLong;
    public uint AsUInt => (uint)AsLong;
    public ulong AsULong => (ulong)AsLong;
    public float AsFloat => isReal ? (float)real : integer;

    // The field's bytes as stored in the asset, without trailing alignment padding.
    public byte[] WriteToByteArray() => data.Peek(start, checked((int)(end - start))).ToArray();

    internal static AssetTypeValueField Read(TypeTreeNode[] tree, AssetsFileReader data)
    {
        int index = 0;
        return Read(tree, ref index, data);
    }

    // Reads the node at index and its subtree, then leaves index just past that subtree.
    private static AssetTypeValueField Read(TypeTreeNode[] tree, ref int index, AssetsFileReader data)
    {
        var node = tree[index];
        int next = index + 1;
        while (next < tree.Length && tree[next].Level > node.Level) next++;
        var field = new AssetTypeValueField(node.Name, data);
        if (node.IsArray || node.Type == "string")
        {
            if (next - index < (node.IsArray ? 3 : 2)) throw new InvalidDataException($"Array {node.Name} lacks its size or data node.");
            int count = data.ReadInt32();
            if (count < 0 || count > data.Length - data.Position) throw new InvalidDataException($"Bad size {count} of {node.Name}.");
            if (!node.IsArray)
            {
                field.text = Encoding.UTF8.GetString(data.ReadBytes(count));
                if (tree[index + 1].Align) data.Align(4);
            }
            else if (next == index + 3 && tree[index + 2].Type is "bool" or "SInt8" or "UInt8" or "char")
                data.Position += count;
            else
                for (int i = 0; i < count; i++)
                {
                    int element = index + 2;
                    field.Children.Add(Read(tree, ref element, data));
                }
        }
        else if (next == index + 1)
            ReadValue(field, node.Type, data);
        else
            for (int child = index + 1; child < next;)
                field.Children.Add(Read(tree, ref child, data));
        field.end = data.Position;
        if (node.Align) data.Align(4);
        index = next;
        return field;
    }

    private static void ReadValue(AssetTypeValueField field, string type, AssetsFileReader data)
    {
        switch (type)
        {
            case "bool" or "UInt8" or "char": field.integer = data.ReadByte(); break;
            case "SInt8": field.integer = (sbyte)data.ReadByte(); break;
            case "SInt16" or "short": field.integer = data.ReadInt16(); break;
            case "UInt16" or "unsigned short": field.integer = data.ReadUInt16(); break;
            case "int" or "SInt32": field.integer = data.ReadInt32(); break;
            case "UInt32" or "unsigned int": field.integer = data.ReadUInt32(); break;
            case "SInt64" or "UInt64" or "long long" or "unsigned long long" or "FileSize": field.integer = data.ReadInt64(); break;
            case "float": (field.real, field.isReal) = (BitConverter.Int32BitsToSingle(data.ReadInt32()), true); break;
            case "double": (field.real, field.isReal) = (BitConverter.Int64BitsToDouble(data.ReadInt64()), true); break;
            default: throw new InvalidDataException($"Unsupported field type {type}.");
        }
    }
}
