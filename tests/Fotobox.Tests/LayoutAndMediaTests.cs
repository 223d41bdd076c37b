/*
 * Tests three media paths against inputs built in memory: PsdReader decoding a flattened PSD
 * composite (raw or PackBits, with or without alpha) and refusing what it cannot read, a grading
 * look written as .cube text and read back by CubeLut, and CustomLayoutAnalyzer turning
 * transparent holes in an RGBA sheet into photo fields. The private builders Psd and Sheet create
 * the smallest inputs that exercise each path, so every expected byte and rectangle can be traced
 * to its construction.
 */
using System.Buffers.Binary;
using System.Text;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using Fotobox.Core.Media;
using Xunit;

namespace Fotobox.Tests;

/// <summary>PSD-Gesamtbild, .cube-Looks und die Felderkennung eigener Layouts.</summary>
public sealed class LayoutAndMediaTests
{
    // ---- PSD ----

    [Fact]
    public void PsdCompositeIsReadRawAndPackBitsWithTransparency()
    {
        // Zwei Pixel: Rot und Blau, ohne Kompression.
        var rgb = PsdReader.Read(Psd(3, 3, 8, compression: 0, [[255, 0], [0, 0], [0, 255]]));
        // Three channels in color mode 3 give an image without transparency; width comes from the
        // plane length (2) and height from the single row Psd writes.
        Assert.Equal((2, 1, false), (rgb.Width, rgb.Height, rgb.HasTransparency));
        // Planar input is interleaved into RGBA: pixel 0 takes the first byte of each plane
        // (255,0,0) and pixel 1 the second (0,0,255), with alpha filled as 255.
        Assert.Equal([255, 0, 0, 255, 0, 0, 255, 255], rgb.Rgba);

        // Mit Alphakanal, PackBits: Grün deckend und Rot halb durchsichtig, vor Weiß verrechnet.
        var rgba = PsdReader.Read(Psd(4, 3, 8, compression: 1, [[0, 255], [255, 127], [0, 127], [255, 128]]));
        Assert.True(rgba.HasTransparency);
        // The second input pixel is stored as (255,127,127) with alpha 128, which is red already
        // blended over white; the expected 255,0,0 shows the reader undoes that blend, e.g. green
        // (127 − 255·127/255)/(128/255) = 0.
        Assert.Equal([0, 255, 0, 255, 255, 0, 0, 128], rgba.Rgba);
    }

    /// <summary>
    /// Every refusal must end with PsdReader.ExportHint, so the user always sees the same advice
    /// whatever went wrong.
    /// </summary>
    [Fact]
    public void PsdReaderRefusesWhatItCannotReadWithTheExportHint()
    {
        byte[][] planes = [[1, 2], [3, 4], [5, 6]];
        // A valid reference file; each case below breaks exactly one thing about it.
        var whole = Psd(3, 3, 8, 0, planes);

        // Cases in order: four channels in color mode 4, a bit depth of 16, the valid file cut
        // three bytes short, and plain text without the PSD signature.
        foreach (var data in new[] { Psd(4, 4, 8, 0, [.. planes, [7, 8]]), Psd(3, 3, 16, 0, planes), whole[..^3], Encoding.ASCII.GetBytes("PNG-Datei, keine Photoshop-Datei") })
            Assert.EndsWith(PsdReader.ExportHint, Assert.Throws<InvalidDataException>(() => PsdReader.Read(data)).Message);
        // The image has two pixels, so a limit of one pixel makes an otherwise valid file fail.
        Assert.Throws<InvalidDataException>(() => PsdReader.Read(whole, maxPixels: 1));
    }

