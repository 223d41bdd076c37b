/*
 * Checks raw RGBA pixels of a print template and turns them into a `CustomLayoutAnalysis`,
 * throwing `InvalidDataException` with a user-facing German message when the file cannot be used.
 * `Analyze` validates the buffer and finds print formats whose aspect ratio fits via
 * `MatchingFormats`. It then requires some opaque design and locates the transparent photo fields
 * with `DetectFields`, which flood-fills, merges, filters, widens (`Grow`) and sorts them
 * (`ReadingOrder`). For portrait 10×15 files it checks for two mirrored photo strips (`StripRows`,
 * `HalvesAlike`) and finally warns when the resolution for the best format is low. All members are
 * static and share only constants and the German culture.
 */
using System.Globalization;
using System.Linq;

namespace Fotobox.Core.Layouts;

/// <summary>
/// Findet in einer PNG/WebP-Vorlage die transparenten Fotofelder und schlägt ihre Anordnung vor.
/// </summary>
public static class CustomLayoutAnalyzer
{
    /// <summary>
    /// Number formatting in messages uses German conventions, so a value like 1.5 prints as "1,5".
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Ab (und über) diesem Alpha-Wert gilt ein Pixel als deckend.</summary>
    public const byte AlphaThreshold = 32;

    /// <summary>Felder mit weniger Pixeln als dieser Anteil der Bildfläche werden als Artefakt verworfen.</summary>
    public const double MinFieldFraction = 0.03;

    /// <summary>Erlaubte Abweichung des Bildseitenverhältnisses von einem bekannten Druckformat.</summary>
    public const double AspectTolerance = 0.025;

    /// <summary>Ab dieser Auflösung ist der Druck scharf (300 dpi wären ideal).</summary>
    public const int MinDpi = 200;

    /// <summary>Obergrenze der Pixelzahl einer Vorlage.</summary>
    public const long MaxPixels = 40_000_000;

    /// <summary>Ab dieser Auflösung wird das Zielformat des Druckers bevorzugt.</summary>
    private const int PreferPrinterDpi = 250;

    /// <summary>Untersucht ein PNG/WebP (Rohpixel, RGBA, 8 Bit).</summary>
    public static CustomLayoutAnalysis Analyze(ReadOnlySpan<byte> rgba, int width, int height, string? printerFormat)
    {
        // The product is computed in long so large dimensions cannot overflow int; a longer buffer
        // is accepted and its extra bytes are ignored.
        if (width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4)
            throw new InvalidDataException("Die Datei lässt sich nicht als Bild lesen.");

        // Nur Formate, deren Seitenverhältnis zur Datei passt.
        IReadOnlyList<PrintFormat> formats = MatchingFormats(width, height, printerFormat);
        if (formats.Count == 0)
        {
            throw new InvalidDataException(
                $"Das Seitenverhältnis ({width} × {height} Pixel) passt zu keinem Druckformat. {SizeHelp()}");
        }

        int opaque = 0;
        // Starting at index 3 and stepping by 4 visits only the alpha byte of each pixel.
        for (long i = 3; i < (long)width * height * 4; i += 4)
        {
            if (rgba[(int)i] >= AlphaThreshold) opaque++;
        }
        // At least one percent of the pixels must be opaque; for 1200 × 1800 that is 21,600
        // pixels.
        if (opaque < (long)width * height / 100)
        {
            throw new InvalidDataException(
                "Die Datei ist fast ganz durchsichtig: Es fehlt das Design um die Fotofelder herum.");
        }

        IReadOnlyList<PixelRect> fields = DetectFields(rgba, width, height);
        if (fields.Count == 0)
        {
            throw new InvalidDataException(
                "Keine Fotofelder gefunden. Lass die Stellen für die Fotos durchsichtig "
                + "(in Photoshop: Fläche auswählen und löschen, die Ebene „Hintergrund“ vorher entsperren) "
                + "und speichere als PNG mit Transparenz.");
        }

        // Bei zwei Fotostreifen nebeneinander zählen die Felder je Streifen.
        int[]? stripRows = Portrait(width, height) && formats[0].Id == PrintFormats.Photo10x15.Id ? StripRows(fields, width, height) : null;
        // Fields are halved only when strips were found and there are more than MaxPhotos of them,
        // so 8 strip fields count as 4 photos while 6 strip fields still count as 6.
        int rows = stripRows is null || fields.Count <= CustomLayout.MaxPhotos ? fields.Count : fields.Count / 2;
        if (rows > CustomLayout.MaxPhotos)
        {
            throw new InvalidDataException(
                $"{fields.Count} Fotofelder erkannt, aber höchstens 6 Fotos pro Runde gehen. "
                + "Fasse Felder zusammen oder lass einige deckend (bei zwei gleichen Fotostreifen höchstens 6 je Streifen).");
        }

        // Strips are suggested whenever the field count only fits as two strips, or when the
        // design around both strips looks alike.
        bool stripSuggested = stripRows is not null && (fields.Count > CustomLayout.MaxPhotos || HalvesAlike(rgba, width, height, fields, stripRows));

        var warnings = new List<string>();
        PrintFormat first = formats[0];
        // The resolution check uses only the first, best-ranked format.
        double dpi = Dpi(first, width, height);
        if (dpi < MinDpi)
        {
            (int idealWidth, int idealHeight) = Size(first, Portrait(width, height));
            warnings.Add(
                $"Die Datei hat nur {dpi.ToString("0", German)} dpi für {CustomLayout.FormatLabel(first, Portrait(width, height))} "
                + $"({width} × {height} Pixel) und wird im Druck etwas weich. Ideal sind {idealWidth} × {idealHeight} Pixel (300 dpi).");
        }

        return new CustomLayoutAnalysis
        {
            Width = width,
            Height = height,
            Fields = fields,
            StripRows = stripRows,
            StripSuggested = stripSuggested,
            Formats = formats,
            Warnings = warnings,
        };
    }

