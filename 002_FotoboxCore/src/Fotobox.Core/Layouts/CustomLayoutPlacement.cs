using System.Globalization;

namespace Fotobox.Core.Layouts;

public static class CustomLayoutPlacement
{
    /// <summary>Aspect of a strip photo sheet: 30 × 10 cm (paper is PORTRAIT — see <see cref="SheetSize"/>).</summary>
    public const double StripAspect = 3.0;

    /// <summary>Id of the single photo field, which the set-up always offers (<see cref="Arrangements"/>).</summary>
    public const string SingleId = "ein-feld";

    /// <summary>
    /// The single photo of a strip layout is never wider than this part of a strip: printers rotate images of
    /// <see cref="Layout.StripPhotoAspect"/> (1.8) or wider by 90 degrees.
    /// </summary>
    public const double MaxStripLayerWidth = 0.55;

    /// <summary>Sheet of the photo service in cm: formats of 4×<b>6</b> inch are portrait, the rest landscape.</summary>
    public static (int Width, int Height) SheetSize(PrintFormat format, bool portrait) =>
        CustomLayoutAnalyzer.Size(format, portrait);

    /// <summary>
    /// Strip layouts only in portrait on the 4×6 format: the landscape printer sheet is not twice as long as it is
    /// wide, so a strip there would be 20 cm above and 10 cm below and print unusable.
    /// </summary>
    public static bool StripPossible(PrintFormat format, bool portrait) =>
        portrait && format.Id == PrintFormats.Photo10x15.Id;

    /// <summary>
    /// Left half of the portrait sheet as parts: the printer's strip, CENTERED within its printable area
    /// ("Fotos 4x6 randlos" prints fine — there the printable area equals the strip width. Formats with narrow
    /// printable margins cut off anyway; that is their setup.)
    /// </summary>
    public static RelRect LeftStrip(PrintFormat format)
    {
        var w = SheetSize(format, true).Width;
        double margin = format.ShortBleed;
        // The left copy runs from the printer margin to the sheet middle. Example: for a width of
        // 10 and a ShortBleed of 0.5, X = 0.05 and Width = 0.45.
        return new RelRect(margin / w, 0, (w / 2.0 - margin) / w, 1);
    }

    /// <summary>
    /// Area of the left strip that may be designed: from the sheet edge to half a strip-width beyond the middle,
    /// because the printer CENTERS the strip within its printable area. Elements in the middle strip are allowed
    /// and duplicated to the right strip on printer side (<see cref="AddStripCopies"/>).
    /// </summary>
    public static RelRect StripDesignArea(PrintFormat format)
    {
        var w = SheetSize(format, true).Width;
        // This is wider than LeftStrip by the bleed on both sides. Example: for a width of 10 and
        // a bleed of 0.5, the area runs from 0 to 0.55.
        return new RelRect(0, 0, (w / 2.0 + format.ShortBleed) / w, 1);
    }

    /// <summary>
    /// Horizontal distance between the two copies of the mirrored strip left to the middle. Fixed by the printer,
    /// width-driven, not height-driven: on landscape-form formats (15×20 cm = 35.333 cm wide) the two copies are
    /// 17.333 cm apart although the strip is only 10 cm tall.
    /// </summary>
    public static double StripOffset(PrintFormat format)
    {
        var w = SheetSize(format, true).Width;
        // This is the same fraction as LeftStrip's width, so the left strip shifted by this offset
        // starts at 0.5. Example: for a width of 10 and a bleed of 0.5, the offset is 0.45 and the
        // copy spans 0.5 to 0.95.
        return (w / 2.0 - format.ShortBleed) / w;
    }

    /// <summary>
    /// Offset of the printer's mirrored strip for this layout: the ORIGINAL pair in the middle decides — only it
    /// reproduces the printer's framing; for layouts outside the middle, total width over two (see
    /// <see cref="StripOffset(PrintFormat)"/>).
    /// </summary>
    public static double StripOffset(CustomLayout layout)
    {
        var left = layout.Fields.Where(f => f.StripRow == 0 && f.X + f.Width / 2 < 0.5).ToList();
        var right = layout.Fields.Where(f => f.StripRow == 0 && f.X + f.Width / 2 >= 0.5).ToList();
        // The pair is used only when there is exactly one row-0 field on each side and the right
        // one really lies to the right. Any other case falls back to the format offset.
        return left.Count == 1 && right.Count == 1 && right[0].X > left[0].X
            ? right[0].X - left[0].X
            : StripOffset(layout.PrintFormat);
    }

    // ------------------------------------------------------------------------
    // fitting the design onto the sheet
    // ------------------------------------------------------------------------

