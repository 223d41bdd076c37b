using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// One result in the gallery, with its thumbnail once it is loaded.
/// </summary>
public sealed partial class GalleryItem : ObservableObject, IDisposable
{
    private bool _disposed;
    public GalleryItem(ResultEntry entry) => Entry = entry;
    public ResultEntry Entry { get; }
    public bool IsAnimation => Entry.Kind != ResultKind.Photo;
    /// <summary>The word on the thumbnail corner: GIF or BOOMERANG.</summary>
    public string Badge => Entry.Kind == ResultKind.Boomerang ? "BOOMERANG" : "GIF";
    public string Time => Entry.Created.ToString("HH:mm", CultureInfo.InvariantCulture) + " Uhr";
    [ObservableProperty] public partial Bitmap? Thumbnail { get; private set; }
    internal void SetThumbnail(Bitmap image)
    {
        // A thumbnail that finishes loading after Dispose is freed at once rather than stored.
        if (_disposed) { image.Dispose(); return; }
        Thumbnail = image;
    }
    public void Dispose()
    {
        // The flag is set first, so a SetThumbnail arriving later disposes its bitmap. Thumbnail
        // is cleared before the bitmap is freed, so bindings drop it first.
        _disposed = true;
        var held = Thumbnail;
        Thumbnail = null;
        held?.Dispose();
    }
}