    private static bool Portrait(int width, int height) => height > width;

    /// <summary>Ideale Pixelgröße einer Vorlage im Format, hoch oder quer.</summary>
    public static (int Width, int Height) Size(PrintFormat format, bool portrait) =>
        portrait
            ? (format.ShortPixels, format.LongPixels)
            : (format.LongPixels, format.ShortPixels);

    /// <summary>Auflösung der Datei bezogen auf das Format (die Kante, die die Datei knapper auflöst).</summary>
    public static double Dpi(PrintFormat format, int width, int height)
    {
        int large = Math.Max(width, height), small = Math.Min(width, height);
        // The smaller of the two per-edge resolutions wins; for a format with LongInch100 600 and
        // ShortInch100 400, a 1800 × 1200 file gives min(1800/6, 1200/4) = 300 dpi.
        return Math.Min(large / (format.LongInch100 / 100.0), small / (format.ShortInch100 / 100.0));
    }

    /// <summary>Druckformate, deren Seitenverhältnis zur Datei passt – am genausten passende zuerst, dann passende Größe, dann das Zielformat des Druckers.</summary>
    public static IReadOnlyList<PrintFormat> MatchingFormats(int width, int height, string? printerFormat = null)
    {
        if (width <= 0 || height <= 0)
            return Array.Empty<PrintFormat>();

        // The ratio is long edge over short edge, so it is at least 1 and independent of
        // orientation.
        double ratio = (double)Math.Max(width, height) / Math.Min(width, height);
        // Each format's deviation is relative and measured against both its pixel ratio and its
        // inch ratio, keeping the smaller; only formats within AspectTolerance (2.5 %) survive.
        List<(PrintFormat Format, double Delta)> matches =
            [.. PrintFormats.All
                .Select(f => (f, Math.Min(Math.Abs(ratio / ((double)f.LongPixels / f.ShortPixels) - 1), Math.Abs(ratio / ((double)f.LongInch100 / f.ShortInch100) - 1))))
                .Where(m => m.Item2 <= AspectTolerance)];
        if (matches.Count == 0)
            return Array.Empty<PrintFormat>();

        double best = matches.Min(m => m.Item2);
        // Ordering by a bool puts false first, so formats within 0.01 of the best deviation lead,
        // then exact pixel sizes, then the printer's format if it reaches PreferPrinterDpi, then
        // the resolution closest to PrintFormat.Dpi on a log scale, where half and double that
        // resolution rank equally.
        return [.. matches
            .OrderBy(m => m.Item2 > best + 0.01)
                .ThenBy(m => !ExactSize(m.Item1, width, height))
                .ThenBy(m => m.Item1.Id != printerFormat || Dpi(m.Item1, width, height) < PreferPrinterDpi)
                .ThenBy(m => Math.Abs(Math.Log(Dpi(m.Item1, width, height) / PrintFormat.Dpi)))
            .Select(m => m.Item1)];
    }

