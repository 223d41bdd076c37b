namespace Fotobox.Core.Media;

/// <summary>
/// The usable part of a Photoshop file: the finished <b>composite</b> image.
/// A .psd also stores its layers and retouch adjustments; reading those without
/// a library would be a project of its own, so we take what Photoshop has already
/// put together (and what any other program would show as well).
/// </summary>
/// <param name="Width">Pixel width.</param>
/// <param name="Height">Pixel height.</param>
/// <param name="Rgba">RGBA bytes, four per pixel, alpha not premultiplied.</param>
/// <param name="HasTransparency">True if the picture has a transparent background.</param>
public sealed record PsdImage(int Width, int Height, byte[] Rgba, bool HasTransparency);

/// <summary>
/// Reads a Photoshop file (.psd) without a library, so users can drop their
/// retouched picture into the printer exactly as it came out of Photoshop.
/// </summary>
/// <remarks>
/// <para><b>What we decode:</b></para>
/// <list type="bullet">
///   <item>Version 1 (.psd).</item>
///   <item>8 bits per channel, RGB or grayscale colour mode.</item>
///   <item>The finished composite – Raw or PackBits compressed.</item>
/// </list>
/// <para><b>Not decoded, on purpose:</b> large documents (.psb), CMYK,
/// 16/32-bit files etc. For those there is one hint in German: in Photoshop say
/// Datei › Exportieren › Exportieren als › PNG.</para>
/// </remarks>
public static class PsdReader
{
    /// <summary>The one hint UI shows when a file is refused.</summary>
    public const string ExportHint = "Bitte in Photoshop als PNG exportieren (Datei › Exportieren › Exportieren als › PNG).";

    private const int ColorModeGrayscale = 1, ColorModeRgb = 3;
    private const ushort AlphaIdentifiersResource = 0x041D; // 1053 – the "real" transparency of a .psd

    /// <summary>
    /// Reads a Photoshop file from a byte buffer.
    /// </summary>
    /// <param name="data">The whole .psd file as a byte array.</param>
    /// <param name="maxPixels">Sanity limit against "decompression bombs" – a tiny PackBits block can claim 10 GB.</param>
    public static PsdImage Read(byte[] data, long maxPixels = 40_000_000)
    {
        // Truncated or inconsistent files surface as these exceptions from Reader, Array.Copy and
        // checked casts. Callers only ever see InvalidDataException.
        try { return ReadCore(data, maxPixels); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException)
        { throw new InvalidDataException($"Die PSD-Datei ist unvollständig oder beschädigt. {ExportHint}", ex); }
    }

