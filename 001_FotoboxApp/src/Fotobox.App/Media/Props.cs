/*
 * Draws a fixed set of built-in props as vector shapes, each with a width-to-height aspect, and
 * lays placed props onto a canvas. RenderPng and Apply both send built-in ids to Draw, which maps
 * a rectangle onto a box 100 units high and picks the drawing by id. Apply treats any id outside
 * the list as the caller's own image, fetched through a callback. It keeps those images per id for
 * the duration of one call and disposes them all at the end. RenderPng instead falls back to the
 * first built-in prop for an unknown id.
 */
using Fotobox.App.Printing;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Die mitgelieferten Requisiten, als Vektorzeichnung in jeder Größe scharf, und das Auflegen
/// platzierter Requisiten aufs Foto.</summary>
public static class Props
{
    private static readonly SKColor Black = SKColor.Parse("#1C1A19");
    private static readonly SKColor Gold = SKColor.Parse("#E3B44F");
    private static readonly SKColor DeepGold = SKColor.Parse("#B8862F");
    private static readonly SKColor Red = SKColor.Parse("#D7263D");
    private static readonly SKColor Pink = SKColor.Parse("#FF5FA2");

    /// <summary>
    /// Aspect is width divided by height, and Draw's hand-written coordinates assume a box 100 high
    /// and 100 × Aspect wide. For example, the sunglasses at 2.8 span x 0–280, and the party hat at
    /// 0.75 spans x 0–75.
    /// </summary>
    public static IReadOnlyList<PropDefinition> All { get; } =
    [
        new("sonnenbrille", "Sonnenbrille", 2.8f),
        new("herzbrille", "Herzbrille", 2.8f),
        new("schnurrbart", "Schnurrbart", 3f),
        new("kussmund", "Kussmund", 1.7f),
        new("krone", "Krone", 1.5f),
        new("partyhut", "Partyhut", 0.75f),
        new("fliege", "Fliege", 2f),
        new("sprechblase", "Sprechblase", 1.4f),
    ];

    public static bool IsBuiltIn(string id) => All.Any(p => p.Id == id);

