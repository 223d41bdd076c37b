/*
 * Sets or reads the physical resolution of a PNG by editing its pHYs chunk. WithDpi walks the
 * chunk list, drops any existing pHYs and inserts a fresh one directly after IHDR, with a CRC-32
 * computed from a lookup table built once. ReadDpi walks the same chunk list and stops at the
 * first image data chunk.
 */
namespace Fotobox.App.Printing;

using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>Writes the pHYs chunk (print resolution) into a PNG.</summary>
public static class PngDpi
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static byte[] WithDpi(byte[] png, int dpi)
    {
        // 33 bytes is the 8-byte signature plus a complete 25-byte IHDR chunk. Anything shorter or
        // without the signature is returned unchanged.
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signature))
        {
            return png;
        }

        // Converts dots per inch to pixels per metre. For example, 300 dpi gives 300 / 0.0254 ≈
        // 11811.
        var perMeter = (uint)Math.Round(dpi / 0.0254);
        // Chunk layout: 4-byte length (9), 4-byte type, x and y pixels per metre, a unit byte
        // where 1 means metres, and a 4-byte CRC, for 21 bytes in total.
        var chunk = new byte[21];
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(0), 9);
        Encoding.ASCII.GetBytes("pHYs").CopyTo(chunk, 4);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8), perMeter);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(12), perMeter);
        chunk[16] = 1;
        // The CRC covers the type and data (13 bytes) but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(17), Crc(chunk.AsSpan(4, 13)));

        using var result = new MemoryStream(png.Length + chunk.Length);
        result.Write(png, 0, 8);
        var position = 8;
        var written = false;
        while (position + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(position));
            // A length that would run past the end stops the walk; the remaining bytes are then
            // copied raw.
            if (length > (uint)(png.Length - position - 12))
            {
                break;
            }
            var type = Encoding.ASCII.GetString(png, position + 4, 4);
            var total = 12 + (int)length;
            // Existing pHYs chunks are dropped so the file ends up with only the new one.
            if (type != "pHYs")
            {
                result.Write(png, position, total);
            }
            // Inserting right after IHDR keeps pHYs ahead of the image data, as PNG requires.
            // Without an IHDR chunk no pHYs is added.
            if (type == "IHDR" && !written)
            {
                result.Write(chunk);
                written = true;
            }
            position += total;
        }
        if (position < png.Length)
        {
            result.Write(png, position, png.Length - position);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Returns null if no metre-based pHYs chunk comes before the first IDAT or if a chunk length
    /// is inconsistent. The signature is not checked. For example, 11811 × 0.0254 rounds back to
    /// 300.
    /// </summary>
    public static int? ReadDpi(byte[] png)
    {
        var position = 8;
        while (position + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(position));
            if (length > (uint)(png.Length - position - 12))
            {
                return null;
            }
            var type = Encoding.ASCII.GetString(png, position + 4, 4);
            if (type == "pHYs" && length == 9 && png[position + 16] == 1)
            {
                return (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(position + 8)) * 0.0254);
            }
            if (type == "IDAT")
            {
                return null;
            }
            position += 12 + (int)length;
        }
        return null;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Standard CRC-32 as used for PNG chunks: starts from all ones, processes one byte per table
    /// lookup, and inverts the result at the end.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[n] = c;
        }
        return table;
    }
}