    /// <summary>Entspricht die Datei der Pixelgröße des Formats (mit Überdruck oder bei 300 dpi)?</summary>
    private static bool ExactSize(PrintFormat format, int width, int height)
    {
        // The tolerance is 1.5 % of the wanted length, e.g. ±27 pixels for 1800.
        bool Near(int file, int wanted) => Math.Abs(file - wanted) <= wanted * 0.015;
        (int large, int small) = Portrait(width, height) ? (height, width) : (width, height);
        // A match counts either against the format's stored pixel size or against its inch size
        // multiplied by PrintFormat.Dpi.
        return Near(large, format.LongPixels) && Near(small, format.ShortPixels)
            || Near(large, format.LongInch100 * PrintFormat.Dpi / 100) && Near(small, format.ShortInch100 * PrintFormat.Dpi / 100);
    }

    /// <summary>Erklärtext zu den passenden Kantenlängen.</summary>
    public static string SizeHelp() =>
        "So groß sollte die Datei sein (300 dpi, mit 2 mm Überdruck an jedem Rand): "
        + string.Join(" · ", PrintFormats.All.Select(f =>
            $"{f.ShortLabel} cm: {f.LongPixels} × {f.ShortPixels} Pixel ({Cm(f.LongPixels)} × {Cm(f.ShortPixels)} cm)"))
        + ", jeweils quer oder hoch.";

    /// <summary>
    /// Converts pixels to centimetres at PrintFormat.Dpi and formats the result with one decimal
    /// and a German comma.
    /// </summary>
    private static string Cm(int pixels) => ((double)pixels / PrintFormat.Dpi * 2.54).ToString("0.0", German);

    /// <summary>Findet die transparenten Fotofelder per Flood-Fill auf dem Alpha-Kanal.</summary>
    public static IReadOnlyList<PixelRect> DetectFields(ReadOnlySpan<byte> rgba, int width, int height)
    {
        int total = width * height;
        // Mask values: 1 means transparent and not yet filled, 0 means opaque, 2 means already
        // assigned to a field.
        var holes = new byte[total];
        for (int i = 0; i < total; i++)
            holes[i] = rgba[i * 4 + 3] < AlphaThreshold ? (byte)1 : (byte)0;

        var found = new List<(PixelRect Box, long Pixels)>();
        var stack = new Stack<(int X, int Y)>();
        // Every pixel still marked 1 starts a new connected field, found with a scanline fill.
        for (int start = 0; start < total; start++)
        {
            if (holes[start] != 1)
                continue;

            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            long area = 0;
            stack.Push((start % width, start / width));
            while (stack.Count > 0)
            {
                (int x, int y) = stack.Pop();
                int row = y * width;
                // A position can be pushed twice and filled by another span in between, so
                // already-visited pixels are skipped here.
                if (holes[row + x] != 1)
                    continue;

                // The popped pixel is widened to the whole transparent run in its row, and that
                // run is marked visited.
                int left = x, right = x;
                while (left > 0 && holes[row + left - 1] == 1) left--;
                while (right < width - 1 && holes[row + right + 1] == 1) right++;
                for (int i = left; i <= right; i++) holes[row + i] = 2; // besucht

                // The area counts the actual transparent pixels, while minX to maxY give the
                // bounding box.
                area += right - left + 1;
                minX = Math.Min(minX, left);
                maxX = Math.Max(maxX, right);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);

                // Only the first pixel of each unfilled run within the span above and below is
                // pushed; pixels diagonal to the span ends are not reached, so fields connect only
                // through edges.
                foreach (int ny in new[] { y - 1, y + 1 })
                {
                    if (ny < 0 || ny >= height)
                        continue;
                    int neighbour = ny * width;
                    for (int i = left; i <= right; i++)
                    {
                        if (holes[neighbour + i] == 1 && (i == left || holes[neighbour + i - 1] != 1))
                            stack.Push((i, ny));
                    }
                }
            }

            found.Add((new PixelRect(minX, minY, maxX - minX + 1, maxY - minY + 1), area));
        }

