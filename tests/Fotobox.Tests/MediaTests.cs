/*
 * Encodes a two-frame GIF with GifEncoder and checks the bytes by hand: header, screen size,
 * trailer, a walk over extension and image blocks that collects frame delays, and an independent
 * LZW decoder whose indexes, looked up in the frame's local color table, must give back the
 * original pixels. A second test checks how a grading slider cleans and formats values.
 */
using Fotobox.Core.Media;
using Xunit;

namespace Fotobox.Tests;

public sealed class MediaTests
{
    [Fact]
    public void GifDecodesToTheSamePixels()
    {
        // 200 Farben, genau auf 5 Bit je Kanal: jede bekommt einen eigenen Eintrag der Farbtafel.
        // Zufällig verteilt, damit die LZW-Tafel voll läuft und neu beginnt.
        var random = new Random(7);
        // The pair (i % 32, i / 32) differs for every i below 200, so all 200 colors are distinct.
        var colors = Enumerable.Range(0, 200).Select(i => new[] { (byte)(i % 32 * 8), (byte)(i / 32 * 40), (byte)(i % 7 * 36) }).ToArray();
        int width = 120, height = 90;
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            // Random is seeded, so the same pixel pattern comes back on every run.
            var c = colors[random.Next(colors.Length)];
            (pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]) = (c[0], c[1], c[2], 255);
        }
        // Delays are given in milliseconds; GIF stores hundredths, so 600 and 70 become 60 and 7.
        var frames = new[] { new GifFrame(width, height, pixels, 600), new GifFrame(width, height, new byte[width * height * 4], 70) };

        using var stream = new MemoryStream();
        GifEncoder.Write(stream, frames);
        var gif = stream.ToArray();

        Assert.Equal("GIF89a"u8.ToArray(), gif[..6]);
        // Width and height sit little-endian right after the six-byte signature.
        Assert.Equal(width, BitConverter.ToUInt16(gif, 6));
        Assert.Equal(height, BitConverter.ToUInt16(gif, 8));
        Assert.Equal(0x3B, gif[^1]);

        // Blöcke ablaufen: Erweiterungen überspringen, Bilder zählen, das erste entpacken.
        int at = 13, count = 0;
        byte[]? first = null, palette = null;
        var delays = new List<int>();
        // The walk starts at byte 13, after the 6-byte header and 7-byte logical screen
        // descriptor, so it assumes no global color table follows.
        while (gif[at] != 0x3B)
        {
            if (gif[at] == 0x21)
            {
                // In a graphic control extension the delay follows introducer, label, block size
                // and packed byte, at offset 4.
                if (gif[at + 1] == 0xF9) delays.Add(BitConverter.ToUInt16(gif, at + 4));
                // Skips introducer and label, then each sub-block by its length byte until the
                // zero-length terminator.
                at += 2;
                while (gif[at] != 0) at += gif[at] + 1;
                at++;
                continue;
            }
            Assert.Equal(0x2C, gif[at]);
            // Packed byte 0x87 sets the local color table flag with size field 7, i.e. 2^(7+1) =
            // 256 entries of 3 bytes, 768 bytes in all.
            Assert.Equal(0x87, gif[at + 9]);
            var table = gif[(at + 10)..(at + 10 + 768)];
            // Skips the 10-byte descriptor, the color table and the LZW minimum code size byte.
            at += 10 + 768 + 1;
            var data = new List<byte>();
            // Image data is split into sub-blocks of up to 255 bytes; they are joined before
            // decoding.
            while (gif[at] != 0)
            {
                data.AddRange(gif[(at + 1)..(at + 1 + gif[at])]);
                at += gif[at] + 1;
            }
            at++;
            // Only the first frame is decoded; the second is counted only.
            if (count++ == 0) (first, palette) = (Decode(data.ToArray()), table);
        }

        Assert.Equal(2, count);
        Assert.Equal([60, 7], delays);
        Assert.Equal(width * height, first!.Length);
        for (var i = 0; i < first.Length; i++)
        {
            // Each decoded index picks three bytes from the local table, which must equal the
            // source pixel's RGB.
            Assert.Equal(pixels.AsSpan(i * 4, 3).ToArray(), palette!.AsSpan(first[i] * 3, 3).ToArray());
        }
    }

    /// <summary>Ein schlichter LZW-Leser nach der GIF-Beschreibung, 8 Bit Startbreite.</summary>
    private static byte[] Decode(byte[] data)
    {
        var output = new List<byte>();
        var table = new List<byte[]>();
        // Codes start at 9 bits, one more than the 8-bit minimum code size; bits is the read-ahead
        // buffer, filled least significant bit first.
        int size = 9, bits = 0, bitCount = 0, at = 0, previous = -1;
        while (true)
        {
            while (bitCount < size)
            {
                // Each new byte goes above the bits already buffered, matching GIF's LSB-first
                // packing.
                bits |= data[at++] << bitCount;
                bitCount += 8;
            }
            var code = bits & ((1 << size) - 1);
            bits >>= size;
            bitCount -= size;
            if (code == 256)
            {
                // Clear code: the table becomes the 256 single-byte entries plus the clear and end
                // codes, and the width returns to 9 bits.
                table = Enumerable.Range(0, 258).Select(i => new[] { (byte)i }).ToList();
                (size, previous) = (9, -1);
                continue;
            }
            // 257 is the end-of-information code.
            if (code == 257) return output.ToArray();
            // A code not yet in the table can only be the one about to be added: previous string
            // plus its own first byte.
            var entry = code < table.Count ? table[code] : [.. table[previous], table[previous][0]];
            output.AddRange(entry);
            // Each code after the first adds previous plus the first byte of the current entry, up
            // to the 4096 entries that 12 bits allow.
            if (previous >= 0 && table.Count < 4096) table.Add([.. table[previous], entry[0]]);
            previous = code;
            // When the table fills the current width, codes grow one bit, e.g. at 512 entries from
            // 9 to 10 bits, never past 12.
            if (table.Count == 1 << size && size < 12) size++;
        }
    }

    [Fact]
    public void SliderCleansAndFormats()
    {
        var exposure = Grading.Sliders.Single(s => s.Label == "Belichtung");

        // 0.333 becomes 0.35 and 9 becomes 2, so values are snapped to steps and capped at the
        // slider's maximum.
        Assert.Equal(0.35, exposure.Clean(0.333));
        Assert.Equal(2, exposure.Clean(9));
        // Formatting uses a German decimal comma, an explicit plus sign and the EV unit.
        Assert.Equal("+0,35 EV", exposure.Format(0.35));
        // A negative grain value is raised to the lower bound 0.
        Assert.Equal(0, Grading.Sliders.Single(s => s.Label == "Körnung").Clean(-20.4));
    }
}
