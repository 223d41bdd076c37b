using System.IO;
using SkiaSharp;

namespace Fotobox.App.Printing;

public static partial class LayoutRenderer
{
    /// <summary>Bild aus dem Layout-Ordner (Hintergrund, Logo, Folie, Grafik), aufrecht und mindestens
    /// <paramref name="side"/> lang. <c>null</c> ohne Datei. Der Cache besitzt die Bilder: nicht freigeben.</summary>
    private static SKImage? LoadAsset(string? folder, string? file, int side)
    {
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file)) return null;
        var path = Path.Combine(folder, file);
        if (!File.Exists(path)) return null;
        var key = (path, File.GetLastWriteTimeUtc(path), side);
        lock (AssetCache)
        {
            if (AssetCache.TryGetValue(key, out var known)) return known;
        }
        using var bitmap = ImageTools.LoadUpright(path, side);
        bitmap.SetImmutable();
        var image = SKImage.FromBitmap(bitmap);
        lock (AssetCache)
        {
            // Einfacher Cache wie bei den Vorschaufotos: bei 16 Einträgen komplett leeren
            if (AssetCache.Count >= 16) AssetCache.Clear();
            return AssetCache[key] = image;
        }
    }
}
