/*
 * Holds the built-in filter presets: records that pair an id, a display name, a description and
 * the Grading to apply. The ids are constants so other code can name them, and Find looks them up
 * in All. The guest lists are derived from All and Classic when the class is first used.
 */
namespace Fotobox.Core.Media;

public sealed record GradingPreset(string Id, string Name, string Description, Grading Grading);

/// <summary>
/// Die acht eingebauten Filterstufen mit ihren Namen.
/// </summary>
public static class GradingPresets
{
    /// <summary>
    /// These strings are the keys that Find compares, with exact, case-sensitive equality.
    /// </summary>
    public const string None = "keiner", BlackWhite = "sw", Vintage = "vintage", Warm = "warm",
        Pastel = "pastell",
        Cinema = "kino",
        Matte = "matt",
        Glow = "glow";

    /// <summary>
    /// A linear search that returns the first match, or null for an unknown id, including the
    /// retired ones.
    /// </summary>
    public static GradingPreset? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Display order is the list order: eight entries, with None first.
    /// </summary>
    public static IReadOnlyList<GradingPreset> All { get; } =
    [
        new GradingPreset(None, "Kein Filter", "Das Foto, wie es ist", new Grading()),
        new GradingPreset(Warm, "Warmes Gold", "Goldene Stunde: warm und sanft leuchtend",
            new Grading { Temperature = 28, Tint = 3, Vibrance = 8, Contrast = 8, Highlights = -12, Shadows = 8, Matte = 4 }),
        new GradingPreset(Pastel, "Pastell", "Hell und zart, pudrige Farben",
            new Grading { Exposure = 0.25, Contrast = -28, Highlights = -18, Shadows = 22, Saturation = -22, Vibrance = 8, Temperature = 4, Tint = 6, Matte = 18 }),
        new GradingPreset(Cinema, "Kino", "Dramatisch, kühle Schatten, gedeckte Farben",
            new Grading { Contrast = 30, Highlights = -30, Shadows = 8, Temperature = -16, Tint = -5, Vibrance = 16, Saturation = -22, Clarity = 16, Matte = 10, Vignette = 38 }),
        new GradingPreset(Vintage, "Vintage", "Verblasst und warm wie ein alter Abzug",
            new Grading { Contrast = -16, Highlights = -14, Saturation = -34, Temperature = 22, Tint = 4, Matte = 30, Vignette = 25, Grain = 22 }),
        new GradingPreset(Matte, "Matt & Weich", "Gedämpft und ruhig, matte Tiefen",
            new Grading { Contrast = -18, Highlights = -12, Shadows = 12, Saturation = -12, Clarity = -18, Matte = 36 }),
        new GradingPreset(Glow, "Glow", "Weicher Schimmer, romantisch",
            new Grading { Exposure = 0.15, Highlights = -10, Temperature = 9, Vibrance = 6, Clarity = -60, Matte = 8 }),
        new GradingPreset(BlackWhite, "Schwarz-Weiß klassisch", "Zeitlos, weiche Grautöne",
            new Grading { Contrast = 10, Shadows = 6, Saturation = -100 })
    ];

    /// <summary>Kennungen frueherer Stufen, die es nicht mehr gibt.</summary>
    public static IReadOnlyList<string> Retired { get; } =
        ["film", "sommer", "kuehl", "weich", "sepia", "sw-kontrast", "comic"];

    /// <summary>Die klassischen vier Stufen.</summary>
    public static IReadOnlyList<string> Classic { get; } = [None, BlackWhite, Vintage, Warm];

    /// <summary>
    /// Empty, so by default guests see every preset.
    /// </summary>
    public static IReadOnlyList<string> HiddenForGuestsByDefault { get; } = [];

    /// <summary>
    /// This gives pastell, kino, matt and glow. Static initialisers run in text order, so All and
    /// Classic must stay declared above this line, or this would read null.
    /// </summary>
    public static IReadOnlyList<string> HiddenForGuestsClassic { get; } =
        All.Select(p => p.Id).Except(Classic).ToList();
}