    /// <summary>Eine PSD-Datei aus einer Zeile Pixel, ohne Farbtafel, Ressourcen und Ebenen.</summary>
    private static byte[] Psd(int channels, int mode, int depth, int compression, byte[][] planes)
    {
        // All planes must share this length, because it is written once as the width in the
        // header.
        var width = planes[0].Length;
        var data = new List<byte>("8BPS"u8.ToArray());
        void U16(int v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); data.AddRange(b); }
        void U32(int v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, (uint)v); data.AddRange(b); }
        // Version 1, followed by six zero bytes that fill the reserved header field.
        U16(1);
        data.AddRange(new byte[6]);
        // Header order: channel count, height (always one row here), width, bit depth, color mode;
        // all integers are big-endian.
        U16(channels); U32(1); U32(width); U16(depth); U16(mode);
        // Three empty sections with zero length, so the composite image data follows directly.
        U32(0); U32(0); U32(0);
        U16(compression);
        // For PackBits the file first lists the byte count of every row of every channel, then the
        // compressed rows.
        if (compression == 1)
        {
            // Je Kanal eine Zeile: ein Literal-Lauf über die ganze Breite.
            foreach (var _ in planes) U16(width + 1);
            // A header byte of width − 1 starts a literal run of width bytes, so each row takes
            // width + 1 bytes, matching the counts above; for width 2 a row is 01 followed by the
            // two values.
            foreach (var plane in planes) { data.Add((byte)(width - 1)); data.AddRange(plane); }
        }
        else
        {
            // Raw data is planar: all of channel 0, then all of channel 1, and so on.
            foreach (var plane in planes) data.AddRange(plane);
        }
        return data.ToArray();
    }

    // ---- .cube ----

    [Fact]
    public void CubeWrittenFromGradingReadsBackTheSameTable()
    {
        // Several sliders are off zero so the table differs visibly from an identity look.
        var grading = new Grading { Temperature = 20, Contrast = 15, Saturation = -30, Matte = 10 };
        // A unique file name keeps parallel runs from sharing the same temp file.
        var path = Path.Combine(Path.GetTempPath(), $"fotobox-look-{Guid.NewGuid():N}{CubeLut.FileExtension}");
        // The title contains double quotes; the read-back title expects single quotes, so they do
        // not survive unchanged through the write and read.
        File.WriteAllText(path, GradingMath.CubeText(grading, "Sommer \"warm\""));
        try
        {
            var lut = CubeLut.Load(path);
            var original = GradingMath.Lut(grading);

            // The written cube has only a 3D table of GradingMath.LutSize and no 1D part.
            Assert.Equal(("Sommer 'warm'", GradingMath.LutSize, false), (lut.Title, lut.Size3D, lut.Has1D));
            Assert.Equal(original.Table3D!.Length, lut.Table3D!.Length);
            // Each value must match within 1e-6, so the text form keeps enough decimal places for
            // the round trip.
            for (var i = 0; i < lut.Table3D.Length; i++)
                Assert.Equal(original.Table3D[i], lut.Table3D[i], 0.000001f);
            // Rot läuft am schnellsten: Eintrag 1 ist die erste Stufe Rot.
            var (r, g, b) = GradingMath.Color(1f / (GradingMath.LutSize - 1), 0, 0, grading);
            // Entries are three floats each, so entry 1 is floats 3 to 5; it must equal the
            // grading applied to red at its first step 1/(LutSize − 1) with green and blue at 0.
            Assert.Equal([r, g, b], lut.Table3D[3..6], (x, y) => Math.Abs(x - y) < 0.000001f);
        }
        finally
        {
            // Deleted in finally so a failed assertion does not leave the file behind.
            File.Delete(path);
        }
    }

    [Fact]
    public void CubeParserTakesDecimalCommasAndRefusesBrokenFiles()
    {
        // A 1D size of 2 needs two rows of three values, giving six floats; commas are read as
        // decimal points.
        var comma = CubeLut.Parse("LUT_1D_SIZE 2\n0,25 0,5 0,75\n1 1 1\n");
        Assert.Equal([0.25f, 0.5f, 0.75f, 1f, 1f, 1f], comma.Table1D!);

        // Each text breaks one rule and must throw; the last has DOMAIN_MIN above DOMAIN_MAX.
        foreach (var broken in new[]
                 {
                     "0 0 0\nLUT_3D_SIZE 2\n",                  // Werte vor der Größe
                     "LUT_3D_SIZE 2\n0 0 0\n1 1 1\n",          // unvollständig
                     "LUT_3D_SIZE 200\n",                      // zu groß
                     "LUT_1D_SIZE 2\n0 0\n1 1 1\n",            // nur zwei Zahlen
                     "LUT_1D_SIZE 2\nDOMAIN_MIN 1 1 1\nDOMAIN_MAX 0 0 0\n0 0 0\n1 1 1\n",
                 })
            Assert.Throws<InvalidDataException>(() => CubeLut.Parse(broken));
        // TryParse works on raw bytes and, for content with a NUL byte, returns null with an error
        // text instead of throwing.
        Assert.Null(CubeLut.TryParse([0x4C, 0x55, 0x54, 0x00], out var error));
        Assert.Contains("kein Text", error);
    }

    // ---- eigenes Layout ----

    [Fact]
    public void AnalyzerFindsTransparentFieldsInReadingOrder()
    {
        // 10 × 15 quer, in kleiner Auflösung: zwei Fotofelder nebeneinander und ein Krümel.
        var image = Sheet(300, 200, (150, 30, 120, 140), (20, 30, 120, 140), (5, 5, 3, 3));

        // The holes are passed right-to-left plus a 3×3 crumb, but the result lists only the two
        // large fields left to right; each grows by 2 pixels per side, e.g. (20,30,120,140)
        // becomes (18,28,124,144).
        var analysis = CustomLayoutAnalyzer.Analyze(image, 300, 200, null);

        // Jedes Feld wächst um 2 Pixel in den deckenden Rand, damit keine Kante blitzt.
        Assert.Equal([new PixelRect(18, 28, 124, 144), new PixelRect(148, 28, 124, 144)], analysis.Fields);
        // 300×200 is 3:2 landscape, which maps to the 10×15 format.
        Assert.Equal(PrintFormats.Photo10x15.Id, analysis.Format.Id);
        Assert.Null(analysis.StripRows);
        // The one warning mentions dpi, as 300 pixels across is little for this print size.
        Assert.Contains("dpi", Assert.Single(analysis.Warnings));
        var layout = analysis.ToLayout();
        Assert.Equal((PrintFormats.Photo10x15.Id, 2, false), (layout.Format, layout.Fields.Count, layout.Strip));
        // Layout fields are fractions of the sheet: 18/300 = 0.06 and 28/200 = 0.14.
        Assert.Equal((0.06, 0.14), (layout.Fields[0].X, layout.Fields[0].Y));
    }

    [Fact]
    public void AnalyzerRefusesSheetsWithoutDesignFieldsOrFormat()
    {
        // Fully opaque sheet, fully transparent sheet and a square sheet: each is refused for a
        // different reason, checked by the message text.
        var noHoles = Sheet(300, 200);
        var allClear = Sheet(300, 200, (0, 0, 300, 200));
        var square = Sheet(200, 200, (20, 20, 100, 100));

        Assert.Contains("Keine Fotofelder", Refusal(noHoles, 300, 200));
        Assert.Contains("fast ganz durchsichtig", Refusal(allClear, 300, 200));
        Assert.Contains("passt zu keinem Druckformat", Refusal(square, 200, 200));
    }

    /// <summary>
    /// Returns only the message so each case can check its own sentence.
    /// </summary>
    private static string Refusal(byte[] image, int width, int height) =>
        Assert.Throws<InvalidDataException>(() => CustomLayoutAnalyzer.Analyze(image, width, height, null)).Message;

    /// <summary>Ein deckendes, weißes RGBA-Blatt mit durchsichtigen Rechtecken.</summary>
    private static byte[] Sheet(int width, int height, params (int X, int Y, int Width, int Height)[] holes)
    {
        // Four bytes per pixel in RGBA order.
        var rgba = new byte[width * height * 4];
        // Every byte 255 makes the sheet opaque white.
        Array.Fill(rgba, (byte)255);
        // Only the alpha byte is cleared, so holes stay white in color; holes must lie within the
        // sheet because nothing is clipped.
        foreach (var (x0, y0, w, h) in holes)
            for (var y = y0; y < y0 + h; y++)
                for (var x = x0; x < x0 + w; x++)
                    rgba[(y * width + x) * 4 + 3] = 0;
        return rgba;
    }
}