    /// <summary>
    /// Fits an image onto a target area of the sheet. <c>cover: true</c> fills the target completely and crops the
    /// design outside (background); <c>cover: false</c> shows it completely (logo). <paramref name="target"/> as
    /// parts of the SHEET, grown by the caller for the bleed.
    /// </summary>
    public static CustomLayoutArea Cover(int imageWidth, int imageHeight, RelRect target, int sheetWidth, int sheetHeight) =>
        Fit(imageWidth, imageHeight, target, sheetWidth, sheetHeight, true);

    public static CustomLayoutArea Contain(int imageWidth, int imageHeight, RelRect target, int sheetWidth, int sheetHeight) =>
        Fit(imageWidth, imageHeight, target, sheetWidth, sheetHeight, false);

    private static CustomLayoutArea Fit(int imageWidth, int imageHeight, RelRect target, int sheetWidth, int sheetHeight, bool cover)
    {
        // Zero or negative sizes would divide by zero below, so the target itself is returned
        // unchanged.
        if (imageWidth <= 0 || imageHeight <= 0 || sheetWidth <= 0 || sheetHeight <= 0)
            return new CustomLayoutArea { X = target.X, Y = target.Y, Width = target.Width, Height = target.Height };
        // targets given in parts of the sheet -> factors that keep the aspect ratio on the sheet
        double fx = target.Width * sheetWidth / imageWidth;
        double fy = target.Height * sheetHeight / imageHeight;
        // Cover takes the larger factor, so one axis overflows the target; Contain takes the
        // smaller, so one axis falls short. Example: a 1000×1000 image on a whole 10×15 sheet
        // gives fx 0.01 and fy 0.015. Cover yields width 1.5 at X -0.25; Contain yields height
        // 0.667 at Y 0.167.
        double factor = cover ? Math.Max(fx, fy) : Math.Min(fx, fy);
        double width = imageWidth * factor / sheetWidth;
        double height = imageHeight * factor / sheetHeight;
        return new CustomLayoutArea
        {
            X = target.X + (target.Width - width) / 2,
            Y = target.Y + (target.Height - height) / 2,
            Width = width,
            Height = height,
        };
    }

    public static bool IsWholeSheet(CustomLayoutArea area) =>
        Math.Abs(area.X) < 0.002 && Math.Abs(area.Y) < 0.002 &&
        Math.Abs(area.Width - 1) < 0.002 && Math.Abs(area.Height - 1) < 0.002;

    // ------------------------------------------------------------------------
    // photo fields: presets
    // ------------------------------------------------------------------------

    /// <summary>Available photo field amounts with their field arrangement, sensible for paper and format.</summary>
    public static IReadOnlyList<FieldArrangement> Arrangements(PrintFormat format, bool portrait)
    {
        var result = new List<FieldArrangement>
        {
            // A single photo field is offered in EVERY configuration: it only defines the photo area of the frame.
            new(SingleId, "1 Foto", new[] { SingleField(format, portrait) }, false),
            // A design without cut areas: the photo fills the whole sheet.
            new(LayoutPresets.SingleBorderlessId, "1 Foto randlos", new[] { new RelRect(0, 0, 1, 1) }, false),
        };
        foreach (var preset in LayoutPresets.All)
        {
            // Borderless single presets are skipped because the fixed entry above already offers
            // one, and presets of the other orientation are left out.
            if (preset.FullBleedSingle || preset.Portrait != portrait)
                continue;
            if (!preset.Strip)
            {
                result.Add(new FieldArrangement(preset.Id, preset.Name, preset.Slots, false));
                continue;
            }
            if (StripPossible(format, portrait))
                result.Add(new FieldArrangement(preset.Id, preset.Name, preset.Slots.Select(s => InStrip(s, format)).ToList(), true));
        }
        return result;
    }

    /// <summary>
    /// The single photo field: 3:2, 86% of the sheet width in portrait resp. 80% in landscape, its height limited
    /// to 84% of the sheet height; centered horizontally, its middle at 42% (portrait) resp. 50% of the height.
    /// </summary>
    public static RelRect SingleField(PrintFormat format, bool portrait)
    {
        var (w, h) = SheetSize(format, portrait);
        double width = w * (portrait ? 0.86 : 0.8);
        double height = width / 1.5;
        if (height > h * 0.84)
        {
            height = h * 0.84;
            // Capping the height recomputes the width, so the 3:2 ratio always holds. Example: a
            // 15×10 landscape sheet gives width 12 and height 8, which is under the cap of 8.4.
            width = height * 1.5;
        }
        double top = portrait ? 0.42 : 0.5;
        // Subtracting half the height puts the field's middle at `top`.
        return new RelRect((1 - width / w) / 2, top - height / h / 2, width / w, height / h);
    }

    private static RelRect InStrip(RelRect slot, PrintFormat format)
    {
        var strip = LeftStrip(format);
        return new RelRect(strip.X + slot.X * strip.Width, strip.Y + slot.Y * strip.Height, slot.Width * strip.Width, slot.Height * strip.Height);
    }

