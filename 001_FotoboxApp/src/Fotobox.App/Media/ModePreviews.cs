/*
 * Draws two fixed 400×300 preview images, each on a paper-coloured background, and returns them
 * PNG-encoded through Encode. Gif lays out three rotated photo cards with shadow, white frame and
 * photo, then adds a pill-shaped text badge. Boomerang strokes a single figure-eight path with a
 * gold gradient and adds a dark arrowhead. The methods share only the size and colour constants
 * and need no particular call order.
 */
using Fotobox.App.Printing;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Vorschaubilder der animierten Modi: gefächerte Aufnahmen mit GIF-Marke bzw. eine Boomerang-Schleife - macht
/// den Modus sichtbar, bevor der Gast den Knopf drückt.</summary>
public static partial class ModePreviews
{
    /// <summary>
    /// All drawing coordinates below are absolute pixels in this 400×300 space; Boomerang's centre
    /// point (200,150) is its middle.
    /// </summary>
    private const int Width = 400;
    private const int Height = 300;
    private static readonly SKColor Paper = SKColor.Parse("#F6F1E7");
    private static readonly SKColor Gold = SKColor.Parse("#E3C08F");
    private static readonly SKColor DeepGold = SKColor.Parse("#B8925A");
    private static readonly SKColor Ink = SKColor.Parse("#0E0C0B");

    /// <summary>Drei Aufnahmen leicht versetzt und gekippt, mit GIF-Marke.</summary>
    public static byte[] Gif()
    {
        using var bitmap = new SKBitmap(Width, Height, false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(Paper);
            // Each tuple is (rotation, x shift, y shift); cards centre at x 154, 200 and 246, and
            // each later card is drawn over the earlier ones, so the right one lies on top.
            foreach (var (angle, dx, dy) in new[] { (-11f, -46f, 8f), (-2f, 0, -4f), (8f, 46f, 6f) })
            {
                canvas.Save();
                canvas.Translate(Width / 2f + dx, 164 + dy);
                canvas.RotateDegrees(angle);
                // Rect centred on the origin so the preceding rotation pivots around the card's
                // middle.
                var inner = SKRect.Create(-92, -68, 184, 136);
                using (var shadow = new SKPaint { Color = new SKColor(0x0E, 0x0C, 0x0B, 70), IsAntialias = true, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 7) })
                {
                    // Shadow sits 2 px right and 7 px lower than the card and is blurred, so it
                    // shows mostly below.
                    canvas.DrawRoundRect(SKRect.Create(inner.Left + 2, inner.Top + 7, inner.Width, inner.Height), 5, 5, shadow);
                }
                using (var frame = new SKPaint { Color = SKColors.White, IsAntialias = true })
                {
                    canvas.DrawRoundRect(inner, 5, 5, frame);
                }
                // Photo inset by 9 px on each side leaves the white border visible.
                DrawPhoto(canvas, SKRect.Inflate(inner, -9, -9));
                canvas.Restore();
            }
            // Drawn after the loop's Restore, so the badge is unrotated and above all cards.
            Badge(canvas, "GIF");
        }
        return Encode(bitmap);
    }

    /// <summary>Die Boomerang-Schleife: eine liegende Acht in Gold mit Pfeilspitze.</summary>
    public static byte[] Boomerang()
    {
        using var bitmap = new SKBitmap(Width, Height, false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(Paper);
            // Ein Zug: von der Mitte durch die rechte Schleife, zurück und durch die linke Schleife.
            using var path = new SKPath();
            // Both loops are mirror images around x 200, spanning x 64 to 336.
            path.MoveTo(200, 150);
            path.CubicTo(246, 76, 336, 76, 336, 150);
            path.CubicTo(336, 224, 246, 224, 200, 150);
            path.CubicTo(154, 76, 64, 76, 64, 150);
            path.CubicTo(64, 224, 154, 224, 200, 150);
            using (var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 16, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round })
            {
                // Gradient runs over the same x span as the loops: darker at both ends, lighter in
                // the middle.
                stroke.Shader = SKShader.CreateLinearGradient(new SKPoint(64, 0), new SKPoint(336, 0), new[] { DeepGold, Gold, DeepGold }, SKShaderTileMode.Clamp);
                canvas.DrawPath(path, stroke);
                using var tip = new SKPath();
                // Small filled triangle on the upper right of the right loop, marking the
                // direction of travel.
                tip.MoveTo(304, 80);
                tip.LineTo(332, 98);
                tip.LineTo(300, 110);
                tip.Close();
                using var arrow = new SKPaint { IsAntialias = true, Color = Ink };
                canvas.DrawPath(tip, arrow);
            }
        }
        return Encode(bitmap);
    }

    private static void Badge(SKCanvas canvas, string text)
    {
        // Corner radius 23 is half the 46 px height, which makes the badge a pill.
        var rect = SKRect.Create(282, 20, 96, 46);
        using (var paint = new SKPaint { Color = Ink, IsAntialias = true })
        using (var font = new SKFont(LayoutRenderer.Typeface("modern", bold: true), 26))
        using (var textPaint = new SKPaint { Color = Gold, IsAntialias = true })
        {
            canvas.DrawRoundRect(rect, 23, 23, paint);
            // Baseline 9 px below the middle roughly centres the 26-size glyphs vertically.
            canvas.DrawText(text, rect.MidX, rect.MidY + 9, SKTextAlign.Center, font, textPaint);
        }
    }

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
