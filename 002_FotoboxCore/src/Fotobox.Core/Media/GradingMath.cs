/*
 * Turns the slider values of a Grading into one colour function. A Prepared object converts the
 * percentages into factors once. Each RGB triple then runs through a fixed chain: exposure in
 * linear light with a soft shoulder, a contrast curve, shifts for highlights, shadows, whites and
 * blacks, saturation and vibrance with a skin guard, white balance in linear light, a matte lift,
 * and a final clamp to 0..1. Single lookups, the 3D lookup table and its cube text all use that
 * same function. Separate helpers give vignette and grain weights, grain noise, and the sRGB and
 * luminance maths that the chain also uses.
 */
namespace Fotobox.Core.Media;

/// <summary>
/// Mathematik des Farbreglers – geteilt zwischen der Vorschau und der Speicherung auf dem PC.
/// </summary>
public static class GradingMath
{
    /// <summary>
    /// Default grid size for Lut; CubeText always uses it.
    /// </summary>
    public const int LutSize = 33;

    // Rec.709-Gewichte fuer die Helligkeit.
    private const float Wr = 0.2126f, Wg = 0.7152f, Wb = 0.0722f;

    /// <summary>Die Farbfunktion eines Reglers – einmal vorbereitet, gemeinsam fuer die Vorschau und
    /// fuer das Bild, damit beide nie voneinander abweichen.</summary>
    public static Func<float, float, float, (float R, float G, float B)> ColorFunction(Grading grading) =>
        new Prepared(grading).Apply;

    /// <summary>Die Farbe fuer eine Eingabefarbe – fuer den Test und fuer vereinzelte Abfragen.</summary>
    public static (float R, float G, float B) Color(float r, float g, float b, Grading grading) =>
        new Prepared(grading).Apply(r, g, b);

    /// <summary>Der Regler als dreidimensionales Farbnachschlagbild.</summary>
    public static CubeLut Lut(Grading grading, int size = LutSize, string? title = null) =>
        CubeLut.Create3D(size, ColorFunction(grading), title);

    public static string CubeText(Grading grading, string title) => Lut(grading, LutSize, title).ToCubeText();

    /// <summary>Gewicht der Vignette nach dem Abstand von der Mitte – ab 0,3 weich ansteigend.</summary>
    public static float VignetteWeight(float distance)
    {
        // Maps distances 0.3..1.0 onto 0..1 and then smoothsteps. For example, a distance of 0.65
        // gives u = 0.5 and a weight of 0.5. Distances up to 0.3 give 0, and distances of 1 or
        // more give 1.
        var u = Math.Clamp((distance - 0.3f) / 0.7f, 0f, 1f);
        return u * u * (3f - 2f * u);
    }

    /// <summary>
    /// Holds only read-only values, so one instance can serve any number of Apply calls, such as
    /// every grid point of a LUT.
    /// </summary>
    private sealed class Prepared
    {
        private readonly float _gain, _white, _knee, _shoulder;
        private readonly bool _exposure;
        private readonly float _contrast, _highlights, _shadows, _whites, _blacks;
        private readonly float _saturation, _vibrance, _matte;
        private readonly bool _balance;
        private readonly float _gr, _gg, _gb;

        public Prepared(Grading grading)
        {
            var settings = grading.Cleaned();
            _exposure = settings.Exposure != 0;
            // An exposure of 1 gives a gain of 2; an exposure of 0 gives 1.
            _gain = MathF.Pow(2f, (float)settings.Exposure);
            _knee = 0.6f;
            _white = Math.Max(1f, _gain);
            // With a gain of 2, white is 2 and the shoulder is 3.5. A gain of 1 or less makes
            // white 1, and Expose then never bends the curve.
            _shoulder = (_white - _knee) / (1f - _knee);
            _contrast = (float)settings.Contrast / 100f;
            _highlights = (float)settings.Highlights / 100f;
            _shadows = (float)settings.Shadows / 100f;
            _whites = (float)settings.Whites / 100f;
            _blacks = (float)settings.Blacks / 100f;
            // Stored as a multiplier: -22 gives 0.78, and -100 gives 0, which is pure grey.
            _saturation = 1f + (float)settings.Saturation / 100f;
            _vibrance = (float)settings.Vibrance / 100f;
            // Matt hebt die Tiefen an (0,2 * Matt / 100).
            _matte = 0.2f * (float)settings.Matte / 100f;

            // Weissabgleich im linearen Raum, mit gemeinsamer Helligkeitskompensation, damit die Farbe
            // nicht dunkler wird.
            var tem = (float)settings.Temperature / 100f;
            var tnt = (float)settings.Tint / 100f;
            _balance = tem != 0 || tnt != 0;
            // With Temperature 28 and Tint 0, the gains are 1.084, 1 and 0.916, and lumGain is
            // about 1.0118. Dividing by lumGain makes Wr*_gr + Wg*_gg + Wb*_gb equal 1, so a
            // linear grey keeps its luminance.
            var rr = (1f + 0.3f * tem) * (1f + 0.1f * tnt);
            var rg = 1f - 0.3f * tnt;
            var rb = (1f - 0.3f * tem) * (1f + 0.1f * tnt);
            var lumGain = Wr * rr + Wg * rg + Wb * rb;
            _gr = rr / lumGain; _gg = rg / lumGain; _gb = rb / lumGain;
        }

