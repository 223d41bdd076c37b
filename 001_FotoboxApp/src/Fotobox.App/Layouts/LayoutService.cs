using System.Text.RegularExpressions;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Events;
using Fotobox.Core.Layouts;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App;

/// <summary>
/// Verwaltet die Layouts: welche freigeschaltet sind, was zum Drucken gebraucht wird, und das
/// Einlesen von Bildern und eigenen Layouts in den Asset-Ordner.
/// </summary>
public sealed class LayoutService
{
    public LayoutService(string assetsFolder)
    {
        AssetsFolder = assetsFolder;
    }

    public string AssetsFolder { get; }

    /// <summary>
    /// Die freigeschalteten Layouts – ohne solche für andere Formate. Gibt es nach einem Wechsel des
    /// Papiers keine mehr, bleibt das randlose Einzelbild übrig.
    /// </summary>
    public IReadOnlyList<LayoutTemplate> Enabled(AppSettings settings)
    {
        PrintFormat format = PrintFormats.ById(settings.PrintFormat);
        // Distinct shows an ID listed twice only once. Find returns null for unknown IDs and for
        // custom layouts whose image is gone, and OfType drops those nulls before the format
        // filter.
        var enabled = settings.EnabledLayouts.Distinct()
            .Select(id => Find(settings, id))
            .OfType<LayoutTemplate>()
            .Where(l => LayoutPresets.FitsFormat(l, format))
            .ToList();
        // Enabled never returns an empty list, so Resolve can always fall back to enabled[0].
        return enabled.Count > 0 ? enabled : [LayoutPresets.SingleBorderless];
    }

    /// <summary>
    /// Das Layout zu einer ID aus den Einstellungen heraus – Vorlage oder Bastelei, egal ob
    /// freigeschaltet. Eine Bastelei, deren Bild fehlt, gibt es nicht.
    /// </summary>
    public LayoutTemplate? Find(AppSettings settings, string id)
    {
        // Presets are looked up first, so a custom layout with a preset's ID is never returned.
        LayoutTemplate? preset = LayoutPresets.All.FirstOrDefault(l => l.Id == id);
        if (preset is not null) return preset;

        CustomLayout? custom = settings.CustomLayouts.FirstOrDefault(c => c.Id == id);
        return custom is not null && CustomFileExists(custom) ? custom.ToTemplate() : null;
    }

    /// <summary>
    /// Steht das Bild der Bastelei noch da? Eine Bastelei ohne eigenes Bild braucht keins.
    /// </summary>
    public bool CustomFileExists(CustomLayout layout) => !layout.HasDesign || AssetExists(layout.File);

    /// <summary>Wie viele Grafiken einer Bastelei fehlen – Streifen-Kopien zählen nicht mit.</summary>
    public int MissingGraphics(CustomLayout layout) =>
        layout.Graphics.Where(g => !g.StripCopy).Count(g => !AssetExists(g.File));

    /// <summary>
    /// A name that doesn't pass IsImageFileName counts as missing without touching the disk.
    /// </summary>
    private bool AssetExists(string file) => EventSettings.IsImageFileName(file)
        && File.Exists(Path.Combine(AssetsFolder, file));

    /// <summary>Das freigeschaltete Layout zur ID, sonst das erste freigeschaltete.</summary>
    public LayoutTemplate Resolve(AppSettings settings, string id)
    {
        IReadOnlyList<LayoutTemplate> enabled = Enabled(settings);
        // Unknown, disabled or format-mismatched IDs all end up on the first enabled layout.
        return enabled.FirstOrDefault(l => l.Id == id) ?? enabled[0];
    }

