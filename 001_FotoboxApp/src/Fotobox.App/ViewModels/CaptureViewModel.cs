/*
 * Builds start-screen options that render their preview bytes on a background thread as soon as
 * they are constructed, plus a fixed choice that pairs an id and label with a ready bitmap.
 * Callers can await PreviewLoaded, which never faults because render errors are caught and logged;
 * disposing an option frees its preview.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Views;
using Fotobox.Core;
using SkiaSharp;

namespace Fotobox.App.ViewModels;

public sealed partial class StartOption : ObservableObject, IDisposable
{
    bool _disposed;

    public StartOption(string id, CaptureMode mode, string label,
        Func<byte[]> renderPreview, string hint = "")
    {
        Id = id;
        Mode = mode;
        Label = label;
        Hint = hint;
        PreviewLoaded = LoadPreviewAsync(renderPreview);
    }

    public string Id { get; }
    public CaptureMode Mode { get; }
    public string Label { get; }
    public string Hint { get; }
    public bool HasHint => Hint.Length > 0;

    [ObservableProperty]
    public partial Bitmap? Preview { get; private set; }

    public Task PreviewLoaded { get; }

    async Task LoadPreviewAsync(Func<byte[]> render)
    {
        try
        {
            var bytes = await Task.Run(render);
            // Checking _disposed after the await keeps a late render from creating a bitmap that
            // nothing would ever free.
            if (!_disposed) Preview = new Bitmap(new System.IO.MemoryStream(bytes));
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Clearing the property before disposing lets bindings release the bitmap first.
        var p = Preview;
        Preview = null;
        p?.Dispose();
    }
}

public sealed class ImageChoice(string id, string label, Bitmap image)
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public Bitmap Image { get; } = image;
}