    private static PsdImage ReadCore(byte[] data, long maxPixels)
    {
        var r = new Reader(data);
        // 26 bytes is the fixed header: signature, version, 6 reserved bytes, channels, height,
        // width, depth and mode.
        if (data.Length < 26 || r.Ascii(4) != "8BPS")
            throw new InvalidDataException($"Das ist keine Photoshop-Datei. {ExportHint}");
        var version = r.UInt16();
        if (version == 2) throw new InvalidDataException($"Große Photoshop-Dokumente (PSB) kann die Fotobox nicht lesen. {ExportHint}");
        if (version != 1) throw new InvalidDataException($"Diese Photoshop-Datei hat ein unbekanntes Format. {ExportHint}");
        r.Skip(6); // reserved
        // A width or height above int.MaxValue turns negative here, and the check below rejects
        // it.
        int channels = r.UInt16(), height = (int)r.UInt32(), width = (int)r.UInt32(), depth = r.UInt16(), mode = r.UInt16();

        if (width <= 0 || height <= 0 || channels is < 1 or > 56)
            throw new InvalidDataException($"Die PSD-Datei ist beschädigt. {ExportHint}");
        if (depth != 8) throw new InvalidDataException($"Die PSD-Datei hat {depth} Bit je Kanal; die Fotobox liest nur 8 Bit. {ExportHint}");
        if (mode is not (ColorModeGrayscale or ColorModeRgb)) throw new InvalidDataException($"Die PSD-Datei ist nicht im RGB-Modus (z. B. CMYK). {ExportHint}");
        // Done in long before any allocation. With the default limit, pixels * 4 stays below 160
        // million and so fits in an int.
        if ((long)width * height > maxPixels) throw new InvalidDataException($"Die Datei ist mit {width} × {height} Pixeln zu groß. {ExportHint}");

        // Skip the three length-prefixed sections; we only need to know whether
        // the transparency of the composite is real.
        r.Skip(checked((int)r.UInt32()));          // color mode data
        // 12 bytes is the smallest resource block: signature, id, an even-padded empty name (2
        // bytes) and a size.
        int resourcesLength = checked((int)r.UInt32()), resourcesEnd = r.Position + resourcesLength;
        List<uint>? alphaIdentifiers = null;
        while (r.Position + 12 <= resourcesEnd)
        {
            if (r.Ascii(4) != "8BIM") break;
            var id = r.UInt16();
            // The name is a Pascal string padded to an even total length. For example, length 0
            // skips 1 byte and length 3 skips 3.
            int nameLength = r.Byte(); r.Skip(nameLength + (nameLength + 1) % 2);
            int size = checked((int)r.UInt32()), dataStart = r.Position;
            if (id == AlphaIdentifiersResource)
            {
                alphaIdentifiers = [];
                for (int p = 0; p + 4 <= size; p += 4) alphaIdentifiers.Add(r.UInt32());
            }
            // Position is set from the declared size, not from what was read. Data is padded to an
            // even length.
            r.Position = dataStart + size + size % 2;
        }
        // Jumping to the declared end means a block that breaks the loop early cannot shift the
        // following sections.
        r.Position = resourcesEnd;

        int miscLength = checked((int)r.UInt32()), miscEnd = r.Position + miscLength;
        bool mergedTransparency = false;
        if (miscLength >= 4)
        {
            // A layer count is only read when the layer info holds at least 2 bytes.
            if (r.UInt32() >= 2) mergedTransparency = r.Int16() < 0;
            // A negative layer count or a merged-transparency block means the
            // composite carries real transparency.
            mergedTransparency |= Contains(data, r.Position, miscEnd, "8BIMMtrn") || Contains(data, r.Position, miscEnd, "8BIMMt16") || Contains(data, r.Position, miscEnd, "8BIMMt32");
        }
        r.Position = miscEnd;

        // The first channels belong to the colors, the rest is alpha and masks.
        int colors = mode == ColorModeRgb ? 3 : 1;
        if (channels < colors) throw new InvalidDataException($"Die PSD-Datei ist beschädigt. {ExportHint}");
        // An extra channel counts as alpha unless alpha identifiers exist, are non-empty, and none
        // of them is 0. Otherwise the extra channels are ignored.
        bool hasAlpha = channels > colors && (mergedTransparency || alphaIdentifiers is null || alphaIdentifiers.Count == 0 || alphaIdentifiers.Any(v => v == 0));

        // Image data.
        int compression = r.UInt16();
        // int multiplication is safe because maxPixels was checked above.
        int pixels = width * height, planes = hasAlpha ? colors + 1 : colors;
        var raw = new byte[planes][];
        switch (compression)
        {
            case 0:
                // Raw planes are stored one after another. Only the color planes and the first
                // extra plane are copied.
                for (int p = 0; p < planes; p++)
                {
                    raw[p] = new byte[pixels];
                    Array.Copy(data, r.Position, raw[p], 0, pixels);
                    r.Position += pixels;
                }
                break;
            case 1:
                // The row-length table covers every channel, including ones not decoded, so the
                // compressed data starts after all of it.
                var lengths = new int[channels * height];
                for (int i = 0; i < lengths.Length; i++) lengths[i] = r.UInt16();
                for (int plane = 0; plane < planes; plane++)
                {
                    raw[plane] = new byte[pixels];
                    for (int row = 0; row < height; row++)
                    {
                        int length = lengths[plane * height + row];
                        // Each row is decoded separately, and Position advances by the stored
                        // length, whatever was used.
                        UnpackBits(data, r.Position, length, raw[plane], row * width, width);
                        r.Position += length;
                    }
                }
                break;
            default:
                throw new InvalidDataException($"Das Gesamtbild der PSD-Datei ist ungewöhnlich komprimiert. {ExportHint}");
        }

        // Planar → interleaved RGBA.
        var rgba = new byte[pixels * 4];
        for (int i = 0; i < pixels; i++)
        {
            int o = i * 4;
            if (colors == 3) { rgba[o] = raw[0][i]; rgba[o + 1] = raw[1][i]; rgba[o + 2] = raw[2][i]; }
            else rgba[o] = rgba[o + 1] = rgba[o + 2] = raw[0][i];
            byte alpha = hasAlpha ? raw[colors][i] : (byte)255;
            // Example of the un-blend below: alpha 128 with a stored value of 200 gives (200 −
            // 127) · 255 / 128 ≈ 145.
            rgba[o + 3] = alpha;
            // Remove the white background that the composite blends into
            // its semi-transparent pixels.
            if (hasAlpha && alpha > 0 && alpha < 255)
                for (int c = 0; c < 3; c++) rgba[o + c] = (byte)Math.Clamp(Math.Round((rgba[o + c] - (255 - alpha)) * 255.0 / alpha), 0, 255);
        }
        return new PsdImage(width, height, rgba, hasAlpha);
    }

