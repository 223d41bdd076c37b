using Fotobox.App.Media;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Sharing;

public sealed partial class ShareService
{
    /// <summary>
    /// Die Kopie eines Fotos fürs Netz im Unterordner <see cref="WebFolderName"/> neben dem Foto: höchstens
    /// <see cref="WebMaxSide"/> Pixel lang, als JPEG. Sie entsteht nur, wenn sie fehlt oder älter als das Foto ist.
    /// GIF und Video gehen unverändert ins Netz.
    /// </summary>
    /// <returns>Der Pfad der Kopie.</returns>
    public static string WebVersion(string path, int sharpening)
    {
        if (Path.GetExtension(path).ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png")) return path;
        var target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, WebFolderName,
            Path.GetFileNameWithoutExtension(path) + ".jpg");
        if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(path)) return target;

        int originalLongSide;
        using (var codec = SKCodec.Create(path) ?? throw new InvalidOperationException($"Bild nicht lesbar: {path}"))
        {
            originalLongSide = Math.Max(codec.Info.Width, codec.Info.Height);
        }
        using var photo = ImageTools.LoadUpright(path, WebMaxSide);
        var zoom = Math.Min(1f, WebMaxSide / (float)Math.Max(photo.Width, photo.Height));
        var width = Math.Max(1, (int)Math.Round(photo.Width * zoom));
        var height = Math.Max(1, (int)Math.Round(photo.Height * zoom));

        using var web = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(web))
        using (var image = SKImage.FromBitmap(photo))
        {
            canvas.DrawImage(image, new SKRect(0, 0, width, height), ImageTools.Sampling(photo.Width, width));
        }
        // Geschärft wird wie beim Druck erst das verkleinerte Bild.
        if (Sharpening.AfterResize(originalLongSide, Math.Max(width, height))) Sharpener.Apply(web, sharpening);

        using var data = web.Encode(SKEncodedImageFormat.Jpeg, WebQuality);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        SaveRetry.WriteAtomic("Bild speichern (Kopie fürs Teilen)", target, data.ToArray());
        return target;
    }
}