        // Felder, die sich zu mehr als der Hälfte überdecken, werden zusammengelegt.
        bool merged = true;
        // After each merge both loops restart, because removing an entry shifts indices; the loop
        // ends once no pair overlaps more than half the smaller box's Area.
        while (merged)
        {
            merged = false;
            for (int i = 0; i < found.Count && merged == false; i++)
            {
                for (int j = i + 1; j < found.Count && merged == false; j++)
                {
                    if (found[i].Box.Overlap(found[j].Box) > 0.5 * Math.Min(found[i].Box.Area, found[j].Box.Area))
                    {
                        // The merged entry keeps the union box and the sum of both transparent
                        // pixel counts.
                        found[i] = (PixelRect.Union(found[i].Box, found[j].Box), found[i].Pixels + found[j].Pixels);
                        found.RemoveAt(j);
                        merged = true;
                    }
                }
            }
        }

        // For 1200 × 1800 (2,160,000 pixels), fields need at least 64,800 transparent pixels.
        double floor = MinFieldFraction * total;
        var result = new List<PixelRect>();
        foreach ((PixelRect box, long pixels) in found)
        {
            // Fields are also dropped when transparent pixels fill under 20 % of their box, as
            // with thin outlines or scattered gaps.
            if (pixels < floor || pixels < 0.2 * box.Area)
                continue;
            result.Add(Grow(box, rgba, width, height));
        }

