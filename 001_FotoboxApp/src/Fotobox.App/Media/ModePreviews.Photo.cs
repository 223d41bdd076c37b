/*
 * Paints a stylised sample photo into any rectangle: a three-colour sky gradient, a sun disc, a
 * hill and two head-and-shoulder silhouettes. Every position and size is a fraction of the
 * rectangle, so the picture scales with it.
 */
using SkiaSharp;

namespace Fotobox.App.Media;

public static partial class ModePreviews
{
    /// <summary>Ein gezeichnetes Beispielfoto: Abendhimmel, Sonne, Hügel und zwei Köpfe im Bild.</summary>
    private static void DrawPhoto(SKCanvas canvas, SKRect rect)
    {
        // The clip keeps the hill and the bodies inside rect, and the closing Restore removes it
        // again, so the caller's canvas state stays as it was.
        canvas.Save();
        canvas.ClipRect(rect);
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, rect.Top), new SKPoint(0, rect.Bottom),
            [SKColor.Parse("#F4B183"), SKColor.Parse("#F7D9B5"), Paper], SKShaderTileMode.Clamp);
        canvas.DrawRect(rect, paint);
        // The one paint serves every shape, so the gradient shader must be cleared or it would
        // still override the solid colours that follow.
        paint.Shader = null;
        paint.Color = Gold;
        canvas.DrawCircle(rect.Left + rect.Width * 0.72f, rect.Top + rect.Height * 0.38f, rect.Height * 0.16f, paint);
        using (var hill = new SKPath())
        {
            hill.MoveTo(rect.Left, rect.Top + rect.Height * 0.72f);
            hill.QuadTo(rect.MidX, rect.Top + rect.Height * 0.5f, rect.Right, rect.Top + rect.Height * 0.7f);
            hill.LineTo(rect.Right, rect.Bottom);
            hill.LineTo(rect.Left, rect.Bottom);
            hill.Close();
            paint.Color = DeepGold;
            canvas.DrawPath(hill, paint);
        }
        paint.Color = Ink;
        foreach (var (x, size) in new[] { (0.36f, 0.17f), (0.56f, 0.15f) })
        {
            var cx = rect.Left + rect.Width * x;
            var head = rect.Height * size;
            // For a rect 100 high, the first head has radius 17 and its centre sits 44.2 above the
            // bottom. The body starts 3.4 below the head, and its 34-unit height runs past the
            // bottom edge, where the clip cuts it off.
            canvas.DrawCircle(cx, rect.Bottom - head * 2.6f, head, paint);
            canvas.DrawRoundRect(SKRect.Create(cx - head * 1.4f, rect.Bottom - head * 1.4f, head * 2.8f, head * 2f), head, head, paint);
        }
        canvas.Restore();
    }
}
