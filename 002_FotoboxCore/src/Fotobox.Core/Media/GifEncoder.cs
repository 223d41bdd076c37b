namespace Fotobox.Core.Media;

/// <summary>Ein Bild der Animation.</summary>
/// <param name="Pixels">Zeilenweise je Bildpunkt R, G, B, A (4 Bytes); Alpha wird nicht verwendet.</param>
/// <param name="DelayMs">Wie lange das Bild steht, in Millisekunden (GIF rechnet in Hundertsteln).</param>
public sealed record GifFrame(int Width, int Height, byte[] Pixels, int DelayMs);

/// <summary>
/// Schreibt ein GIF89a, das endlos läuft: jedes Bild mit eigener Farbtafel aus 256 Farben
/// (Median-Schnitt) und LZW-gepackt.
/// </summary>
public static class GifEncoder
{
    /// <summary>
    /// Needs at least one frame, and every frame needs at least one pixel. The header takes its
    /// size from the first frame.
    /// </summary>
    public static void Write(Stream stream, IReadOnlyList<GifFrame> frames)
    {
        var output = new BinaryWriter(stream);
        output.Write("GIF89a"u8);
        // Logischer Bildschirm in der Größe des ersten Bildes, ohne globale Farbtafel.
        output.Write((ushort)frames[0].Width);
        output.Write((ushort)frames[0].Height);
        output.Write((byte)0);
        output.Write((byte)0);
        output.Write((byte)0);
        // NETSCAPE2.0: Wiederholung 0 = endlos.
        output.Write([0x21, 0xFF, 11, .. "NETSCAPE2.0"u8, 3, 1, 0, 0, 0]);

        var palette = new byte[768];
        foreach (var frame in frames)
        {
            var indices = Quantize(frame, palette);
            // Rounded to the nearest hundredth: 125 ms gives 13, and 4 ms gives 0.
            var delay = (ushort)Math.Clamp((frame.DelayMs + 5) / 10, 0, ushort.MaxValue);
            // Steuerblock: Bild stehen lassen (Entsorgung 1), Dauer in Hundertsteln.
            output.Write([0x21, 0xF9, 4, 0x04, (byte)delay, (byte)(delay >> 8), 0, 0]);
            output.Write((byte)0x2C);
            // Every frame is placed at the top-left corner of the logical screen.
            output.Write((ushort)0);
            output.Write((ushort)0);
            output.Write((ushort)frame.Width);
            output.Write((ushort)frame.Height);
            output.Write((byte)0x87); // eigene Farbtafel mit 2^(7+1) Einträgen
            output.Write(palette);
            // Minimum code size 8, matching the clear code 256 and end code 257 in Compress.
            output.Write((byte)8);
            Compress(indices, output);
        }
        output.Write((byte)0x3B);
        output.Flush();
    }

    /// <summary>
    /// Median-Schnitt über die Farben mit 5 Bit je Kanal: die Schachtel mit den meisten Bildpunkten
    /// mal Ausdehnung wird an ihrem Median geteilt, bis 256 Schachteln stehen. Jede Schachtel gibt
    /// den Mittelwert ihrer Bildpunkte als Farbe.
    /// </summary>
    private static byte[] Quantize(GifFrame frame, byte[] palette)
    {
        var pixels = frame.Pixels;
        // 5 bits per channel make a 15-bit key, so there are 32768 slots.
        var count = new int[32768];
        var sums = new long[32768 * 3];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var key = Key(pixels[i], pixels[i + 1], pixels[i + 2]);
            count[key]++;
            sums[key * 3] += pixels[i];
            sums[key * 3 + 1] += pixels[i + 1];
            sums[key * 3 + 2] += pixels[i + 2];
        }

