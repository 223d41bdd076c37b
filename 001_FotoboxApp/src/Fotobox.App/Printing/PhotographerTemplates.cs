/*
 * Generates blank, transparent-window layout templates as PNG files plus a German read-me, one
 * template per entry in Sheets. Write creates the output folder, calls Render for each sheet and
 * then writes the text from ReadMe. Render paints a cream page and derives one or two pages from
 * the bleed. For each page, ExampleFields places the example photo slots, which are cleared to
 * full transparency, labelled and outlined. Wrapped notes are added, and cut guides are drawn
 * last. The finished image is encoded as PNG and stamped with the print resolution through PngDpi.
 */
namespace Fotobox.App.Printing;

using System.Globalization;
using System.IO;
using System.Text;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using SkiaSharp;

/// <summary>Transparent multi-photo layout templates.</summary>
public static class PhotographerTemplates
{
    public const string FolderName = "Fotobox Layout-Vorlagen";
    public const string ReadMeName = "LIES MICH.txt";

    /// <summary>
    /// Pixel spacing between neighbouring example photo fields in every layout, both between
    /// stacked slots and between the big and side slots.
    /// </summary>
    private const float Gap = 64f; // about 5.4 mm at 300 dpi

    /// <summary>
    /// Each format in PrintFormats.All contributes a landscape and a portrait sheet, and one extra
    /// strip sheet is added on the 10 × 15 format in portrait, so there are 2 × formats + 1
    /// entries.
    /// </summary>
    public static IReadOnlyList<Sheet> Sheets { get; } =
    [
        .. PrintFormats.All.SelectMany(f => new[] { new Sheet(f, false, false), new Sheet(f, true, false) }),
        new Sheet(PrintFormats.Photo10x15, true, true),
    ];

    public static string Write(string folder)
    {
        // Templates go into a fixed subfolder of the given folder. CreateDirectory does nothing if
        // it already exists, and files with the same names are overwritten.
        var dir = Path.Combine(folder, FolderName);
        Directory.CreateDirectory(dir);
        foreach (var sheet in Sheets)
        {
            File.WriteAllBytes(Path.Combine(dir, sheet.FileName), Render(sheet));
        }
        // Line endings are normalised to CRLF and the file is written as UTF-8 with a byte order
        // mark (the true argument), so umlauts and typographic quotes survive.
        File.WriteAllText(Path.Combine(dir, ReadMeName), ReadMe().ReplaceLineEndings("\r\n"), new UTF8Encoding(true));
        return dir;
    }

    /// <summary>
    /// Returns the photo slot rectangles for one page, in sheet pixels, inside the given safe area.
    /// Strips get three slots per half, portrait sheets two and landscape sheets three.
    /// </summary>
    private static IReadOnlyList<SKRect> ExampleFields(Sheet sheet, SKRect safe)
    {
        // Leaves a 48 px band at the top for the slot labels, which Render draws 16 px above each
        // slot, and a 16 px inset on both sides.
        var content = new SKRect(safe.Left + 16, safe.Top + 48, safe.Right - 16, safe.Bottom); // below the title

        if (sheet.Strip)
        {
            // Three stacked 3:2 photos.
            var height = content.Width / 1.5f;
            // Slot i starts at content.Top + i × (height + Gap). Nothing limits the stack to the
            // page height; it relies on the half-page proportions.
            return [.. Enumerable.Range(0, 3).Select(i =>
                SKRect.Create(content.Left, content.Top + (i * (height + Gap)), content.Width, height))];
        }

        if (sheet.Portrait)
        {
            const int rows = 2, columns = 1;
            // Two rows share the space from the content top down to 76 % of the safe height, minus
            // one Gap between them, so the lower part stays free for the notes.
            var height = ((safe.Top + (safe.Height * 0.76f)) - content.Top - ((rows - 1) * Gap)) / rows;
            var width = Math.Min(content.Width, height * 1.5f); // keep the 3:2 slot proportions
            // The narrower slot is centred horizontally within the content area.
            var left = content.MidX - (width / 2);
            return [.. Enumerable.Range(0, rows).Select(i =>
                SKRect.Create(left, content.Top + (i * (height + Gap)), width, height))];
        }

        // Landscape tray: one big photo on the left, two smaller ones on the right.
        var areaHeight = (safe.Top + (safe.Height * 0.7f)) - content.Top;
        // The big slot takes at most 64 % of the width left after the gap, and never more than a
        // 3:2 slot of the available height allows.
        var bigWidth = Math.Min((content.Width - Gap) * 0.64f, areaHeight * 1.5f);
        var bigHeight = bigWidth / 1.5f;
        var sideWidth = content.Width - Gap - bigWidth;
        // Two side slots plus one Gap exactly match the big slot's height. For example, with
        // bigHeight 600 each side slot is (600 − 64) / 2 = 268, and the second starts at 268 + 64
        // = 332 below the top, ending at 600 like the big one.
        var sideHeight = (bigHeight - Gap) / 2;
        return
        [
            SKRect.Create(content.Left, content.Top, bigWidth, bigHeight),
            SKRect.Create(content.Right - sideWidth, content.Top, sideWidth, sideHeight),
            SKRect.Create(content.Right - sideWidth, content.Top + sideHeight + Gap, sideWidth, sideHeight),
        ];
    }