    /// <summary>Die Requisite als PNG mit durchsichtigem Grund, in der Breite <paramref name="width"/>.</summary>
    public static byte[] RenderPng(string id, int width)
    {
        // An unknown id renders the first prop rather than failing.
        var prop = All.FirstOrDefault(p => p.Id == id) ?? All[0];
        // At width 280 and aspect 2.8 the height is 100; Math.Max keeps at least one pixel row
        // when the width is very small.
        var height = Math.Max(1, (int)Math.Round(width / prop.Aspect));
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        // The transparent clear becomes the PNG's see-through background around the drawing.
        surface.Canvas.Clear(SKColors.Transparent);
        Draw(surface.Canvas, prop, new SKRect(0, 0, width, height));
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Legt die Requisiten auf eine Fläche von <paramref name="width"/> × <paramref name="height"/>: Mitte und
    /// Breite als Anteil, gedreht um die Mitte. Eigene Bilder holt <paramref name="loadOwn"/>, fehlende entfallen.</summary>
    public static void Apply(SKCanvas canvas, int width, int height, IReadOnlyList<PlacedProp> props, Func<string, SKBitmap?> loadOwn)
    {
        // The cache holds null results too, so a missing own image is requested only once per
        // call, even when it is placed several times.
        var own = new Dictionary<string, SKBitmap?>();
        try
        {
            foreach (var placed in props)
            {
                var builtIn = All.FirstOrDefault(p => p.Id == placed.Id);
                SKBitmap? bitmap = null;
                // If the id is already cached, TryGetValue supplies the bitmap; otherwise loadOwn
                // is called once and its result is stored.
                if (builtIn is null && !own.TryGetValue(placed.Id, out bitmap)) own[placed.Id] = bitmap = loadOwn(placed.Id);
                if (builtIn is null && bitmap is null) continue;
                // The bitmap cannot be null here, because the line above skips any non-built-in
                // prop without a bitmap.
                var aspect = builtIn?.Aspect ?? (float)bitmap!.Width / bitmap.Height;
                var w = (float)(placed.Width * width);
                // The width is a fraction of the canvas width and the height follows the prop's
                // own aspect, so the canvas shape never distorts it. For example, Width 0.25 on a
                // 1200-wide canvas gives w 300, and the crown at 1.5 gives h 200.
                var h = w / aspect;
                canvas.Save();
                // The canvas is moved to the prop's centre before rotating, so the prop turns
                // about its own middle and rect is centred on the origin.
                canvas.Translate((float)(placed.CenterX * width), (float)(placed.CenterY * height));
                canvas.RotateDegrees((float)placed.Rotation);
                var rect = new SKRect(-w / 2, -h / 2, w / 2, h / 2);
                if (builtIn is not null)
                {
                    Draw(canvas, builtIn, rect);
                }
                else
                {
                    using var image = SKImage.FromBitmap(bitmap);
                    using var paint = new SKPaint { IsAntialias = true };
                    canvas.DrawImage(image, rect, ImageTools.Sampling(bitmap!.Width, w), paint);
                }
                // This Restore undoes the translation and rotation, so the next prop starts from
                // the untouched canvas.
                canvas.Restore();
            }
        }
        finally
        {
            // Own images are disposed in finally, so they are released even if drawing throws.
            foreach (var bitmap in own.Values) bitmap?.Dispose();
        }
    }

    /// <summary>Zeichnet in ein Feld von 100 Einheiten Höhe und 100 × Seitenverhältnis Breite.</summary>
    private static void Draw(SKCanvas canvas, PropDefinition prop, SKRect rect)
    {
        canvas.Save();
        canvas.Translate(rect.Left, rect.Top);
        // A single uniform scale by height/100 fits the horizontal extent only because both
        // callers build rect with the prop's own aspect.
        canvas.Scale(rect.Height / 100f);
        using var fill = new SKPaint { IsAntialias = true };
        // Round caps soften the ends of the bridge and temple lines.
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
        switch (prop.Id)
        {
            case "sonnenbrille":
                stroke.Color = Black;
                stroke.StrokeWidth = 7;
                canvas.DrawLine(122, 38, 158, 38, stroke);
                canvas.DrawLine(8, 30, 30, 32, stroke);
                canvas.DrawLine(272, 30, 250, 32, stroke);
                fill.Color = Black;
                canvas.DrawRoundRect(new SKRect(22, 22, 128, 86), 26, 30, fill);
                canvas.DrawRoundRect(new SKRect(152, 22, 258, 86), 26, 30, fill);
                // A translucent white oval (alpha 90) on each lens gives a highlight.
                fill.Color = new SKColor(255, 255, 255, 90);
                canvas.DrawOval(new SKRect(40, 32, 72, 46), fill);
                canvas.DrawOval(new SKRect(170, 32, 202, 46), fill);
                break;
            case "herzbrille":
                stroke.Color = Pink;
                stroke.StrokeWidth = 7;
                canvas.DrawLine(124, 40, 156, 40, stroke);
                canvas.DrawLine(8, 30, 30, 34, stroke);
                canvas.DrawLine(272, 30, 250, 34, stroke);
                fill.Color = Pink;
                // The heart path is built once and drawn twice, the second time shifted 130 units
                // right, which puts the lens centres at x 75 and 205.
                using (var heart = Heart(75, 14, 112, 80))
                {
                    canvas.DrawPath(heart, fill);
                    canvas.Save();
                    canvas.Translate(130, 0);
                    canvas.DrawPath(heart, fill);
                    canvas.Restore();
                }
                break;
            case "schnurrbart":
                fill.Color = Black;
                DrawPath(canvas, "M150 30 C185 5 235 20 250 55 C262 80 295 70 296 48 C300 95 230 100 195 78 " +
                    "C175 66 160 66 150 74 C140 66 125 66 105 78 C70 100 0 95 4 48 C5 70 38 80 50 55 C65 20 115 5 150 30 Z", fill);
                break;
            case "kussmund":
                fill.Color = Red;
                DrawPath(canvas, "M4 50 C30 20 55 5 72 12 C80 15 85 22 85 22 C85 22 90 15 98 12 C115 5 140 20 166 50 " +
                    "C130 95 40 95 4 50 Z", fill);
                stroke.Color = new SKColor(0x7A, 0x0E, 0x1E);
                stroke.StrokeWidth = 4;
                DrawPath(canvas, "M14 50 C50 58 120 58 156 50", stroke);
                break;
            case "krone":
                // The gradient runs over the 100-unit box in local coordinates. It is cleared
                // afterwards so the jewels are drawn in solid colours.
                fill.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, 100), [Gold, DeepGold], SKShaderTileMode.Clamp);
                DrawPath(canvas, "M10 92 L4 20 L40 52 L75 6 L110 52 L146 20 L140 92 Z", fill);
                fill.Shader = null;
                fill.Color = Red;
                canvas.DrawCircle(75, 72, 9, fill);
                fill.Color = SKColor.Parse("#2E86DE");
                canvas.DrawCircle(38, 76, 7, fill);
                canvas.DrawCircle(112, 76, 7, fill);
                break;
            case "partyhut":
                fill.Color = SKColor.Parse("#7B4DFF");
                using (var path = SKPath.ParseSvgPathData("M37.5 10 L72 96 L3 96 Z"))
                {
                    canvas.DrawPath(path, fill);
                    canvas.Save();
                    // Clipping to the triangle keeps the diagonal gold stripes inside the hat. The
                    // stripes start at y 30, 52, 74 and 96, and Restore lifts the clip before the
                    // pompom is drawn.
                    canvas.ClipPath(path, antialias: true);
                    stroke.Color = Gold;
                    stroke.StrokeWidth = 8;
                    for (var y = 30; y < 100; y += 22) canvas.DrawLine(0, y + 14, 75, y - 6, stroke);
                    canvas.Restore();
                }
                fill.Color = Pink;
                canvas.DrawCircle(37.5f, 10, 9, fill);
                break;
            case "fliege":
                fill.Color = Red;
                DrawPath(canvas, "M100 50 C70 20 30 5 8 12 C0 40 0 60 8 88 C30 95 70 80 100 50 " +
                    "C130 20 170 5 192 12 C200 40 200 60 192 88 C170 95 130 80 100 50 Z", fill);
                fill.Color = new SKColor(0x9E, 0x12, 0x26);
                canvas.DrawRoundRect(new SKRect(84, 30, 116, 70), 8, 8, fill);
                break;
            case "sprechblase":
                fill.Color = SKColors.White;
                stroke.Color = Black;
                stroke.StrokeWidth = 5;
                using (var path = new SKPath())
                {
                    path.AddRoundRect(new SKRect(4, 4, 136, 76), 30, 30);
                    path.MoveTo(40, 70);
                    path.LineTo(28, 97);
                    path.LineTo(66, 72);
                    path.Close();
                    // Simplify merges the tail and the rounded rectangle into one outline, so the
                    // stroke does not trace the seam between them. If it returns null, the
                    // unmerged path is drawn instead.
                    using var bubble = path.Simplify() ?? path;
                    canvas.DrawPath(bubble, fill);
                    canvas.DrawPath(bubble, stroke);
                }
                using (var font = new SKFont(LayoutRenderer.Typeface("modern", bold: true), 44))
                {
                    fill.Color = Black;
                    // x 70 is the horizontal middle of the bubble (4 to 136), and the text is
                    // centred there.
                    canvas.DrawText("Ja!", 70, 56, SKTextAlign.Center, font, fill);
                }
                break;
        }
        // Restoring here removes the translation and scale applied at the start of Draw.
        canvas.Restore();
    }

    /// <summary>Zeichnet einen Umriss in SVG-Pfadschreibweise (M, L, C, Z) mit dem Pinsel.</summary>
    private static void DrawPath(SKCanvas canvas, string data, SKPaint paint)
    {
        using var path = SKPath.ParseSvgPathData(data);
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Builds a heart from four cubic curves: from the notch at 28 % of the height, round the left
    /// lobe to the bottom point and back up the right side. For Heart(75, 14, 112, 80), the notch
    /// lies at (75, 36.4), the point at (75, 94), and the lobes reach x 21.24 and 128.76 at y 47.6.
    /// </summary>
    private static SKPath Heart(float centerX, float top, float width, float height)
    {
        var path = new SKPath();
        float left = centerX - width / 2, right = centerX + width / 2, bottom = top + height;
        path.MoveTo(centerX, top + height * 0.28f);
        path.CubicTo(centerX - width * 0.1f, top - height * 0.05f, left - width * 0.05f, top + height * 0.05f, left + width * 0.02f, top + height * 0.42f);
        path.CubicTo(left + width * 0.08f, top + height * 0.7f, centerX - width * 0.2f, bottom - height * 0.1f, centerX, bottom);
        path.CubicTo(centerX + width * 0.2f, bottom - height * 0.1f, right - width * 0.08f, top + height * 0.7f, right - width * 0.02f, top + height * 0.42f);
        path.CubicTo(right + width * 0.05f, top + height * 0.05f, centerX + width * 0.1f, top - height * 0.05f, centerX, top + height * 0.28f);
        path.Close();
        return path;
    }
}
