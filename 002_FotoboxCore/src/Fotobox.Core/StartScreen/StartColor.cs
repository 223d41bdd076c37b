using System.Globalization;

namespace Fotobox.Core.StartScreen;

/// <summary>Farben der Startseite als "#RRGGBB": prüfen, mischen und Kontrast nach WCAG.</summary>
public static class StartColor
{
    /// <summary>Die Farbe als "#RRGGBB" ("#abc" und ohne "#" gehen auch), oder null, wenn es keine ist.</summary>
    public static string? Valid(string? input)
    {
        var hex = input?.Trim().TrimStart('#') ?? "";
        if (hex.Length == 3)
        {
            hex = string.Concat(hex.Select(c => $"{c}{c}"));
        }
        return hex.Length == 6 && int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _)
            ? "#" + hex.ToUpperInvariant()
            : null;
    }

    /// <summary>Relative Helligkeit nach WCAG, 0 (schwarz) bis 1 (weiß).</summary>
    public static double Luminance(string color)
    {
        var (r, g, b) = Channels(color);
        return 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);

        static double Linear(int channel)
        {
            var c = channel / 255d;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
    }

    /// <summary>Kontrastverhältnis nach WCAG, 1 bis 21; 4,5 gilt für Text als gut lesbar.</summary>
    public static double Contrast(string a, string b)
    {
        var (la, lb) = (Luminance(a), Luminance(b));
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>Mischt <paramref name="b"/> zum Anteil <paramref name="t"/> (0..1) in <paramref name="a"/>.</summary>
    public static string Mix(string a, string b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        var (ar, ag, ab) = Channels(a);
        var (br, bg, bb) = Channels(b);
        return $"#{Blend(ar, br):X2}{Blend(ag, bg):X2}{Blend(ab, bb):X2}";

        int Blend(int from, int to) => (int)Math.Round(from + (to - from) * t);
    }

    /// <summary>Helle oder dunkle Schrift, je nachdem, was sich vom Hintergrund besser abhebt.</summary>
    public static string ReadableOn(string background) =>
        Contrast(background, Light) >= Contrast(background, Dark) ? Light : Dark;

    private const string Light = "#F6F1E7";
    private const string Dark = "#2B2520";

    /// <summary>Rot, Grün und Blau; eine ungültige Farbe zählt als Schwarz.</summary>
    private static (int R, int G, int B) Channels(string color)
    {
        var value = Convert.ToInt32((Valid(color) ?? "#000000")[1..], 16);
        return (value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF);
    }
}
