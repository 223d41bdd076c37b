namespace Fotobox.Core.Media;

public sealed record HelligkeitsMessung(double Median, double Mittel, double Ausgefressen, double Abgesoffen)
{
    /// <summary>Wie viel Blende das Bild vom Ziel entfernt ist.</summary>
    public double FehlerEv => Helligkeit.FehlerEv(Median);
}

public sealed record HelligkeitsBewertung(HelligkeitsUrteil Urteil, double KorrekturEv, HelligkeitsMessung Messung);

/// <summary>
/// Helligkeit auf den Gamma-kodierten 0..255-Werten: abgelesen wird der gewichtete Median der
/// Helligkeit, das Ziel ist 0,47 auf dieser Skala.
/// </summary>
public static class Helligkeit
{
    public const double Ziel = 0.47;
    public const double ToleranzDunkel = 0.25;
    public const double ToleranzHell = 0.40;
    public const int AusgefressenAb = 250;
    public const double GegenlichtAnteil = 0.05;
    public const double GegenlichtGrenze = 0.15;
    public const double SchwarzBis = 0.03;
    public const double GroessterSchritt = 3.0;
    private const double Gamma = 2.2;

    public static HelligkeitsMessung Messen(ReadOnlySpan<byte> rgba, int width, int height, int rowBytes)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Leeres Bild.");
        if (rowBytes < width * 4 || rgba.Length < rowBytes * (height - 1) + width * 4)
            throw new ArgumentException("Zu wenige Pixel für die Bildgröße.");

        var gewicht = new double[256];
        double gewichtGesamt = 0, tonSumme = 0;
        long ausgefressen = 0, abgesoffen = 0;
        // Mitte 60 % x 80 %: dort zählen die Pixel dreifach.
        var x0 = width / 5;
        var x1 = width - width / 5;
        var y0 = height / 10;
        var y1 = height - height / 10;

        for (var y = 0; y < height; y++)
        {
            var row = rgba.Slice(y * rowBytes, width * 4);
            var innen = y >= y0 && y < y1;
            for (var x = 0; x < width; x++)
            {
                int r = row[x * 4], g = row[x * 4 + 1], b = row[x * 4 + 2];
                var ton = (54 * r + 183 * g + 19 * b) >> 8; // Helligkeit aus Rec.709
                var wichtig = innen && x >= x0 && x < x1 ? 3.0 : 1.0;
                gewicht[ton] += wichtig;
                gewichtGesamt += wichtig;
                tonSumme += wichtig * ton;
                if (Math.Max(r, Math.Max(g, b)) >= AusgefressenAb) ausgefressen++;
                if (ton <= 5) abgesoffen++;
            }
        }

        var hälfte = gewichtGesamt / 2;
        double gesammelt = 0, median = 255;
        for (var i = 0; i < 256; i++)
        {
            if (gesammelt + gewicht[i] >= hälfte)
            {
                // Anteilig innerhalb des Tons – sonst springt der Median in ganzen 0,4-%-Schritten.
                median = i - 0.5 + (gewicht[i] > 0 ? (hälfte - gesammelt) / gewicht[i] : 0.5);
                break;
            }
            gesammelt += gewicht[i];
        }

        var n = (double)width * height;
        return new HelligkeitsMessung(
            Math.Clamp(median / 255.0, 0, 1),
            tonSumme / gewichtGesamt / 255.0,
            ausgefressen / n,
            abgesoffen / n);
    }

    public static double FehlerEv(double median)
        => Math.Clamp(Gamma * Math.Log2(Ziel / Math.Max(median, 0.004)), -4.0, 4.0);

    public static HelligkeitsBewertung Bewerten(HelligkeitsMessung messung)
    {
        var fehler = messung.FehlerEv;
        // Fast nur Schwarz ohne helle Stellen: mit dem groessten Schritt aufhellen.
        if (messung.Median < SchwarzBis && messung.Ausgefressen < 0.01)
            return new HelligkeitsBewertung(HelligkeitsUrteil.Schwarz, GroessterSchritt, messung);
        if (fehler > ToleranzDunkel)
        {
            if (messung.Ausgefressen >= GegenlichtGrenze)
                return new HelligkeitsBewertung(HelligkeitsUrteil.Gegenlicht, 0, messung);
            if (messung.Ausgefressen >= GegenlichtAnteil)
                return new HelligkeitsBewertung(HelligkeitsUrteil.Gegenlicht, Math.Min(fehler, 1.0 / 3), messung);
            return new HelligkeitsBewertung(HelligkeitsUrteil.ZuDunkel, Math.Min(fehler, GroessterSchritt), messung);
        }
        if (fehler < -ToleranzHell)
            return new HelligkeitsBewertung(HelligkeitsUrteil.ZuHell, Math.Max(fehler, -GroessterSchritt), messung);
        return new HelligkeitsBewertung(HelligkeitsUrteil.Gut, 0, messung);
    }

    /// <summary>
    /// Sanfte Korrektur: drei Viertel des Fehlers, hoechstens eine Blende heller oder 0,7 Blenden
    /// dunkler; bei starkem Gegenlicht hoechstens 0,33 heller. Fast schwarze Bilder bleiben 0.
    /// </summary>
    public static double SanfteKorrekturEv(HelligkeitsMessung messung)
    {
        var fehler = messung.FehlerEv;
        if (messung.Median < SchwarzBis) return 0;
        if (fehler > ToleranzDunkel)
        {
            var schritt = Math.Min(0.75 * fehler, 1.0);
            return messung.Ausgefressen >= Helligkeit.GegenlichtGrenze
                ? Math.Min(schritt, 0.33)
                : schritt;
        }
        if (fehler < -0.3)
            return Math.Max(0.75 * fehler, -0.7);
        return 0;
    }

    /// <summary>
    /// Eine Tonkurve, die den Median um <paramref name="ev"/> Blenden verschiebt, ohne die Lichter
    /// abzuschneiden: im linearen Raum y = b*x/(1+(b-1)*x), Schwarz und Weiss bleiben fest.
    /// </summary>
    public static byte[] Kurve(double ev, double median)
    {
        const double grenze = 0.01, oben = 0.97;
        var t = new byte[256];
        var m = ToLinear(Math.Clamp(median, grenze, 1 - grenze));
        var a = Math.Clamp(m * Math.Pow(2, ev), 0.0005, oben);
        var b = a * (1 - m) / (m * (1 - a));
        for (var i = 0; i < 256; i++)
        {
            var x = ToLinear(i / 255.0);
            var y = b * x / (1 + (b - 1) * x);
            t[i] = (byte)Math.Clamp(Math.Round(ToSrgb(y) * 255), 0, 255);
        }
        // Enden des 0..255-Bereichs festhalten.
        t[0] = 0; t[255] = 255;
        return t;
    }

    /// <summary>Die einfache Verstärkung um <paramref name="ev"/> Blenden als Tabelle.</summary>
    public static byte[] Verstaerkung(double ev)
    {
        var t = new byte[256];
        var faktor = Math.Pow(2, ev);
        for (var i = 0; i < 256; i++)
            t[i] = (byte)Math.Clamp(Math.Round(ToSrgb(Math.Min(1, ToLinear(i / 255.0) * faktor)) * 255), 0, 255);
        return t;
    }

    public static double ToLinear(double srgb) => srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
    public static double ToSrgb(double linear) => linear <= 0.0031308 ? linear * 12.92 : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
}
