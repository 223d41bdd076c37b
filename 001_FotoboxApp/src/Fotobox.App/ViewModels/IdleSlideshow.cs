using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Turns a live event into one you can leave running on an empty table: once the customer steps back and
/// nothing has happened for a while, the page goes full-screen with recent photos until someone
/// starts a session again.
/// </summary>
/// <remarks>
/// <para>
/// It watches its own <see cref="UserViewModel"/> rather than being told when to act. That hands it the same
/// definition of idle the on-screen timeouts use, so the two can never fall out of step. When the setting is off
/// at construction, nothing is watched at all.
/// </para>
/// </remarks>
public sealed partial class IdleSlideshow : ObservableObject, IDisposable
{
    /// <summary>
    /// The configured delay is clamped: 10 gives 30 s and 600 gives 300 s.
    /// </summary>
    private const int MinDelaySeconds = 30;
    private const int MaxDelaySeconds = 300;

    private readonly UserViewModel _user;
    private readonly AppServices _services;
    private readonly AppSettings _settings;

    /// <summary>Updated the instant the user acts, so the clock you are waiting on is never stale.</summary>
    private readonly Inactivity _idle = new(null);

    private readonly CancellationTokenSource _closed = new();

    /// <summary>
    /// Collapses the wait to a handful of milliseconds when a test asks for it; null in production.
    /// </summary>
    public static TimeSpan? DelayOverride { get; set; }

    private bool _disposed;

    /// <param name="services">The services the slideshow reads its photos from.</param>
    /// <param name="settings">
    /// The settings object to read the slideshow options from. Passed in, not loaded from disk here,
    /// so the owning view model's own copy stays authoritative.
    /// </param>
    public IdleSlideshow(UserViewModel user, AppServices services, AppSettings settings)
    {
        _user = user;
        _services = services;
        _settings = settings;
        // When off, nothing is subscribed and no watch loop runs. Turning it on later takes a new
        // instance.
        if (!IsEnabled) return;
        user.PropertyChanged += OnUserChanged;
        _ = WatchAsync(_closed.Token);
    }

    /// <summary>Whether the auto-slideshow is switched on at all (the master toggle in the Admin Dashboard).</summary>
    public bool IsEnabled => _settings.SlideshowIdleEnabled;

    /// <summary>
    /// How long to wait after the last action before switching on. Read from settings; a test swaps in a short
    /// one through <see cref="DelayOverride"/>.
    /// </summary>
    public TimeSpan Delay => DelayOverride ?? TimeSpan.FromSeconds(Math.Clamp(_settings.SlideshowIdleSeconds, MinDelaySeconds, MaxDelaySeconds));

    /// <summary>The slideshow itself while it is showing; null the rest of the time.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowing))]
    public partial SlideshowViewModel? Slideshow { get; private set; }

    /// <summary>True only while a slideshow exists and has slides to show.</summary>
    public bool IsShowing => Slideshow?.HasSlides == true;

    /// <summary>Called on every customer action; the clock starts over and a running slideshow goes away.</summary>
    public void Touch()
    {
        // Resetting the clock comes before Stop, so the watch loop cannot start a new slideshow on
        // the old idle time.
        _idle.Touch();
        Stop();
    }

    private async Task WatchAsync(CancellationToken token)
    {
        // Fine-grained only in tests, so nothing waits around afterwards. In production the delay is
        // half a minute or more away and half a second is accurate enough.
        var tick = Delay < TimeSpan.FromSeconds(5) ? TimeSpan.FromMilliseconds(50) : TimeSpan.FromMilliseconds(500);
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(tick, token); }
            catch (OperationCanceledException) { break; }

            // Never on top of a prompt: the customer is still inside it, waiting on an answer.
            if (Slideshow == null && _user.IsIdle && _user.Prompt == null && _idle.Idle >= Delay)
                Start();
        }
    }

    private void Start()
    {
        // Only recent photos, scaled down for the screen.
        var slideshow = new SlideshowViewModel(_services, touchHint: true, maxSide: 1920);
        slideshow.PropertyChanged += OnSlideshowChanged;
        Slideshow = slideshow;
    }

    private void Stop()
    {
        var slideshow = Slideshow;
        if (slideshow == null) return;
        // Unsubscribe before disposing, so change notifications during disposal no longer reach
        // IsShowing.
        slideshow.PropertyChanged -= OnSlideshowChanged;
        Slideshow = null;
        slideshow.Dispose();
    }

    /// <summary>Passes a change of <see cref="SlideshowViewModel.HasSlides"/> on as a change of <see cref="IsShowing"/>.</summary>
    private void OnSlideshowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SlideshowViewModel.HasSlides)) OnPropertyChanged(nameof(IsShowing));
    }

    /// <summary>A change of the session's phase or prompt counts as the customer acting.</summary>
    private void OnUserChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Such a change also removes a running slideshow, because Touch calls Stop.
        if (e.PropertyName is nameof(UserViewModel.Phase) or nameof(UserViewModel.Prompt)) Touch();
    }

    public void Dispose()
    {
        // Cancel ends WatchAsync. The handler is removed so the user view model no longer holds
        // this instance.
        if (_disposed) return;
        _disposed = true;
        _closed.Cancel();
        _user.PropertyChanged -= OnUserChanged;
        Stop();
    }
}