        public (float R, float G, float B) Apply(float r, float g, float b)
        {
            if (_exposure)
            {
                r = ToSrgb(Expose(ToLinear(r))); g = ToSrgb(Expose(ToLinear(g))); b = ToSrgb(Expose(ToLinear(b)));
            }
            if (_contrast != 0) { r = Contrast(r); g = Contrast(g); b = Contrast(b); }
            if (_highlights != 0 || _shadows != 0)
            {
                var lum = Math.Clamp(GradingMath.Luminance(r, g, b), 0f, 1f);
                var shift = 0f;
                // The bump 4w(1-w) peaks at lum 0.675 for highlights and at lum 0.325 for shadows,
                // reaching 0.14 times the slider there. For example, Highlights -30 lowers a pixel
                // at lum 0.675 by 0.042. The same shift goes on all three channels; values may
                // leave 0..1 until the final clamp.
                if (_highlights != 0) { var w = Math.Clamp((lum - 0.35f) / 0.65f, 0f, 1f); shift += _highlights * 0.14f * 4f * w * (1f - w); }
                if (_shadows != 0) { var w = Math.Clamp(lum / 0.65f, 0f, 1f); shift += _shadows * 0.14f * 4f * w * (1f - w); }
                r += shift; g += shift; b += shift;
            }
            if (_whites != 0 || _blacks != 0)
            {
                var lum = Math.Clamp(GradingMath.Luminance(r, g, b), 0f, 1f);
                var wu = Math.Clamp((lum - 0.5f) / 0.5f, 0f, 1f); var bu = Math.Clamp(lum / 0.5f, 0f, 1f);
                // Whites rise by smoothstep from lum 0.5 to the full 0.12 * slider at lum 1.
                // Blacks fall from the full amount at lum 0 to nothing at lum 0.5.
                var shift = _whites * 0.12f * wu * wu * (3f - 2f * wu) + _blacks * 0.12f * (1f - bu * bu * (3f - 2f * bu));
                r += shift; g += shift; b += shift;
            }
            if (_saturation != 1 || _vibrance != 0) { (r, g, b) = Saturate(r, g, b); }
            if (_balance)
            {
                // Each channel is clamped before linearising, because ToLinear's power needs
                // non-negative input. A gain above 1 can push a channel past 1, which the final
                // clamp catches.
                r = ToSrgb(Math.Max(0f, ToLinear(Math.Clamp(r, 0f, 1f))) * _gr);
                g = ToSrgb(Math.Max(0f, ToLinear(Math.Clamp(g, 0f, 1f))) * _gg);
                b = ToSrgb(Math.Max(0f, ToLinear(Math.Clamp(b, 0f, 1f))) * _gb);
            }
            // Black rises by _matte and white stays 1. For example, Matte 36 lifts 0 to 0.072.
            if (_matte != 0) { r = Matte(Math.Clamp(r, 0f, 1f)); g = Matte(Math.Clamp(g, 0f, 1f)); b = Matte(Math.Clamp(b, 0f, 1f)); }
            return (Math.Clamp(r, 0f, 1f), Math.Clamp(g, 0f, 1f), Math.Clamp(b, 0f, 1f));
        }

        private float Expose(float linear)
        {
            var lifted = linear * _gain;
            // Above the knee, the range from knee to white is squeezed into knee to 1. The
            // shoulder exponent makes the slope exactly 1 at the knee, so the curve has no kink,
            // and lifted = white lands on 1.
            if (_white <= 1 || lifted <= _knee) return lifted;
            var u = Math.Clamp((lifted - _knee) / (_white - _knee), 0f, 1f);
            return _knee + (1f - _knee) * (1f - MathF.Pow(1f - u, _shoulder));
        }