    // ------------------------------------------------------------------------
    // suggestions from a design
    // ------------------------------------------------------------------------

    /// <summary>
    /// Reads a finished design image and proposes layout and photo fields. <c>fields</c> as parts of the sheet,
    /// relative to the layout's own sheet.
    /// </summary>
    public static CustomLayoutSuggestion Suggest(ReadOnlySpan<byte> rgba, int width, int height, bool transparent, string? printerFormat)
    {
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("Die Datei lässt sich nicht als Bild lesen.");

        // Paper: a portrait image of strip aspect is a strip on 4×6; otherwise the selected printer format, else the
        // first format matching the image, else the default format.
        bool portraitImage = height > width;
        double aspect = (double)Math.Max(width, height) / Math.Min(width, height);
        // This accepts aspects within 6% of StripAspect, so roughly 2.82 to 3.18 in portrait.
        bool strip = portraitImage && Math.Abs(aspect / StripAspect - 1) <= 0.06;
        PrintFormat format = strip
            ? PrintFormats.Photo10x15
            : printerFormat != null
                ? PrintFormats.ById(printerFormat)
                : CustomLayoutAnalyzer.MatchingFormats(width, height, null).FirstOrDefault() ?? PrintFormats.Default;
        var sheet = SheetSize(format, portraitImage);

        RelRect designArea = strip ? LeftStrip(format) : new RelRect(0, 0, 1, 1);
        // The design covers the wider design area, but detected fields are later clipped to the
        // narrower LeftStrip.
        var area = Cover(width, height, strip ? StripDesignArea(format) : designArea, sheet.Width, sheet.Height);

        var notes = new List<string>();
        var fieldRects = new List<RelRect>();
        // A buffer shorter than width × height × 4 bytes skips detection, and the default fields
        // below are used.
        if (transparent && rgba.Length >= (long)width * height * 4)
        {
            // fields in the design's photo area (the transparent holes): image parts -> sheet parts (clip to the
            // strip: holes hanging over are irrelevant for printing)
            foreach (var pixel in CustomLayoutAnalyzer.DetectFields(rgba, width, height))
            {
                var rect = new RelRect(
                    area.X + (double)pixel.X / width * area.Width, area.Y + (double)pixel.Y / height * area.Height,
                    pixel.Width / (double)width * area.Width, pixel.Height / (double)height * area.Height);
                var clipped = Clip(rect, designArea);
                // A hole is kept only if at least half of its area lies inside the strip or sheet.
                if (clipped != null && clipped.Width * clipped.Height >= 0.5 * rect.Width * rect.Height)
                    fieldRects.Add(clipped);
            }
            if (fieldRects.Count > CustomLayout.MaxPhotos)
            {
                notes.Add($"{fieldRects.Count} durchsichtige Felder gefunden; übernommen sind die ersten {CustomLayout.MaxPhotos}.");
                // The cut keeps the first fields in the order DetectFields returned them.
                fieldRects = fieldRects.Take(CustomLayout.MaxPhotos).ToList();
            }
        }
        bool noFields = fieldRects.Count == 0;
        if (noFields)
            fieldRects = strip
                // No detected fields on a strip -> the fields of the three-photo strip preset.
                ? CustomLayoutPlacement.Arrangements(format, portraitImage).First(a => a.Id == LayoutPresets.StripThree.Id).Fields.ToList()
                // Any other design gets the single photo field.
                : new List<RelRect> { SingleField(format, portraitImage) };

        var layout = new CustomLayout
        {
            Format = format.Id,
            Width = width,
            Height = height,
            SheetPortrait = portraitImage,
            DesignArea = IsWholeSheet(area) ? null : area,
            DesignBelowPhotos = noFields,
            Fields = fieldRects.Select(f => new CustomLayoutField { X = f.X, Y = f.Y, Width = f.Width, Height = f.Height }).ToList(),
        };
        if (strip)
            AddStripCopies(layout, StripOffset(format));
        else
            UpdateStripRows(layout);
        double dpi = layout.DesignDpi;
        if (dpi > 0 && dpi < CustomLayoutAnalyzer.MinDpi)
            notes.Add($"Das Design hat auf dem Druck nur {dpi.ToString("0", German)} dpi ({width} × {height} Pixel) und wird etwas weich. " +
                      $"Ideal sind {(strip ? (int)Math.Round(sheet.Width * designArea.Width) : sheet.Width)} × {sheet.Height} Pixel (300 dpi).");
        return new CustomLayoutSuggestion(layout, notes);
    }

