// Stand-in replacement for the AssetsTools.NET package: a serialized assets file with embedded type trees.
using System.Text;

namespace AssetsTools.NET;

public sealed class AssetsFile
{
    private readonly AssetsFileReader reader;
    private readonly long dataOffset;
    private readonly List<AssetFileInfo> assets = [];
    private readonly Dictionary<long, AssetFileInfo> byPathId = [];

    internal AssetsFile(AssetsFileReader reader)
    {
        this.reader = reader;
        reader.BigEndian = true;
        reader.Position = 0;
        reader.ReadUInt32();
        reader.ReadUInt32();
        uint version = reader.ReadUInt32();
        dataOffset = reader.ReadUInt32();
        // Only serialized file versions 17 to 22 are read here; AssetsTools.NET also reads older
        // ones.
        if (version is < 17 or > 22) throw new InvalidDataException($"Unsupported serialized file version {version}.");
        bool bigEndian = reader.ReadByte() != 0;
        reader.Position += 3;
        if (version >= 22)
        {
            reader.ReadUInt32();
            reader.ReadInt64();
            dataOffset = reader.ReadInt64();
            reader.ReadInt64();
        }
        reader.BigEndian = bigEndian;
        reader.ReadNullTerminated();
        reader.ReadInt32();
        // A file without embedded type trees throws here, while the library can read it with a
        // class database.
        if (reader.ReadByte() != 1) throw new InvalidDataException("Serialized file has no embedded type trees.");

        int typeCount = reader.ReadInt32();
        var types = new List<(int ClassId, TypeTreeNode[] Tree)>();
        for (int i = 0; i < typeCount; i++)
        {
            int classId = reader.ReadInt32();
            reader.ReadByte();
            reader.ReadInt16();
            reader.Position += classId == 114 ? 32 : 16;
            types.Add((classId, ReadTree(version)));
            if (version >= 21)
            {
                int dependencies = reader.ReadInt32();
                if (dependencies < 0) throw new InvalidDataException("Negative type dependency count.");
                reader.Position += dependencies * 4L;
            }
        }

        int objectCount = reader.ReadInt32();
        for (int i = 0; i < objectCount; i++)
        {
            reader.Align(4);
            long pathId = reader.ReadInt64();
            long byteStart = version >= 22 ? reader.ReadInt64() : reader.ReadUInt32();
            uint byteSize = reader.ReadUInt32();
            int typeIndex = reader.ReadInt32();
            if (typeIndex < 0 || typeIndex >= types.Count)
                throw new InvalidDataException($"Object {pathId} names no known type.");
            var info = new AssetFileInfo(pathId, types[typeIndex].ClassId, byteStart, byteSize, types[typeIndex].Tree);
            if (!byPathId.TryAdd(pathId, info)) throw new InvalidDataException($"Path ID {pathId} appears twice.");
            assets.Add(info);
        }
    }

    public List<AssetFileInfo> GetAssetsOfType(AssetClassID type) =>
        assets.Where(info => info.TypeId == (int)type).ToList();

    public AssetFileInfo? GetAssetInfo(long pathId) => byPathId.GetValueOrDefault(pathId);

    internal AssetTypeValueField ReadBaseField(AssetFileInfo info) =>
        AssetTypeValueField.Read(info.Tree, reader.Slice(checked(dataOffset + info.ByteStart), info.ByteSize));

    private TypeTreeNode[] ReadTree(uint version)
    {
        int nodeCount = reader.ReadInt32();
        int stringSize = reader.ReadInt32();
        var raw = new List<(int Level, bool Array, uint Type, uint Name, bool Align)>();
        for (int i = 0; i < nodeCount; i++)
        {
            reader.ReadUInt16();
            int level = reader.ReadByte();
            bool array = (reader.ReadByte() & 1) != 0;
            uint type = reader.ReadUInt32();
            uint name = reader.ReadUInt32();
            reader.ReadInt32();
            reader.ReadInt32();
            bool align = (reader.ReadUInt32() & 0x4000) != 0;
            if (version >= 19) reader.ReadUInt64();
            if (i == 0 ? level != 0 : level < 1 || level > raw[i - 1].Level + 1)
                throw new InvalidDataException("Malformed type tree depth.");
            raw.Add((level, array, type, name, align));
        }
        if (raw.Count == 0) throw new InvalidDataException("Empty type tree.");
        byte[] strings = reader.ReadBytes(stringSize);
        string Text(uint offset)
        {
            int end = offset < strings.Length ? Array.IndexOf(strings, (byte)0, (int)offset) : -1;
            if (end < 0) throw new InvalidDataException("Type tree string outside the local string buffer.");
            return Encoding.UTF8.GetString(strings, (int)offset, end - (int)offset);
        }
        return raw.Select(node => new TypeTreeNode(Text(node.Type), Text(node.Name), node.Level, node.Array, node.Align)).ToArray();
    }
}

public sealed class AssetFileInfo
{
    internal AssetFileInfo(long pathId, int typeId, long byteStart, uint byteSize, TypeTreeNode[] tree) =>
        (PathId, TypeId, ByteStart, ByteSize, Tree) = (pathId, typeId, byteStart, byteSize, tree);

    public long PathId { get; }
    public int TypeId { get; }
    internal long ByteStart { get; }
    internal uint ByteSize { get; }
    internal TypeTreeNode[] Tree { get; }
}

internal sealed record TypeTreeNode(string Type, string Name, int Level, bool IsArray, bool Align);

public enum AssetClassID
{
    Texture2D = 28,
    Sprite = 213,
    SpriteAtlas = 687078895,
}