    // Foto_2026-07-11_15-06-12.jpg, auch mit angehängter Nummer
    private static readonly Regex OriginalPhoto = new(
        @"^Foto_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(_\d+)?\.jpg$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Die letzten Aufnahmen im Ordner, neueste zuerst – so viele, wie das größte Layout Fotos hat,
    /// mindestens sechs. Nach Dateinamen sortiert: der Zeitstempel im Namen bestimmt die Reihenfolge.
    /// </summary>
    public static IReadOnlyList<string> RecentPhotos(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return [];
            // The wildcard only prefilters; the regex keeps the timestamped names. Because the
            // stamp runs year to second, sorting names in descending order puts the newest first.
            // With equal stamps, "_2.jpg" sorts ahead of ".jpg", since '_' is above '.'.
            return Directory.EnumerateFiles(folder, "Foto_*.jpg")
                .Where(f => OriginalPhoto.IsMatch(Path.GetFileName(f)))
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(LayoutPresets.All.Max(l => l.PhotoCount), CustomLayout.MaxPhotos))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access errors are treated like a missing folder: no photos.
            return [];
        }
    }

    /// <summary>
    /// Alles, was das Zeichnen eines Layouts braucht: Fotos, Gestaltung, Overlay-Bild, Format und Datum.
    /// Ein gesetztes Veranstaltungsdatum geht dem übergebenen Datum vor.
    /// </summary>
    public LayoutInput Input(LayoutTemplate layout, IReadOnlyList<string> photos, AppSettings settings, DateTime date) =>
        new(layout, photos,
            settings.Design,
            // Eine Bastelei bringt ihr eigenes Bild mit, sonst gilt das Overlay aus den Einstellungen.
            layout.DesignFile ?? settings.LayoutOverlays.GetValueOrDefault(layout.Id),
            AssetsFolder,
            PrintFormats.ById(layout.FormatId ?? settings.PrintFormat),
            settings.Design.EventDate?.ToDateTime(TimeOnly.MinValue) ?? date,
            settings.Sharpening);

    /// <summary>
    /// Prüft ein PNG- oder JPG-Bild und kopiert es unter einem neuen, eindeutigen Namen in den
    /// Asset-Ordner. Gibt den Dateinamen zurück.
    /// </summary>
    public string Import(string sourcePath, string kind)
    {
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // The extension is lowercased first, so ".JPG" passes too. Other types are rejected before
        // anything is decoded.
        if (extension is not ".png" and not ".jpg" and not ".jpeg")
        {
            throw new InvalidDataException("Bitte ein PNG- oder JPG-Bild wählen.");
        }

        // Nur ein lesbares Bild mit Maßen wird übernommen.
        using (SKCodec? codec = SKCodec.Create(sourcePath))
        {
            // Create gives null for data it can't decode; zero dimensions are refused as well.
            if (codec is null || codec.Info.Width == 0 || codec.Info.Height == 0)
                throw new InvalidDataException("Die Datei lässt sich nicht als Bild lesen.");
        }

        Directory.CreateDirectory(AssetsFolder);

        string baseName = $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}";
        string name = baseName + extension;
        // Names have second resolution, so imports within one second get suffixes:
        // "<kind>-<stamp>.png", then "<kind>-<stamp>-2.png", "-3" and so on.
        for (int attempt = 2; File.Exists(Path.Combine(AssetsFolder, name)); attempt++)
        {
            name = $"{baseName}-{attempt}{extension}";
        }

        // Without overwrite, File.Copy throws if the name is taken, so an existing asset is never
        // replaced.
        File.Copy(sourcePath, Path.Combine(AssetsFolder, name));
        return name;
    }

    /// <summary>
    /// Liest ein selbst gemachtes Layout aus einem Bild und legt das Bild im Asset-Ordner ab. Der Name
    /// kommt aus dem Dateinamen.
    /// </summary>
    /// <param name="sourcePath">Das Bild.</param>
    /// <param name="printerFormat">Das Format, das der Drucker gerade druckt.</param>
    public CustomLayoutImport ImportCustomLayout(string sourcePath, string printerFormat)
    {
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!File.Exists(sourcePath))
            throw new InvalidDataException("Die Datei gibt es nicht mehr. Bitte noch einmal wählen.");

        // Only PNG and PSD deliver pixels. JPG, and PNG without alpha, return an empty array and
        // no transparency.
        var (width, height, rgba, png, hasTransparency) = extension switch
        {
            ".png" => ReadPng(sourcePath),
            ".psd" => ReadPsd(sourcePath),
            ".jpg" or ".jpeg" => ReadJpg(sourcePath),
            ".psb" => throw new InvalidDataException(
                "Große Photoshop-Dokumente (PSB) kann die Fotobox nicht lesen. "
                + "Bitte in Photoshop als PNG exportieren (Datei › Exportieren › Exportieren als › PNG)."),
            _ => throw new InvalidDataException("Bitte ein Bild wählen: PNG, JPG oder eine Photoshop-Datei (.psd)."),
        };

        // Durchsichtige Stellen zeigen die Fotofelder; sonst schlägt die Platzierung Felder vor.
        CustomLayoutAnalysis? analysis = null;
        // If the analyzer rejects the image with InvalidDataException, analysis stays null and
        // placement takes over.
        if (hasTransparency)
            try { analysis = CustomLayoutAnalyzer.Analyze(rgba, width, height, printerFormat); } catch (InvalidDataException) { }

        // placed is computed only when analysis is null, and exactly one of the two is used below.
        CustomLayoutSuggestion? placed = analysis is null
            ? CustomLayoutPlacement.Suggest(rgba, width, height, hasTransparency, printerFormat) : null;

        Directory.CreateDirectory(AssetsFolder);

        // Ein umgewandeltes Photoshop-Bild wird als PNG gespeichert, ein JPG bleibt JPG.
        string ext = png != null || extension == ".png" ? ".png" : ".jpg";
        string baseName = $"{CustomLayout.FilePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}";
        string name = baseName + ext;
        for (int attempt = 2; File.Exists(Path.Combine(AssetsFolder, name)); attempt++)
            name = $"{baseName}-{attempt}{ext}";

        string path = Path.Combine(AssetsFolder, name);
        if (png is null)
            File.Copy(sourcePath, path);
        else
            File.WriteAllBytes(path, png);

        CustomLayout layout = analysis?.ToLayout() ?? placed!.Layout;
        layout.File = name;
        // The ID reuses the file name after FilePrefix and its hyphen, e.g.
        // "<prefix>-<stamp>-2.png" gives IdPrefix + "<stamp>-2". So it is as unique as the file
        // name.
        layout.Id = CustomLayout.IdPrefix + Path.GetFileNameWithoutExtension(name).Substring(CustomLayout.FilePrefix.Length + 1);
        layout.Name = NameFromFile(sourcePath);

        // Ein vorgeschlagener Streifen bekommt seine Kopien dazu.
        if (analysis is null && layout.Strip)
            CustomLayoutPlacement.AddStripCopies(layout, CustomLayoutPlacement.StripOffset(layout.PrintFormat));

        // Placed is true when the fields came from the placement suggestion rather than from
        // transparency.
        return new CustomLayoutImport(layout, analysis?.Warnings ?? placed!.Warnings, analysis is null);
    }

    /// <summary>
    /// Ein leeres Blatt als Ausgangspunkt – ohne Bild. Das Papier kommt vom Drucker, die Felder aus der
    /// übergebenen Anordnung.
    /// </summary>
    public static CustomLayout NewBlankLayout(PrintFormat format, FieldArrangement arrangement, bool portrait)
    {
        var layout = new CustomLayout
        {
            Id = $"{CustomLayout.IdPrefix}blatt-{DateTime.Now:yyyyMMdd-HHmmss}",
            Name = "Eigenes Layout",
            Format = format.Id,
            SheetPortrait = portrait,
            Fields = arrangement.Fields.Select(f => new CustomLayoutField
            {
                X = f.X, Y = f.Y, Width = f.Width, Height = f.Height,
            }).ToList(),
        };
        // The strip offset is taken from the format passed in.
        if (arrangement.Strip)
            CustomLayoutPlacement.AddStripCopies(layout, CustomLayoutPlacement.StripOffset(format));
        return layout;
    }

    /// <summary>
    /// Kopiert eine eingeladene Karte oder Grafik ins Archiv und sagt, wie groß sie ist – damit die
    /// Bastelei ihr Seitenverhältnis behält.
    /// </summary>
    public (string File, int Width, int Height) ImportLayoutGraphic(string sourcePath)
    {
        // Import already checked the extension and decodability; this codec reads the size of the
        // stored copy.
        string name = Import(sourcePath, CustomLayoutGraphic.FilePrefix);
        using SKCodec? codec = SKCodec.Create(Path.Combine(AssetsFolder, name))
            ?? throw new InvalidDataException("Die Datei lässt sich nicht als Bild lesen.");
        int width = codec.Info.Width, height = codec.Info.Height;
        if ((long)width * height > CustomLayoutAnalyzer.MaxPixels)
            throw new InvalidDataException($"Die Grafik ist mit {width} × {height} Pixeln zu groß.");
        // These two origins are quarter turns, so the shown size is swapped: stored 4000 × 3000
        // becomes 3000 × 4000.
        return codec.EncodedOrigin is SKEncodedOrigin.RightTop or SKEncodedOrigin.LeftBottom
            ? (name, height, width)                      // Drehung → Breite und Höhe tauschen
            : (name, width, height);
    }

    public static string NameFromFile(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Trim();
        // Underscores become spaces and space runs collapse: "  Sommer__Fest_ " becomes "Sommer
        // Fest".
        name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name.Length == 0)
            return "Eigenes Layout";
        // After cutting to MaxNameLength, TrimEnd removes a space the cut left at the end.
        return name.Length <= CustomLayout.MaxNameLength ? name : name[..CustomLayout.MaxNameLength].TrimEnd();
    }

    /// <summary>Liest ein PNG; die Pixel nur, wenn es einen Alpha-Kanal hat.</summary>
    private static (int W, int H, byte[] Rgba, byte[]? Png, bool HasTransparency) ReadPng(string path)
    {
        using SKCodec codec = SKCodec.Create(path)
            ?? throw new InvalidDataException("Die Datei lässt sich nicht als PNG lesen.");
        int width = codec.Info.Width, height = codec.Info.Height;
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("Die Datei lässt sich nicht als PNG lesen.");
        // The product is taken as long: 50000 × 50000 is 2.5 billion, beyond int.MaxValue.
        if ((long)width * height > CustomLayoutAnalyzer.MaxPixels)
            throw new InvalidDataException($"Die Datei ist mit {width} × {height} Pixeln zu groß. {CustomLayoutAnalyzer.SizeHelp()}");

        // Ohne Alpha-Kanal gibt es keine durchsichtigen Felder.
        if (codec.Info.AlphaType == SKAlphaType.Opaque)
            return (width, height, [], null, false);

        // Unpremultiplied RGBA puts the raw alpha in byte 3 of every pixel, which HasTransparency
        // reads.
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var rgba = new byte[info.BytesSize];
        // Pinned so the array can't move while the native decoder writes into it.
        var pixels = System.Runtime.InteropServices.GCHandle.Alloc(rgba, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // A truncated file (IncompleteInput) is still used with the pixels that were decoded.
            if (codec.GetPixels(info, pixels.AddrOfPinnedObject()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                throw new InvalidDataException("Die PNG-Datei ist beschädigt.");
        }
        finally { pixels.Free(); }

        return (width, height, rgba, null, HasTransparency(rgba));
    }

    private static bool HasTransparency(byte[] rgba)
    {
        // Only alpha below 32 counts as see-through: 31 does, 32 doesn't, so soft, nearly opaque
        // edges don't make fields.
        for (int p = 3; p < rgba.Length; p += 4)
            if (rgba[p] < 32) return true;
        return false;
    }

    private static (int, int, byte[] Rgba, byte[]? Png, bool HasTransparency) ReadPsd(string path)
    {
        PsdImage psd = PsdReader.Read(File.ReadAllBytes(path), CustomLayoutAnalyzer.MaxPixels);
        // A PSD counts as transparent only if it says so and a pixel actually falls under the
        // threshold.
        return (psd.Width, psd.Height, psd.Rgba, EncodePng(psd.Rgba, psd.Width, psd.Height), psd.HasTransparency && HasTransparency(psd.Rgba));
    }

    private static (int, int, byte[] Rgba, byte[]? Png, bool HasTransparency) ReadJpg(string path)
    {
        using SKCodec codec = SKCodec.Create(path)
            ?? throw new InvalidDataException("Die Datei lässt sich nicht als JPG lesen.");
        int width = codec.Info.Width, height = codec.Info.Height;
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("Die Datei lässt sich nicht als JPG lesen.");
        if ((long)width * height > CustomLayoutAnalyzer.MaxPixels)
            throw new InvalidDataException($"Die Datei ist mit {width} × {height} Pixeln zu groß. {CustomLayoutAnalyzer.SizeHelp()}");
        // Gedrehte Aufnahmen: Breite und Höhe tauschen.
        bool turned = codec.EncodedOrigin is SKEncodedOrigin.RightTop or SKEncodedOrigin.LeftBottom;
        // JPG has no alpha, so no pixels are read and the result never has transparency.
        return turned ? (height, width, [], null, false) : (width, height, [], null, false);
    }

    /// <summary>Die entpackten Bytes als PNG-Datei mit 300 dpi.</summary>
    public static byte[] EncodePng(byte[] rgba, int width, int height)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap();
        var pixels = System.Runtime.InteropServices.GCHandle.Alloc(rgba, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // The bitmap borrows the pinned array without copying, so encoding must finish inside
            // the try before Free.
            bitmap.InstallPixels(info, pixels.AddrOfPinnedObject(), info.RowBytes);
            using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            // The PNG is tagged with the print DPI.
            return Printing.PngDpi.WithDpi(png.ToArray(), PrintFormat.Dpi);
        }
        finally { pixels.Free(); }
    }
}

/// <summary>Was eine eingelesene Datei ergab: die Bastelei und Hinweise für den Nutzer.</summary>
public sealed record CustomLayoutImport(CustomLayout Layout, IReadOnlyList<string> Warnings, bool Placed = false);
