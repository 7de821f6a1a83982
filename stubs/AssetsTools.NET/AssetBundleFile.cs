// Stand-in replacement for the AssetsTools.NET package: an uncompressed UnityFS bundle.
namespace AssetsTools.NET;

public sealed class AssetBundleFile
{
    private readonly List<(long Offset, long Size, string Name)> nodes = [];

    internal AssetBundleFile(byte[] bytes)
    {
        var header = new AssetsFileReader(bytes, 0, bytes.Length, true);
        if (header.ReadNullTerminated() != "UnityFS") throw new InvalidDataException("Not a UnityFS bundle.");
        uint version = header.ReadUInt32();
        if (version is < 6 or > 8) throw new InvalidDataException($"Unsupported bundle version {version}.");
        header.ReadNullTerminated();
        header.ReadNullTerminated();
        header.ReadInt64();
        uint infoSize = header.ReadUInt32();
        uint infoExpanded = header.ReadUInt32();
        uint flags = header.ReadUInt32();
        // Compressed bundles and blocks throw here, while AssetsTools.NET can unpack LZMA and LZ4
        // ones.
        if ((flags & 0x3f) != 0 || infoSize != infoExpanded || (flags & 0x40) == 0)
            throw new InvalidDataException("Only uncompressed UnityFS bundles are supported.");
        if (version >= 7) header.Align(16);
        bool infoAtEnd = (flags & 0x80) != 0;
        var info = header.Slice(infoAtEnd ? bytes.Length - (long)infoSize : header.Position, infoSize);
        if (!infoAtEnd) header.Position += infoSize;
        if ((flags & 0x200) != 0) header.Align(16);

        info.Position = 16;
        int blockCount = info.ReadInt32();
        var blocks = new List<AssetBundleBlockInfo>();
        for (int i = 0; i < blockCount; i++)
        {
            uint expanded = info.ReadUInt32();
            uint stored = info.ReadUInt32();
            if (stored != expanded || (info.ReadUInt16() & 0x3f) != 0)
                throw new InvalidDataException("Compressed bundle blocks are not supported.");
            blocks.Add(new(expanded));
        }
        BlockAndDirInfo = new(blocks.ToArray());
        DataReader = header.Slice(header.Position, blocks.Sum(block => (long)block.DecompressedSize));
        DataReader.BigEndian = false;

        int nodeCount = info.ReadInt32();
        for (int i = 0; i < nodeCount; i++)
        {
            long offset = info.ReadInt64();
            long size = info.ReadInt64();
            info.ReadUInt32();
            string name = info.ReadNullTerminated();
            if (offset < 0 || size < 0 || offset > DataReader.Length - size)
                throw new InvalidDataException($"Bundle entry {name} lies outside the block data.");
            nodes.Add((offset, size, name));
        }
    }

    public BlockAndDirInfo BlockAndDirInfo { get; }
    public AssetsFileReader DataReader { get; }

    public List<string> GetAllFileNames() => nodes.Select(node => node.Name).ToList();

    public int GetFileIndex(string name) => nodes.FindIndex(node => node.Name == name);

    public void GetFileRange(int index, out long offset, out long length) =>
        (offset, length) = (nodes[index].Offset, nodes[index].Size);
}

public sealed class BlockAndDirInfo(AssetBundleBlockInfo[] blockInfos)
{
    public AssetBundleBlockInfo[] BlockInfos { get; } = blockInfos;
}

public sealed record AssetBundleBlockInfo(uint DecompressedSize);