        return ReadingOrder(result, width);
    }

    /// <summary>
    /// Erweitert ein Feld um einige Pixel, solange die angrenzende Spalte bzw. Zeile ganz deckend ist.
    /// </summary>
    private static PixelRect Grow(PixelRect box, ReadOnlySpan<byte> rgba, int width, int height)
    {
        // The growth depth is 0.25 % of the short edge but at least 2 pixels; a 1200-pixel short
        // edge gives 3.
        int depth = Math.Max(2, (int)Math.Round(Math.Min(width, height) * 0.0025));
        // Right and Bottom are treated as one past the last pixel, so they are turned into
        // inclusive edges here and back at the end.
        int x = box.X, y = box.Y, right = box.Right - 1, bottom = box.Bottom - 1;
        // In each round every side moves out by one pixel only if the line just outside is fully
        // opaque and inside the image.
        for (int i = 0; i < depth; i++)
        {
            if (x > 0 && ColumnOpaque(rgba, width, x - 1, y, bottom)) x--;
            if (right < width - 1 && ColumnOpaque(rgba, width, right + 1, y, bottom)) right++;
            if (y > 0 && RowOpaque(rgba, width, y - 1, x, right)) y--;
            if (bottom < height - 1 && RowOpaque(rgba, width, bottom + 1, x, right)) bottom++;
        }

        return new PixelRect(x, y, right - x + 1, bottom - y + 1);
    }

    private static bool ColumnOpaque(ReadOnlySpan<byte> rgba, int width, int x, int top, int bottom)
    {
        for (int y = top; y <= bottom; y++)
        {
            // Stops at the first pixel below AlphaThreshold, so a single transparent pixel blocks
            // growth on that side.
            if (rgba[(y * width + x) * 4 + 3] < AlphaThreshold)
                return false;
        }
        return true;
    }

    private static bool RowOpaque(ReadOnlySpan<byte> rgba, int width, int y, int left, int right)
    {
        for (int x = left; x <= right; x++)
        {
            if (rgba[(y * width + x) * 4 + 3] < AlphaThreshold)
                return false;
        }
        return true;
    }

    /// <summary>Sortiert Felder wie gelesen: Zeilen mit (annähernd) gemeinsamem Anfang, links nach rechts.</summary>
    public static IReadOnlyList<PixelRect> ReadingOrder(IReadOnlyList<PixelRect> fields, int width)
    {
        // Fields are pre-sorted by top edge, then left edge, so pending[0] always starts the next
        // row.
        var pending = fields.OrderBy(f => f.Y).ThenBy(f => f.X).ToList();
        var sorted = new List<PixelRect>();
        // The tolerance is 2 % of the width, at least one pixel; 1200 wide gives 24.
        double tolerance = Math.Max(1, width * 0.02);
        while (pending.Count > 0)
        {
            PixelRect first = pending[0];
            // A row holds every pending field whose vertical centre lies above the bottom edge of
            // the row's first field.
            var row = pending.Where(f => f.CenterY < first.Bottom).ToList();
            pending.RemoveAll(row.Contains);
            // Fields whose left edges differ by less than the tolerance are ordered top to bottom,
            // all others left to right.
            row.Sort((a, b) => Math.Abs(a.X - b.X) < tolerance ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            sorted.AddRange(row);
        }

        return sorted;
    }

    /// <summary>
    /// Zwei Fotostreifen nebeneinander auf der Seite? Dann liefert die Methode je Feld seine Zeile im Streifen,
    /// sonst null. Gegenüberliegende Felder müssen gleich hoch und gleich breit sein und im gleichen Abstand liegen.
    /// </summary>
    public static int[]? StripRows(IReadOnlyList<PixelRect> fields, int width, int height)
    {
        // Strips need an even, non-zero number of fields so that each side can hold the same
        // count.
        if (fields.Count < 2 || fields.Count % 2 != 0)
            return null;

        double middle = width / 2.0;
        // Fields are split by their centre at the page middle and sorted by top edge, so equal
        // indices on both sides form opposite pairs.
        List<PixelRect> left = [.. fields.Where(f => f.CenterX < middle).OrderBy(f => f.Y)];
        List<PixelRect> right = [.. fields.Where(f => f.CenterX >= middle).OrderBy(f => f.Y)];
        if (left.Count != right.Count)
            return null;

        double toleranceX = width * 0.015, toleranceY = height * 0.015;
        // The offset between the top pair must lie between 40 % and 60 % of the width, e.g. 480 to
        // 720 pixels for 1200.
        int gap = right[0].X - left[0].X;
        if (gap < 0.4 * width || gap > 0.6 * width)
            return null;

        for (int i = 0; i < left.Count; i++)
        {
            PixelRect a = left[i], b = right[i];
            // Every pair must match in top edge and height within 1.5 % of the height, and in
            // width and offset within 1.5 % of the width; neither field may reach far across the
            // middle.
            if (Math.Abs(a.Y - b.Y) > toleranceY || Math.Abs(a.Height - b.Height) > toleranceY
                || Math.Abs(a.Width - b.Width) > toleranceX || Math.Abs(b.X - a.X - gap) > toleranceX
                || a.Right > middle + toleranceX || b.X < middle - toleranceX)
            {
                return null;
            }
        }

        // The result follows the order of the input fields, giving each field its index within its
        // own strip.
        return fields.Select(f => f.CenterX < middle ? left.IndexOf(f) : right.IndexOf(f)).ToArray();
    }

    /// <summary>
    /// Sind die beiden Streifenhälften des Designs (fast) gleich? Verglichen werden Stichproben
    /// gegenüberliegender Pixel, die Farben mit Alpha gewichtet.
    /// </summary>
    private static bool HalvesAlike(ReadOnlySpan<byte> rgba, int width, int height, IReadOnlyList<PixelRect> fields, int[] rows)
    {
        // The top field of each strip fixes the horizontal offset between the two halves.
        PixelRect left = fields.Where((f, i) => f.CenterX < width / 2.0 && rows[i] == 0).First();
        PixelRect right = fields.Where((f, i) => f.CenterX >= width / 2.0 && rows[i] == 0).First();

        // Sampling covers x from 0 to width - dx, so the shifted position x + dx stays inside the
        // image.
        int dx = right.X - left.X, shift = width - dx, differing = 0, checks = 0;
        // A 160 × 60 grid of cell centres gives 9,600 samples.
        for (int row = 0; row < 160; row++)
        {
            int y = (int)((row + 0.5) * height / 160.0);
            for (int col = 0; col < 60; col++)
            {
                int x = (int)((col + 0.5) * shift / 60.0);
                int i1 = (y * width + x) * 4, i2 = (y * width + x + dx) * 4;
                int diff = 0;
                for (int channel = 0; channel < 3; channel++)
                    diff = Math.Max(diff, Math.Abs(rgba[i1 + channel] * rgba[i1 + 3] - rgba[i2 + channel] * rgba[i2 + 3]) / 255);
                // Alpha differences count on their own, so opaque versus transparent is always
                // noticed.
                diff = Math.Max(diff, Math.Abs(rgba[i1 + 3] - rgba[i2 + 3]));
                if (diff > 48)
                    differing++;
                checks++;
            }
        }

        // The halves count as alike when fewer than 1.5 % of samples differ by more than 48, i.e.
        // under 144 of 9,600.
        return differing < checks * 0.015;
    }
}
