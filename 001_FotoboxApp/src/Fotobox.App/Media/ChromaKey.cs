using Fotobox.App.Printing;
using Fotobox.Core;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Die Einstellungen des Green Screens.</summary>
/// <param name="Key">Die Farbe des Stoffs.</param>
/// <param name="Tolerance">Wie weit eine Farbe vom Stoff abweichen darf und noch ganz ersetzt wird (0–100).</param>
/// <param name="Softness">Breite des Übergangs zwischen Stoff und Person (0–100).</param>
/// <param name="Despill">Ob der Farbschimmer des Stoffs an Haaren und Rändern entfernt wird.</param>
/// <param name="Spill">Wie kräftig der Schimmer entfernt wird (0–100).</param>
public sealed record ChromaKeySettings(SKColor Key, int Tolerance, int Softness, bool Despill, int Spill);

/// <summary>Setzt den Hintergrund überall dort ein, wo das Foto die Farbe des Stoffs zeigt. Gemessen wird der
/// Abstand in der Farbebene (Cb/Cr), damit Falten und Schatten im Stoff ebenso verschwinden.</summary>
public static class ChromaKey
{
    /// <summary>Mit einem Hintergrund beliebiger Größe: er wird formatfüllend auf das Foto gezogen.</summary>
    public static SKBitmap Composite(SKBitmap photo, SKBitmap background, ChromaKeySettings settings)
    {
        using var pixels = background.PeekPixels();
        using var source = SKImage.FromPixels(pixels);
        using var surface = SKSurface.Create(new SKImageInfo(photo.Width, photo.Height));
        var (sx, sy, sw, sh) = PrintFormats.CoverCrop(background.Width, background.Height, photo.Width, photo.Height);
        surface.Canvas.DrawImage(source, new SKRect(sx, sy, sx + sw, sy + sh), new SKRect(0, 0, photo.Width, photo.Height),
            ImageTools.Sampling(sw, photo.Width));
        using var fitted = surface.Snapshot();
        return Composite(photo, fitted, settings);
    }

    /// <summary>Mit einem schon auf Fotogröße gebrachten Hintergrund (das Livebild hält ihn vor).</summary>
    public static unsafe SKBitmap Composite(SKBitmap photo, SKImage fitted, ChromaKeySettings settings)
    {
        var info = new SKImageInfo(photo.Width, photo.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var converted = photo.ColorType == SKColorType.Rgba8888 ? null : photo.Copy(SKColorType.Rgba8888);
        var source = converted ?? photo;
        var result = new SKBitmap(info);
        if (!fitted.ReadPixels(info, result.GetPixels(), result.RowBytes))
        {
            result.Dispose();
            throw new InvalidOperationException("Der Hintergrund lässt sich nicht lesen.");
        }

        var (keyCb, keyCr) = Chroma(settings.Key.Red, settings.Key.Green, settings.Key.Blue);
        var keyLength = MathF.Max(0.05f, MathF.Sqrt(keyCb * keyCb + keyCr * keyCr));
        var inner = settings.Tolerance / 100f * 0.6f;
        var outer = inner + 0.02f + settings.Softness / 100f * 0.4f;
        var spill = settings.Despill ? settings.Spill / 100f : 0f;
        // Der Kanal, in dem der Stoff leuchtet: Blau beim blauen Stoff, sonst Grün.
        var blueKey = settings.Key.Blue > settings.Key.Green;
        var width = photo.Width;
        var photoPixels = source.GetPixels();
        var photoRowBytes = source.RowBytes;
        var pixels = result.GetPixels();
        var rowBytes = result.RowBytes;
        Parallel.For(0, photo.Height, row =>
        {
            var p = (byte*)(photoPixels + (nint)(row * (long)photoRowBytes));
            var q = (byte*)(pixels + (nint)(row * (long)rowBytes));
            for (var column = 0; column < width; column++, p += 4, q += 4)
            {
                var (cb, cr) = Chroma(p[0], p[1], p[2]);
                var distance = MathF.Sqrt((cb - keyCb) * (cb - keyCb) + (cr - keyCr) * (cr - keyCr)) / keyLength;
                var alpha = Math.Clamp((distance - inner) / (outer - inner), 0f, 1f);
                if (alpha <= 0) continue; // ganz Stoff: der Hintergrund steht schon da
                float r = p[0], g = p[1], b = p[2];
                if (spill > 0)
                {
                    // Den Leuchtkanal auf die anderen beiden begrenzen: der Schimmer wird neutral.
                    if (blueKey && b > MathF.Max(r, g)) b -= (b - MathF.Max(r, g)) * spill;
                    else if (!blueKey && g > MathF.Max(r, b)) g -= (g - MathF.Max(r, b)) * spill;
                }
                q[0] = (byte)(r * alpha + q[0] * (1 - alpha) + 0.5f);
                q[1] = (byte)(g * alpha + q[1] * (1 - alpha) + 0.5f);
                q[2] = (byte)(b * alpha + q[2] * (1 - alpha) + 0.5f);
                q[3] = 255;
            }
        });
        return result;
    }

    /// <summary>Cb und Cr nach BT.709, von -0,5 bis 0,5.</summary>
    private static (float Cb, float Cr) Chroma(float r, float g, float b)
    {
        r /= 255f; g /= 255f; b /= 255f;
        return (-0.1146f * r - 0.3854f * g + 0.5f * b, 0.5f * r - 0.4542f * g - 0.0458f * b);
    }
}
