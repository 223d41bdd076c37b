using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// One photo in the slideshow rahmen, with a flag for the guest-facing list.
/// </summary>
public sealed partial class SlideshowResultItem : ObservableObject, IDisposable
{
    private bool _disposed;

    public SlideshowResultItem(ResultEntry entry)
    {
        Entry = entry;
        // The backing field is set directly, so constructing the item raises no change
        // notification.
        _hidden = entry.Hidden;
    }

    public ResultEntry Entry { get; }
    public string Time => Entry.Created.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " Uhr";

    /// <summary>"GIF" or "BOOMERANG", null for a plain photo.</summary>
    public string? Badge => Entry.Kind switch
    {
        ResultKind.Gif => "GIF",
        ResultKind.Boomerang => "BOOMERANG",
        _ => null,
    };
    public bool HasBadge => Badge is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleText), nameof(TileOpacity))]
    private bool _hidden;
    public string ToggleText => Hidden ? "Einblenden" : "Ausblenden";
    /// <summary>
    /// Hidden tiles stay visible but faded to 35 % so they can still be shown again.
    /// </summary>
    public double TileOpacity => Hidden ? 0.35 : 1;

    /// <summary>The downsized preview image, disposed with this item.</summary>
    [ObservableProperty]
    public partial Bitmap? Thumbnail { get; private set; }

    /// <summary>
    /// Hands a loaded thumbnail over. If the tile went before the decoder finished, the
    /// image is thrown away on the spot instead of waiting for a Dispose that will never
    /// come again — a reopened rahmen builds new tiles, this object is gone.
    /// </summary>
    internal void SetThumbnail(Bitmap image)
    {
        if (_disposed)
        {
            image.Dispose();
            return;
        }
        Thumbnail = image;
    }

    public void Dispose()
    {
        // Set first, so a thumbnail handed over after this point is disposed in SetThumbnail
        // instead of being kept.
        _disposed = true;
        var old = Thumbnail;
        // The property is cleared before the old bitmap is disposed, so a bound view lets go of it
        // first.
        Thumbnail = null;
        old?.Dispose();
    }
}
