namespace Fotobox.Core.Media;

/// <summary>How much to sharpen an image.</summary>
/// <param name="Amount">How strong the edges are emphasised.</param>
/// <param name="Radius">How wide the edges are, in pixels.</param>
/// <param name="Threshold">Local contrast below this value is not sharpened; stops noise in skin and sky (0–255).</param>
public sealed record SharpenParameters(double Amount, double Radius, double Threshold);

/// <summary>
/// "Add local contrast" – the micro-contrast you add before printing. Soft
/// lenses and low-light photos lose that bite in print.
/// </summary>
public static class Sharpening
{
    /// <summary>Levels from the Settings track: off, light, medium, strong.</summary>
    public const int Off = 0, Light = 1, Medium = 2, Strong = 3;

    /// <summary>Parameters for a level; null at level 0.</summary>
    public static SharpenParameters? Parameters(int level) => Math.Clamp(level, Off, Strong) switch
    {
        Light => new SharpenParameters(0.35, 0.8, 4),
        Medium => new SharpenParameters(0.7, 1.0, 4),
        Strong => new SharpenParameters(1.1, 1.3, 3),
        _ => null,
    };

    /// <summary>The level labels for the Settings dropdown.</summary>
    public static IReadOnlyList<(int Value, string Label, string Description)> Levels { get; } =
    [
        (Off, "Aus", "Die Bilder bleiben, wie Kamera und Filter sie liefern."),
        (Light, "Leicht", "Kaum sichtbar, gut fürs Handy und scharfe Objektive."),
        (Medium, "Mittel", "Für Drucke: Augen, Haare und Schmuck wirken klarer."),
        (Strong, "Stark", "Für weiche Objektive oder leichte Unschärfe."),
    ];

    /// <summary>Display name of a level.</summary>
    public static string Label(int level) => Levels[Math.Clamp(level, Off, Strong)].Label;

    /// <summary>True if the source is at least 25 % bigger than its final size.</summary>
    public static bool AfterResize(double sourceLongSide, double targetLongSide)
        => sourceLongSide > 0 && targetLongSide > 0 && sourceLongSide / targetLongSide >= MinResizeRatio;

    /// <summary>
    /// Example: 5000 px to 4000 px is 1.25, which counts as resized, while 4800 to 4000 is 1.2 and
    /// does not. A zero or negative side returns false, which also avoids dividing by zero.
    /// </summary>
    private const double MinResizeRatio = 1.25;
}
