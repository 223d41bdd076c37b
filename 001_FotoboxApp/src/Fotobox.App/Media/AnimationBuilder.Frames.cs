using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

public static partial class AnimationBuilder
{
    /// <summary>Ein Bild für den GIF-Schreiber: höchstens <see cref="MaxSide"/> Bildpunkte lang, mit
    /// <paramref name="size"/> formatfüllend auf die Größe des ersten Bildes gebracht. Das erste Bild steht doppelt so lange.</summary>
    private static GifFrame ToFrame(SKBitmap bitmap, int delayMs, bool first, (int Width, int Height)? size)
    {
        var scale = Math.Min(1f, (float)MaxSide / Math.Max(bitmap.Width, bitmap.Height));
        var (width, height) = size ?? (Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
        using var frame = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(frame))
        using (var image = SKImage.FromBitmap(bitmap))
        {
            var (x, y, w, h) = PrintFormats.CoverCrop(bitmap.Width, bitmap.Height, width, height);
            canvas.Clear(SKColors.Black);
            canvas.DrawImage(image, new SKRect(x, y, x + w, y + h), new SKRect(0, 0, width, height), ImageTools.Sampling(w, width));
        }
        var pixels = new byte[width * height * 4];
        frame.GetPixelSpan().CopyTo(pixels);
        return new GifFrame(width, height, pixels, first ? delayMs * 2 : delayMs);
    }
}
