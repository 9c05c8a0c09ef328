/*
 * Decode turns a PNG stream into RGBA bytes in two passes. It first walks the chunks, keeping the
 * header fields, palette and transparency, and gathers every IDAT chunk's data into one buffer. It
 * then inflates that buffer one scanline at a time. Unfilter undoes each scanline's filter against
 * the previous decoded line, calling Paeth for filter 4, and the samples are then widened to four
 * bytes per pixel.
 */
using System.IO.Compression;
using System.Text;

namespace WelneLia.Core.Rendering;

/// <summary>
/// Reads a PNG into straight RGBA bytes, four a pixel, row after row: what Texture2D.SetData takes
/// for a Color texture. Without a GraphicsDevice, so a picture can be read before a texture is
/// rented for it. Covers 8-bit greyscale, RGB, palette, grey with alpha and RGBA, not interlaced.
/// </summary>
public static class PngDecoder
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static (int Width, int Height, byte[] Pixels) Decode(Stream stream)
    {
        // leaveOpen leaves the caller's stream open after decoding, so the caller still owns and
        // disposes it.
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        if (!reader.ReadBytes(8).AsSpan().SequenceEqual(Signature))
            throw new InvalidDataException("Not a PNG file.");

        int width = 0, height = 0, depth = 0, colour = 0, interlace = 0;
        byte[] palette = Array.Empty<byte>(), paletteAlpha = Array.Empty<byte>();
        var compressed = new MemoryStream();
        while (true)
        {
            byte[] lengthBytes = reader.ReadBytes(4);
            // Chunk lengths are big-endian, so the most significant byte comes first: 00 00 00 0D
            // gives 13, the length of IHDR.
            int length = lengthBytes[0] << 24 | lengthBytes[1] << 16 | lengthBytes[2] << 8 | lengthBytes[3];
            string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
            byte[] data = reader.ReadBytes(length);
            reader.ReadBytes(4); // CRC
            if (type == "IHDR")
            {
                width = data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3];
                height = data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7];
                depth = data[8];
                colour = data[9];
                interlace = data[12];
            }
            else if (type == "PLTE") palette = data;
            else if (type == "tRNS") paletteAlpha = data;
            else if (type == "IDAT") compressed.Write(data);
            else if (type == "IEND") break;
        }
        // This check runs only after IEND, so it sees the header whatever the order of the other
        // chunks.
        if (depth != 8 || interlace != 0)
            throw new NotSupportedException($"PNG with bit depth {depth}, interlace {interlace}: only 8-bit, non-interlaced pictures are read.");

        // Bytes per pixel in a scanline: RGBA (6) has four, and palette (3) has one index byte.
        int channels = colour switch
        {
            0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4,
            _ => throw new InvalidDataException($"PNG colour type {colour} is not valid."),
        };
        // The stride leaves out the filter-type byte that starts each row, because that byte is
        // read separately below.
        int stride = width * channels;
        var previous = new byte[stride];
        var line = new byte[stride];
        // The output always has four bytes per pixel, whatever the source channels, so a 10×2
        // picture gives 80 bytes.
        var pixels = new byte[width * height * 4];
        // Writing the IDAT data left the position at the end, so it must be rewound before
        // inflating.
        compressed.Position = 0;
        using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
        for (int y = 0; y < height; y++)
        {
            int filter = inflate.ReadByte();
            inflate.ReadExactly(line);
            Unfilter(filter, line, previous, channels);
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4, i = x * channels;
                switch (colour)
                {
                    case 0: pixels[o] = pixels[o + 1] = pixels[o + 2] = line[i]; pixels[o + 3] = 255; break;
                    case 2: pixels[o] = line[i]; pixels[o + 1] = line[i + 1]; pixels[o + 2] = line[i + 2]; pixels[o + 3] = 255; break;
                    case 3:
                        // Each palette entry is three bytes, so index 2 reads bytes 6, 7 and 8.
                        int p = line[i];
                        pixels[o] = palette[p * 3]; pixels[o + 1] = palette[p * 3 + 1]; pixels[o + 2] = palette[p * 3 + 2];
                        // Palette entries past the end of tRNS are opaque.
                        pixels[o + 3] = p < paletteAlpha.Length ? paletteAlpha[p] : (byte)255;
                        break;
                    case 4: pixels[o] = pixels[o + 1] = pixels[o + 2] = line[i]; pixels[o + 3] = line[i + 1]; break;
                    // Colour type 6 already has the output's RGBA layout, so its four bytes are
                    // copied as they are.
                    default: Array.Copy(line, i, pixels, o, 4); break;
                }
            }
            (previous, line) = (line, previous);
        }
        return (width, height, pixels);
    }

    /// <summary>Undoes one scanline's filter in place, against the line above it (all zero for the
    /// first). Bytes to the left of the first pixel count as zero.</summary>
    private static void Unfilter(int filter, byte[] line, byte[] above, int bytesPerPixel)
    {
        for (int i = 0; i < line.Length; i++)
        {
            int left = i >= bytesPerPixel ? line[i - bytesPerPixel] : 0;
            int up = above[i];
            int upLeft = i >= bytesPerPixel ? above[i - bytesPerPixel] : 0;
            // The cast to byte wraps modulo 256: a raw 200 with a predictor of 100 gives 44.
            line[i] = (byte)(line[i] + filter switch
            {
                0 => 0,
                1 => left,
                2 => up,
                3 => (left + up) / 2,
                4 => Paeth(left, up, upLeft),
                _ => throw new InvalidDataException($"PNG filter {filter} is not valid."),
            });
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        // This returns whichever of left, up and up-left is closest to left+up−upLeft, with ties
        // going to left and then up. For a=10, b=20, c=5: p=25, pa=15, pb=5 and pc=20, so it
        // returns b.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
