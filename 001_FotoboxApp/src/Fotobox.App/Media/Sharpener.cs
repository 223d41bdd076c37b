using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Unscharf maskieren nach den Stufen aus <see cref="Sharpening.Parameters"/>: Kanten gegen ihre
/// weichgezeichnete Umgebung verstärken, feiner Kontrast unter der Schwelle (Haut, Himmel) bleibt unberührt.</summary>
public static class Sharpener
{
    /// <summary>Schärft das Bild an Ort und Stelle (RGBA/BGRA 8 Bit); Stufe 0 lässt es, wie es ist.</summary>
    public static unsafe void Apply(SKBitmap bitmap, int level)
    {
        if (Sharpening.Parameters(level) is not { } parameters
            || bitmap.ColorType is not (SKColorType.Bgra8888 or SKColorType.Rgba8888)) return;
        using var blurred = Blurred(bitmap, (float)parameters.Radius);
        var width = bitmap.Width;
        var pixels = bitmap.GetPixels();
        var around = blurred.GetPixels();
        var rowBytes = bitmap.RowBytes;
        var aroundRowBytes = blurred.RowBytes;
        var amount = (float)parameters.Amount;
        var threshold = (float)parameters.Threshold;
        Parallel.For(0, bitmap.Height, row =>
        {
            var p = (byte*)(pixels + (nint)(row * (long)rowBytes));
            var q = (byte*)(around + (nint)(row * (long)aroundRowBytes));
            for (var column = 0; column < width; column++, p += 4, q += 4)
            {
                // Schwelle auf der Helligkeit, damit alle drei Kanäle gemeinsam geschärft werden.
                var detail = GradingMath.Luminance(p[0] - q[0], p[1] - q[1], p[2] - q[2]);
                if (Math.Abs(detail) < threshold) continue;
                for (var channel = 0; channel < 3; channel++)
                {
                    p[channel] = (byte)Math.Clamp(p[channel] + amount * (p[channel] - q[channel]) + 0.5f, 0f, 255f);
                }
            }
        });
    }

    /// <summary>Eine geschärfte Kopie; null bei Stufe 0 oder wenn sich das Bild nicht lesen lässt.</summary>
    public static SKBitmap? Sharpened(SKImage image, int level)
    {
        if (Sharpening.Parameters(level) is null) return null;
        var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (!image.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes))
        {
            bitmap.Dispose();
            return null;
        }
        Apply(bitmap, level);
        return bitmap;
    }

    /// <summary>Gaußsch weichgezeichnete Kopie gleichen Formats; die Ränder werden fortgesetzt statt dunkel.</summary>
    internal static SKBitmap Blurred(SKBitmap source, float sigma)
    {
        var blurred = new SKBitmap(source.Info);
        using var canvas = new SKCanvas(blurred);
        using var pixels = source.PeekPixels();
        using var image = SKImage.FromPixels(pixels);
        using var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
        canvas.Clear();
        canvas.DrawImage(image, 0, 0, paint);
        return blurred;
    }
}
