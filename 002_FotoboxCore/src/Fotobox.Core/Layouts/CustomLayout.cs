using System.Text.Json.Serialization;

namespace Fotobox.Core.Layouts;

/// <summary>Ein Fotofeld innerhalb des Blattes, alles als Anteile des Blattes (0 bis 1).</summary>
public sealed class CustomLayoutField
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>Fotonummer innerhalb eines aufgeteilten Streifens. -1 bei normalen Blättern.</summary>
    public int StripRow { get; set; } = -1;

    public RelRect ToRect() => new(X, Y, Width, Height);
}

/// <summary>Ein rechteckiger Bildbereich im Blatt, alles als Anteile des Blattes (0 bis 1).</summary>
public sealed class CustomLayoutArea
{
    public double X { get; set; }
    public double Y { get; set; }

    public double Width { get; set; } = 1;

    public double Height { get; set; } = 1;

    public RelRect ToRect() => new(X, Y, Width, Height);
    public CustomLayoutArea Copy() => (CustomLayoutArea)MemberwiseClone();
}

/// <summary>Eine Grafik, die das Layout begleitet, Rahmen, Logo, Anstecker oder ähnliches.</summary>
public sealed class CustomLayoutGraphic
{
    /// <summary>So viele Grafiken darf ein Layout höchstens haben.</summary>
    public const int MaxCount = 12;

    /// <summary>Vorsatz der Grafikdateien.</summary>
    public const string FilePrefix = "layout-grafik";

    /// <summary>Dateiname im Ordner Layouts, mit oder ohne Endung.</summary>
    public string File { get; set; } = "";

    /// <summary>Linke Kante als Anteil der Blattbreite.</summary>
    public double X { get; set; }

    /// <summary>Obere Kante als Anteil der Blatthöhe.</summary>
    public double Y { get; set; }

    /// <summary>Breite als Anteil der Blattbreite.</summary>
    public double Width { get; set; }

    /// <summary>Höhe als Anteil der Blatthöhe.</summary>
    public double Height { get; set; }

    /// <summary>Unter den Fotos liegen statt darüber (Passepartout statt Rahmen).</summary>
    public bool BelowPhotos { get; set; }

    /// <summary>Kopie für den Streifen, zählt nicht als eigene Grafik.</summary>
    public bool StripCopy { get; set; }

    public RelRect ToRect() => new(X, Y, Width, Height);

    public CustomLayoutGraphic Copy() => (CustomLayoutGraphic)MemberwiseClone();
}

/// <summary>Ein vom Benutzer gestaltetes Layout, genau wie die üblichen Vorlagen, nur als Blatt umgerechnet.</summary>
public sealed class CustomLayout
{
    /// <summary>So viele eigene Layouts darf es höchstens geben.</summary>
    public const int MaxCount = 12;

    /// <summary>So viele Fotos darf ein eigenes Layout tragen, wie die Layouts der Fabrik.</summary>
    public const int MaxPhotos = 6;

    /// <summary>Höchstlänge des Namens.</summary>
    public const int MaxNameLength = 40;

    /// <summary>Vorsatz der Kennung, damit die Bibliothek zweifelsfrei trennt.</summary>
    public const string IdPrefix = "eigen-";

    /// <summary>Vorsatz der Hintergrunddatei im Ordner Layouts.</summary>
    public const string FilePrefix = "eigenes-layout";

    /// <summary>Kennung in der Bibliothek, beginnt immer mit <see cref="IdPrefix"/>, bleibt beim Bearbeiten erhalten.</summary>
    public string Id { get; set; } = "";

    /// <summary>Dateiname des Hintergrunds im Ordner Layouts, mit oder ohne Endung.</summary>
    public string File { get; set; } = "";

    /// <summary>Kennung des Blattformats.</summary>
    public string Format { get; set; } = PrintFormats.Default.Id;

    /// <summary>Breite des erkannten Blattes in Pixeln, bestimmt Seitenverhältnis und Auflösung der Felder.</summary>
    public int Width { get; set; }

    /// <summary>Höhe des erkannten Blattes in Pixeln.</summary>
    public int Height { get; set; }

    /// <summary>
    /// Ausrichtung des Blattes. <c>null</c> leitet sie aus Breite und Höhe ab, so bleiben alte Dateien
    /// unverändert, nur Blätter, die der Assistent schickt, tragen einen Wert.
    /// </summary>
    public bool? SheetPortrait { get; set; }

