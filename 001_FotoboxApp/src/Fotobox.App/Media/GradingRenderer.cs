using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Wendet ein <see cref="Grading"/> auf ein Foto an. Die Farbe läuft über dieselbe Tabelle wie der
/// .cube-Export (<see cref="GradingMath.Lut"/>), damit Vorschau, Foto und Datei gleich aussehen; Klarheit,
/// Vignette und Körnung hängen vom Ort im Bild ab und kommen danach.</summary>
public static class GradingRenderer
{
    private static readonly object CacheLock = new();
    private static (string Key, PreparedLut Lut)? _last;

    /// <summary>Ein neues Bild; das Original bleibt unverändert.</summary>
    public static SKBitmap Apply(SKBitmap photo, Grading grading)
    {
        var settings = grading.Cleaned();
        var cube = Grading.Sliders.Where(s => s.InCube).ToList();
        var neutral = cube.All(s => s.Get(settings) == 0);
        var result = !neutral ? LutRenderer.Apply(photo, Prepared(settings, cube), 1)
            : photo.ColorType is SKColorType.Bgra8888 or SKColorType.Rgba8888 ? photo.Copy() : photo.Copy(SKColorType.Rgba8888);
        if (settings.Clarity != 0)
        {
            using var blurred = Sharpener.Blurred(result, Math.Max(2f, Math.Max(result.Width, result.Height) / 100f));
            Spatial(result, blurred, settings);
        }
        else if (settings.Vignette != 0 || settings.Grain != 0)
        {
            Spatial(result, null, settings);
        }
        return result;
    }

    /// <summary>Die Tabelle des letzten Gradings bleibt liegen: das Livebild ruft je Bild mit demselben Grading.</summary>
    private static PreparedLut Prepared(Grading settings, List<GradingSlider> cube)
    {
        var key = string.Join(';', cube.Select(s => s.Get(settings)));
        lock (CacheLock)
        {
            if (_last is { } last && last.Key == key) return last.Lut;
        }
        var lut = new PreparedLut(GradingMath.Lut(settings));
        lock (CacheLock) _last = (key, lut);
        return lut;
    }

    /// <summary>Klarheit (Helligkeit gegen die weichgezeichnete Umgebung), Vignette nach dem Abstand von der Mitte
    /// und Korn nach <see cref="GradingMath.Noise"/>; alles auf der Helligkeit, damit keine Farbstiche entstehen.</summary>
    private static unsafe void Spatial(SKBitmap bitmap, SKBitmap? blurred, Grading settings)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixels = bitmap.GetPixels();
        var around = blurred?.GetPixels() ?? 0;
        var rowBytes = bitmap.RowBytes;
        var aroundRowBytes = blurred?.RowBytes ?? 0;
        var red = bitmap.ColorType == SKColorType.Bgra8888 ? 2 : 0;
        var blue = 2 - red;
        var clarity = (float)settings.Clarity / 100f;
        var vignette = (float)settings.Vignette / 100f;
        var grain = (float)settings.Grain / 100f;
        float cx = width / 2f, cy = height / 2f;
        Parallel.For(0, height, row =>
        {
            var p = (byte*)(pixels + (nint)(row * (long)rowBytes));
            var q = blurred is null ? null : (byte*)(around + (nint)(row * (long)aroundRowBytes));
            var dy = (row + 0.5f - cy) / cy;
            for (var column = 0; column < width; column++, p += 4)
            {
                float r = p[red] / 255f, g = p[1] / 255f, b = p[blue] / 255f;
                var lum = GradingMath.Luminance(r, g, b);
                var shift = 0f;
                if (q is not null)
                {
                    shift += clarity * (lum - GradingMath.Luminance(q[red] / 255f, q[1] / 255f, q[blue] / 255f));
                    q += 4;
                }
                if (grain != 0)
                {
                    shift += GradingMath.Noise(column, row) * grain * 0.12f * GradingMath.GrainWeight(Math.Clamp(lum, 0f, 1f));
                }
                r += shift; g += shift; b += shift;
                if (vignette != 0)
                {
                    var dx = (column + 0.5f - cx) / cx;
                    var weight = 0.6f * vignette * GradingMath.VignetteWeight(MathF.Sqrt((dx * dx + dy * dy) / 2f));
                    if (weight > 0) { r *= 1f - weight; g *= 1f - weight; b *= 1f - weight; }
                    else { r -= (1f - r) * weight; g -= (1f - g) * weight; b -= (1f - b) * weight; }
                }
                p[red] = (byte)(Math.Clamp(r, 0f, 1f) * 255f + 0.5f);
                p[1] = (byte)(Math.Clamp(g, 0f, 1f) * 255f + 0.5f);
                p[blue] = (byte)(Math.Clamp(b, 0f, 1f) * 255f + 0.5f);
            }
        });
    }
}
