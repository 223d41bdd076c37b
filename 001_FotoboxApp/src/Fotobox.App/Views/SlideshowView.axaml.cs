using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// Die Diashow: Das neue Bild blendet über dem alten ein und zoomt dabei langsam heran, wie die Diashow im Browser.
/// </summary>
public partial class SlideshowView : UserControl
{
    private SlideshowViewModel? _viewModel;
    private CancellationTokenSource? _fade;

    public SlideshowView()
    {
        InitializeComponent();
        FrontLayer.RenderTransform = new ScaleTransform();
        DataContextChanged += (_, _) => Follow(DataContext as SlideshowViewModel);
        DetachedFromVisualTree += (_, _) => Follow(null);
        AttachedToVisualTree += (_, _) => Follow(DataContext as SlideshowViewModel);
    }

    private void Follow(SlideshowViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnChanged;
        }

        _viewModel = viewModel;
        if (viewModel is not null)
        {
            viewModel.PropertyChanged += OnChanged;
        }

        BackLayer.DataContext = null;
        FrontLayer.DataContext = viewModel?.Current;
        FrontLayer.Opacity = 1;
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SlideshowViewModel.Current) && _viewModel is { } viewModel)
        {
            ShowSlide(viewModel);
        }
    }

    private void ShowSlide(SlideshowViewModel viewModel)
    {
        _fade?.Cancel();
        var fade = new CancellationTokenSource();
        _fade = fade;
        BackLayer.DataContext = viewModel.Previous;
        FrontLayer.DataContext = viewModel.Current;
        if (viewModel.Current is null)
        {
            return;
        }

        var fadeTime = SlideshowViewModel.FadeTime;
        _ = Animate(FrontLayer, fadeTime, OpacityProperty, 0, 1, fade.Token);
        _ = Animate(BackLayer, fadeTime, OpacityProperty, 1, 0, fade.Token);
        _ = Animate(FrontLayer, viewModel.SlideTime + fadeTime + fadeTime, ScaleTransform.ScaleXProperty, 1, 1.06, fade.Token);
        _ = Animate(FrontLayer, viewModel.SlideTime + fadeTime + fadeTime, ScaleTransform.ScaleYProperty, 1, 1.06, fade.Token);
    }

    private static async Task Animate(Animatable target, TimeSpan duration, AvaloniaProperty property, double from, double to,
        CancellationToken token)
    {
        var animation = new Animation
        {
            Duration = duration,
            Easing = new SineEaseInOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(property, from) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(property, to) } },
            },
        };
        try
        {
            await animation.RunAsync(target, token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
