using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Camera;

/// <summary>Reads a photo's brightness.</summary>
/// <remarks>
/// Measures a small copy of the photo rather than the full image, which keeps a measurement cheap.
/// </remarks>
public static class PhotoMeter
{
    /// <remarks>Longer side, in pixels, of the copy that is measured.</remarks>
    public const int MeasureSide = 400;

    /// <remarks>
    /// Shrinks while decoding rather than after: the codec takes the coarsest scale that still keeps
    /// <see cref="MeasureSide"/> pixels on the longer side.
    /// </remarks>
    public static HelligkeitsMessung Measure(string path)
    {
        using var codec = SKCodec.Create(path) ?? throw new InvalidOperationException("Foto nicht lesbar: " + path);
        var info = codec.Info;
        int longer = Math.Max(info.Width, info.Height);
        // Scales are tried from the coarsest up, and the first one that keeps at least 400 pixels
        // wins. For example, 6000 px gives 750 at 1/8, while 3000 px needs 1/4. If no scale
        // qualifies, the full size is decoded.
        foreach (float factor in (float[])[0.125f, 0.25f, 0.5f])
        {
            if (longer * factor < MeasureSide) continue;                        // coarser and the decode undershoots the target
            info = info.WithSize(codec.GetScaledDimensions(factor));
            break;
        }
        // RGBA8888 matches what the measurement reads. A decode of 600 px or less then skips the
        // second resize, but 750 px is still shrunk to 400.
        using var bitmap = SKBitmap.Decode(codec, info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Premul))
            ?? throw new InvalidOperationException("Foto nicht lesbar: " + path);

        return Measure(bitmap);
    }

    /// <remarks>
    /// Decodes the whole image at full size before measuring; the path overload is cheaper.
    /// </remarks>
    public static HelligkeitsMessung Measure(byte[] jpeg)
    {
        using var full = SKBitmap.Decode(jpeg) ?? throw new InvalidOperationException("Bild nicht lesbar.");

        return Measure(full);
    }

    /// <remarks>
    /// Small RGBA bitmaps are measured as they are; anything else is shrunk to a <see cref="MeasureSide"/>-pixel copy:
    /// the brightness of thousands of pixels is an estimate that suffices.
    /// </remarks>
    public static HelligkeitsMessung Measure(SKBitmap bitmap)
    {
        int longer = Math.Max(bitmap.Width, bitmap.Height);
        if (longer <= 600 && bitmap.ColorType == SKColorType.Rgba8888)
            return Helligkeit.Messen(bitmap.GetPixelSpan(), bitmap.Width, bitmap.Height, bitmap.RowBytes);

        // The factor is capped at 1, so a bitmap in another colour type is converted but never
        // enlarged. For example, 1200×800 becomes 400×266.
        double factor = Math.Min(1, MeasureSide / (double)longer);
        // The minimum of 1 keeps a very thin image from shrinking to a zero-pixel side.
        var small = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * factor)), Math.Max(1, (int)(bitmap.Height * factor)),
            SKColorType.Rgba8888, SKAlphaType.Premul);
        using var resized = bitmap.Resize(small, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            ?? throw new InvalidOperationException("Bild ließ sich nicht verkleinern.");

        return Helligkeit.Messen(resized.GetPixelSpan(), resized.Width, resized.Height, resized.RowBytes);
    }

    /// <summary>
    /// For example, a median of 0.473 reads "47 %".
    /// </summary>
    public static string Percent(HelligkeitsMessung messung) => $"{Math.Round(messung.Median * 100):0} %";

    /// <summary>Brightness in words, which a reader can act on.</summary>
    public static string Describe(HelligkeitsBewertung bewertung) => bewertung.Urteil switch
    {
        HelligkeitsUrteil.Gut => "gut belichtet",
        HelligkeitsUrteil.ZuDunkel => "zu dunkel (" + BelichtungsRegler.Blenden(bewertung.Messung.FehlerEv) + " Blenden)",
        HelligkeitsUrteil.ZuHell => "zu hell (" + BelichtungsRegler.Blenden(-bewertung.Messung.FehlerEv) + " Blenden)",
        HelligkeitsUrteil.Gegenlicht => "Gegenlicht (helle Flächen fressen aus)",
        _ => "fast schwarz"
    };
}
