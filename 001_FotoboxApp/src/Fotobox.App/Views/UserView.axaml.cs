using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Fotobox.App.ViewModels;
using Fotobox.Core;

namespace Fotobox.App.Views;

/// <summary>
/// Animates the session through its pages instead of switching them in a
/// blink: a page appears by growing out of what the guest just chose, the
/// countdown digits swell and fade, the shutter flashes, and a countdown bar
/// drains visibly toward the deadline. Everything rides the compositor
/// (transforms and opacity); the single logic loop never waits on them.
/// </summary>
public partial class UserView : UserControl
{
    // Just long enough to read as motion instead of a cross-fade blink.
    private static readonly TimeSpan EntryTime = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ResultEntryTime = TimeSpan.FromMilliseconds(450);
    private static readonly TimeSpan DigitTime = TimeSpan.FromMilliseconds(380);
    private static readonly TimeSpan FlashInTime = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan FlashOutTime = TimeSpan.FromMilliseconds(350);

    // The light of the flash. It stays the same in both themes: the wash is
    // how the guest learns the shot happened, so it must read as light rather
    // than as another color the theme put there.
    private static readonly IBrush WhiteLight =
        new ImmutableSolidColorBrush(Color.Parse("#FFF9F0"));

    // The shutter-time overlay.
    private static readonly IBrush Shutter =
        new ImmutableSolidColorBrush(Color.Parse("#E60E0C0B"));

    // Phases the venue can theme.
    private static readonly HashSet<SessionPhase> ThemedPhases = new() {
        SessionPhase.ChoosingOption, SessionPhase.ChoosingBackground,
        SessionPhase.Preparing, SessionPhase.Countdown,
        SessionPhase.Capturing, SessionPhase.Recording, SessionPhase.Review,
        SessionPhase.ChoosingFilter, SessionPhase.Composing,
        SessionPhase.Result,
    };

    // Everything a theme defines, by key.
    private static readonly string[] ThemeKeys = {
        "PageBackgroundBrush", "TextBrush", "MutedTextBrush", "SurfaceBrush",
        "SurfaceHoverBrush", "OutlineBrush", "AccentBrush", "AccentHoverBrush",
        "OnAccentBrush", "GuestHairlineBrush", "GuestOutlineBrush",
        "GuestLiveAccentBrush",
    };

    /// <summary>
    /// This does nothing while no view-model is set.
    /// </summary>
    private void OnDevelopingPressed(object? _, PointerPressedEventArgs e)
        => _viewModel?.KeepResultCommand.Execute(null);

    private void OnTouched(object? _, PointerPressedEventArgs e)
        => (DataContext as UserViewModel)?.Idle.Touch();

    /// <summary>
    /// Tells the view-model that the guest is there.
    /// </summary>
    private void NoteActivity()
        => (DataContext as UserViewModel)?.NoteActivity();

    private void ActivityPressed(object? _, PointerPressedEventArgs e) => NoteActivity();

    private void ActivityMoved(object? _, PointerEventArgs e) => NoteActivity();

    private void ActivityScrolled(object? _, PointerWheelEventArgs e) => NoteActivity();

    private void ActivityKeyed(object? _, KeyEventArgs e) => NoteActivity();

    /// <summary>
    /// A square size counts as landscape.
    /// </summary>
    private void OnSizeChanged(object? _, SizeChangedEventArgs e)
        => Classes.Set("portrait", e.NewSize.Height > e.NewSize.Width);

    private static void RunTimeLine(Control line, TimeSpan left, TimeSpan total,
        ref CancellationTokenSource? slot)
    {
        // A zero or negative time starts no new animation.
        if (left <= TimeSpan.Zero || total <= TimeSpan.Zero)
        {
            return; // empty bar means nothing left to animate
        }
        // The bar starts at the share of time left and drains to zero in exactly the time left, so
        // 3 s left of 12 s starts it at 0.25 scale. Clamping makes a left longer than total start
        // full instead of overfull.
        var ratio = Math.Clamp(left / total, 0d, 1d);
        EnsureTransforms(line);
        // Linear easing keeps the drain speed matched to the clock, and FillMode.Forward holds the
        // bar at zero after the run ends.
        Run(line, Tween(left, ScaleTransform.ScaleXProperty, ratio, 0,
            new LinearEasing(), FillMode.Forward), ref slot);
    }

    private static KeyFrame Frame(double cue,
        params (AvaloniaProperty Property, object Value)[] setters)
    {
        // A cue is a fraction of the animation's duration, from 0 to 1.
        var frame = new KeyFrame { Cue = new Cue(cue) };
        foreach (var (property, value) in setters)
        {
            frame.Setters.Add(new Setter(property, value));
        }
        return frame;
    }

    /// <summary>
    /// Runs one animation and records the run as the pending one for that
    /// kind, so a newer phase change can cancel anything still in flight.
    /// </summary>
    private static void Run(Animatable target, Animation animation,
        ref CancellationTokenSource? slot)
        => Run(new[] { (target, animation) }, ref slot);

    private static void Run(IReadOnlyList<(Animatable Target, Animation Animation)> parts,
        ref CancellationTokenSource? slot)
    {
        // Only one run per slot is ever live. The replaced run ends with
        // OperationCanceledException, which ObserveAsync swallows.
        Cancel(ref slot);
        var cts = new CancellationTokenSource();
        slot = cts;
        foreach (var (target, animation) in parts)
        {
            // Started one by one, so a renderer that finds some properties
            // unsuitable cannot hold the rest back from running.
            try
            {
                // The task is discarded here, but ObserveAsync catches every fault so none goes
                // unobserved.
                _ = ObserveAsync(animation.RunAsync(target, cts.Token));
            }
            catch (Exception ex)
            {
                // This catches a throw from RunAsync itself, before any task exists.
                ReportOnce(ex);
            }
        }
    }

    private static async Task ObserveAsync(Task animation)
    {
        try
        {
            await animation;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A missed transition is a cosmetic defect, not a crash reason.
            ReportOnce(ex);
        }
    }

    /// <summary>The first animation failure.</summary>
    public static Exception? AnimationProblem { get; private set; }

    // Reported once: rerunning a broken animation on every phase change
    // would bury the log under one and the same failure.
    private static void ReportOnce(Exception ex)
    {
        // The property is static, so the first failure from any view wins and later ones are
        // dropped.
        if (AnimationProblem is not null)
        {
            return;
        }
        AnimationProblem = ex;
        App.LogError(ex);
    }

    private static void Cancel(ref CancellationTokenSource? slot)
    {
        // A null slot is a no-op. Clearing it after Dispose keeps a second Cancel from touching a
        // disposed source.
        slot?.Cancel();
        slot?.Dispose();
        slot = null;
    }

    /// <summary>
    /// Every slot is null afterwards, so calling this again does nothing.
    /// </summary>
    private void StopAll()
    {
        Cancel(ref _entry);
        Cancel(ref _photoEntry);
        Cancel(ref _digit);
        Cancel(ref _cue);
        Cancel(ref _ring);
        Cancel(ref _developing);
        Cancel(ref _timeLine);
        Cancel(ref _reviewLine);
        _flashHide?.Dispose();
        _flashHide = null;
        Cancel(ref _flash);
    }

    /// <summary>The given color at the given opacity.</summary>
    internal static IBrush Tint(string color, byte alpha = 255)
    {
        // The given alpha replaces any alpha in the color string, so Tint("#80FF0000", 64) has
        // alpha 64.
        var parsed = Color.Parse(color);
        return new ImmutableSolidColorBrush(
            new Color(alpha, parsed.R, parsed.G, parsed.B));
    }
}
