using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fotobox.Core.StartScreen;

/// <summary>
/// Die frei gestaltete Startseite: Format, Hintergrund, Farben und die Elemente darauf.
/// Wird als JSON in den Einstellungen gespeichert.
/// </summary>
public sealed class StartScreenDesign
{
    /// <summary>Ob die Gäste die gestaltete Seite statt der einfachen sehen.</summary>
    public bool Enabled { get; set; }

    /// <summary>Größe der Gestaltungsfläche in Bildpunkten.</summary>
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;

    [JsonIgnore]
    public bool IsPortrait => Height > Width;

    /// <summary>"verlauf", "farbe" oder "bild".</summary>
    public string Background { get; set; } = "verlauf";

    public string Color1 { get; set; } = "#1C1813";
    public string Color2 { get; set; } = "#0E0C0B";
    public string AccentColor { get; set; } = "#E3C08F";
    public string TextColor { get; set; } = "#F6F1E7";

    /// <summary>"licht", "senkrecht" oder "diagonal".</summary>
    public string Gradient { get; set; } = "licht";

    /// <summary>Hintergrundbild im Ordner der Veranstaltung.</summary>
    public string? Image { get; set; }

    /// <summary>Hintergrundbild abdunkeln (bis 100 %) oder, negativ, aufhellen.</summary>
    public int Dim { get; set; }

    /// <summary>Ob die Farben auch für die übrigen Seiten der Gäste gelten.</summary>
    public bool ColorsOnAllPages { get; set; }

    public List<StartElement> Elements { get; set; } = [];

    public string ToJson() => JsonSerializer.Serialize(this);

    public static StartScreenDesign FromJson(string json) =>
        JsonSerializer.Deserialize<StartScreenDesign>(json) ?? new StartScreenDesign();

    /// <summary>Begrenzt eine Zahl; keine Zahl (NaN) wird zu <paramref name="fallback"/>.</summary>
    public static double Number(double value, double min, double max, double fallback) =>
        double.IsNaN(value) ? fallback : Math.Clamp(value, min, max);

    /// <summary>
    /// Eine bereinigte Kopie: unbekannte Werte bekommen ihre Vorgabe, Zahlen bleiben in ihren
    /// Grenzen, und die Elemente liegen auf der Fläche. Elemente unbekannter Art fallen weg.
    /// </summary>
    public StartScreenDesign Normalized()
    {
        var fallback = new StartScreenDesign();
        var design = (StartScreenDesign)MemberwiseClone();
        if (Width < 100 || Height < 100)
        {
            (design.Width, design.Height) = (fallback.Width, fallback.Height);
        }
        design.Color1 = StartColor.Valid(Color1) ?? fallback.Color1;
        design.Color2 = StartColor.Valid(Color2) ?? fallback.Color2;
        design.AccentColor = StartColor.Valid(AccentColor) ?? fallback.AccentColor;
        design.TextColor = StartColor.Valid(TextColor) ?? fallback.TextColor;
        design.Gradient = Gradient is "licht" or "senkrecht" or "diagonal" ? Gradient : fallback.Gradient;
        design.Image = string.IsNullOrWhiteSpace(Image) ? null : Image;
        design.Background = Background is "farbe" || (Background is "bild" && design.Image is not null)
            ? Background
            : "verlauf";
        design.Dim = Math.Clamp(Dim, -100, 100);

        var ids = new HashSet<string>();
        design.Elements = [];
        foreach (var original in Elements ?? [])
        {
            if (original is null || !Kinds.Contains(original.Kind))
            {
                continue;
            }
            var e = original.Copy();
            if (string.IsNullOrEmpty(e.Id) || !ids.Add(e.Id))
            {
                e.Id = StartElement.NewId();
                ids.Add(e.Id);
            }
            e.Text ??= "";
            e.Source = Sources.Contains(e.Source) ? e.Source : "frei";
            e.ImageSource = e.ImageSource is "feier" or "firma" ? e.ImageSource : "datei";
            e.File = string.IsNullOrWhiteSpace(e.File) ? null : e.File;
            e.Font = string.IsNullOrWhiteSpace(e.Font) ? "modern" : e.Font;
            e.FontSize = Number(e.FontSize, 8, 400, 32);
            e.Align = e.Align is "links" or "mitte" or "rechts" ? e.Align : "mitte";
            e.Shape = e.Shape is "rund" or "pille" or "abgerundet" or "eckig" ? e.Shape : "abgerundet";
            e.Color = StartColor.Valid(e.Color);
            e.Fill = StartColor.Valid(e.Fill);
            e.BorderColor = StartColor.Valid(e.BorderColor);
            e.BorderWidth = Number(e.BorderWidth, 0, 40, 0);
            e.Rotation = Number(e.Rotation, -360, 360, 0);
            e.Opacity = Math.Clamp(e.Opacity, e.Starts ? 20 : 0, 100);
            StartScreenLayout.Clamp(e, design.Width, design.Height);
            design.Elements.Add(e);
        }
        return design;
    }

    private static readonly HashSet<string> Kinds =
        ["text", "bild", "flaeche", "start", "karten", "auswahl", "galerie", "aufgabe"];

    private static readonly HashSet<string> Sources =
        ["namen", "anlass", "datum", "titel", "untertitel", "studio", "frei"];
}