    /// <summary>Anzeigename im Raster, ohne ihn steht dort »Eigenes Layout«.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Rechteck, aus dem das Hintergrundmotiv gewonnen wird, Anteile des Blattes.
    /// <c>null</c> nimmt das ganze Blatt.
    /// </summary>
    public CustomLayoutArea? DesignArea { get; set; }

    /// <summary>Hintergrund unter den Fotos liegen statt darübergelegt.</summary>
    public bool DesignBelowPhotos { get; set; }

    /// <summary>Grafiken, die das Layout begleiten.</summary>
    public List<CustomLayoutGraphic> Graphics { get; set; } = new();

    /// <summary>Felder in Lesereihenfolge, also oben links beginnend.</summary>
    public List<CustomLayoutField> Fields { get; set; } = new();

    /// <summary>
    /// Teilt das Blatt in Fotostreifen auf. Nur bei Fotostreifen-Format und gerader Zahl von
    /// Fotofeldern möglich.
    /// </summary>
    public bool Strip { get; set; }

    /// <summary>
    /// An explicit SheetPortrait always wins. Without it, a square sheet (Height == Width) counts
    /// as landscape.
    /// </summary>
    [JsonIgnore]
    public bool Portrait => SheetPortrait ?? Height > Width;

    /// <summary>Hat das Layout eine Hintergrunddatei.</summary>
    [JsonIgnore]
    public bool HasDesign => !string.IsNullOrWhiteSpace(File);

    /// <summary>Nur ein Hintergrund über das ganze Blatt, ohne eigene Ebenen.</summary>
    [JsonIgnore]
    public bool IsClassic => HasDesign && DesignArea is null && !DesignBelowPhotos && Graphics.Count == 0 && (SheetPortrait is null || SheetPortrait == (Height > Width));

    /// <summary>
    /// Strip copies are left out, so only graphics the user placed are counted. The summary uses
    /// this count.
    /// </summary>
    [JsonIgnore]
    public int GraphicCount => Graphics.Count(g => !g.StripCopy);

    /// <summary>Auflösung des Motivs, <c>0</c> ohne Hintergrund.</summary>
    [JsonIgnore]
    public double DesignDpi
    {
        get
        {
            // Without a background, or without a known pixel size, there is no resolution to
            // report. Zero stands for that case.
            if (!HasDesign || Width <= 0 || Height <= 0) return 0;
            // Without an area, the background covers the whole sheet, so the pixel size maps
            // directly onto the assumed print raster.
            if (DesignArea is not { } area)
            {
                // Angenommenes Druckraster.
                return CustomLayoutAnalyzer.Dpi(PrintFormat, Width, Height);
            }

            // w is taken in print pixels at PrintFormat.Dpi. Example: w = 1800, Dpi = 300 and
            // area.Width = 0.5 give designWidth = 900, which is 3 inches. A Width of 1200 then
            // gives 400 dpi.
            var (w, _) = CustomLayoutAnalyzer.Size(PrintFormat, Portrait);
            double designWidth = area.Width * w;
            // Written as !(x > 0) so that NaN also returns 0 instead of being divided by.
            return !(designWidth > 0) ? 0 : Width / (designWidth / PrintFormat.Dpi);
        }
    }

    /// <summary>Das gewählte Blattformat, ohne Zeichnung das Vorgabeformat.</summary>
    [JsonIgnore]
    public PrintFormat PrintFormat => PrintFormats.ById(Format);

    /// <summary>Passt der Fotostreifen-Schnitt überhaupt, Fotostreifen-Format, gerade Feldzahl je Reihe.</summary>
    [JsonIgnore]
    public bool StripPossible
    {
        get
        {
            // A strip split needs at least two fields, an even count, a strip row on every field
            // and a portrait sheet. Only the 10x15 format qualifies.
            if (Fields.Count >= 2 && Fields.Count % 2 == 0 && Fields.All(f => f.StripRow >= 0) && Portrait)
            {
                return Format == PrintFormats.Photo10x15.Id;
            }

            return false;
        }
    }

    /// <summary>Mehr als sechs Felder gehen nur aufgeteilt.</summary>
    [JsonIgnore]
    public bool StripRequired => Fields.Count > MaxPhotos;

    /// <summary>
    /// A required strip is still used only when it is possible. More than six fields on a sheet
    /// that cannot be split stay unsplit.
    /// </summary>
    [JsonIgnore]
    public bool UsesStrip => StripPossible && (Strip || StripRequired);