    public static byte[] Render(Sheet sheet)
    {
        var (width, height) = sheet.Size;
        var f = sheet.Format;
        // An RGBA surface with premultiplied alpha is needed so that the Clear blend mode leaves
        // alpha 0 in the photo windows, which the PNG then keeps.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(246, 242, 235));

        const float cut = 11.811024f; // 1 mm at 300 dpi
        // Portrait sheets have the short side horizontally, so the short-side bleed applies to x
        // and the long-side bleed to y, and vice versa for landscape.
        var bleedX = sheet.Portrait ? f.ShortBleed : f.LongBleed;
        var bleedY = sheet.Portrait ? f.LongBleed : f.ShortBleed;
        // A strip sheet is split at its horizontal midpoint into two pages. The inner edge of each
        // half has no bleed because the cut runs there.
        SKRect[] pages = sheet.Strip
            ? [new SKRect(bleedX, bleedY, width / 2f, height - bleedY), new SKRect(width / 2f, bleedY, width - bleedX, height - bleedY)]
            : [new SKRect(bleedX, bleedY, width - bleedX, height - bleedY)];

        using var title = new SKPaint { Color = new SKColor(110, 102, 92), IsAntialias = true };
        using var setZone = new SKPaint
        {
            Color = new SKColor(201, 162, 106), IsStroke = true, StrokeWidth = 2, IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash([14, 8], 0)
        };
        using var fill = new SKPaint { BlendMode = SKBlendMode.Clear }; // Clear punches a transparent rect into the page: fully see-through
        using var displayTitle = new SKFont(LayoutRenderer.Typeface("modern", bold: true), 26, 1, 0);
        // Note text scales with sheet width but never drops below 20, for example 1800 px wide
        // gives 21.4. Strips use a fixed 19 because each half is narrower.
        using var noteFont = new SKFont(LayoutRenderer.Typeface("modern", false), sheet.Strip ? 19f : Math.Max(20f, width / 84f));
        using var placement = new SKPaint { Color = new SKColor(180, 172, 160), IsStroke = true, StrokeWidth = 2, PathEffect = SKPathEffect.CreateDash([10, 8], 0) };

        var slot = 0;
        var stepNote = "Fotofelder durchsichtig lassen. Grau = Papierkante, gestrichelt = 3 mm Sicherheitsabstand" +
            $"{(sheet.Strip ? ", rot = Schnitt." : ".")}";
        string[] notes =
        [
            $"{sheet.Title} · {width} × {height} px · 300 dpi.",
            stepNote,
            "Hilfslinien und Text vor dem Export übermalen, als PNG speichern.",
        ];

        foreach (var page in pages)
        {
            // Insets the page by 3 mm on every side, giving the safe area shown as the dashed
            // placement rectangle.
            var safe = SKRect.Inflate(page, -3 * cut, -3 * cut);
            canvas.DrawRect(safe, placement);

            var fields = ExampleFields(sheet, safe);
            for (var i = 0; i < fields.Count; i++)
            {
                // Slot rectangles are rounded to whole pixels so the cleared window has crisp,
                // whole-pixel edges.
                var rect = SKRect.Create(MathF.Round(fields[i].Left), MathF.Round(fields[i].Top),
                    MathF.Round(fields[i].Width), MathF.Round(fields[i].Height));
                // Strip halves restart numbering at Foto 1 on each half. Other sheets count
                // through slot across pages, though they only have one page.
                var label = sheet.Strip ? $"Foto {i + 1}" : $"Foto {++slot}";
                // The dashed outline sits 4 px outside the slot, so clearing the slot on the next
                // line does not erase it.
                canvas.DrawRect(SKRect.Inflate(rect, 4, 4), setZone);
                canvas.DrawRect(rect, fill);
                canvas.DrawText(label, rect.Left, rect.Top - 16, displayTitle, title);
            }

            // All notes are word-wrapped to the safe width minus both 16 px insets and drawn as
            // one block.
            var lines = notes.SelectMany(n => Wrap(n, noteFont, safe.Width - 32)).ToList();
            var lineHeight = noteFont.Size * 1.4f;
            // The block is bottom-aligned so the last baseline sits 16 px above the safe bottom.
            // For example, 5 lines at size 20 give a line height of 28, and the first baseline
            // lands at safe.Bottom − 16 − 112.
            var first = safe.Bottom - 16 - (lineHeight * (lines.Count - 1));
            foreach (var line in lines)
            {
                canvas.DrawText(line, safe.Left + 16, first, noteFont, title);
                first += lineHeight;
            }
        }

        // Cut guides last: a grey line for the paper edge, red for the strip's cut.
        using var cutGuide = new SKPaint { Color = new SKColor(154, 148, 140), IsStroke = true, StrokeWidth = 2 };
        // The grey rectangle at the bleed inset marks where the printed paper ends; it is drawn
        // after the slots so it stays on top.
        canvas.DrawRect(new SKRect(bleedX, bleedY, width - bleedX, height - bleedY), cutGuide);
        if (sheet.Strip)
        {
            using var middle = new SKPaint
            {
                Color = new SKColor(208, 74, 60), StrokeWidth = 3,
                PathEffect = SKPathEffect.CreateDash([24, 12], 0)
            };
            // The red dashed line runs the full sheet height at the midpoint where the two strip
            // halves are cut apart.
            canvas.DrawLine(width / 2f, 0, width / 2f, height, middle);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // The PNG encoder does not set a resolution here, so PngDpi adds a pHYs chunk with
        // PrintFormat.Dpi.
        return PngDpi.WithDpi(data.ToArray(), PrintFormat.Dpi);
    }

    /// <summary>
    /// Greedy word wrap on single spaces: words are appended while the measured line fits,
    /// otherwise the current line is emitted and a new one started.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, SKFont font, float maxWidth)
    {
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = line.Length == 0 ? word : $"{line} {word}";
            // The first word of a line is always accepted, so a word wider than maxWidth ends up
            // alone on an overlong line instead of looping.
            if (line.Length > 0 && font.MeasureText(candidate) > maxWidth)
            {
                yield return line;
                line = word;
            }
            else
            {
                line = candidate;
            }
        }
        // Emits the unfinished last line. Empty input yields no lines.
        if (line.Length > 0)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Builds the German instructions, including a size table generated from Sheets so that the
    /// listed dimensions and file names match the files Write produces.
    /// </summary>
    public static string ReadMe()
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        // Converts pixels to centimetres at PrintFormat.Dpi with a German decimal comma. For
        // example, 1800 px at 300 dpi gives 15.24 cm, shown as "15,2".
        string Cm(int px) => (px / (double)PrintFormat.Dpi * 2.54).ToString("0.0", de);

        var sizes = new StringBuilder();
        foreach (var sheet in Sheets)
        {
            var (w, h) = sheet.Size;
            // The title is left-padded to 56 characters and the widths to 5 so the table columns
            // line up in a monospaced editor.
            sizes.AppendLine($"  {sheet.Title,-56} {w,5} × {h,-5} Pixel  ({Cm(w)} × {Cm(h)} cm)   Datei: {sheet.FileName}");
        }

        // The raw string strips the indentation up to its closing quotes. The interpolated sizes
        // block carries its own line breaks from AppendLine.
        return $"""
            Eigene Layouts für die Fotobox von EvsaTo
            =================================================

            Mit diesen Vorlagen gestaltest du das komplette Druckbild selbst, z. B. in Photoshop, Canva oder Affinity.
            Die Fotobox erkennt die durchsichtigen Fotofelder von selbst und legt die Fotos der Gäste darunter.

            So geht's in 4 Schritten
            ------------------------
            1. Die Vorlage im passenden Format öffnen (Maße nicht ändern, 300 dpi).
            2. Das Design gestalten: Hintergrund, Namen, Datum, Logo, Grafiken – alles, was gedruckt werden soll.
            3. Die Fotofelder durchsichtig lassen (in Photoshop: Fläche auswählen und löschen; die Ebene „Hintergrund“
               vorher entsperren). Die Form ist frei: eckig, abgerundet, rund oder schräg.
            4. Als PNG speichern (Photoshop: Datei › Exportieren › Exportieren als › PNG, „Transparenz“ an) und in der
               Fotobox unter Admin › Layouts › „Eigenes Layout hochladen …“ wählen. Fertig.

            Maße (300 dpi, inklusive Überdruck)
            -----------------------------------
            {sizes}
            Etwas andere Pixelmaße mit gleichem Seitenverhältnis gehen auch (z. B. 1800 × 1200 für 10 × 15); unter
            200 dpi warnt die Fotobox, weil der Druck dann weich wird.

            Beschnitt und Sicherheitsabstand
            --------------------------------
            - Die Maße enthalten rund 2 mm Überdruck an jedem Rand, den der Drucker abschneidet (graue Linie = Papierkante).
              Den Hintergrund bis ganz an den Rand ziehen, sonst bleibt ein weißer Streifen.
            - Texte, Logo und Fotofelder mindestens 3 mm innerhalb der Papierkante (gestrichelte Linie).
            - Fotostreifen: Der Bogen wird in der Mitte (rote Linie) in zwei Streifen 5 × 15 cm geschnitten. Gestalte
              beide Hälften gleich; die Fotobox schlägt dann vor, dass beide Streifen dieselben Fotos bekommen.

            Fotofelder
            ----------
            - Durchsichtig heißt: ganz durchsichtig (Deckkraft 0 %). Weiche oder halbtransparente Kanten sind in Ordnung.
            - Jedes Feld ist eine zusammenhängende Fläche und mindestens 3 % des Bildes groß (bei 10 × 15 etwa 3 × 2 cm).
            - 1 bis 6 Fotos pro Runde; beim Fotostreifen bis zu 6 je Streifen.
            - Reihenfolge: von oben links nach unten rechts, zeilenweise. Foto 1 ist das Feld oben links.
            - Das Foto füllt das Rechteck um das Feld und wird mittig zugeschnitten; dein Design deckt den Rest ab.
              Kamerafotos haben 3 : 2 (quer) – Felder in ähnlichem Format schneiden am wenigsten ab.

            Dateiformat
            -----------
            - PNG mit Transparenz (Farben in sRGB). JPG geht nicht, weil es keine durchsichtigen Stellen kennt.
            - Photoshop-Dateien (.psd) gehen auch, wenn beim Speichern „Kompatibilität maximieren“ an ist (8 Bit, RGB).
              Am sichersten ist trotzdem der PNG-Export.
            - Die Hilfslinien und die Beschriftung dieser Vorlagen übermalst du mit deinem Design (oder blendest sie aus).
            - Namen und Datum aus „Gestaltung dieser Feier“ druckt die Fotobox bei eigenen Layouts nicht dazu: Sie
              gehören in deine Datei.
            """;
    }

    public sealed record Sheet(PrintFormat Format, bool Portrait, bool Strip)
    {
        /// <summary>
        /// Pixel size comes from CustomLayoutAnalyzer.Size for the format and orientation, so the
        /// template dimensions are computed in the same place.
        /// </summary>
        public (int Width, int Height) Size => CustomLayoutAnalyzer.Size(Format, Portrait);
        /// <summary>
        /// A strip has a fixed title regardless of Format; other sheets use the format's short
        /// label and the orientation.
        /// </summary>
        public string Title => Strip ? "Fotostreifen 2 × 6 (Bogen 10 × 15 hoch, zwei Streifen)"
            : $"{Format.ShortLabel} cm {(Portrait ? "hoch" : "quer")}";

        public string FileName
        {
            get
            {
                var (w, h) = Size;
                var kind = Strip ? "Fotostreifen 2x6 (Bogen 10x15)" : $"{Format.Id} {(Portrait ? "hoch" : "quer")}";
                // The pixel size is part of the name, so different formats and orientations never
                // collide in the output folder.
                return $"Vorlage {kind} {w}x{h}.png";
            }
        }
    }
}
