using Avalonia.Media.Imaging;
using Fotobox.Core;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>Wo das Firmenlogo des Vermieters erscheinen kann; jede Stelle hat ihren Schalter.</summary>
public enum CompanyLogoPlace
{
    Start,
    GuestPage,
    Slideshow,
    SharePage,
}

/// <summary>Das Firmenlogo als Datei: wo es liegt, ob es an einer Stelle gezeigt wird, ob es dunkel ist.</summary>
public static class CompanyLogo
{
    /// <summary>Der Pfad des Logos im Ordner der Gestaltung; null ohne Logo oder wenn die Datei fehlt.</summary>
    public static string? PathOf(AppSettings settings, string assetsFolder)
    {
        var file = settings.CompanyLogo;
        if (string.IsNullOrWhiteSpace(file) || Path.GetFileName(file) != file)
        {
            return null;
        }

        var path = Path.Combine(assetsFolder, file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Der Pfad des Logos, wenn es an dieser Stelle gezeigt werden soll; sonst null.</summary>
    public static string? PathFor(AppSettings settings, string assetsFolder, CompanyLogoPlace place)
    {
        var shown = place switch
        {
            CompanyLogoPlace.Start => settings.CompanyLogoOnStart,
            CompanyLogoPlace.GuestPage => settings.CompanyLogoOnGuestPage,
            CompanyLogoPlace.Slideshow => settings.CompanyLogoInSlideshow,
            _ => settings.CompanyLogoOnSharePage,
        };
        return shown ? PathOf(settings, assetsFolder) : null;
    }

    /// <summary>Ob das Logo überwiegend dunkel ist und auf dunklem Grund ein helles Feld braucht.</summary>
    public static bool IsDark(string path)
    {
        using var original = SKBitmap.Decode(path);
        if (original is null)
        {
            return false;
        }

        // Für das Urteil reicht eine kleine Fassung.
        var scale = Math.Min(1, 64d / Math.Max(original.Width, original.Height));
        var info = new SKImageInfo(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale)),
            SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var small = original.Resize(info, new SKSamplingOptions(SKFilterMode.Linear));
        double light = 0, weight = 0;
        foreach (var pixel in (small ?? original).Pixels)
        {
            var alpha = pixel.Alpha / 255d;
            light += alpha * (0.2126 * pixel.Red + 0.7152 * pixel.Green + 0.0722 * pixel.Blue) / 255;
            weight += alpha;
        }

        return weight > 0 && light / weight < 0.35;
    }
}

/// <summary>Das geladene Firmenlogo für eine Ansicht.</summary>
public sealed class CompanyLogoImage : IDisposable
{
    private CompanyLogoImage(Bitmap image, bool dark)
    {
        Image = image;
        OnPlate = dark;
    }

    public Bitmap Image { get; }

    /// <summary>Ein dunkles Logo steht auf einem hellen Feld.</summary>
    public bool OnPlate { get; }

    /// <summary>Das Logo für diese Stelle, in der gewünschten Höhe; null, wenn dort keines gezeigt wird.</summary>
    public static CompanyLogoImage? For(AppSettings settings, string assetsFolder, CompanyLogoPlace place, int height) =>
        FromPath(CompanyLogo.PathFor(settings, assetsFolder, place), height);

    /// <summary>Lädt das Logo aus einer Datei; null ohne Pfad oder wenn es sich nicht lesen lässt.</summary>
    public static CompanyLogoImage? FromPath(string? path, int height)
    {
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return new CompanyLogoImage(Bitmap.DecodeToHeight(stream, height), CompanyLogo.IsDark(path));
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return null;
        }
    }

    public void Dispose() => Image.Dispose();
}
