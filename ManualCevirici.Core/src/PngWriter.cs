/*
 * Saves a buffer of BGRA bytes as an 8-bit RGB PNG: an IHDR header, a single zlib-compressed IDAT
 * chunk built row by row, and IEND, each framed by Chunk with its length and CRC. Transparency is
 * removed by blending every pixel onto white.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ManualCevirici.Core;

public static class PngWriter
{
    public static void WriteBgra(string path, int width, int height, byte[] pixels)
    {
        // The buffer must hold exactly four bytes per pixel; checked makes an overflowing size
        // throw instead of wrapping.
        if (width <= 0 || height <= 0 || pixels.Length != checked(width * height * 4))
        {
            throw new ArgumentException("Görüntü boyutu geçersiz.");
        }
        using var file = File.Create(path);
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4, 4), height);
        // Bit depth 8 and colour type 2 (RGB); the remaining bytes stay zero, selecting the
        // default compression, filter and interlace.
        header[8] = 8; header[9] = 2;
        Chunk(file, "IHDR", header);
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
        {
            var row = new byte[1 + width * 3];
            for (int y = 0; y < height; y++)
            {
                // Filter byte 0 leaves each row unfiltered.
                row[0] = 0;
                for (int x = 0; x < width; x++)
                {
                    int s = (y * width + x) * 4, t = 1 + x * 3, alpha = pixels[s + 3];
                    // The source offsets reverse BGRA into RGB while blending onto white: a black
                    // pixel at alpha 128 gives (0 + 255×127)/255 = 127.
                    row[t] = (byte)((pixels[s + 2] * alpha + 255 * (255 - alpha)) / 255);
                    row[t + 1] = (byte)((pixels[s + 1] * alpha + 255 * (255 - alpha)) / 255);
                    row[t + 2] = (byte)((pixels[s] * alpha + 255 * (255 - alpha)) / 255);
                }
                z.Write(row);
            }
        }
        Chunk(file, "IDAT", raw.ToArray());
        Chunk(file, "IEND", []);
    }
    private static void Chunk(Stream stream, string type, byte[] bytes)
    {
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(size, bytes.Length);
        stream.Write(size);
        var t = System.Text.Encoding.ASCII.GetBytes(type);
        stream.Write(t); stream.Write(bytes);
        uint c = uint.MaxValue;
        foreach (byte b in t.Concat(bytes))
        {
            c ^= b;
            // This is a bitwise CRC-32 over the chunk type and data, as PNG requires.
            for (int i = 0; i < 8; i++) c = (c >> 1) ^ (uint)(((c & 1) == 1) ? 0xEDB88320 : 0);
        }
        BinaryPrimitives.WriteUInt32BigEndian(size, ~c);
        stream.Write(size);
    }
}
