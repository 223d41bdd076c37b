using Fotobox.Core;
using Fotobox.Core.Layouts;
using SkiaSharp;

namespace Fotobox.App.Printing;

/// <summary>
/// Cuts the first strip area out of a composed strip sheet and saves it as its own JPEG
/// next to the sheet.
/// </summary>
public static class StripExport
{
    /// <summary>Path of the single strip next to its sheet.</summary>
    public static string StripPath(string sheetPath) =>
        Path.Combine(Path.GetDirectoryName(sheetPath)!, Path.GetFileNameWithoutExtension(sheetPath) + "_Streifen.jpg");

    /// <returns>Final path; the sheet stays unchanged.</returns>
    public static string Save(string sheetPath, LayoutTemplate layout, PrintFormat format)
    {
        // Only the first area is cut out. Areas are fractions of the sheet, so on an 1800 px wide
        // sheet a Left of 0.5 becomes x = 900.
        var rel = LayoutRenderer.RelativeAreas(layout, format)[0];
        using var sheet = ImageTools.LoadUpright(sheetPath);
        sheet.SetImmutable();
        var rect = new SKRect(rel.Left * sheet.Width, rel.Top * sheet.Height,
            rel.Right * sheet.Width, rel.Bottom * sheet.Height);
        // At least 1 px on each side, so an area that rounds to zero still yields a valid surface
        // instead of a failed Create.
        var outW = Math.Max(1, (int)Math.Round(rect.Width));
        var outH = Math.Max(1, (int)Math.Round(rect.Height));
        using var surface = SKSurface.Create(new SKImageInfo(outW, outH));
        using var image = SKImage.FromBitmap(sheet);
        // Sampling suited to the scale factor from the strip area to the output size.
        surface.Canvas.DrawImage(image, rect, new SKRect(0, 0, outW, outH),
            ImageTools.Sampling(rect.Width, outW));
        using var snapshot = surface.Snapshot();
        // Quality 95 on a 0–100 scale.
        using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 95);

        // Atomic write: a file written by a worker thread must never
        // appear truncated.
        var target = StripPath(sheetPath);
        SaveRetry.WriteAtomic("Einzelnen Fotostreifen speichern", target, data.ToArray());
        return target;
    }
}
