/*
 * Renders a layout template onto a SkiaSharp surface sized by the print format. The surface gets a
 * background color and image, optional graphic layers below and above the photos, photos cropped
 * to cover their slots (or placeholder gradients), a text block with names, subtitle, date and
 * ornaments, and an optional overlay. The same Render path produces the print file (scale 1,
 * sharpened JPEG) and the preview (downscaled PNG); RenderGuide draws a separate template sheet,
 * and PlanText reports text positions without drawing. Text layout runs in two stages:
 * PlanTextBlock splits the block into logo and text boxes, then Arrange tries several
 * arrangements, binary-searches the largest name size for each and keeps the preferred one.
 * Arrange returns pieces relative to the block, which DrawTextBlock later translates onto the
 * canvas. Preview photos, typefaces and loaded font files are kept in static dictionaries, and
 * each one is locked while it is read or filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Platform;
using Fotobox.App.Media;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Printing;

/// <summary>
/// Rendert eine Layout-Vorlage in die Zielpixel des Druckformats und gibt die Foto-Bereiche
/// relativ zur Leinwand zurück. Gleicher Raster-Code in Vorschau, Druck und Schablone.
/// </summary>
public static partial class LayoutRenderer
{
    /// <summary>
    /// Decoded preview photos, keyed by path, last write time in UTC and the bucketed long side
    /// (400 or 1000), so an overwritten file gets a new key. Render does not dispose these images.
    /// LoadPhoto empties the whole dictionary once it holds 16 entries.
    /// </summary>
    private static readonly Dictionary<(string Path, DateTime Modified, int Side), SKImage> PreviewPhotos = new();

    // Platzhalter-Verläufe für leere Foto-Felder
    private static readonly (SKColor A, SKColor B)[] PlaceholderTones =
    [
        (SKColor.Parse("#ECE1CE"), SKColor.Parse("#C9AF8C")),
        (SKColor.Parse("#EBDDD3"), SKColor.Parse("#C4A598")),
        (SKColor.Parse("#E5E4D6"), SKColor.Parse("#B6B398")),
        (SKColor.Parse("#EEE0C8"), SKColor.Parse("#C6A57C")),
    ];

    /// <summary>
    /// Culture used by Versals to upper-case the subtitle and the date.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Image cache with the same key shape as PreviewPhotos: path, modification time and requested
    /// side.
    /// </summary>
    private static readonly Dictionary<(string Path, DateTime Modified, int Side), SKImage> AssetCache = new();

    /// <summary>
    /// Parsed as SVG path data in DrawPhoto and scaled by size/24, so 24 path units span the icon's
    /// edge length.
    /// </summary>
    private const string CameraIcon = "M14.12 4l1.83 2H20v12H4V6h4.05l1.83-2h4.24M15 2H9L7.17 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2h-3.17L15 2zm-3 7c1.65 0 3 1.35 3 3s-1.35 3-3 3-3-1.35-3-3 1.35-3 3-3m0-2c-2.76 0-5 2.24-5 5s2.24 5 5 5 5-2.24 5-5-2.24-5-5-5z";

    private const float MinSubtitleSize = 32f;
    private const float MinDateSize = 28f;
    private const float MaxSubtitleSize = 40f;
    private const float MaxDateSize = 36f;
    private const float MaxNameCapHeight = 110f;
    private const float NameWidthShare = 0.7f;
    private const float SmallWidthShare = 0.94f;
    private const float HairlineWidth = 2f;
    private const float Tracking = 0.22f;

    /// <summary>
    /// Font file names under the app's Assets/Fonts folder, loaded through Embedded.
    /// </summary>
    public const string ScriptFontFile = "PinyonScript-Regular.ttf";
    public const string ClassicFontFile = "CormorantGaramond-VariableFont_wght.ttf";
    public const string ClassicItalicFontFile = "CormorantGaramond-Italic-VariableFont_wght.ttf";

    /// <summary>Leinwandgröße in Pixeln — hoch- oder querformatig je nach Vorlage.</summary>
    public static (int Width, int Height) CanvasSize(LayoutTemplate layout, PrintFormat format, bool portraitSingle = false)
    {
        // Only full-bleed single layouts take their orientation from the caller (Render passes
        // whether the overlay or the first photo is upright); all other layouts use the template's
        // Portrait flag. Portrait puts the format's short side horizontally.
        var portrait = layout.FullBleedSingle ? portraitSingle : layout.Portrait;
        return portrait ? (format.ShortPixels, format.LongPixels) : (format.LongPixels, format.ShortPixels);
    }

    public static void RenderToFile(LayoutInput input, string targetPath)
    {
        // Scale 1 with sharpening on; RenderPreview calls Render without it, so previews stay
        // soft.
        using var image = Render(input, 1f, sharpen: true);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
        // GetFullPath comes first so that a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        SaveRetry.WriteAtomic("Ergebnis (Collage, Rahmen, Streifen) speichern", targetPath, data.ToArray());
    }

    public static byte[] RenderPreview(LayoutInput input, int maxSide = 900)
    {
        var (w, h) = CanvasSize(input.Layout, input.Format);
        // Shrinks the longest side to maxSide but never enlarges (capped at 1). Example: a 1800 ×
        // 1200 canvas with maxSide 900 gives scale 0.5 and a 900 × 600 image. The longest side
        // does not depend on orientation, so Render's later portrait flip leaves this factor
        // valid.
        using var image = Render(input, Math.Min(1f, maxSide / (float)Math.Max(w, h)));
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Foto-Bereiche als Anteil der Leinwand (0..1).</summary>
    public static IReadOnlyList<SKRect> RelativeAreas(LayoutTemplate layout, PrintFormat format)
    {
        var (w, h) = CanvasSize(layout, format);
        // Areas are computed at scale 1, then each edge is divided by the canvas size. A plain
        // layout yields (0,0,1,1); a strip yields its two halves.
        return Areas(layout, format, w, h, 1).Select(a => new SKRect(a.Left / w, a.Top / h, a.Right / w, a.Bottom / h)).ToList();
    }

    /// <summary>
    /// Strip layouts get two equally wide halves; each loses the short-side bleed on its outer edge
    /// only, and the halves meet at width/2 with no gap. Example: width 1800, ShortBleed 36, scale
    /// 1 gives 36..900 and 900..1764. Every other layout gets a single full-canvas area.
    /// </summary>
    private static SKRect[] Areas(LayoutTemplate layout, PrintFormat format, int width, int height, float scale) =>
        layout.Strip
            // Streifen: zwei Hälften, außen ohne den Beschnitt
            ? [new SKRect(format.ShortBleed * scale, 0, width / 2f, height), new SKRect(width / 2f, 0, width - format.ShortBleed * scale, height)]
            : [new SKRect(0, 0, width, height)];

    /// <summary>Schablone: Foto-Felder, Text-Bereich, Papierrand, Sicherheitsabstand und ggf. Schnittlinie.</summary>
    public static byte[] RenderGuide(LayoutTemplate layout, PrintFormat format)
    {
        // Calls CanvasSize without the full-bleed portrait flag, so a full-bleed single template
        // is drawn in landscape here.
        var (width, height) = CanvasSize(layout, format);
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);

        // Pixels per millimetre at PrintFormat.Dpi; used for the 3 mm safety margin.
        const float pixelsPerMillimeter = PrintFormat.Dpi / 25.4f;
        var portrait = height > width;
        // After this swap, shortBleed is always the horizontal inset and longBleed the vertical
        // one: in portrait the short bleed trims left and right, in landscape the long bleed does.
        var shortBleed = portrait ? format.ShortBleed : format.LongBleed;
        var longBleed = portrait ? format.LongBleed : format.ShortBleed;
        var areas = Areas(layout, format, width, height, 1);

        using var slotFill = new SKPaint { Color = new SKColor(224, 79, 138, 85) };
        using var stroke = new SKPaint { Color = new SKColor(224, 79, 138), IsStroke = true, StrokeWidth = 3 };
        using var text = new SKFont(Typeface("modern", true), 42);
        using var muted = new SKFont(Typeface("modern", false), 26);
        using var ink = new SKPaint { Color = new SKColor(27, 28, 32), IsAntialias = true };
        // Slots and the text area repeat in every area, so a strip shows each numbered slot twice.
        foreach (var area in areas)
        {
            for (var position = 0; position < layout.Slots.Count; position++)
            {
                var slot = Map(layout.Slots[position], area);
                canvas.DrawRect(slot, slotFill);
                canvas.DrawRect(slot, stroke);
                // The +14 lowers the baseline so the 42 px label sits roughly centred in the slot.
                canvas.DrawText($"Foto {position + 1}", slot.MidX, slot.MidY + 14, SKTextAlign.Center, text, ink);
            }
            if (layout.TextArea is { } region)
            {
                var rect = Map(region, area);
                using var textFrame = new SKPaint { Color = new SKColor(43, 122, 208), IsStroke = true, StrokeWidth = 3, PathEffect = SKPathEffect.CreateDash([18, 10], 0) };
                canvas.DrawRect(rect, textFrame);
                canvas.DrawText("Text / Logo", rect.MidX, rect.MidY + 10, SKTextAlign.Center, muted, ink);
            }
        }

        using var paperEdge = new SKPaint { Color = new SKColor(138, 138, 138), IsStroke = true, StrokeWidth = 2 };
        // Paper edge: the canvas minus the bleed on every side.
        canvas.DrawRect(new SKRect(shortBleed, longBleed, width - shortBleed, height - longBleed), paperEdge);
        // Sicherheitsabstand je Foto-Bereich, innerhalb des Papierrands
        using var pastel = new SKPaint { Color = new SKColor(46, 160, 107), IsStroke = true, StrokeWidth = 2, PathEffect = SKPathEffect.CreateDash([10, 8], 0) };
        foreach (var area in areas)
        {
            // Horizontally clipped to the paper edge, so an outer strip half keeps its bleed inset
            // while its inner edge stays at the cut; it then shrinks by 3 mm on all sides.
            var safeArea = new SKRect(Math.Max(area.Left, shortBleed), longBleed,
                Math.Min(area.Right, width - shortBleed), height - longBleed);
            canvas.DrawRect(SKRect.Inflate(safeArea, -3 * pixelsPerMillimeter, -3 * pixelsPerMillimeter), pastel);
        }

        if (layout.Strip)
        {
            using var cut = new SKPaint { Color = SKColors.Red, StrokeWidth = 3, PathEffect = SKPathEffect.CreateDash([24, 12], 0) };
            // Red dashed line at width/2, where the two strip halves meet.
            canvas.DrawLine(width / 2f, 0, width / 2f, height, cut);
        }

        // The "300 dpi" in the caption is literal text, not derived from PrintFormat.Dpi.
        var lines = new[]
        {
            $"{layout.Name} · {width} × {height} px · 300 dpi",
            "grau = Papierrand · grün = 3 mm Sicherheitsabstand" + (layout.Strip ? " · rot = Schnitt" : ""),
        };
        // Zu lange Zeilen schrumpfen auf die Breite innerhalb des Sicherheitsabstands
        var maxWidth = width - 2 * (shortBleed + 3 * pixelsPerMillimeter) - 16;
        // Starts one line height above the last baseline, so with two caption lines the second
        // baseline lands 12 px above the bottom of the safety margin.
        var lineBaseline = height - longBleed - 3 * pixelsPerMillimeter - 12 - muted.Size * 1.3f;
        foreach (var line in lines)
        {
            // Each line gets a fresh font, so shrinking one line leaves the next one untouched.
            // The size scales by maxWidth / measured width; for example, 1000 px measured against
            // 800 px allowed gives 26 × 0.8 = 20.8.
            using var fit = new SKFont(muted.Typeface, muted.Size);
            var lineWidth = fit.MeasureText(line);
            if (lineWidth > maxWidth) fit.Size *= maxWidth / lineWidth;
            canvas.DrawText(line, shortBleed + 3 * pixelsPerMillimeter + 8, lineBaseline, SKTextAlign.Left, fit, ink);
            // Advances by the unshrunk line height, so the line spacing stays constant.
            lineBaseline += muted.Size * 1.3f;
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static SKImage Render(LayoutInput input, float scale, bool sharpen = false)
    {
        // photos holds one entry per input path, with null for missing files, so indices from
        // Layout.PhotoFor match input order. decoded lists only the images this call owns and
        // disposes in finally.
        var photos = new List<SKImage?>();
        var decoded = new List<SKImage>();
        try
        {
            var (fullWidth, fullHeight) = CanvasSize(input.Layout, input.Format);
            // Decode size for photos and assets: the longest canvas side at this scale, at least
            // 1. Above 1000, LoadPhoto decodes to exactly this size without caching; at or below
            // 1000 it uses the shared preview buckets.
            var side = Math.Max(1, (int)Math.Ceiling(Math.Max(fullWidth, fullHeight) * scale));
            foreach (var path in input.Photos)
            {
                var photo = LoadPhoto(path, side, out var preview);
                photos.Add(photo);
                if (photo != null && !preview) decoded.Add(photo); // Vorschau-Bilder liegen im Cache
            }
            // Randlos-Einzelbild: hochkante Folie (ohne Folie das erste Foto) gibt das Hochformat vor
            var layers = input.Layout.Graphics;
            // The separate overlay file is used only when the template has no graphic layers.
            var overlay = layers == null ? LoadAsset(input.AssetsFolder, input.OverlayFile, side) : null;
            var first = photos.Count > 0 ? photos[0] : null;
            // With neither an overlay nor a first photo, portrait is false; the flag only matters
            // for FullBleedSingle layouts in CanvasSize.
            var portrait = overlay != null ? overlay.Height > overlay.Width : first != null && first.Height > first.Width;
            var (fullCanvasWidth, fullCanvasHeight) = CanvasSize(input.Layout, input.Format, portrait);
            // Width and height are rounded, unlike side, which is rounded up; both are at least 1.
            var width = Math.Max(1, (int)Math.Round(fullCanvasWidth * scale));
            var height = Math.Max(1, (int)Math.Round(fullCanvasHeight * scale));
            var info = new SKImageInfo(width, height);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            // Custom layouts start white and ignore the design's background color, background
            // image and logo.
            canvas.Clear(input.Layout.IsCustom ? SKColors.White : ParseColor(input.Design.BackgroundColor, SKColors.White));

            // Hintergrund-Ebenen unter den Fotos
            if (layers != null)
                DrawLayers(canvas, input.AssetsFolder, layers, true, width, height, input.Layout.Strip);

            // Custom layouts place slots and text over the whole canvas, not over strip halves.
            var areas = input.Layout.IsCustom
                ? [new SKRect(0, 0, width, height)] : Areas(input.Layout, input.Format, width, height, scale);
            var background = input.Layout.IsCustom ? null
                : LoadAsset(input.AssetsFolder, input.Design.BackgroundImage, side);
            if (background != null && !input.Layout.Strip)
            {
                // Non-strip backgrounds are cover-cropped over the whole canvas.
                DrawImage(canvas, background, new SKRect(0, 0, width, height), ImageFit.Cover);
            }
            else if (background != null)
            {
                // Streifen: Hintergrund je Hälfte eigens einpassen
                var shortBleed = areas[0].Left;
                // Each half's target reaches shortBleed past the middle. This centres it on that
                // half's photo area (shortBleed..width/2 on the left), so the cover crop centres
                // on what remains after trimming. The clip keeps the overhang off the other half.
                foreach (var (clip, target) in new[]
                {
                    (new SKRect(0, 0, width / 2f, height), new SKRect(0, 0, width / 2f + shortBleed, height)),
                    (new SKRect(width / 2f, 0, width, height), new SKRect(width / 2f - shortBleed, 0, width, height)),
                })
                {
                    canvas.Save();
                    canvas.ClipRect(clip, SKClipOperation.Intersect);
                    DrawImage(canvas, background, target, ImageFit.Cover);
                    canvas.Restore();
                }
            }
            var logo = input.Layout.IsCustom ? null : LoadAsset(input.AssetsFolder, input.Design.LogoImage, side);

            TextLayoutPlan? plan = null;
            // Keyed by photo index and the slot's rounded width and height; in a strip both halves
            // have equal slot sizes, so the second half reuses the sharpened image.
            var cache = new Dictionary<(int, int, int), SKImage>(); // identische Rahmenfotos schärfen nur einmal
            // The level stays 0 unless sharpen is set and Sharpening.Parameters accepts the
            // configured value.
            var level = sharpen && Sharpening.Parameters(input.Sharpening) is not null ? input.Sharpening : 0;
            foreach (var area in areas)
            {
                for (var position = 0; position < input.Layout.Slots.Count; position++)
                {
                    var photoIndex = input.Layout.PhotoFor(position);
                    // A slot whose photo index lies beyond the supplied photos gets a placeholder.
                    var photo = photoIndex < photos.Count ? photos[photoIndex] : null;
                    // Geschärft wird nur auf Wunsch — die Vorschau bleibt weich (sharpen: false)
                    var slot = Map(input.Layout.Slots[position], area);
                    // The sharpened image already has the slot's pixel size, so it is drawn
                    // unscaled at the rounded corner. When SharpenedFit returns null, the slot
                    // falls back to the normal cover draw.
                    if (level > 0 && photo != null && SharpenedFit(photo, slot, photoIndex, level, cache, decoded) is { } sharpened)
                        canvas.DrawImage(sharpened, MathF.Round(slot.Left), MathF.Round(slot.Top));
                    else
                        DrawPhoto(canvas, photo, slot, photoIndex);
                }

                if (input.Layout.TextArea is { } textRelative)
                {
                    var block = Map(textRelative, area);
                    // The plan is built once, from the first area. Strip halves are equally wide
                    // and plan coordinates are block-relative, so DrawTextBlock reuses the plan
                    // for the second half.
                    plan ??= PlanTextBlock(input, logo, block, scale);
                    DrawTextBlock(canvas, plan, logo, block);
                }
            }

            // The overlay is stretched over the full canvas, above photos and text but below the
            // front layers.
            if (overlay != null)
                DrawImage(canvas, overlay, new SKRect(0, 0, width, height), ImageFit.Stretch);
            // Vorder-Ebenen über Foto und Text
            if (layers != null)
                DrawLayers(canvas, input.AssetsFolder, layers, false, width, height, input.Layout.Strip);

            // The snapshot is taken before finally disposes the owned photos.
            return surface.Snapshot();
        }
        finally
        {
            // Disposes full-size decodes and sharpened copies, also when drawing throws; cached
            // previews are left alone.
            foreach (var image in decoded) image.Dispose();
        }
    }

    /// <summary>
    /// Draws either the below-photo layers or the front layers, in list order; each layer's
    /// relative area maps onto the whole canvas, not onto a strip half.
    /// </summary>
    private static void DrawLayers(SKCanvas canvas, string folder, IReadOnlyList<LayoutGraphic> layers, bool belowPhotos, int width, int height, bool strip)
    {
        foreach (var item in layers)
        {
            if (item.BelowPhotos != belowPhotos) continue;
            var target = Map(item.Area, new SKRect(0, 0, width, height));
            // Layers smaller than one pixel or lying entirely off the canvas are skipped before
            // their image is loaded.
            if (target.Width < 1 || target.Height < 1) continue;
            if (!target.IntersectsWith(new SKRect(0, 0, width, height))) continue;
            // Each asset is decoded at its target's longer side, rounded up.
            var image = LoadAsset(folder, item.File, Math.Max(1, (int)Math.Ceiling(Math.Max(target.Width, target.Height))));
            if (image == null) continue;
            // Streifen: schmale Grafiken auf ihre Hälfte beschneiden
            var onStrip = strip && item.Area.Width <= CustomLayoutPlacement.MaxStripLayerWidth;
            if (onStrip)
            {
                canvas.Save();
                canvas.ClipRect(target.MidX < width / 2f ? new SKRect(0, 0, width / 2f, height) : new SKRect(width / 2f, 0, width, height), SKClipOperation.Intersect);
            }
            DrawImage(canvas, image, target, ImageFit.Stretch);
            if (onStrip) canvas.Restore();
        }
    }

    /// <summary>Nur die Vorder-Ebenen (über den Fotos) als transparentes Bild in Leinwandgröße,
    /// höchstens <paramref name="maxSide"/> lang. <c>null</c>, wenn es keine gibt.</summary>
    public static SKBitmap? RenderOverlay(LayoutInput input, int maxSide)
    {
        var layers = input.Layout.Graphics;
        // Returns null when there are no layers or when every layer sits below the photos.
        if (layers is null || !layers.Any(layer => !layer.BelowPhotos))
            return null;
        var (fullWidth, fullHeight) = CanvasSize(input.Layout, input.Format);
        // Same downscale rule as RenderPreview, again without the full-bleed portrait flag.
        var scale = Math.Min(1, maxSide / (float)Math.Max(fullWidth, fullHeight));
        var width = Math.Max(1, (int)Math.Round(fullWidth * scale));
        var height = Math.Max(1, (int)Math.Round(fullHeight * scale));
        // The caller owns the returned bitmap and must dispose it.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        DrawLayers(canvas, input.AssetsFolder, layers, false, width, height, input.Layout.Strip);
        return bitmap;
    }

    /// <summary>Foto auf Feldgröße zuschneiden und schärfen; je Foto und Feldgröße nur einmal.
    /// <c>null</c>, wenn das Feld zu klein ist oder das Schärfen nichts liefert.</summary>
    private static SKImage? SharpenedFit(SKImage photo, SKRect slot, int index, int level,
        Dictionary<(int, int, int), SKImage> cache, List<SKImage> owned)
    {
        // Width and height are differences of rounded edges, so the result exactly fills the pixel
        // rectangle that Render draws at the rounded Left and Top. Example: Left 10.4 and Right
        // 110.6 give 111 − 10 = 101.
        var width = (int)Math.Round(slot.Right) - (int)Math.Round(slot.Left);
        var height = (int)Math.Round(slot.Bottom) - (int)Math.Round(slot.Top);
        if (width < 3 || height < 3) return null; // Sub-Pixel-Feld, nichts zu schärfen
        if (cache.TryGetValue((index, width, height), out var sized)) return sized;

        using var sizedSurface = SKSurface.Create(new SKImageInfo(width, height));
        if (sizedSurface is null) return null;
        // The photo is cropped and scaled first, then sharpened at its final size.
        DrawImage(sizedSurface.Canvas, photo, new SKRect(0, 0, width, height), ImageFit.Cover);
        using var snapshot = sizedSurface.Snapshot();
        using var sharpened = Sharpener.Sharpened(snapshot, level);
        if (sharpened is null) return null;
        sharpened.SetImmutable();
        // The cached image also goes into owned (Render's decoded list), so it is disposed
        // together with the full-size photos after rendering.
        cache[(index, width, height)] = sized = SKImage.FromBitmap(sharpened);
        owned.Add(sized);
        return sized;
    }

    private static SKImage? LoadPhoto(string path, int minLongSide, out bool cached)
    {
        // cached tells the caller whether the image belongs to PreviewPhotos; a missing file
        // returns null with cached false.
        cached = false;
        if (!File.Exists(path)) return null;
        if (minLongSide > 1000) // exakte Größe für die scharfe Einzeldatei: dekodiert jedes Foto neu
        {
            using var bitmap = ImageTools.LoadUpright(path, minLongSide); // Exif-Drehung berücksichtigt
            bitmap.SetImmutable();
            return SKImage.FromBitmap(bitmap);
        }
        var side = minLongSide <= 400 ? 400 : 1000; // Vorschau: Bild wiederverwenden
        // Requests up to 400 use the 400 bucket and all others up to 1000 use 1000; for example, a
        // 900 px preview side maps to 1000.
        var key = (path, File.GetLastWriteTimeUtc(path), side);
        lock (PreviewPhotos)
        {
            if (PreviewPhotos.TryGetValue(key, out var known))
            {
                cached = true;
                return known;
            }
        }
        // The dictionary is not locked while decoding.
        using var source = ImageTools.LoadUpright(path, side);
        // LoadUpright may return more than side. A resize follows only when it would shrink by
        // more than 20%: a 2000 px decode with side 1000 gives factor 0.5 and a 1000 px copy,
        // while 1100 px gives 0.91 and is kept as is.
        var factor = (float)side / Math.Max(source.Width, source.Height);
        using var shrunk = factor < 0.8f ? source.Resize(new SKImageInfo(Math.Max(1, (int)(source.Width * factor)), Math.Max(1, (int)(source.Height * factor))), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) : null;
        (shrunk ?? source).SetImmutable();
        SKImage photo;
        lock (PreviewPhotos)
        {
            // Einfacher Cache: bei 16 Einträgen komplett leeren
            if (PreviewPhotos.Count >= 16) PreviewPhotos.Clear();
            photo = PreviewPhotos[key] = SKImage.FromBitmap(shrunk ?? source);
        }
        cached = true;
        return photo;
    }

    /// <summary>Relatives Rechteck (0..1) in den Bereich abbilden.</summary>
    private static SKRect Map(RelRect rect, SKRect area) => new(
        area.Left + (float)(rect.X * area.Width),
        area.Top + (float)(rect.Y * area.Height),
        area.Left + (float)(rect.Right * area.Width),
        area.Top + (float)(rect.Bottom * area.Height));

    /// <summary>
    /// A real photo is cover-cropped into the slot; otherwise a diagonal gradient, a white radial
    /// sheen and a camera icon fill it.
    /// </summary>
    private static void DrawPhoto(SKCanvas canvas, SKImage? photo, SKRect slot, int index)
    {
        if (photo != null) { DrawImage(canvas, photo, slot, ImageFit.Cover); return; }
        // Tones cycle through the four pairs by photo index, so neighbouring placeholders differ.
        var tone = PlaceholderTones[index % PlaceholderTones.Length];
        using var fill = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(slot.Left, slot.Top), new SKPoint(slot.Right, slot.Bottom), [tone.A, tone.B], SKShaderTileMode.Clamp) };
        canvas.DrawRect(slot, fill);
        // The sheen is centred at 32% / 28% of the slot, with a radius of 75% of its longer side.
        using var sheen = new SKPaint { Shader = SKShader.CreateRadialGradient(new SKPoint(slot.Left + slot.Width * 0.32f, slot.Top + slot.Height * 0.28f), Math.Max(slot.Width, slot.Height) * 0.75f, [new SKColor(255, 255, 255, 90), SKColors.Transparent], SKShaderTileMode.Clamp) };
        canvas.DrawRect(slot, sheen);

        // Kamera-Piktogramm: hier soll ein Foto hin
        var size = Math.Max(10, Math.Min(slot.Width, slot.Height) * 0.17f);
        // The icon's edge is 17% of the slot's shorter side, at least 10 px; it is clipped to the
        // slot so tiny slots don't spill.
        using var path = SKPath.ParseSvgPathData(CameraIcon);
        canvas.Save();
        canvas.ClipRect(slot, SKClipOperation.Intersect);
        canvas.Translate(slot.MidX - size / 2, slot.MidY - size / 2);
        canvas.Scale(size / 24);
        using var icon = new SKPaint { Color = new SKColor(255, 255, 255, 150), IsAntialias = true };
        canvas.DrawPath(path, icon);
        canvas.Restore();
    }

    /// <summary>Text-Layout des ersten Text-Bereichs mit Positionen auf der Leinwand, ohne zu zeichnen.</summary>
    public static TextLayout PlanText(LayoutInput input, float scale = 1f)
    {
        // Without a text area, an empty layout is returned.
        if (input.Layout.TextArea is not { } region)
            return new TextLayout(SKRect.Empty, Array.Empty<PlacedText>(), Array.Empty<SKRect>());
        var (fullWidth, fullHeight) = CanvasSize(input.Layout, input.Format);
        var width = Math.Max(1, (int)Math.Round(fullWidth * scale));
        var height = Math.Max(1, (int)Math.Round(fullHeight * scale));
        // Only the first area counts, so in a strip the positions are those of the left half.
        var area = Map(region, Areas(input.Layout, input.Format, width, height, scale)[0]);
        var side = Math.Max(1, (int)Math.Ceiling(Math.Max(fullWidth, fullHeight) * scale));
        // The logo is loaded because it takes space and moves the text.
        var plan = PlanTextBlock(input, LoadAsset(input.AssetsFolder, input.Design.LogoImage, side), area, scale);
        // Piece bounds are block-relative; OffsetBy moves them to canvas coordinates.
        var pieces = plan.Pieces.OfType<TextPiece>()
            .Select(piece => new PlacedText(piece.Role, piece.Text, piece.Size, piece.CapHeight, OffsetBy(piece.Bounds, area)))
            .ToList();
        var shapes = plan.Pieces.OfType<ShapePiece>().Select(shape => OffsetBy(shape.Bounds, area)).ToList();
        return new TextLayout(area, pieces, shapes);
    }

    /// <summary>
    /// Keeps the size and moves the origin by the block's top-left corner.
    /// </summary>
    private static SKRect OffsetBy(SKRect rect, SKRect area) =>
        SKRect.Create(rect.Left + area.Left, rect.Top + area.Top, rect.Width, rect.Height);

    private static void DrawTextBlock(SKCanvas canvas, TextLayoutPlan plan, SKImage? logo, SKRect area)
    {
        // The logo is inset by 3% per side (6% in total) and fitted with contain inside its box.
        if (logo is not null && plan.LogoArea is { } logoArea)
            DrawImage(canvas, logo, Inset(OffsetBy(logoArea, area), 0.06f), ImageFit.Contain);

        canvas.Save();
        // The translation lands block-relative piece coordinates on the canvas; Restore undoes it.
        canvas.Translate(area.Left, area.Top);
        foreach (var piece in plan.Pieces)
        {
            switch (piece)
            {
                case TextPiece text:
                    DrawTextPiece(canvas, text);
                    break;
                // Case order matters: Diamond wins over Round, and a shape with neither flag is a
                // plain rectangle, as hairlines are.
                case ShapePiece { Diamond: true } shape:
                    using (var paint = new SKPaint { Color = shape.Color, IsAntialias = true })
                    using (var path = new SKPath())
                    {
                        // The diamond joins the four edge midpoints of the bounds.
                        var b = shape.Bounds;
                        path.MoveTo(b.MidX, b.Top); path.LineTo(b.Right, b.MidY);
                        path.LineTo(b.MidX, b.Bottom); path.LineTo(b.Left, b.MidY); path.Close();
                        canvas.DrawPath(path, paint);
                    }
                    break;
                case ShapePiece { Round: true } shape:
                    using (var paint = new SKPaint { Color = shape.Color, IsAntialias = true })
                        canvas.DrawOval(shape.Bounds, paint);
                    break;
                case ShapePiece shape:
                    using (var paint = new SKPaint { Color = shape.Color, IsAntialias = true })
                        canvas.DrawRect(shape.Bounds, paint);
                    break;
            }
        }
        canvas.Restore();
    }

    private static void DrawTextPiece(SKCanvas canvas, TextPiece piece)
    {
        using var paint = new SKPaint { Color = piece.Color, IsAntialias = true };
        // Names carry runs (the ampersand in its own face), each drawn at its Dx; runs ignore
        // Spacing.
        if (piece.Runs is { } runs)
        {
            foreach (var run in runs)
            {
                using var font = NewFont(run.Typeface, run.Size);
                canvas.DrawText(run.Text, piece.X + run.Dx, piece.Baseline, SKTextAlign.Left, font, paint);
            }
            return;
        }
        using var single = NewFont(piece.Typeface, piece.Size);
        // Spacing is in pixels (tracking × size, set in SmallPiece); zero takes the plain path.
        if (piece.Spacing == 0)
        {
            canvas.DrawText(piece.Text, piece.X, piece.Baseline, SKTextAlign.Left, single, paint);
            return;
        }
        // Gesperrt: Glyph für Glyph, jeweils um die eigene Breite plus den Zusatzabstand versetzt
        var glyphs = single.GetGlyphs(piece.Text);
        var widths = single.GetGlyphWidths(glyphs);
        // Each glyph starts after the previous glyph's advance plus Spacing, matching
        // TrackedWidth; the spacing after the last glyph is not counted in the measured width.
        var positions = new SKPoint[glyphs.Length];
        var x = piece.X;
        for (var i = 0; i < glyphs.Length; i++)
        {
            positions[i] = new SKPoint(x, piece.Baseline);
            x += widths[i] + piece.Spacing;
        }
        using var builder = new SKTextBlobBuilder();
        var buffer = builder.AllocatePositionedRun(single, glyphs.Length);
        buffer.SetGlyphs(glyphs);
        buffer.SetPositions(positions);
        using var blob = builder.Build();
        if (blob is not null) canvas.DrawText(blob, 0, 0, paint);
    }

    /// <summary>
    /// Subpixel positioning without hinting keeps glyph advances from snapping to whole pixels as
    /// the size changes during fitting.
    /// </summary>
    private static SKFont NewFont(SKTypeface typeface, float size) => new(typeface, size)
    {
        Subpixel = true,
        Edging = SKFontEdging.SubpixelAntialias,
        Hinting = SKFontHinting.None,
    };

    private static TextLayoutPlan PlanTextBlock(LayoutInput input, SKImage? logo, SKRect area, float scale)
    {
        var design = input.Design;
        // Background and text colors fall back to white and black when they are missing or not
        // valid hex.
        var background = ParseColor(design.BackgroundColor, SKColors.White);
        var ink = ParseColor(design.TextColor, SKColors.Black);
        // Without a valid accent color, the accent is the ink moved 30% toward the background;
        // ornaments use the accent moved a further 25% toward it.
        var accent = IsHexColor(design.AccentColor) ? ParseColor(design.AccentColor, ink) : Mix(ink, background, 0.3f);
        // Small lines use Inter Medium when that asset loads, otherwise the modern fallback.
        var smallFace = InterFace("Medium") ?? Typeface("modern", false);
        var namesFace = NamesTypeface(design.Font);
        // Only the classic and script styles set the ampersand in the Cormorant italic.
        var ampersandFace = design.Font is "handschrift" or "klassisch" ? Embedded(ClassicItalicFontFile) : null;
        // Line1 becomes the names (trimmed, case kept) and Line2 the upper-cased subtitle; both
        // are null when blank or when NoText is set, and the date appears only with ShowDate. For
        // the script font the ampersand is scaled by the ratio of cap heights × 1.02 so its
        // capitals match the names; for example, cap ratios 0.5 and 0.65 give about 0.78.
        var content = new TextContent
        {
            Names = design.NoText || string.IsNullOrWhiteSpace(design.Line1) ? null : design.Line1.Trim(),
            Subtitle = design.NoText || string.IsNullOrWhiteSpace(design.Line2) ? null : Versals(design.Line2.Trim(), smallFace),
            Date = !design.NoText && design.ShowDate ? Versals(DateFormats.Format(DateOnly.FromDateTime(input.Date), design.DateFormat), smallFace) : null,
            NamesFace = namesFace,
            AmpersandFace = ampersandFace,
            AmpersandScale = ampersandFace is null ? 1f : design.Font == "handschrift" ? CapRatio(namesFace) / CapRatio(ampersandFace) * 1.02f : 1f,
            SmallFace = smallFace,
            Ornament = design.Ornament,
            Ink = ink,
            Accent = accent,
            OrnamentInk = Mix(accent, background, 0.25f),
            Scale = scale,
        };

        // The box uses block-local coordinates with its origin at 0,0.
        var box = SKRect.Create(area.Width, area.Height);
        var textArea = box;
        SKRect? logoArea = null;
        var hasText = content.Names != null || content.HasSmall;
        if (logo != null)
        {
            // In a box wider than three times its height, the logo sits on the left, 2.2 heights
            // wide; otherwise it takes the top 45%. Without text it gets the whole box.
            var wide = box.Width > box.Height * 3f;
            var logoRect = !hasText ? box
                : wide ? new SKRect(0, 0, box.Height * 2.2f, box.Height)
                : new SKRect(0, 0, box.Width, box.Height * 0.45f);
            logoArea = logoRect;
            // In the wide case, if at least 35% of the width remains after reserving the logo
            // width on both sides, the text sits between the logo and an equal empty margin and so
            // stays centred. Example: a 2000 × 200 box with a 440 px logo leaves 2000 − 880 = 1120
            // ≥ 700, so text spans 440..1560; at 1000 × 200 only 120 remain, so text spans
            // 440..1000.
            textArea = !hasText ? SKRect.Empty
                : !wide ? new SKRect(0, logoRect.Bottom, box.Right, box.Bottom)
                : box.Width - 2f * logoRect.Width >= box.Width * 0.35f ? new SKRect(logoRect.Right, 0, box.Right - logoRect.Width, box.Bottom)
                : new SKRect(logoRect.Right, 0, box.Right, box.Bottom);
        }
        // A logo-only block returns no pieces but keeps the logo area.
        if (!hasText || textArea.IsEmpty)
            return new TextLayoutPlan(Array.Empty<Piece>(), logoArea);
        return new TextLayoutPlan(Arrange(content, textArea), logoArea);
    }

    /// <summary>Versalien; ß wird zu ẞ, wenn die Schrift es kennt, sonst zu SS.</summary>
    private static string Versals(string text, SKTypeface face)
    {
        // ToUpper leaves ß unchanged, hence the extra step; ẞ (U+1E9E) is used only when the small
        // font has that glyph.
        var upper = text.ToUpper(German);
        if (!upper.Contains('ß')) return upper;
        using var font = new SKFont(face, 12);
        return upper.Replace("ß", font.ContainsGlyph(0x1E9E) ? "ẞ" : "SS");
    }

    private static IReadOnlyList<Piece> Arrange(TextContent content, SKRect area)
    {
        // Without names, only the small lines are placed, with a names size of 0: stacked, or side
        // by side when the area is more than four times wider than it is high.
        if (content.Names == null)
        {
            var wide = area.Width > area.Height * 4f;
            return Build(content, area, wide ? Arrangement.TwoRows : Arrangement.Stacked, null, 0) ?? Array.Empty<Piece>();
        }

        var candidates = new List<(Arrangement Kind, string[] Lines, float CapHeight, IReadOnlyList<Piece> Pieces)>();
        var whole = new[] { content.Names };
        // The split result is used only for the stacked arrangement.
        var split = SplitNames(content.Names);
        foreach (var kind in new[] { Arrangement.Stacked, Arrangement.TwoRows, Arrangement.OneRow })
        {
            // TwoRows and OneRow are tried only when a subtitle or a date exists.
            if (!content.HasSmall && kind != Arrangement.Stacked) continue;
            foreach (var lines in split == null || kind != Arrangement.Stacked ? new[] { whole } : new[] { whole, split })
            {
                var (pieces, capHeight) = Fit(content, area, kind, lines);
                if (pieces != null) candidates.Add((kind, lines, capHeight, pieces));
            }
        }
        if (candidates.Count == 0) return Array.Empty<Piece>();

        // Zweizeilige Namen nur, wenn sie deutlich größer werden als einzeilige
        var stackedSingle = candidates
            .Where(c => c.Kind == Arrangement.Stacked && c.Lines.Length == 1)
            .Select(c => c.CapHeight)
            .DefaultIfEmpty(0f)
            .Max();
        // Example: a single-line stacked cap height of 60 keeps a two-line version only at 78 or
        // more.
        candidates.RemoveAll(c => c.Kind == Arrangement.Stacked && c.Lines.Length == 2 && c.CapHeight < stackedSingle * 1.3f);
        // If any two-line stacked candidate survives, the single-line stacked one is dropped, so
        // the split names win.
        candidates.RemoveAll(c => c.Kind == Arrangement.Stacked && c.Lines.Length == 1
            && candidates.Any(o => o.Kind == Arrangement.Stacked && o.Lines.Length == 2));

        var best = candidates.Max(c => c.CapHeight);
        // The enum order prefers Stacked, then TwoRows, then OneRow, accepted at 75%, 85% and 100%
        // of the largest cap height. Example: caps 60, 70 and 80 pick Stacked (60 ≥ 0.75 × 80);
        // with Stacked at 50, TwoRows at 70 wins (≥ 68). The candidate holding the maximum always
        // meets its own share, so First finds one.
        return candidates.OrderBy(c => c.Kind).First(c => c.CapHeight >= best * MinShare(c.Kind)).Pieces;
    }

    private static float MinShare(Arrangement kind) => kind switch
    {
        Arrangement.Stacked => 0.75f,
        Arrangement.TwoRows => 0.85f,
        _ => 1f,
    };

    /// <summary>
    /// The first separator found wins, in the order &amp;, und, + (case-insensitive), and only with
    /// text on both sides. The second line keeps the separator: "Anna &amp; Ben" gives "Anna" and
    /// "&amp; Ben".
    /// </summary>
    private static string[]? SplitNames(string names)
    {
        foreach (var separator in new[] { " & ", " und ", " + " })
        {
            var index = names.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            if (index > 0 && index + separator.Length < names.Length)
                return [names[..index].Trim(), names[index..].Trim()];
        }
        return null;
    }

    /// <summary>Größte Namensgröße, bei der alles in den Bereich passt (Intervallhalbierung).</summary>
    private static (IReadOnlyList<Piece>? Pieces, float CapHeight) Fit(TextContent content, SKRect area, Arrangement kind, string[] lines)
    {
        // The upper bound is the font size whose cap height equals MaxNameCapHeight × scale; for
        // example, ratio 0.7 at scale 1 gives about 157. If even 4 × scale fails, this arrangement
        // is dropped.
        var ratio = CapRatio(content.NamesFace);
        var high = MaxNameCapHeight * content.Scale / ratio;
        var low = 4f * content.Scale;
        var pieces = Build(content, area, kind, lines, low);
        if (pieces == null) return (null, 0);
        var size = low;
        // Bisection runs at most 22 steps or until the interval is under 0.05 × scale, with Build
        // as the fit test; size and pieces follow the last size that fitted.
        for (var step = 0; step < 22 && high - low > 0.05f * content.Scale; step++)
        {
            var middle = (low + high) / 2;
            var attempt = Build(content, area, kind, lines, middle);
            if (attempt == null)
            {
                high = middle;
            }
            else
            {
                low = middle;
                size = middle;
                pieces = attempt;
            }
        }
        // Returns the names' cap height rather than the font size, which is what Arrange compares.
        return (pieces, size * ratio);
    }

    /// <summary>
    /// Lays out one arrangement at a given names size in block-local coordinates and returns null
    /// when it doesn't fit.
    /// </summary>
    private static IReadOnlyList<Piece>? Build(TextContent c, SKRect area, Arrangement kind, string[]? names, float nameSize)
    {
        var scale = c.Scale;
        var capHeight = names == null ? 0 : nameSize * CapRatio(c.NamesFace);
        // Small sizes follow the names. The subtitle is 34% of the names' cap height within 32..40
        // × scale, and the date is 90% of that within 28..36 × scale; at scale 1, a cap height of
        // 100 gives 34 and 30.6. Without names, the subtitle is 36.8 × scale.
        var subtitleSize = names == null ? 36.8f * scale : Math.Clamp(capHeight * 0.34f, MinSubtitleSize * scale, MaxSubtitleSize * scale);
        var dateSize = Math.Clamp(subtitleSize * 0.9f, MinDateSize * scale, MaxDateSize * scale);
        var hairline = Math.Max(1f, HairlineWidth * scale);
        var smallWidth = area.Width * SmallWidthShare;
        var pieces = new List<Piece>();

        if (kind == Arrangement.OneRow)
        {
            // OneRow needs names; Arrange calls Build without names only with Stacked or TwoRows.
            var row = OneRow(c, area, names![0], nameSize, subtitleSize, dateSize, hairline);
            if (row == null) return null;
            row.Place(pieces, area.MidX, area.MidY);
            return pieces;
        }

        var rows = new List<(Row Row, float Gap)>();
        if (kind == Arrangement.Stacked)
        {
            // "linien" flanks the subtitle with hairlines, and the date only when there is no
            // subtitle.
            var flank = c.Ornament == "linien";
            var subtitle = c.Subtitle == null ? null : SmallRow(c, c.Subtitle, TextRole.Subtitle, subtitleSize, smallWidth, flank, hairline, area.Width);
            var date = c.Date == null ? null : SmallRow(c, c.Date, TextRole.Date, dateSize, smallWidth, flank && subtitle == null, hairline, area.Width);
            var gap = subtitleSize * 0.85f;
            if (subtitle != null) rows.Add((subtitle, 0));
            if (names != null) rows.Add((NamesRow(c, names, nameSize), rows.Count > 0 ? gap : 0));
            // A divider after the names is added for "raute", or when flanking lines were wanted
            // but didn't fit.
            var divider = names != null && c.HasSmall
                && (c.Ornament == "raute" || subtitle?.LinesMissing == true || date?.LinesMissing == true);
            if (divider)
            {
                rows.Add((Divider(c, area.Width, subtitleSize, hairline, c.Ornament == "raute"), subtitleSize * 0.7f));
                gap = subtitleSize * 0.7f;
            }
            // The date's gap is 0 when it is the first row, 0.7 × subtitle size without names, and
            // otherwise the current gap (0.85, or 0.7 after a divider).
            if (date != null) rows.Add((date, rows.Count > 0 ? names == null ? subtitleSize * 0.7f : gap : 0));
        }
        else
        {
            if (names != null) rows.Add((NamesRow(c, names, nameSize), 0));
            // TwoRows puts the names above and subtitle and date side by side below.
            rows.Add((SmallPair(c, subtitleSize, smallWidth, hairline, area.Width), rows.Count > 0 ? subtitleSize * 0.75f : 0));
        }

        var total = rows.Sum(r => r.Gap + r.Row.Above + r.Row.Below);
        // Rejects the layout when the rows take more than 82% of the area height or a names row
        // exceeds 70% of its width.
        if (total > area.Height * 0.82f) return null;
        if (rows.Any(r => r.Row.IsNames && r.Row.Width > area.Width * NameWidthShare)) return null;

        // Rows are centred vertically; each row is placed at its reference line after its gap and
        // its ascent.
        var y = area.MidY - total / 2;
        foreach (var (row, gapBefore) in rows)
        {
            y += gapBefore + row.Above;
            row.Place(pieces, area.MidX, y);
            y += row.Below;
        }
        return pieces;
    }

    /// <summary>
    /// Builds one or more names lines, each centred on its ink bounds; Above and Below are measured
    /// from the first baseline.
    /// </summary>
    private static Row NamesRow(TextContent c, string[] lines, float size)
    {
        var bounds = new SKRect[lines.Length];
        var runs = new IReadOnlyList<Run>[lines.Length];
        for (var i = 0; i < lines.Length; i++)
            (runs[i], bounds[i]) = NameRuns(c, lines[i], size);
        var baselines = new float[lines.Length];
        for (var i = 1; i < lines.Length; i++)
            baselines[i] = baselines[i - 1] + bounds[i - 1].Bottom + size * 0.24f - bounds[i].Top;
        var width = bounds.Max(b => b.Width);
        var above = -bounds[0].Top;
        var below = baselines[^1] + bounds[^1].Bottom;
        var capHeight = size * CapRatio(c.NamesFace);
        return new Row(width, above, below, (pieces, centerX, baseline) =>
        {
            for (var k = 0; k < lines.Length; k++)
            {
                // Lines are centred by their ink bounds, not by their advance width.
                var x = centerX - bounds[k].MidX;
                var y = baseline + baselines[k];
                pieces.Add(new TextPiece(TextRole.Names, lines[k], c.NamesFace, size, 0, x, y, c.Ink,
                    new SKRect(x + bounds[k].Left, y + bounds[k].Top, x + bounds[k].Right, y + bounds[k].Bottom), capHeight)
                { Runs = runs[k] });
            }
        })
        { IsNames = true };
    }

    /// <summary>Namenszeile in Läufe zerlegen — das &amp; kommt, falls vorhanden, aus der Kursiv-Schrift.</summary>
    private static (IReadOnlyList<Run> Runs, SKRect Bounds) NameRuns(TextContent c, string line, float size)
    {
        // Splits the line into runs at each & when an ampersand face exists; Dx is the running
        // advance, and Bounds is the union of ink bounds in line coordinates.
        var parts = new List<(string Text, SKTypeface Face, float Size)>();
        var start = 0;
        if (c.AmpersandFace is { } ampersand)
        {
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] != '&') continue;
                if (i > start) parts.Add((line[start..i], c.NamesFace, size));
                parts.Add(("&", ampersand, size * c.AmpersandScale));
                start = i + 1;
            }
        }
        if (start < line.Length) parts.Add((line[start..], c.NamesFace, size));

        var runs = new List<Run>();
        var bounds = SKRect.Empty;
        var x = 0f;
        foreach (var (text, face, partSize) in parts)
        {
            using var font = NewFont(face, partSize);
            var advance = font.MeasureText(text, out var partBounds);
            runs.Add(new Run(text, face, partSize, x));
            // A run without ink, such as spaces only, still advances x but adds no bounds.
            if (!partBounds.IsEmpty)
            {
                partBounds.Offset(x, 0);
                bounds = bounds.IsEmpty ? partBounds : SKRect.Union(bounds, partBounds);
            }
            x += advance;
        }
        return (runs, bounds);
    }

    /// <summary>
    /// Sum of glyph advances plus tracking × size between glyphs; for example, 10 glyphs at 40 px
    /// with 0.22 add 9 × 8.8 = 79.2 px.
    /// </summary>
    private static float TrackedWidth(SKTypeface face, string text, float size, float tracking)
    {
        using var font = NewFont(face, size);
        var glyphs = font.GetGlyphs(text);
        return font.GetGlyphWidths(glyphs).Sum() + Math.Max(0, glyphs.Length - 1) * tracking * size;
    }

    /// <summary>Erst die Sperrung verringern, dann die Schrift verkleinern, bis der Text passt.</summary>
    private static (float Size, float Tracking, float Width) FitSmall(TextContent c, string text, float size, float maxWidth)
    {
        // Tries each tracking at full size. If none fits, the size scales by maxWidth / width at
        // 0.06; advances and tracking both grow with size, so the new width lands near maxWidth.
        foreach (var tracking in new[] { Tracking, 0.16f, 0.1f, 0.06f })
        {
            var width = TrackedWidth(c.SmallFace, text, size, tracking);
            if (width <= maxWidth) return (size, tracking, width);
        }
        var fitted = size * maxWidth / TrackedWidth(c.SmallFace, text, size, 0.06f);
        return (fitted, 0.06f, TrackedWidth(c.SmallFace, text, fitted, 0.06f));
    }

    private static TextPiece SmallPiece(TextContent c, TextRole role, string text, float size, float tracking, float width, float x, float baseline)
    {
        // Spacing is stored in pixels; the bounds span the cap height above the baseline.
        var cap = size * CapRatio(c.SmallFace);
        return new TextPiece(role, text, c.SmallFace, size, tracking * size, x, baseline, c.Accent,
            new SKRect(x, baseline - cap, x + width, baseline), cap);
    }

    private static Row SmallRow(TextContent c, string text, TextRole role, float size, float maxWidth, bool flank, float hairline, float areaWidth)
    {
        var (fitted, tracking, width) = FitSmall(c, text, size, maxWidth);
        var cap = fitted * CapRatio(c.SmallFace);
        var gap = fitted * 0.8f;
        // Line length is 12% of the area width, clamped to 28..150 × scale, but no longer than the
        // space beside the text minus the gap. Lines appear only when that is at least 28 × scale.
        // Example: maxWidth 940, text 800, size 30 gives min(120, 70 − 24) = 46, so lines are
        // drawn.
        var line = Math.Min(Math.Clamp(areaWidth * 0.12f, MinDateSize * c.Scale, 150f * c.Scale), (maxWidth - width) / 2 - gap);
        var withLines = flank && line >= MinDateSize * c.Scale;
        return new Row(withLines ? width + 2 * (gap + line) : width, cap, 0, (pieces, centerX, baseline) =>
        {
            var left = centerX - width / 2;
            pieces.Add(SmallPiece(c, role, text, fitted, tracking, width, left, baseline));
            if (!withLines) return;
            var middle = baseline - cap / 2;
            pieces.Add(Hairline(c, left - gap - line, left - gap, middle, hairline));
            pieces.Add(Hairline(c, left + width + gap, left + width + gap + line, middle, hairline));
        })
        { LinesMissing = flank && !withLines };
    }

    /// <summary>
    /// A thin rectangle centred on middle, with neither the diamond nor the round flag set.
    /// </summary>
    private static ShapePiece Hairline(TextContent c, float left, float right, float middle, float thickness) =>
        new(false, false, new SKRect(left, middle - thickness / 2, right, middle + thickness / 2), c.OrnamentInk);

    /// <summary>
    /// Builds either a diamond with hairlines on both sides or one centred hairline; the row
    /// extends half the diamond or half the line above and below.
    /// </summary>
    private static Row Divider(TextContent c, float areaWidth, float smallSize, float hairline, bool diamond)
    {
        var half = smallSize * 0.17f;
        var gap = smallSize * 0.5f;
        // Lines are 9% of the area width beside a diamond or 16% alone, clamped to 24..110 or
        // 24..180 × scale.
        var line = Math.Clamp(areaWidth * (diamond ? 0.09f : 0.16f), 24f * c.Scale, (diamond ? 110 : 180) * c.Scale);
        var width = diamond ? 2 * (half + gap + line) : line;
        var extent = diamond ? half : hairline / 2;
        return new Row(width, extent, extent, (pieces, centerX, middle) =>
        {
            if (!diamond)
            {
                pieces.Add(Hairline(c, centerX - line / 2, centerX + line / 2, middle, hairline));
                return;
            }
            pieces.Add(new ShapePiece(true, false, new SKRect(centerX - half, middle - half, centerX + half, middle + half), c.OrnamentInk));
            pieces.Add(Hairline(c, centerX - half - gap - line, centerX - half - gap, middle, hairline));
            pieces.Add(Hairline(c, centerX + half + gap, centerX + half + gap + line, middle, hairline));
        });
    }

    /// <summary>Untertitel und Datum in einer Zeile, getrennt durch Punkt oder Raute.</summary>
    private static Row SmallPair(TextContent c, float size, float maxWidth, float hairline, float areaWidth)
    {
        // With only one small line, falls back to SmallRow; a lone date gets at least 28 × scale
        // and 90% of size, with no upper bound.
        if (c.Subtitle == null || c.Date == null)
        {
            if (c.Subtitle == null)
                return SmallRow(c, c.Date!, TextRole.Date, Math.Max(MinDateSize * c.Scale, size * 0.9f), maxWidth, c.Ornament == "linien", hairline, areaWidth);
            return SmallRow(c, c.Subtitle, TextRole.Subtitle, size, maxWidth, c.Ornament == "linien", hairline, areaWidth);
        }

        var subtitle = c.Subtitle;
        var date = c.Date;
        var separator = size * (c.Ornament == "raute" ? 0.34f : 0.2f);
        var spacing = size * 0.9f;
        // Fitted as one string joined by two spaces, within the width left after the separator and
        // the spacing on both sides; both parts then share the fitted size and tracking.
        var (fitted, tracking, _) = FitSmall(c, subtitle + "  " + date, size, maxWidth - separator - 2 * spacing);
        var left = TrackedWidth(c.SmallFace, subtitle, fitted, tracking);
        var right = TrackedWidth(c.SmallFace, date, fitted, tracking);
        var cap = fitted * CapRatio(c.SmallFace);
        var width = left + right + separator + 2 * spacing;
        var gap = fitted * 0.8f;
        // Flanking lines here are 8% of the area width, clamped to 28..120 × scale.
        var line = Math.Min(Math.Clamp(areaWidth * 0.08f, MinDateSize * c.Scale, 120f * c.Scale), (maxWidth - width) / 2 - gap);
        var withLines = c.Ornament == "linien" && line >= MinDateSize * c.Scale;
        return new Row(withLines ? width + 2 * (gap + line) : width, cap, 0, (pieces, centerX, baseline) =>
        {
            var start = centerX - width / 2;
            pieces.Add(SmallPiece(c, TextRole.Subtitle, subtitle, fitted, tracking, left, start, baseline));
            var middle = baseline - cap / 2;
            var mark = start + left + spacing + separator / 2;
            var radius = separator / 2;
            // "raute" gives a diamond separator, and every other ornament a round dot.
            pieces.Add(new ShapePiece(c.Ornament == "raute", c.Ornament != "raute",
                new SKRect(mark - radius, middle - radius, mark + radius, middle + radius), c.OrnamentInk));
            pieces.Add(SmallPiece(c, TextRole.Date, date, fitted, tracking, right, start + left + separator + 2 * spacing, baseline));
            if (!withLines) return;
            pieces.Add(Hairline(c, start - gap - line, start - gap, middle, hairline));
            pieces.Add(Hairline(c, start + width + gap, start + width + gap + line, middle, hairline));
        });
    }

    /// <summary>Alles in einer Zeile: Untertitel links, Namen in der Mitte, Datum rechts.</summary>
    private static Row? OneRow(TextContent c, SKRect area, string names, float nameSize, float subtitleSize, float dateSize, float hairline)
    {
        var (nameRuns, nameBounds) = NameRuns(c, names, nameSize);
        // Rejects the row when the names' ink height exceeds 72% of the area height.
        if (nameBounds.Height > area.Height * 0.72f) return null;

        // Small text uses the subtitle size, or the date size when there is no subtitle, at full
        // tracking and without fitting.
        var small = c.Subtitle == null ? dateSize : subtitleSize;
        var tracking = Tracking;
        var subtitleWidth = c.Subtitle == null ? 0 : TrackedWidth(c.SmallFace, c.Subtitle, small, tracking);
        var dateWidth = c.Date == null ? 0 : TrackedWidth(c.SmallFace, c.Date, small, tracking);
        var ornament = c.Ornament;
        var lineLength = Math.Clamp(area.Width * 0.045f, 30f * c.Scale, 80f * c.Scale);
        var half = small * 0.17f;
        // Between the names and small text sits a hairline for "linien", a diamond for "raute",
        // and otherwise only the gap.
        var (gap, separator) = ornament switch
        {
            "linien" => (small * 0.8f, lineLength),
            "raute" => (small * 1f, 2 * half),
            _ => (small * 0.8f, 0f),
        };
        var sideGap = 2 * gap + separator;
        var both = c.Subtitle != null && c.Date != null;
        // With both small lines, each side reserves the wider of the two plus sideGap, so the
        // names stay at the centre; with only one, the names shift toward the empty side.
        var side = both ? Math.Max(subtitleWidth, dateWidth) + sideGap : 0;
        var width = both
            ? nameBounds.Width + 2 * side
            : nameBounds.Width + (c.Subtitle == null ? 0 : subtitleWidth + sideGap) + (c.Date == null ? 0 : dateWidth + sideGap);
        // Rejects rows wider than 94% of the area.
        if (width > area.Width * SmallWidthShare) return null;

        var cap = small * CapRatio(c.SmallFace);
        var capHeight = nameSize * CapRatio(c.NamesFace);
        // Place receives the vertical middle rather than a baseline; Above and Below are each half
        // the names' ink height.
        return new Row(width, nameBounds.Height / 2, nameBounds.Height / 2, (pieces, centerX, middle) =>
        {
            var nameCenter = both
                ? centerX
                : centerX - width / 2 + (c.Subtitle == null ? 0 : subtitleWidth + sideGap) + nameBounds.Width / 2;
            var x = nameCenter - nameBounds.MidX;
            var y = middle - nameBounds.MidY;
            pieces.Add(new TextPiece(TextRole.Names, names, c.NamesFace, nameSize, 0, x, y, c.Ink,
                new SKRect(x + nameBounds.Left, y + nameBounds.Top, x + nameBounds.Right, y + nameBounds.Bottom), capHeight)
            { Runs = nameRuns });
            // This baseline centres the small capitals on the middle.
            var baseline = middle + cap / 2;
            var nameLeft = nameCenter - nameBounds.Width / 2;
            var nameRight = nameCenter + nameBounds.Width / 2;
            if (c.Subtitle != null)
            {
                pieces.Add(SmallPiece(c, TextRole.Subtitle, c.Subtitle, small, tracking, subtitleWidth, nameLeft - sideGap - subtitleWidth, baseline));
                AddSeparator(pieces, c, ornament, nameLeft - gap - separator, nameLeft - gap, middle, half, hairline);
            }
            if (c.Date != null)
            {
                pieces.Add(SmallPiece(c, TextRole.Date, c.Date, small, tracking, dateWidth, nameRight + sideGap, baseline));
                AddSeparator(pieces, c, ornament, nameRight + gap, nameRight + gap + separator, middle, half, hairline);
            }
        });
    }

    /// <summary>
    /// Ornaments other than "linien" and "raute" add nothing.
    /// </summary>
    private static void AddSeparator(List<Piece> pieces, TextContent c, string ornament, float left, float right, float middle, float half, float hairline)
    {
        if (ornament == "linien")
        {
            pieces.Add(Hairline(c, left, right, middle, hairline));
            return;
        }
        if (ornament == "raute")
        {
            var center = (left + right) / 2;
            pieces.Add(new ShapePiece(true, false, new SKRect(center - half, middle - half, center + half, middle + half), c.OrnamentInk));
        }
    }

    /// <summary>Versalhöhe als Anteil der Schriftgröße.</summary>
    private static float CapRatio(SKTypeface face)
    {
        // Cap height at size 100 from the font metrics; when metrics lack it, the ink height of
        // "H"; 0.7 as a last resort.
        using var font = new SKFont(face, 100);
        var cap = font.Metrics.CapHeight;
        if (cap > 1) return cap / 100;
        font.MeasureText("H", out var bounds);
        return bounds.Height > 1 ? bounds.Height / 100 : 0.7f;
    }

    /// <summary>
    /// Linear blend per channel with an opaque result; for example, black toward white at 0.25
    /// gives 64, 64, 64.
    /// </summary>
    private static SKColor Mix(SKColor a, SKColor b, float towardB) => new(
        (byte)Math.Round(a.Red + (b.Red - a.Red) * towardB),
        (byte)Math.Round(a.Green + (b.Green - a.Green) * towardB),
        (byte)Math.Round(a.Blue + (b.Blue - a.Blue) * towardB));

    /// <summary>
    /// fraction is the total shrink per axis, split evenly between both sides.
    /// </summary>
    private static SKRect Inset(SKRect rect, float fraction) =>
        SKRect.Inflate(rect, -rect.Width * fraction / 2, -rect.Height * fraction / 2);

    private static void DrawImage(SKCanvas canvas, SKImage image, SKRect target, ImageFit fit)
    {
        switch (fit)
        {
            case ImageFit.Cover:
                // CoverCrop supplies the source rectangle matching the target's aspect, which is
                // then scaled into the target; ImageTools picks the sampling from the scale
                // factor.
                var (cropX, cropY, cropWidth, cropHeight) = PrintFormats.CoverCrop(image.Width, image.Height, (int)Math.Round(target.Width), (int)Math.Round(target.Height));
                canvas.DrawImage(image, new SKRect(cropX, cropY, cropX + cropWidth, cropY + cropHeight), target, ImageTools.Sampling(cropWidth, target.Width));
                return;
            case ImageFit.Contain:
                // Scales uniformly by the smaller ratio and centres the image; the rest of the
                // target stays untouched.
                var factor = Math.Min(target.Width / image.Width, target.Height / image.Height);
                var fittedWidth = image.Width * factor;
                var fittedHeight = image.Height * factor;
                canvas.DrawImage(image,
                    new SKRect(target.MidX - fittedWidth / 2, target.MidY - fittedHeight / 2, target.MidX + fittedWidth / 2, target.MidY + fittedHeight / 2),
                    ImageTools.Sampling(image.Width, fittedWidth));
                return;
            default:
                canvas.DrawImage(image, target, ImageTools.Sampling(image.Width, target.Width));
                return;
        }
    }

    /// <summary>
    /// Accepts 3 or 6 hex digits with or without #, with alpha forced opaque; anything else yields
    /// the fallback.
    /// </summary>
    public static SKColor ParseColor(string? hex, SKColor fallback) =>
        IsHexColor(hex) && SKColor.TryParse(hex, out var color) ? color.WithAlpha(255) : fallback;

    public static bool IsHexColor(string? hex) =>
        hex != null && Regex.IsMatch(hex.Trim(), "^#?([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$");

    /// <summary>
    /// Elements of a text plan; their coordinates are block-local until offset or translated.
    /// </summary>
    private abstract record Piece;
    /// <summary>
    /// Spacing is in pixels; Bounds is the ink or cap box reported by PlanText; Runs is set for
    /// names.
    /// </summary>
    private sealed record TextPiece(
        TextRole Role, string Text, SKTypeface Typeface, float Size, float Spacing,
        float X, float Baseline, SKColor Color, SKRect Bounds, float CapHeight) : Piece
    { public IReadOnlyList<Run>? Runs { get; init; } }
    /// <summary>
    /// Dx is the run's x offset from the piece's X.
    /// </summary>
    private sealed record Run(string Text, SKTypeface Typeface, float Size, float Dx);
    /// <summary>
    /// Diamond and Round select the drawn shape; with neither set, a rectangle is drawn.
    /// </summary>
    private sealed record ShapePiece(bool Diamond, bool Round, SKRect Bounds, SKColor Color) : Piece;

    /// <summary>
    /// LogoArea is block-local and null without a logo.
    /// </summary>
    private sealed record TextLayoutPlan(IReadOnlyList<Piece> Pieces, SKRect? LogoArea);

    /// <summary>
    /// Width feeds the fit checks, Above and Below give the extent around the reference y, and
    /// Place appends pieces at a centre x and that y (a baseline or a middle).
    /// </summary>
    private sealed record Row(float Width, float Above, float Below, Action<List<Piece>, float, float> Place)
    {
        public bool IsNames { get; init; }
        /// <summary>
        /// Set by SmallRow when flanking lines were requested but didn't fit; Build then adds a
        /// divider.
        /// </summary>
        public bool LinesMissing { get; init; }
    }

    /// <summary>
    /// Inputs shared by all layout functions; every pixel size is derived from Scale.
    /// </summary>
    private sealed class TextContent
    {
        public required string? Names { get; init; }
        public required string? Subtitle { get; init; }
        public required string? Date { get; init; }
        public required SKTypeface NamesFace { get; init; }
        public required SKTypeface? AmpersandFace { get; init; }
        public required float AmpersandScale { get; init; }
        public required SKTypeface SmallFace { get; init; }
        public required string Ornament { get; init; }
        public required SKColor Ink { get; init; }
        public required SKColor Accent { get; init; }
        public required SKColor OrnamentInk { get; init; }
        public required float Scale { get; init; }
        /// <summary>
        /// True when a subtitle or a date exists.
        /// </summary>
        public bool HasSmall => Subtitle is not null || Date is not null;
    }

    /// <summary>
    /// The declaration order is the preference order used by Arrange's OrderBy.
    /// </summary>
    private enum Arrangement { Stacked, TwoRows, OneRow }

    private enum ImageFit { Cover, Contain, Stretch }

    /// <summary>Schrift für die Namenszeile.</summary>
    internal static SKTypeface NamesTypeface(string font) => font switch
    {
        "klassisch" => Embedded(ClassicFontFile) ?? Typeface("klassisch", false),
        "handschrift" => Embedded(ScriptFontFile) ?? Typeface("handschrift", false),
        _ => InterFace("Light") ?? Typeface("modern", false),
    };

    /// <summary>
    /// Public alias of NamesTypeface.
    /// </summary>
    public static SKTypeface FontFor(string font) => NamesTypeface(font);

    /// <summary>Schrift nach Stil (modern, klassisch, handschrift), zwischengespeichert.</summary>
    internal static SKTypeface Typeface(string font, bool bold)
    {
        // Cached per style and bold flag, with the lock covering both lookup and creation;
        // embedded faces and the script fallback ignore bold.
        lock (Typefaces)
        {
            if (Typefaces.TryGetValue((font, bold), out var known)) return known;
            var face = (font switch
            {
                "klassisch" => Embedded(ClassicFontFile) ?? FromFamilies(bold, "Georgia", "Times New Roman", "Times"),
                "handschrift" => Embedded(ScriptFontFile) ?? FromFamilies(false, "Segoe Script", "Snell Roundhand", "Brush Script MT", "Georgia"),
                _ => InterFace(bold ? "SemiBold" : "Regular") ?? SKTypeface.FromFamilyName(null, bold ? SKFontStyle.Bold : SKFontStyle.Normal),
            })!;
            return Typefaces[(font, bold)] = face;
        }
    }

    /// <summary>
    /// Cache for Typeface, keyed by style and bold flag.
    /// </summary>
    private static readonly Dictionary<(string Family, bool Bold), SKTypeface> Typefaces = new();

    /// <summary>
    /// FromFamilyName may return a substitute family, so only an exact family-name match is
    /// accepted; otherwise the default family is returned.
    /// </summary>
    private static SKTypeface? FromFamilies(bool bold, params string[] families)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        foreach (var family in families)
        {
            var match = SKTypeface.FromFamilyName(family, style);
            if (match is not null && string.Equals(match.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                return match;
        }
        return SKTypeface.FromFamilyName(null, style); // Fallback: Systemschrift
    }

    /// <summary>
    /// Inter weights from the Avalonia.Fonts.Inter resources.
    /// </summary>
    private static SKTypeface? InterFace(string weight) => Load($"avares://Avalonia.Fonts.Inter/Assets/Inter-{weight}.ttf");
    private static SKTypeface? Embedded(string file) => Load($"avares://Fotobox/Assets/Fonts/{file}");

    /// <summary>
    /// Results per URI, including null for missing assets, so a missing asset is not retried.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface?> Loaded = new();

    private static SKTypeface? Load(string uri)
    {
        lock (Loaded)
        {
            if (Loaded.TryGetValue(uri, out var cached)) return cached;
            try
            {
                // The stream is copied into memory, and SKData receives a copy of those bytes.
                using var stream = OpenAsset(new Uri(uri));
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                using var copy = SKData.CreateCopy(memory.ToArray());
                return Loaded[uri] = SKTypeface.FromData(copy);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                return Loaded[uri] = null; // Asset fehlt → Fallback
            }
        }
    }

    /// <summary>Avalonia-Asset öffnen; ohne registrierten Asset-Loader direkt über den Standard-Loader.</summary>
    private static Stream OpenAsset(Uri uri)
    {
        // When AssetLoader.Open throws InvalidOperationException, a new StandardAssetLoader opens
        // the URI instead.
        try { return AssetLoader.Open(uri); }
        catch (InvalidOperationException)
        {
            return new StandardAssetLoader().Open(uri);
        }
    }
}
