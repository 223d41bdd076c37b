using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Der Live-Tipp der Druck-Layouts: das gewählte Layout (Overlay + freie Felder) gerahmt um den
/// Livebild-Anteil des Streams. Der Gast sieht zu jedem freien Feld, wie das Motiv im Druck steht, und drückt
/// auslösen, sobald es stimmt.</summary>
public static class LiveGuide
{
    // Felder und Rahmen in Gold und dezentem Anthrazit - wie der Overlay-Rahmen und das Branding.
    private static readonly SKColor Veil = new(0x0E, 0x0C, 0x0B, 0x99);
    private static readonly SKColor Gold = new(0xE3, 0xC0, 0x8F, 0xCC);

    /// <summary>Feldausschnitt im Frame (in Pixeln): das Cover-Fenster des Photos, das im Druck dieses
    /// Feld deckt.</summary>
    public static SKRect FieldInFrame(
        LayoutInput input, int slot, int frameWidth, int frameHeight,
        bool? overlayPortrait = null) =>
        FieldInFrame(input, slot, frameWidth, frameHeight, overlayPortrait, out _, out _);

    private static SKRect FieldInFrame(
        LayoutInput input, int slot, int frameWidth, int frameHeight,
        bool? overlayPortrait, out SKRect field, out SKSize canvasSize)
    {
        var layout = input.Layout;
        // Without a known overlay orientation, the canvas is portrait whenever the frame is taller
        // than it is wide, so the field follows the camera orientation.
        var (width, height) = LayoutRenderer.CanvasSize(layout, input.Format, overlayPortrait ?? frameHeight > frameWidth);
        canvasSize = new SKSize(width, height);

        // Eigene Layouts nutzen die ganze Fläche, sonst der erste Bereich des Formats.
        var relativeArea = layout.IsCustom ? new SKRect(0, 0, 1, 1) : LayoutRenderer.RelativeAreas(layout, input.Format)[0];
        // The relative area is scaled to canvas pixels. For example, Left 0.5 on a canvas 1800
        // wide gives 900.
        var outer = new SKRect(relativeArea.Left * width, relativeArea.Top * height, relativeArea.Right * width, relativeArea.Bottom * height);

        // Custom layouts resolve the slot through SlotFor. Other layouts clamp it, so slot 5 on a
        // three-field layout shows the last field.
        var s = layout.Slots[layout.IsCustom ? layout.SlotFor(slot) : Math.Clamp(slot, 0, layout.Slots.Count - 1)];
        field = new SKRect(outer.Left + (float)(s.X * outer.Width), outer.Top + (float)(s.Y * outer.Height), outer.Left + (float)(s.Right * outer.Width), outer.Top + (float)(s.Bottom * outer.Height));
        // The field size is rounded to whole pixels, with at least 1 on each side, so an empty
        // field never passes a zero size to CoverCrop.
        var (cropX, cropY, cropWidth, cropHeight) = PrintFormats.CoverCrop(frameWidth, frameHeight, Math.Max(1, (int)Math.Round(field.Width)), Math.Max(1, (int)Math.Round(field.Height)));
        return SKRect.Create(cropX, cropY, cropWidth, cropHeight);
    }

    /// <summary>PNG in Framegröße: außerhalb des Felds abgedunkelt, im Feld transparent für das Livebild und
    /// darauf - auf den Feldausschnitt skaliert - Rand und Overlay des Layouts.</summary>
    public static byte[] Render(LayoutInput input, int slot, int frameWidth, int frameHeight)
    {
        using var overlay = LoadOverlay(input, Math.Max(frameWidth, frameHeight) * 2);
        // When an overlay exists, its orientation sets the canvas size, so the field and the
        // overlay share one canvas.
        var field = FieldInFrame(input, slot, frameWidth, frameHeight, overlay is null ? null : overlay.Height > overlay.Width, out var area, out var canvasSize);

        using var surface = SKSurface.Create(new SKImageInfo(frameWidth, frameHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        var c = surface.Canvas;
        c.Clear(SKColors.Transparent);

        // Abdunklung außerhalb des Felds - im Feld bleibt das Livebild sichtbar.
        c.Save();
        // The Difference clip lets Clear darken everything except the field window.
        c.ClipRect(field, SKClipOperation.Difference);
        c.Clear(Veil);
        c.Restore();

        if (overlay is not null)
        {
            // This maps canvas pixels to frame pixels. For example, a canvas field 600 wide at x
            // 300 shown in a window 1200 wide at x 0 gives scale 2, and the canvas starts at x
            // -600.
            var scale = field.Width / area.Width;
            var drawn = SKRect.Create(field.Left - area.Left * scale, field.Top - area.Top * scale, canvasSize.Width * scale, canvasSize.Height * scale);
            c.Save();
            // The overlay is clipped to the field, since the area outside it stays under the veil.
            c.ClipRect(field);
            overlay.SetImmutable();
            using var image = SKImage.FromBitmap(overlay);
            c.DrawImage(image, drawn, ImageTools.Sampling(overlay.Width, drawn.Width));
            c.Restore();
        }

        // Gold-Rahmen nur bei nicht-ganzseitigen Feldern: ein ganzseitiges Layout braucht keinen Innenrahmen.
        if (field.Width < frameWidth * 0.98f || field.Height < frameHeight * 0.98f)
        {
            // The stroke is at least 2 px, otherwise 1/320 of the shorter side. A 1080 px side
            // gives 3.375 px.
            var stroke = Math.Max(2f, Math.Min(frameWidth, frameHeight) / 320f);
            using var paint = new SKPaint { Color = Gold, IsStroke = true, StrokeWidth = stroke, IsAntialias = true };
            // Insetting by half the stroke keeps the line inside the field.
            c.DrawRect(SKRect.Inflate(field, -stroke / 2, -stroke / 2), paint);
        }

        using var snapshot = surface.Snapshot();
        using var png = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    // Das Overlay wie im Druck: die gezeichnete Grafik des Layouts oder die Overlay-Datei aus dem Asset-Ordner.
    private static SKBitmap? LoadOverlay(LayoutInput input, int maxSide)
    {
        if (input.Layout.Graphics is not null)
        {
            return LayoutRenderer.RenderOverlay(input, maxSide);
        }

        if (string.IsNullOrWhiteSpace(input.OverlayFile))
        {
            return null;
        }

        // Only the file name is used, so the overlay is always looked up in the assets folder.
        var path = Path.Combine(input.AssetsFolder, Path.GetFileName(input.OverlayFile));
        // A missing or unreadable file gives null, and the guide then renders without an overlay.
        try { return File.Exists(path) ? ImageTools.LoadUpright(path, maxSide) : null; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { return null; }
    }
}
