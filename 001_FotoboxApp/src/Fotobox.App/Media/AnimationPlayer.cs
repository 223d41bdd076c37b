/*
 * Decodes every frame of an animated file into Avalonia bitmaps up front, then cycles them on a
 * DispatcherTimer and publishes the visible one through the observable Current property. Each
 * frame keeps its own duration, and the timer interval is reset before every frame is shown.
 * Dispose stops the timer and releases all frame bitmaps.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace Fotobox.App.Media;

public sealed partial class AnimationPlayer : ObservableObject, IDisposable
{
    private readonly List<(Bitmap Image, TimeSpan Duration)> _frames = [];
    private DispatcherTimer? _timer;
    private int _index;

    [ObservableProperty]
    public partial Bitmap? Current { get; private set; }

    public AnimationPlayer(string gifPath)
    {
        using var codec = SKCodec.Create(gifPath) ?? throw new InvalidDataException("Animation nicht lesbar: " + gifPath);
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var frame = new SKBitmap(info);

        // A file with no frame count, such as a still image, still yields one frame, so _frames[0]
        // below always exists.
        for (var index = 0; index < Math.Max(1, codec.FrameCount); index++)
        {
            codec.GetPixels(info, frame.GetPixels(), new SKCodecOptions(index));
            using var image = SKImage.FromBitmap(frame);
            // Each frame is round-tripped through PNG because Avalonia's Bitmap is built here from
            // an encoded stream, not from raw pixels.
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // Durations below 20 ms are raised to 20. A still image shows for 1000 ms.
            var delay = codec.FrameCount > 0 ? Math.Max(20, codec.FrameInfo[index].Duration) : 1000;
            _frames.Add((new Bitmap(new MemoryStream(data.ToArray())), TimeSpan.FromMilliseconds(delay)));
        }

        Current = _frames[0].Image;
    }

    public int FrameCount => _frames.Count;

    public void Start()
    {
        // A single frame needs no timer. It stays as Current.
        if (_frames.Count < 2)
        {
            return;
        }

        if (_timer is null)
        {
            _timer = new DispatcherTimer();
            _timer.Tick += (_, _) => Next();
        }

        // The interval is set from the current frame before starting, so the first tick honours
        // that frame's own delay.
        _timer.Interval = _frames[_index].Duration;
        _timer.Start();
    }

    private void Next()
    {
        if (_frames.Count == 0 || _timer is null)
        {
            return;
        }

        // With 6 frames, index 5 wraps to 0.
        _index = (_index + 1) % _frames.Count;
        Current = _frames[_index].Image;
        _timer.Interval = _frames[_index].Duration;
    }

    public void Dispose()
    {
        _timer?.Stop();
        foreach (var frame in _frames)
        {
            frame.Image.Dispose();
        }

        _frames.Clear();
    }
}
