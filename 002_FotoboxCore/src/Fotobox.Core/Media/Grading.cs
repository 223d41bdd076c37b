using System.Globalization;

namespace Fotobox.Core.Media;

/// <summary>
/// Ein eigenes Grading: die Werte der Schieberegler. Alles auf 0 lässt das Foto, wie es ist.
/// Belichtung in Blendenstufen (EV), alles andere von -100 bis 100.
/// </summary>
public sealed class Grading
{
    public double Exposure { get; set; }
    public double Contrast { get; set; }
    public double Highlights { get; set; }
    public double Shadows { get; set; }
    public double Whites { get; set; }
    public double Blacks { get; set; }
    public double Temperature { get; set; }
    public double Tint { get; set; }
    public double Vibrance { get; set; }
    public double Saturation { get; set; }
    public double Clarity { get; set; }
    public double Matte { get; set; }
    public double Vignette { get; set; }
    public double Grain { get; set; }

    /// <summary>Die Schieberegler, je Wert einer, in der Reihenfolge auf dem Fenster.</summary>
    public static IReadOnlyList<GradingSlider> Sliders { get; } =
    [
        new("Belichtung", "Hellt das ganze Bild auf oder dunkelt es ab, in Blendenstufen.", -2, 2, 0.05, GradingGroup.Light, true,
            g => g.Exposure, (g, v) => g.Exposure = v),
        new("Kontrast", "Abstand zwischen hellen und dunklen Bereichen.", -100, 100, 1, GradingGroup.Light, true,
            g => g.Contrast, (g, v) => g.Contrast = v),
        new("Lichter", "Nach links holt helle Bereiche wie Himmel und Kleid zurück, nach rechts strahlen sie.", -100, 100, 1, GradingGroup.Light, true,
            g => g.Highlights, (g, v) => g.Highlights = v),
        new("Tiefen", "Hellt dunkle Bereiche auf oder dunkelt sie ab, ohne die hellen zu ändern.", -100, 100, 1, GradingGroup.Light, true,
            g => g.Shadows, (g, v) => g.Shadows = v),
        new("Weiß", "Setzt den hellsten Punkt: nach rechts leuchtender, nach links gedämpfter.", -100, 100, 1, GradingGroup.Light, true,
            g => g.Whites, (g, v) => g.Whites = v),
        new("Schwarz", "Setzt den dunkelsten Punkt: nach links satter, nach rechts flauer.", -100, 100, 1, GradingGroup.Light, true,
            g => g.Blacks, (g, v) => g.Blacks = v),
        new("Farbtemperatur", "Nach rechts wärmer (gelblich), nach links kühler (bläulich).", -100, 100, 1, GradingGroup.Color, true,
            g => g.Temperature, (g, v) => g.Temperature = v),
        new("Tönung", "Nach rechts Richtung Magenta, nach links Richtung Grün.", -100, 100, 1, GradingGroup.Color, true,
            g => g.Tint, (g, v) => g.Tint = v),
        new("Dynamik", "Verstärkt blasse Farben mehr als kräftige und schont Hauttöne.", -100, 100, 1, GradingGroup.Color, true,
            g => g.Vibrance, (g, v) => g.Vibrance = v),
        new("Sättigung", "Alle Farben gleichmäßig kräftiger oder blasser; ganz links Schwarz-Weiß.", -100, 100, 1, GradingGroup.Color, true,
            g => g.Saturation, (g, v) => g.Saturation = v),
        new("Klarheit", "Kontrast in den feinen Details: nach rechts knackiger, nach links weich und schimmernd.", -100, 100, 1, GradingGroup.Look, false,
            g => g.Clarity, (g, v) => g.Clarity = v),
        new("Matt", "Hebt die Tiefen an: ein matter Look wie bei Film.", 0, 100, 1, GradingGroup.Look, true,
            g => g.Matte, (g, v) => g.Matte = v),
        new("Vignette", "Nach rechts dunklere Bildränder, nach links hellere.", -100, 100, 1, GradingGroup.Look, false,
            g => g.Vignette, (g, v) => g.Vignette = v),
        new("Körnung", "Legt ein feines Filmkorn über das Bild.", 0, 100, 1, GradingGroup.Look, false,
            g => g.Grain, (g, v) => g.Grain = v),
    ];

    /// <summary>Eine Kopie mit jedem Wert im Bereich seines Reglers und auf dessen Schritt gerundet.</summary>
    public Grading Cleaned()
    {
        var cleaned = new Grading();
        foreach (var slider in Sliders) slider.Set(cleaned, slider.Clean(slider.Get(this)));
        return cleaned;
    }

    public Grading Copy() => (Grading)MemberwiseClone();

    /// <summary>Dasselbe Grading abgeschwächt: 0 ist neutral, 1 das volle Grading.</summary>
    public Grading Scaled(double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        var scaled = new Grading();
        foreach (var slider in Sliders) slider.Set(scaled, slider.Get(this) * amount);
        return scaled;
    }
}

/// <summary>Wo ein Regler auf dem Fenster steht.</summary>
public enum GradingGroup
{
    Light,
    Color,
    Look,
}

/// <summary>Ein Schieberegler des Gradings: Name, Bereich und der Wert, den er stellt.</summary>
public sealed class GradingSlider(string label, string hint, double min, double max, double step, GradingGroup group,
                                  bool inCube, Func<Grading, double> get, Action<Grading, double> set)
{
    public string Label { get; } = label;
    public string Hint { get; } = hint;
    public double Min { get; } = min;
    public double Max { get; } = max;
    public double Step { get; } = step;
    public GradingGroup Group { get; } = group;

    /// <summary>Geht in eine .cube-Datei; Klarheit, Vignette und Körnung hängen vom Ort im Bild ab.</summary>
    public bool InCube { get; } = inCube;

    public double Get(Grading grading) => get(grading);

    public void Set(Grading grading, double value) => set(grading, value);

    /// <summary>Im Bereich und auf den Schritt gerundet; ohne Rundungsreste wie 0,30000000000000004.</summary>
    public double Clean(double value) =>
        Math.Round(Math.Round(Math.Clamp(value, Min, Max) / Step) * Step, Step < 1 ? 2 : 0);

    /// <summary>Der Wert, wie er neben dem Regler steht: „+12“, „-0,35 EV“, „0“.</summary>
    public string Format(double value)
    {
        var text = value.ToString(Step < 1 ? "+0.00;-0.00;0" : "+0;-0;0", CultureInfo.InvariantCulture).Replace('.', ',');
        return Step < 1 ? text + " EV" : text;
    }
}
