/*
 * Opens a profile asset bundle held in memory, loads its one serialized CAB file, and turns named
 * sprites into PNG images. Sprites lists sprite names with their path IDs. Png takes one name and
 * ID, follows the sprite to its atlas render data and then to a texture in the same file. It
 * decodes that DXT1 or DXT5 texture once per path ID into a cache, crops the sprite rectangle with
 * its rows reversed, and encodes the crop as PNG. Everything loaded belongs to one AssetsManager
 * that Dispose unloads, so Png must be called before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using AssetsTools.NET.Texture;

namespace ZentaTia.Engine;

internal sealed class ProfileBundle : IDisposable
{
    private readonly BundleFileInstance bundle;
    private readonly AssetsFileInstance assets;
    /// <summary>
    /// Owns both the bundle and the inner assets file; UnloadAll in Dispose and in the
    /// constructor's failure path releases them together.
    /// </summary>
    private readonly AssetsManager manager = new();
    /// <summary>
    /// Cache keyed by texture path ID, holding the decoded pixel buffer (read as 4 bytes per pixel
    /// when cropping) and its size; it is a plain Dictionary with no locking and only grows for the
    /// life of the instance.
    /// </summary>
    private readonly Dictionary<long, (byte[] Texel, int Width, int Height)> decodedTextures = new();

    internal ProfileBundle(byte[] bytes)
    {
        try
        {
            // The byte array is wrapped read-only, and "profile.bundle" is only the label the
            // manager records for it.
            bundle = manager.LoadBundleFile(new MemoryStream(bytes, false),
                "profile.bundle", false);
            // Caps the sum of all blocks' decompressed sizes at 64 MiB (67108864 bytes) before any
            // inner file is loaded.
            if (bundle.file.BlockAndDirInfo.BlockInfos.Sum(block => block.DecompressedSize) >
                67108864L)
                throw new InvalidDataException("Profile bundle exceeds the expanded size limit.");
            // Exactly one entry must start with "CAB-", contain no dot (which excludes the ".resS"
            // stream) and have no directory part; Single throws InvalidOperationException, not
            // InvalidDataException, when none or several match.
            var name = bundle.file.GetAllFileNames().Single(n =>
                n.StartsWith("CAB-", StringComparison.Ordinal) && !n.Contains('.') &&
                Path.GetFileName(n) == n);
            assets = manager.LoadAssetsFileFromBundle(bundle, name, false);
        }
        catch { manager.UnloadAll(); throw; }
    }

    private AssetTypeValueField Read(AssetFileInfo info) =>
        manager.GetBaseField(assets, info);

    /// <summary>
    /// Every sprite is read in full to get its name; ToDictionary throws if two sprites share a
    /// name.
    /// </summary>
    internal Dictionary<string, long> Sprites() => assets.file.GetAssetsOfType(AssetClassID.Sprite)
        .ToDictionary(i => Read(i)["m_Name"].AsString, i => i.PathId);

    /// <summary>
    /// Resolves a pointer only inside this file: FileID must be 0, and the target's type must
    /// match, so an unknown path ID (null info) is refused as well.
    /// </summary>
    private AssetTypeValueField Local(AssetTypeValueField pointer, AssetClassID type)
    {
        var info = assets.file.GetAssetInfo(pointer["m_PathID"].AsLong);
        if (pointer["m_FileID"].AsInt != 0 || info?.TypeId != (int)type)
            throw new InvalidDataException("Unexpected profile sprite reference.");
        return Read(info);
    }

    internal byte[] Png(string name, long spriteId)
    {
        var sprite = Read(assets.file.GetAssetInfo(spriteId));
        // Rejects a path ID that now points to a sprite with another name than the caller expects.
        if (sprite["m_Name"].AsString != name)
            throw new InvalidDataException("Profile sprite changed.");

        var atlas = Local(sprite["m_SpriteAtlas"],
            AssetClassID.SpriteAtlas);
        // The render key is matched by its serialized bytes against each map entry's "first";
        // Single requires exactly one match.
        var key = sprite["m_RenderDataKey"].WriteToByteArray();
        var renderData = atlas["m_RenderDataMap"]["Array"].Children
            .Single(entry => entry["first"].WriteToByteArray().AsSpan()
                .SequenceEqual(key))["second"];
        // Only render data whose low six settings bits equal 3 and that has no separate alpha
        // texture is accepted.
        if ((renderData["settingsRaw"].AsUInt & 0x3fU) != 3U ||
            renderData["alphaTexture"]["m_PathID"].AsLong != 0L)
            throw new InvalidDataException("Unsupported profile atlas packing.");

        var textureRef = renderData["texture"];
        long pathId = textureRef["m_PathID"].AsLong;
        // Decode work is done once per texture; later sprites on the same atlas reuse the cached
        // pixels.
        if (!decodedTextures.TryGetValue(pathId, out var decoded))
        {
            var texture = Local(textureRef, AssetClassID.Texture2D);
            int width = texture["m_Width"].AsInt;
            int height = texture["m_Height"].AsInt;
            var format = (TextureFormat)texture["m_TextureFormat"].AsInt;
            if (width <= 0 || width > 4096 || height <= 0 || height > 4096 ||
                format is not (TextureFormat.DXT1 or TextureFormat.DXT5))
                throw new InvalidDataException("Unsupported profile atlas texture.");
            var data = texture["m_StreamData"];
            string path = data["path"].AsString;
            // The stream must be the ".resS" sibling of this CAB, e.g. "CAB-x" gives
            // "archive:/CAB-x/CAB-x.resS".
            var bundleName = Path.GetFileName(assets.path);
            string resourceName = bundleName + ".resS";
            if (path != $"archive:/{bundleName}/{resourceName}")
                throw new InvalidDataException("Unexpected texture stream.");
            int resource = bundle.file.GetFileIndex(resourceName);
            if (resource < 0) throw new InvalidDataException("Missing atlas texture stream.");
            bundle.file.GetFileRange(resource, out long resourceOffset, out long resourceLength);
            long streamOffset = checked((long)data["offset"].AsULong);
            int streamSize = checked((int)data["size"].AsUInt);
            // A 100x60 texture has 25*15 = 375 four-by-four blocks, so it needs 3000 bytes in DXT1
            // (8 per block) or 6000 in DXT5 (16); only that many bytes are read, even if the
            // stream is larger.
            int blocks = checked((width + 3) / 4 * ((height + 3) / 4));
            int required = checked(blocks * (format == TextureFormat.DXT1 ? 8 : 16));
            // The end check subtracts instead of adding offset and size, so it cannot overflow.
            if (streamOffset < 0 || streamSize < required || streamSize > resourceLength ||
                streamOffset > resourceLength - streamSize)
                throw new InvalidDataException("Invalid profile atlas stream bounds.");
            var reader = bundle.file.DataReader;
            // The resource's range offset plus the stream offset gives an absolute position in the
            // bundle's data.
            reader.Position = checked(resourceOffset + streamOffset);
            var decodedPixels = TextureFile.DecodeManagedData(reader.ReadBytes(required),
                format, width, height, false);
            decoded = (decodedPixels, width, height);
            decodedTextures[pathId] = decoded;
        }

        var (texel, nativeWidth, nativeHeight) = decoded;
        var rect = renderData["textureRect"];
        // Edges are rounded separately, so x 10.4 and width 20.2 give left 10, right round(30.6) =
        // 31, width 21.
        int left = checked((int)Math.Round(rect["x"].AsFloat));
        int bottom = checked((int)Math.Round(rect["y"].AsFloat));
        int right = checked((int)Math.Round(rect["x"].AsFloat + rect["width"].AsFloat));
        int top = checked((int)Math.Round(rect["y"].AsFloat + rect["height"].AsFloat));
        int cropWidth = right - left;
        int cropHeight = top - bottom;
        // The crop must be 1 to 512 pixels on each side and lie fully inside the texture.
        if (cropWidth <= 0 || cropWidth > 512 || cropHeight <= 0 || cropHeight > 512 ||
            left < 0 || bottom < 0 || right > nativeWidth || top > nativeHeight)
            throw new InvalidDataException("Invalid profile sprite rectangle.");

        byte[] crop = new byte[cropWidth * cropHeight * 4];
        // Rows are counted from the rectangle's bottom, so output row 0 copies texture row top-1,
        // e.g. with bottom 0 and top 32 it takes row 31.
        for (int row = 0; row < cropHeight; row++)
            Buffer.BlockCopy(texel, ((top - row - 1) * nativeWidth + left) * 4, crop, row * cropWidth * 4, cropWidth * 4);

        using var png = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WritePng(crop, cropWidth, cropHeight,
            StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
        return png.ToArray();
    }

    /// <summary>
    /// Releases the bundle, the assets file and the manager's other loaded data together.
    /// </summary>
    public void Dispose() => manager.UnloadAll();
}
