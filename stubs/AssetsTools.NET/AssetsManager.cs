// Stand-in replacement for the AssetsTools.NET package: loads one uncompressed UnityFS bundle.
//
// Byte layout read by this stand-in (a bundle writer must follow it exactly):
//
// Bundle, big-endian, cstring = UTF-8 bytes ending in one 0 byte:
//   cstring "UnityFS"; u32 format version, 6, 7 or 8; cstring player version (e.g. "5.x.x");
//   cstring engine version (e.g. "2021.3.0f1"); i64 whole file size (not checked);
//   u32 block info size as stored; u32 block info size expanded (the two must be equal);
//   u32 flags: bits 0-5 compression, must be 0; 0x40 block info and directory stored together,
//   required; 0x80 block info at the end of the file instead of after the header, optional;
//   0x200 zero padding to a multiple of 16 (from the file start) before the block data, optional.
//   Version 7 and 8 only: zero padding to a multiple of 16 right after the header.
//   Block info (stays big-endian): 16 bytes hash (not checked); i32 block count; per block
//   u32 expanded size, u32 stored size (equal), u16 flags (bits 0-5 must be 0); i32 node count;
//   per node i64 offset, i64 size, u32 flags, cstring name.
//   Block data: the blocks back to back form one stream; node offsets count from its start and
//   each node must lie wholly inside it. Nodes: "CAB-<hex>" (the serialized file) and
//   "CAB-<hex>.resS" (raw texture bytes).
//
// Serialized file (the "CAB-<hex>" node), version 17 to 22, header big-endian:
//   u32 metadata size, u32 file size, u32 version, u32 data offset, u8 endianness (0 = little),
//   3 zero bytes; version 22 puts 0 in the first, second and fourth u32 and goes on with
//   u32 metadata size, i64 file size, i64 data offset, i64 0.
//   Metadata, in the file's endianness: cstring engine version; i32 target platform;
//   u8 type trees embedded, must be 1; i32 type count; per type: i32 Unity class id;
//   u8 stripped; i16 script index (-1); class 114 only: 16 bytes script hash; 16 bytes type hash;
//   type tree: i32 node count; i32 string buffer size; per node u16 version, u8 depth (the root
//   0, a child one more than its parent), u8 flags (1 = array), u32 type name offset,
//   u32 field name offset, i32 byte size, i32 index, u32 meta flags (0x4000 = zero padding to a
//   multiple of 4 after the value); version 19 and up: u64 reference type hash; then the string
//   buffer of cstrings the offsets point into (offsets with the top bit set, Unity's built-in
//   string table, are refused); version 21 and up: i32 count and that many i32 dependencies.
//   i32 object count; per object: zero padding to a multiple of 4 from the serialized file
//   start, i64 path id, u32 data start (i64 in version 22) counted from the data offset,
//   u32 byte size, i32 index into the type list. Nothing after the objects is read.
//
// Object data, in the file's endianness, walks the type tree: bool, SInt8, UInt8, char 1 byte;
//   SInt16, UInt16, short, unsigned short 2; int, SInt32, unsigned int, UInt32, float 4;
//   SInt64, UInt64, long long, unsigned long long, FileSize, double 8. An array node (flags 1,
//   named "Array", children "size" int and "data") holds i32 count and that many "data" values;
//   a "string" node (child "Array" with "size" int and "data" char) holds i32 length and the
//   UTF-8 bytes. Every other node holds its children in order. Padding of 0x4000 counts from the
//   object start. Arrays of 1-byte values are kept raw (no child per byte).
//   Fields read, found by name (others may sit between them):
//   Sprite (213): string m_Name; PPtr<SpriteAtlas> m_SpriteAtlas {int m_FileID, SInt64 m_PathID};
//   pair m_RenderDataKey {GUID first {unsigned int data[0] to data[3]}, SInt64 second}.
//   SpriteAtlas (687078895): map m_RenderDataMap {Array {int size, pair data {pair first (as the
//   key above, compared byte for byte), SpriteAtlasData second {PPtr<Texture2D> texture,
//   PPtr<Texture2D> alphaTexture, Rectf textureRect {float x, y, width, height},
//   unsigned int settingsRaw}}}}.
//   Texture2D (28): int m_Width; int m_Height; int m_TextureFormat (10 DXT1, 12 DXT5);
//   StreamingInfo m_StreamData {UInt64 offset, unsigned int size,
//   string path = "archive:/CAB-<hex>/CAB-<hex>.resS"}; offset and size point into the .resS node.
//   Texture bytes: 4x4 blocks row by row, first block row at the texture's bottom; DXT1 blocks of
//   8 bytes (u16 colour 0, u16 colour 1 as RGB565, u32 2-bit indices, little-endian), DXT5 blocks
//   of 16 (u8 alpha 0, u8 alpha 1, 48 bits of 3-bit indices, then a DXT1-style colour block).
namespace AssetsTools.NET.Extra;

public sealed class AssetsManager
{
    private readonly List<BundleFileInstance> bundles = [];
    private readonly List<AssetsFileInstance> files = [];

    // Only uncompressed bundles are read, so there is never anything to decompress.
    public BundleFileInstance LoadBundleFile(Stream stream, string path, bool decompress)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var instance = new BundleFileInstance(new AssetBundleFile(copy.ToArray()), path);
        bundles.Add(instance);
        return instance;
    }

    // No other file is ever referenced by the bundles read here, so dependencies are not loaded.
    public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bundle, string name, bool loadDependencies)
    {
        int index = bundle.file.GetFileIndex(name);
        if (index < 0) throw new InvalidDataException($"Bundle has no file {name}.");
        bundle.file.GetFileRange(index, out long offset, out long length);
        var instance = new AssetsFileInstance(new AssetsFile(bundle.file.DataReader.Slice(offset, length)), name);
        files.Add(instance);
        return instance;
    }

    public AssetTypeValueField GetBaseField(AssetsFileInstance instance, AssetFileInfo info) =>
        info is null ? throw new InvalidDataException("No such asset.") : instance.file.ReadBaseField(info);

    public void UnloadAll()
    {
        files.Clear();
        bundles.Clear();
    }
}

public sealed class BundleFileInstance(AssetBundleFile file, string path)
{
    public readonly AssetBundleFile file = file;
    public readonly string path = path;
}

public sealed class AssetsFileInstance(AssetsFile file, string path)
{
    public readonly AssetsFile file = file;
    public readonly string path = path;
}