        private float Contrast(float x)
        {
            x = Math.Clamp(x, 0f, 1f);
            // Both branches keep 0, 0.5 and 1 fixed. Positive values blend toward the smoothstep
            // S-curve. Negative values blend toward its inverse, 0.5 - sin(asin(1-2x)/3), which
            // flattens the midtones.
            if (_contrast > 0)
            {
                var z = x * x * (3f - 2f * x);
                return x + _contrast * (z - x);
            }
            else
            {
                var z = 0.5f - MathF.Sin(MathF.Asin(Math.Clamp(1f - 2f * x, -1f, 1f)) / 3f);
                return x + -_contrast * (z - x);
            }
        }

        private (float R, float G, float B) Saturate(float r, float g, float b)
        {
            var lum = GradingMath.Luminance(r, g, b);
            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            var factor = _saturation;
            if (_vibrance != 0)
            {
                var sat = Math.Clamp(max - min, 0f, 1f);
                // On a clear skin tone, the vibrance effect drops to 30 %.
                var guard = 1f - 0.7f * GradingMath.SkinWeight(r, g, b, max, min);
                float weight;
                // Raising favours muted colours through (1-sat)². Lowering takes 0.4 to 1 times
                // the slider, hitting saturated colours hardest.
                if (_vibrance > 0) weight = _vibrance * 1.2f * (1f - sat) * (1f - sat);
                else weight = _vibrance * (0.4f + 0.6f * sat);
                // Flooring the factor at 0 keeps the colours from flipping to their opposite.
                factor *= Math.Max(0f, 1f + weight * guard);
            }
            // Scales each channel's distance from the luminance. Because the weights sum to 1, the
            // luminance itself stays unchanged.
            return (lum + (r - lum) * factor, lum + (g - lum) * factor, lum + (b - lum) * factor);
        }

        private float Matte(float x) { var inv = 1f - x; return x + _matte * inv * inv; }
    }

    /// <summary>Hash-Zufall fuer das Korn, Werte von -1 bis 1.</summary>
    public static float Noise(int x, int y)
    {
        // Mixes the coordinates with wrapping multiplication, then xor-shifts. The same
        // coordinates always give the same value.
        var h = (uint)(unchecked(x * 374761393 + y * 668265263 - 1640531527));
        var k = (uint)((h ^ (h >> 13)) * 1274126177);
        // The low 24 bits run from 0 to 16777215; dividing by half of that gives 0..2, and
        // subtracting 1 gives -1..1.
        return ((k ^ (k >> 16)) & 0xFFFFFF) / 8388607.5f - 1f;
    }

    /// <summary>Wie viel des Korns auf einem Bildpunkt ankommt – in den dunkelsten und hellsten Teilen
    /// am wenigsten.</summary>
    public static float GrainWeight(float luminance) =>
        0.35f + 0.65f * Math.Clamp(4f * luminance * (1f - luminance), 0f, 1f);

    public static float Luminance(float r, float g, float b) => Wr * r + Wg * g + Wb * b;

    /// <summary>
    /// Standard sRGB decoding from an encoded value to linear light; ToSrgb below is its inverse.
    /// </summary>
    public static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    public static float ToSrgb(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;

    /// <summary>Wie sehr eine Farbe einem Hautton gleicht (1 = eindeutig Hautton, 0 = nichts davon).
    /// Zentrum Farbton 25 Grad, Breite 30 Grad; ohne erkennbare Saettigung oder wenn Rot nicht der
    /// groesste Kanal ist, ist das Gewicht 0.</summary>
    public static float SkinWeight(float r, float g, float b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        return SkinWeight(r, g, b, max, min);
    }

    /// <summary>Fassung mit schon bekanntem Hoechst- und Tiefstwert – dieselbe Rechnung.</summary>
    private static float SkinWeight(float r, float g, float b, float max, float min)
    {
        var sat = max - min;
        // Below 0.02 chroma the hue is meaningless, so the weight is 0.
        if (sat < 0.02f || max != r) return 0f; // Nur wenn Rot der groesste Kanal ist.
        // This is the hue formula for the case where red is the largest channel. Wrapping it into
        // -180..180 lets pinkish hues just under 360° count as slightly negative.
        var hue = 60f * (g - b) / sat;
        if (hue < 0f) hue += 360f;
        if (hue > 180f) hue -= 360f;
        // A triangle that is 1 at 25° and falls to 0 at -5° and 55°.
        return Math.Clamp(1f - Math.Abs(hue - 25f) / 30f, 0f, 1f);
    }
}