        // Only colours that occur take part in the splitting.
        var colors = Enumerable.Range(0, count.Length).Where(k => count[k] > 0).ToArray();
        var boxes = new List<(int Start, int End)> { (0, colors.Length) };
        while (boxes.Count < 256)
        {
            int best = -1, bestAxis = 0;
            long bestScore = 0;
            for (var b = 0; b < boxes.Count; b++)
            {
                var (start, end) = boxes[b];
                // A box with a single colour cannot be split.
                if (end - start < 2) continue;
                long pixelsIn = 0;
                for (var i = start; i < end; i++) pixelsIn += count[colors[i]];
                for (var axis = 0; axis < 3; axis++)
                {
                    int min = 31, max = 0;
                    for (var i = start; i < end; i++)
                    {
                        var c = Channel(colors[i], axis);
                        min = Math.Min(min, c);
                        max = Math.Max(max, c);
                    }
                    if ((max - min) * pixelsIn > bestScore)
                    {
                        (best, bestAxis, bestScore) = (b, axis, (max - min) * pixelsIn);
                    }
                }
            }
            // Fewer than 256 distinct colours end early. The unused palette entries stay black
            // from the Array.Clear.
            if (best < 0) break;

            var (from, to) = boxes[best];
            Array.Sort(colors, from, to - from, Comparer<int>.Create((x, y) => Channel(x, bestAxis) - Channel(y, bestAxis)));
            long total = 0, seen = 0;
            for (var i = from; i < to; i++) total += count[colors[i]];
            // Split stays between from + 1 and to - 1, so both halves keep at least one colour. It
            // stops once half of the pixels lie below it.
            var split = from + 1;
            for (; split < to - 1; split++)
            {
                seen += count[colors[split - 1]];
                if (seen * 2 >= total) break;
            }
            boxes[best] = (from, split);
            boxes.Add((split, to));
        }

        // The palette array is shared across frames, so it is cleared for every frame.
        Array.Clear(palette);
        var map = new byte[32768];
        for (var b = 0; b < boxes.Count; b++)
        {
            long n = 0, r = 0, g = 0, bl = 0;
            for (var i = boxes[b].Start; i < boxes[b].End; i++)
            {
                var key = colors[i];
                map[key] = (byte)b;
                n += count[key];
                r += sums[key * 3];
                g += sums[key * 3 + 1];
                bl += sums[key * 3 + 2];
            }
            // n is never 0, because every box holds colours with count above 0.
            palette[b * 3] = (byte)(r / n);
            palette[b * 3 + 1] = (byte)(g / n);
            palette[b * 3 + 2] = (byte)(bl / n);
        }

        var indices = new byte[pixels.Length / 4];
        for (var i = 0; i < indices.Length; i++)
        {
            indices[i] = map[Key(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2])];
        }
        return indices;
    }

    /// <summary>
    /// Example: r 255, g 0, b 8 gives 31 &lt;&lt; 10 | 0 | 1 = 31745.
    /// </summary>
    private static int Key(byte r, byte g, byte b) => (r >> 3) << 10 | (g >> 3) << 5 | b >> 3;

    /// <summary>
    /// Axis 0 is red (shift 10), axis 1 green (shift 5), axis 2 blue (shift 0).
    /// </summary>
    private static int Channel(int key, int axis) => (key >> (10 - 5 * axis)) & 31;

    /// <summary>LZW nach GIF-Art mit 8 Bit Startbreite, in Unterblöcken zu höchstens 255 Bytes.</summary>
    private static void Compress(byte[] indices, BinaryWriter output)
    {
        const int clear = 256, end = 257;
        var block = new byte[255];
        int used = 0, bits = 0, bitCount = 0, size = 9, next = 258;
        var table = new Dictionary<int, int>();

        void Emit(int code)
        {
            // At most 7 leftover bits plus a 12-bit code are pending, so the int never overflows.
            bits |= code << bitCount;
            bitCount += size;
            while (bitCount >= 8)
            {
                block[used++] = (byte)bits;
                bits >>= 8;
                bitCount -= 8;
                if (used == 255)
                {
                    output.Write((byte)255);
                    output.Write(block);
                    used = 0;
                }
            }
        }

        Emit(clear);
        int prefix = indices[0];
        for (var i = 1; i < indices.Length; i++)
        {
            // Prefix stays below 4096, so prefix << 8 | index is unique per pair.
            var key = prefix << 8 | indices[i];
            if (table.TryGetValue(key, out var code))
            {
                prefix = code;
                continue;
            }
            Emit(prefix);
            // Once the table holds 4096 codes, the current prefix is emitted at 12 bits, then a
            // clear code resets the table and width.
            if (next < 4096)
            {
                table[key] = next++;
                // Der Leser nimmt den Eintrag erst mit dem nächsten Code auf und wird dann breiter.
                if (next - 1 == 1 << size) size++;
            }
            else
            {
                Emit(clear);
                table.Clear();
                (next, size) = (258, 9);
            }
            prefix = indices[i];
        }
        Emit(prefix);
        Emit(end);
        if (bitCount > 0) block[used++] = (byte)bits;
        if (used > 0)
        {
            output.Write((byte)used);
            output.Write(block, 0, used);
        }
        // The zero-length sub-block ends the image data.
        output.Write((byte)0);
    }
}