    /// <summary>
    /// PackBits: n ≥ 0 copies n + 1 literal bytes, n &lt; 0 repeats the next byte 1 − n times, and
    /// −128 does nothing.
    /// </summary>
    private static void UnpackBits(byte[] source, int offset, int length, byte[] target, int targetOffset, int targetLength)
    {
        int end = offset + length, w = 0, i = offset;
        while (i < end && w < targetLength)
        {
            var n = (sbyte)source[i++];
            // The count is clamped to the row, but i still advances by n + 1 so the stream stays
            // aligned.
            if (n >= 0) { int count = Math.Min(n + 1, targetLength - w); Array.Copy(source, i, target, targetOffset + w, count); i += n + 1; w += count; }
            else if (n != -128) { int count = Math.Min(1 - n, targetLength - w); var v = source[i++]; target.AsSpan(targetOffset + w, count).Fill(v); w += count; }
        }
        // A row that runs out of data before it is full is rejected.
        if (w < targetLength) throw new InvalidDataException($"Die PSD-Datei ist unvollständig. {ExportHint}");
    }

    private static bool Contains(byte[] data, int start, int end, string ascii)
    {
        var needle = System.Text.Encoding.ASCII.GetBytes(ascii);
        // Clamped so that a declared section end beyond the file cannot make the span throw.
        end = Math.Min(end, data.Length);
        return start < end && data.AsSpan(start, end - start).IndexOf(needle) >= 0;
    }

    // Strict reader: every read throws when the file ends early – caught above
    // and turned into a helpful message.
    private sealed class Reader(byte[] data)
    {
        public int Position { get; set; }
        public byte Byte() => data[Position++];
        public ushort UInt16()
        {
            var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(Position, 2));
            Position += 2; return value;
        }
        public short Int16() => (short)UInt16();
        public uint UInt32()
        {
            var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(Position, 4));
            Position += 4; return value;
        }
        public string Ascii(int length)
        {
            var text = System.Text.Encoding.ASCII.GetString(data, Position, length);
            Position += length; return text;
        }
        public void Skip(int count)
        {
            // Skip checks bounds itself. The other reads rely on the span or indexer throwing.
            if (count < 0 || Position + count > data.Length) throw new InvalidDataException($"Die PSD-Datei ist unvollständig. {ExportHint}");
            Position += count;
        }
    }
}
