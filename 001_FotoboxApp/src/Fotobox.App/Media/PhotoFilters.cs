using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Die Filterwerte der Fotos, umgesetzt über die Grading-Presets. <see cref="None"/> hält das Foto im
/// Originalzustand.</summary>
public static class PhotoFilters
{
    public const string None = "keiner";
    public const string BlackWhite = "sw";
    public const string Vintage = "vintage";
    public const string Warm = "warm";

    /// <summary>Liefert das mit dem Filter bearbeitete Bild - bei unbekanntem Namen mit neutralem Grading.</summary>
    public static SKBitmap Apply(SKBitmap photo, string filter) =>
        GradingRenderer.Apply(photo, GradingPresets.Find(filter)?.Grading ?? new Grading());

    /// <summary>Anzeigename je Filterwert - aus den Grading-Presets.</summary>
    public static IReadOnlyList<(string Value, string Label)> All { get; } =
        GradingPresets.All.Select(p => (p.Id, p.Name)).ToList();
}