    /// <summary>Cuts a design rect off at the bounds (parts of the sheet); null if nothing is left over.</summary>
    public static RelRect? Clip(RelRect rect, RelRect bounds)
    {
        double x1 = Math.Max(rect.X, bounds.X), y1 = Math.Max(rect.Y, bounds.Y);
        double x2 = Math.Min(rect.Right, bounds.Right), y2 = Math.Min(rect.Bottom, bounds.Bottom);
        // The comparison is strict, so rects that merely touch the bounds give null.
        return x2 > x1 && y2 > y1 ? new RelRect(x1, y1, x2 - x1, y2 - y1) : null;
    }

    // ------------------------------------------------------------------------
    // strip master: one half + mirrored copies
    // ------------------------------------------------------------------------

    /// <summary>True if the photo field lies entirely in the left half and is narrow enough to rotate.</summary>
    public static bool InLeftHalf(RelRect rect) => rect.X + rect.Width / 2 < 0.5 && rect.Width <= MaxStripLayerWidth;

    /// <summary>
    /// The strip master of a layout: a copy holding only the fields of the left half (ordered by strip, StripRow
    /// reset) and no strip copies of graphics. Layouts without strips come back as a plain copy.
    /// </summary>
    public static CustomLayout Masters(CustomLayout layout)
    {
        var master = layout.Copy();
        if (!layout.UsesStrip)
            return master;
        // Right-half fields are dropped; sorting by the old StripRow keeps strip order before the
        // rows are reset to -1.
        master.Fields = master.Fields.Where(f => f.X + f.Width / 2 < 0.5).OrderBy(f => f.StripRow).ToList();
        foreach (var field in master.Fields)
            field.StripRow = -1;
        // Old strip copies are removed so that AddStripCopies can create them afresh without
        // doubling.
        master.Graphics.RemoveAll(g => g.StripCopy);
        return master;
    }

    /// <summary>
    /// Turns a layout whose left half is complete (fields, graphics, design) into a strip layout by mirroring the
    /// left half to the right half. Every field pair gets a StripRow — one photo session per printer strip. Earlier
    /// strip copies of graphics are replaced.
    /// </summary>
    public static void AddStripCopies(CustomLayout layout, double offset)
    {
        var left = layout.Fields.Where(f => f.X + f.Width / 2 < 0.5).ToList();
        var fields = new List<CustomLayoutField>();
        // The position in `left` becomes the StripRow, and both fields of a pair share it.
        for (int i = 0; i < left.Count; i++)
        {
            var f = left[i];
            fields.Add(new CustomLayoutField { X = f.X, Y = f.Y, Width = f.Width, Height = f.Height, StripRow = i });
            fields.Add(new CustomLayoutField { X = f.X + offset, Y = f.Y, Width = f.Width, Height = f.Height, StripRow = i });
        }
        layout.Fields = fields;
        // Old copies are removed before the loop below, so they are never copied again.
        layout.Graphics.RemoveAll(g => g.StripCopy);
        var copies = new List<CustomLayoutGraphic>();
        // The design is mirrored only when it lies in the left half and is no wider than
        // MaxStripLayerWidth.
        if (layout.HasDesign && layout.DesignArea is { } da && InLeftHalf(da.ToRect()))
            copies.Add(new CustomLayoutGraphic
            {
                File = layout.File, X = da.X + offset, Y = da.Y, Width = da.Width, Height = da.Height,
                BelowPhotos = layout.DesignBelowPhotos, StripCopy = true,
            });
        foreach (var g in layout.Graphics.Where(g => InLeftHalf(g.ToRect())))
        {
            var copy = g.Copy();
            copy.X += offset;
            copy.StripCopy = true;
            copies.Add(copy);
        }
        // Copies are added after the loop because adding while the Where query enumerates Graphics
        // would throw.
        layout.Graphics.AddRange(copies);
        layout.Strip = true;
    }

    /// <summary>
    /// Stamps every field with its printer strip (<see cref="CustomLayoutAnalyzer.StripRows"/> on the sheet) and
    /// removes the strip copies of graphics. Non-strip sheets end up with StripRow = -1 everywhere.
    /// </summary>
    public static void UpdateStripRows(CustomLayout layout)
    {
        layout.Strip = false;
        layout.Graphics.RemoveAll(g => g.StripCopy);
        var (width, height) = SheetSize(layout.PrintFormat, layout.Portrait);
        // Fields are rounded to whole sheet units before strip rows are computed.
        var pixels = layout.Fields.Select(f => new PixelRect(
            (int)Math.Round(f.X * width), (int)Math.Round(f.Y * height),
            (int)Math.Round(f.Width * width), (int)Math.Round(f.Height * height))).ToList();
        // `rows` is parallel to Fields: rows[i] belongs to Fields[i].
        int[]? rows = StripPossible(layout.PrintFormat, layout.Portrait) ? CustomLayoutAnalyzer.StripRows(pixels, width, height) : null;
        for (int i = 0; i < layout.Fields.Count; i++)
            layout.Fields[i].StripRow = rows != null ? rows[i] : -1;
    }

    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
}