    /// <summary>Anzahl der Fotos, die tatsächlich in die Vorlage wandern.</summary>
    [JsonIgnore]
    public int PhotoCount => UsesStrip ? Fields.Count / 2 : Fields.Count;

    /// <summary>Bezeichnung in der Oberfläche.</summary>
    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(Name) ? "Eigenes Layout" : Name.Trim();

    /// <summary>Kurzbeschreibung für die Zeile in der Liste.</summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            // " erkannt" is added only while the layout is still as the analysis delivered it: no
            // area, no below flag, no explicit orientation and no graphics.
            string recognized = DesignArea is not null || DesignBelowPhotos || SheetPortrait is not null || Graphics.Count > 0 ? "" : " erkannt";
            string fields = Fields.Count == 1
                ? "1 Fotofeld" + recognized
                : $"{Fields.Count} Fotofelder{recognized}";
            // GraphicCount, not Graphics.Count, so strip copies do not inflate the number.
            string graphics = GraphicCount switch
            {
                0 => "",
                1 => " · 1 Grafik",
                var count => $" · {count} Grafiken",
            };
            string paper = FormatLabel(PrintFormat, Portrait);
            if (!UsesStrip)
            {
                return $"{fields}{graphics} · {paper}";
            }

            // In strip mode PhotoCount is half the fields, so 8 fields read as "4 Fotos je
            // Streifen".
            return $"{fields} · Fotostreifen, {PhotoCount} {(PhotoCount == 1 ? "Foto" : "Fotos")} je Streifen{graphics} · {paper}";
        }
    }

    public static string FormatLabel(PrintFormat format, bool portrait) =>
        format.ShortLabel + " " + (portrait ? "hoch" : "quer");

    /// <summary>Welches Foto in welchem Platz landet, gleiches Schema wie bei den Fabrikvorlagen.</summary>
    public IReadOnlyList<int> SlotPhotos()
    {
        // Without a strip, each field gets its own photo in field order.
        if (!UsesStrip)
        {
            return Enumerable.Range(0, Fields.Count).ToList();
        }

        // In strip mode each field takes the photo of its strip row, so both halves repeat the
        // same photos. Rows 0, 1, 0, 1 give photos 0, 1, 0, 1.
        return Fields.Select(f => f.StripRow).ToList();
    }

    /// <summary>Vorlage für den Aufbau, der Dateiname zeigt auf den Hintergrund im Ordner Layouts.</summary>
    public LayoutTemplate ToTemplate() => new(
        Id, Label, Label, Portrait,
        Fields.Select(f => f.ToRect()).ToList(),
        TextArea: null,
        Strip: UsesStrip,
        FullBleedSingle: false,
        DesignFile: File,
        SlotPhotos: SlotPhotos(),
        FormatId: Format,
        Graphics: IsClassic ? null : Layers());

    /// <summary>
    /// The background always comes first, followed by the graphics in list order. Graphics without
    /// a file name are dropped.
    /// </summary>
    public IReadOnlyList<LayoutGraphic>? Layers()
    {
        var list = new List<LayoutGraphic>();
        if (HasDesign)
        {
            // With no area, the background covers the full sheet (0, 0, 1, 1).
            list.Add(new LayoutGraphic(File, DesignArea?.ToRect() ?? new RelRect(0, 0, 1, 1), DesignBelowPhotos));
        }

        list.AddRange(Graphics.Where(g => !string.IsNullOrWhiteSpace(g.File))
            .Select(g => new LayoutGraphic(g.File, g.ToRect(), g.BelowPhotos)));
        return list;
    }

    /// <summary>Tiefe Kopie, zum Kopieren einer bestehenden Vorlage und für die Bearbeitung in Ruhe.</summary>
    public CustomLayout Copy() => new()
    {
        Id = Id,
        File = File,
        Name = Name,
        Format = Format,
        Width = Width,
        Height = Height,
        SheetPortrait = SheetPortrait,
        DesignArea = DesignArea?.Copy(),
        DesignBelowPhotos = DesignBelowPhotos,
        Graphics = Graphics.Select(g => g.Copy()).ToList(),
        Fields = Fields.Select(f => new CustomLayoutField
        {
            X = f.X, Y = f.Y, Width = f.Width, Height = f.Height, StripRow = f.StripRow,
        }).ToList(),
        Strip = Strip,
    };
}
