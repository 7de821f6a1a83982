// Stand-in replacement for the AssetsTools.NET package: DXT1/DXT5 texture decoding.
using System.Buffers.Binary;

namespace AssetsTools.NET.Texture;

public enum TextureFormat
{
    DXT1 = 10,
    DXT5 = 12,
}

public static class TextureFile
{
    // Returns width * height texels of 4 bytes, RGBA (BGRA when bgra), rows in stored order.
    public static byte[] DecodeManagedData(byte[] data, TextureFormat format, int width, int height, bool bgra)
    {
        // Only DXT1 and DXT5 decode here, while the library's TextureFile decodes many more
        // formats, which its TextureFormat enum lists.
        if (format is not (TextureFormat.DXT1 or TextureFormat.DXT5))
            throw new NotSupportedException($"Texture format {format} is not supported.");
        int blockSize = format == TextureFormat.DXT1 ? 8 : 16;
        int blocksWide = (width + 3) / 4;
        int blocksHigh = (height + 3) / 4;
        if (width <= 0 || height <= 0 || data.Length < checked(blocksWide * blocksHigh * blockSize))
            throw new InvalidDataException("Texture data is shorter than its size needs.");
        byte[] output = new byte[checked(width * height * 4)];
        Span<byte> colours = stackalloc byte[16];
        Span<byte> alphas = stackalloc byte[16];
        for (int blockY = 0; blockY < blocksHigh; blockY++)
            for (int blockX = 0; blockX < blocksWide; blockX++)
            {
                var block = data.AsSpan((blockY * blocksWide + blockX) * blockSize, blockSize);
                if (format == TextureFormat.DXT5)
                {
                    Alphas(block[..8], alphas);
                    block = block[8..];
                }
                Colours(block, format == TextureFormat.DXT1, colours);
                uint indices = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
                for (int i = 0; i < 16; i++)
                {
                    int x = blockX * 4 + i % 4, y = blockY * 4 + i / 4;
                    if (x >= width || y >= height) continue;
                    int colour = (int)(indices >> (2 * i) & 3) * 4, at = (y * width + x) * 4;
                    output[at] = colours[colour + (bgra ? 2 : 0)];
                    output[at + 1] = colours[colour + 1];
                    output[at + 2] = colours[colour + (bgra ? 0 : 2)];
                    output[at + 3] = format == TextureFormat.DXT5 ? alphas[i] : colours[colour + 3];
                }
            }
        return output;
    }

    // Four RGBA palette entries from two RGB565 end points; DXT1 with colour 0 <= colour 1 uses
    // three colours and transparent black, DXT5 always the four-colour mode.
    private static void Colours(ReadOnlySpan<byte> block, bool dxt1, Span<byte> palette)
    {
        ushort first = BinaryPrimitives.ReadUInt16LittleEndian(block);
        ushort second = BinaryPrimitives.ReadUInt16LittleEndian(block[2..]);
        Expand(first, palette);
        Expand(second, palette[4..]);
        bool four = !dxt1 || first > second;
        for (int channel = 0; channel < 3; channel++)
        {
            int a = palette[channel], b = palette[4 + channel];
            palette[8 + channel] = (byte)(four ? (2 * a + b) / 3 : (a + b) / 2);
            palette[12 + channel] = (byte)(four ? (a + 2 * b) / 3 : 0);
        }
        palette[11] = 255;
        palette[15] = (byte)(four ? 255 : 0);
    }

    private static void Expand(ushort colour, Span<byte> rgba)
    {
        int red = colour >> 11, green = colour >> 5 & 63, blue = colour & 31;
        rgba[0] = (byte)(red << 3 | red >> 2);
        rgba[1] = (byte)(green << 2 | green >> 4);
        rgba[2] = (byte)(blue << 3 | blue >> 2);
        rgba[3] = 255;
    }

    // Sixteen alphas from two end points and 3-bit indices: eight interpolated values when
    // alpha 0 > alpha 1, else six plus 0 and 255.
    private static void Alphas(ReadOnlySpan<byte> block, Span<byte> alphas)
    {
        int first = block[0], second = block[1];
        Span<byte> palette = stackalloc byte[8];
        palette[0] = (byte)first;
        palette[1] = (byte)second;
        for (int i = 2; i < 8; i++)
            palette[i] = (byte)(first > second
                ? ((8 - i) * first + (i - 1) * second) / 7
                : i < 6 ? ((6 - i) * first + (i - 1) * second) / 5 : i == 6 ? 0 : 255);
        ulong bits = 0;
        for (int i = 0; i < 6; i++) bits |= (ulong)block[2 + i] << (8 * i);
        for (int i = 0; i < 16; i++) alphas[i] = palette[(int)(bits >> (3 * i) & 7)];
    }
}
