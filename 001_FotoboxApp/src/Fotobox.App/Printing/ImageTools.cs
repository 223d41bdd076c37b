using Fotobox.App.Media;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Printing;

/// <summary>Bilddateien lesen und für den Druck aufbereiten. Die Vergrößerung läuft ebenfalls über SkiaSharp.</summary>
public static class ImageTools
{
    /// <summary>
    /// Decodes the file and turns it upright for the three pure EXIF rotations. Mirrored
    /// orientations fall into the 0 case and stay as stored. Throws when the file can't be read or
    /// decoded. A minLongSide of 0 or less always decodes at full size.
    /// </summary>
    public static SKBitmap LoadUpright(string path, int minLongSide = 0)
    {
        using var codec = SKCodec.Create(path) ?? throw new InvalidOperationException($"Bild nicht lesbar: {path}");
        var info = codec.Info;

        // Reicht eine kleinere Größe, wird gleich verkleinert dekodiert (1/8, 1/4, 1/2),
        // aber nie unter die gewünschte lange Seite.
        if (minLongSide > 0)
        {
            var longSide = Math.Max(info.Width, info.Height);
            float[] factors = [0.125f, 0.25f, 0.5f];
            foreach (var factor in factors)
            {
                // The factors run from smallest to largest, so the first one that still reaches
                // minLongSide gives the cheapest decode. Example: long side 6000, minimum 1800:
                // 750 and 1500 are too small, so 0.5 gives 3000. If no factor reaches the minimum,
                // the image stays at full size.
                if (longSide * factor < minLongSide) continue;
                // The codec reports the size it can actually produce for this factor, and the
                // decode uses that size.
                info = info.WithSize(codec.GetScaledDimensions(factor));
                break;
            }
        }

        var bitmap = SKBitmap.Decode(codec, info) ?? throw new InvalidOperationException($"Bild nicht lesbar: {path}");

        var angle = codec.EncodedOrigin switch
        {
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        if (angle == 0) return bitmap;

        // The unrotated decode is disposed once it has been copied. The rotated bitmap belongs to
        // the caller.
        using (bitmap)
        {
            // 90 and 270 swap width and height. Example: 4000×3000 at 90 gives 3000×4000.
            var swap = angle != 180;
            var dst = new SKBitmap(swap ? bitmap.Height : bitmap.Width, swap ? bitmap.Width : bitmap.Height, false);
            using var canvas = new SKCanvas(dst);
            // The bitmap is rotated about its centre: the origin moves to the target's middle, the
            // canvas turns, then it steps back half the source size so both centres meet.
            canvas.Translate(dst.Width / 2f, dst.Height / 2f);
            canvas.RotateDegrees(angle);
            canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
            canvas.DrawBitmap(bitmap, 0, 0);
            return dst;
        }
    }

    /// <summary>
    /// Sampling passend zur Größenänderung: bei gleicher Größe pixelgenau, bei starker
    /// Verkleinerung mit Mipmaps, sonst kubisch nach Mitchell.
    /// </summary>
    public static SKSamplingOptions Sampling(float sourceWidth, float targetWidth)
    {
        // Sizes within half a pixel count as 1:1. Nearest sampling then copies pixels without
        // softening them.
        if (Math.Abs(sourceWidth - targetWidth) < 0.5f)
            return new SKSamplingOptions(SKFilterMode.Nearest);
        // A shrink of more than twice uses mipmaps. Example: 4000 to 1800 (2.2×) uses mipmaps;
        // 3000 to 1800 uses Mitchell.
        return sourceWidth > targetWidth * 2f
            ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
            : new SKSamplingOptions(SKCubicResampler.Mitchell);
    }

    /// <summary>
    /// Das Bild passend zur Bildschirmvorschau: drehrichtig angelegt, in den beschnittenen Ausschnitt
    /// gezogen und auf die Anzeigegröße verkleinert. Die Mediathek dekodiert so kleine Bilder, statt
    /// jedes Foto einige Dutzend Megabyte groß im Bildspeicher zu halten.
    /// </summary>
    public static byte[] LoadForDisplay(string path, int maxSide = 1800, SKRect? crop = null)
    {
        // crop is given in 0..1 fractions of the upright image. Null means the whole image.
        var visible = crop ?? new SKRect(0, 0, 1, 1);
        // The crop fraction is floored at 0.05, so a tiny or empty crop can't ask for a huge
        // decode. Example: crop 0.5 wide, maxSide 1800: at least 3600 px long side, so the crop
        // alone still has 1800 px.
        var largest = Math.Max(0.05f, Math.Max(visible.Width, visible.Height));
        using var source = LoadUpright(path, (int)Math.Ceiling(maxSide / largest));
        source.SetImmutable();

        var cropped = new SKRect(visible.Left * source.Width, visible.Top * source.Height,
            visible.Right * source.Width, visible.Bottom * source.Height);
        // zoom is capped at 1, so a small crop is never scaled up. Width and height are at least 1
        // px.
        var zoom = Math.Min(1f, maxSide / Math.Max(cropped.Width, cropped.Height));
        var width = Math.Max(1, (int)(cropped.Width * zoom));
        var height = Math.Max(1, (int)(cropped.Height * zoom));

        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        using var image = SKImage.FromBitmap(source);
        surface.Canvas.DrawImage(image, cropped, new SKRect(0, 0, width, height),
            Sampling(cropped.Width, width), null);
        using var snapshot = surface.Snapshot();
        using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }

    // Schärfen ist der letzte Schritt, nach dem Vergrößern.

    /// <summary>
    /// Das fertige Druckbild: formatfüllend skaliert, mittig beschnitten und als JPEG geschrieben.
    /// Geschärft wird erst das auf das Zielformat skalierte Bild.
    /// </summary>
    public static void ComposePrint(string photoPath, PrintFormat format, string targetPath, int sharpening = 0)
    {
        // The photo is decoded at no less than the format's long side, so it never has to be
        // enlarged from a reduced decode.
        using var image = LoadUpright(photoPath, format.LongPixels);
        image.SetImmutable();

        // A square photo counts as landscape. A portrait photo gives a canvas ShortPixels wide and
        // LongPixels high.
        var landscape = image.Width >= image.Height;
        var longSide = landscape ? format.LongPixels : format.ShortPixels;
        var shortSide = landscape ? format.ShortPixels : format.LongPixels;

        using var surface = SKSurface.Create(new SKImageInfo(longSide, shortSide));
        var canvas = surface.Canvas;

        // Formatfüllend skaliert und mittig beschnitten.
        var zoom = Math.Max(longSide / (float)image.Width, shortSide / (float)image.Height);
        // Max of both ratios makes the photo cover the whole canvas, and the overflow is cut
        // equally on both sides. Example: 3000×2000 onto 1800×1240: zoom 0.62 gives 1860×1240, so
        // 30 px are cut left and right.
        var width = image.Width * zoom;
        var height = image.Height * zoom;
        var target = new SKRect((longSide - width) / 2, (shortSide - height) / 2,
            (longSide + width) / 2, (shortSide + height) / 2);

        using var source = SKImage.FromBitmap(image);
        canvas.DrawImage(source, target, Sampling(image.Width, width));

        // Sharpening is judged from the photo's stored size, not the reduced decode, together with
        // the print's long side.
        if (sharpening > 0 &&
            Sharpening.AfterResize(OriginalLongSide(photoPath, image), Math.Max(longSide, shortSide)))
        {
            // The sharpener works on the already scaled print. If it returns null, the unsharpened
            // image stays on the surface.
            using var resized = surface.Snapshot();
            using var result = Sharpener.Sharpened(resized, sharpening);
            if (result is not null)
            {
                canvas.Clear();
                canvas.DrawBitmap(result, 0, 0);
            }
        }
        Save(surface, targetPath);
    }

    /// <summary>
    /// Wie viel das Foto eigentlich hergab: die Abmessungen im Kopf der Datei, ungedreht.
    /// Das verkleinerte Dekodieren kennt nur den geschrumpften Bildstand.
    /// </summary>
    private static int OriginalLongSide(string path, SKBitmap loaded)
    {
        // Reads only the file header again. If that fails, the loaded bitmap's size stands in. The
        // long side does not depend on rotation.
        using var codec = SKCodec.Create(path);
        return codec is null ? Math.Max(loaded.Width, loaded.Height) : Math.Max(codec.Info.Width, codec.Info.Height);
    }

    /// <summary>
    /// Testseite mit Linien 1, 2 und 3 mm vom Rand und einem Kreuz in der Mitte. Sie zeigt,
    /// ob Seite und Maßstab des Druckers stimmen.
    /// </summary>
    public static void ComposeTestPage(PrintFormat format, string printerName, string targetPath)
    {
        var width = format.LongPixels;
        var height = format.ShortPixels;
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        // 1 mm in Pixel bei 300 dpi.
        const float mm = 11.811024f;

        using var line = new SKPaint { Color = SKColors.Black, IsStroke = true, StrokeWidth = 4 };
        using var mark = new SKFont(SKTypeface.Default, 26, 1, 0);
        SKColor[] colours = [SKColors.Red, new SKColor(32, 128, 32), SKColors.Blue];
        for (var step = 1; step <= 3; step++)
        {
            using var paint = new SKPaint { Color = colours[step - 1], IsStroke = true, StrokeWidth = 3 };
            // Insets 1, 2 and 3 mm are about 11.8, 23.6 and 35.4 px.
            var inset = step * mm;
            canvas.DrawRect(inset, inset, width - 2 * inset, height - 2 * inset, paint);
            using var paintMark = new SKPaint { Color = colours[step - 1], IsAntialias = true };
            // Each label moves 100 px further right, so the three labels don't sit on top of each
            // other.
            canvas.DrawText($"{step} mm", width / 2f - 200 + step * 100, inset + 30, SKTextAlign.Center, mark, paintMark);
        }
        canvas.DrawLine(width / 2f - 40, height / 2f, width / 2f + 40, height / 2f, line);
        canvas.DrawLine(width / 2f, height / 2f - 40, width / 2f, height / 2f + 40, line);

        using var title = new SKFont(SKTypeface.Default, 54, 1, 0);
        using var body = new SKFont(SKTypeface.Default, 34, 1, 0);
        using var text = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.DrawText("Fotobox – Testdruck", width / 2f, height * 0.30f, SKTextAlign.Center, title, text);
        canvas.DrawText($"{format.Label} · {width} × {height} Pixel bei {PrintFormat.Dpi} dpi", width / 2f, height * 0.40f, SKTextAlign.Center, body, text);
        canvas.DrawText(printerName, width / 2f, height * 0.47f, SKTextAlign.Center, body, text);
        canvas.DrawText("Linien: rot 1 mm, grün 2 mm, blau 3 mm vom Bildrand.", width / 2f, height * 0.62f, SKTextAlign.Center, body, text);
        canvas.DrawText("Rund 1,8 mm je Seite liegen absichtlich hinter dem Papierrand.", width / 2f, height * 0.68f, SKTextAlign.Center, body, text);
        canvas.DrawText(DateTime.Now.ToString("dd.MM.yyyy HH:mm"), width / 2f, height * 0.80f, SKTextAlign.Center, body, text);

        Save(surface, targetPath);
    }

    private static void Save(SKSurface surface, string path)
    {
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
        // GetFullPath gives a bare file name a folder, so GetDirectoryName never returns empty
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        SaveRetry.WriteAtomic("Bild speichern (Druckbild)", path, data.ToArray());
    }
}
