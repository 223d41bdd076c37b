using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fotobox.App.Media;

/// <summary>
/// Spielt Einzelbilder aus dem Speicher als Schleife ab – für die Vorschau eines GIFs oder Boomerangs,
/// bevor die Datei gebaut ist. Ein Boomerang läuft vor und wieder zurück. Die Bilder gehören dem Player.
/// </summary>
public sealed partial class FramePlayer : ObservableObject, IDisposable
{
    private readonly List<Bitmap> _frames;
    private readonly List<int> _order;
    private readonly DispatcherTimer _timer;
    private int _step;

    [ObservableProperty]
    public partial Bitmap? Current { get; private set; }

    public FramePlayer(List<Bitmap> frames, TimeSpan interval, bool boomerang)
    {
        _frames = frames;
        _order = Enumerable.Range(0, frames.Count).ToList();
        if (boomerang)
        {
            // Hin und zurück, ohne die Endbilder doppelt zu zeigen.
            _order.AddRange(Enumerable.Range(1, Math.Max(0, frames.Count - 2)).Reverse());
        }

        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += (_, _) => Next();
        Current = frames.Count > 0 ? frames[0] : null;
    }

    public void Start()
    {
        if (_frames.Count > 1)
        {
            _timer.Start();
        }
    }

    private void Next()
    {
        _step = (_step + 1) % _order.Count;
        Current = _frames[_order[_step]];
    }

    public void Dispose()
    {
        _timer.Stop();
        Current = null;
        foreach (var frame in _frames)
        {
            frame.Dispose();
        }

        _frames.Clear();
        _order.Clear();
    }
}
