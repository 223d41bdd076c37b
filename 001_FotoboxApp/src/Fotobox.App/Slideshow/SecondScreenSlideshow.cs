using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Fotobox.App.ViewModels;
using Fotobox.App.Views;

namespace Fotobox.App.Slideshow;

/// <summary>
/// Führt die Diashow auf einem angeschlossenen zweiten Bildschirm vor: physisch per Kabel –
/// egal ob Beamer, Fernseher oder Zweitmonitor, weil Windows ihn als zweiten Bildschirm
/// meldet. Das Hauptfenster bleibt dabei, wo es ist.
///
/// Das zweite Fenster ist eine eigene [SlideshowWindow] mit eigenem [SlideshowViewModel];
/// es wird beim Schließen mit seinem ViewModel aufgeräumt.
///
/// Die Sperre gilt auch hier: ohne freigeschaltete Version läuft keine Diashow auf dem
/// Zweitbildschirm – das Fenster wird geschlossen und der Status nennt den Grund.
/// </summary>
public sealed class SecondScreenSlideshow : IDisposable
{
    /// <summary>
    /// Wie oft geprüft wird, ob noch ein zweiter Bildschirm da ist.
    /// Bildschirm-Ereignisse sind auf Windows nicht überall verlässlich geliefert – die
    /// Prüfung ist billig, darum läuft sie stur nach.
    /// </summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(5);

    private readonly AppServices _services;

    private Window? _owner;

    private SlideshowWindow? _window;

    /// <summary>
    /// Der Bildschirm, auf dem die Diashow gerade läuft. Gemerkt, damit eine Prüfung des
    /// Timers kein weiteres Fenster öffnet, solange die Diashow dort noch läuft.
    /// </summary>
    private PixelRect? _windowScreen;

    private DispatcherTimer? _timer;

    private bool _disposed;

    public SecondScreenSlideshow(AppServices services) => _services = services;

    /// <summary>Ob gerade ein zweiter Bildschirm angesteckt ist – für die Einstellungen.</summary>
    public bool HasSecondScreen { get; private set; }

    /// <summary>Wie es steht – für den Schalter in den Einstellungen.</summary>
    public string Status { get; private set; } = "Wird beim Start der Fotobox geprüft.";

    /// <summary>Ob die Diashow gerade auf einem zweiten Bildschirm läuft.</summary>
    public bool IsRunning => _window is not null;

    /// <summary>
    /// Raised only when the Status text actually changes. A change in HasSecondScreen alone does
    /// not raise it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Hängt die Prüfung an das Hauptfenster und wartet auf das Ende der Fotobox.
    /// </summary>
    public void Attach(Window owner)
    {
        _owner = owner;

        // Attach does not check the screens itself. The first check runs once the main window is
        // shown.
        owner.Opened += (_, _) => Apply();
        // Closing the main window stops the timer and closes the second window.
        owner.Closed += (_, _) => Dispose();

        // Angeschlossen, abgemeldet oder umgesteckt – Windows meldet das hier.
        owner.Screens.Changed += (_, _) => Dispatcher.UIThread.Post(Apply);

        // The timer ticks on the UI thread, like the posted screen events, so Apply always runs
        // there.
        _timer = new DispatcherTimer { Interval = Recheck };
        _timer.Tick += (_, _) => Apply();
        _timer.Start();
    }

    /// <summary>
    /// Öffnet, schließt oder verschiebt das zweite Fenster, wie es dem Zustand entspricht.
    /// </summary>
    public void Apply()
    {
        // Late timer ticks or posted screen events after Dispose must not open a new window.
        if (_disposed)
        {
            return;
        }

        try
        {
            // The settings are read on every check, so a changed switch takes effect at the next
            // tick or screen event.
            var wanted = _services.Settings.Load().SlideshowSecondScreen;
            var screen = _owner is null
                ? null
                : FindSecondScreen(_owner.Screens.All, _owner.Screens.ScreenFromWindow(_owner));
            HasSecondScreen = screen is not null;

            // Die Sperre zählt nur, wenn die Diashow auf dem Zweitbildschirm gewünscht ist.
            var locked = wanted && _services.IsLocked;

            // Any one reason closes the window. The status names them in this order: no main
            // window, lock, missing screen.
            if (!wanted || screen is null || locked)
            {
                Close();
                Report(_owner is null
                    ? "Wird beim Start der Fotobox geprüft."
                    : locked
                        ? "Aus: Die 14 Tage Testzeit sind abgelaufen. Mit Lizenzschlüssel läuft die Diashow wieder."
                        : screen is null
                            ? !wanted
                                ? "Aus. Gerade ist kein zweiter Bildschirm angeschlossen."
                                : "Kein zweiter Bildschirm gefunden. Beamer oder Fernseher per HDMI anschließen und in Windows „Erweitern“ wählen (Windows-Taste + P)."
                            : $"Aus. Ein zweiter Bildschirm ist angeschlossen ({screen.Bounds.Width} × {screen.Bounds.Height}).");
                return;
            }

            // Läuft sie schon auf diesem Bildschirm, bleibt es dabei – sonst dort neu öffnen.
            if (_window is null || _windowScreen != screen.Bounds)
            {
                Open(screen);
            }

            Report($"Läuft auf dem zweiten Bildschirm ({screen.Bounds.Width} × {screen.Bounds.Height}).");
        }
        catch (Exception exception)
        {
            App.LogError(exception);
            Close();
            Report("Die Diashow ließ sich auf dem zweiten Bildschirm nicht öffnen. Details stehen in fehler.log.");
        }
    }

    /// <summary>
    /// Der Bildschirm, der nicht das Hauptfenster trägt – hat man gebeamt, ist das
    /// der Beamer. Verglichen wird über die Maße der Bildschirme.
    /// </summary>
    public static Screen? FindSecondScreen(IReadOnlyList<Screen> screens, Screen? main)
    {
        if (screens.Count < 2)
        {
            return null;
        }

        // If the main window's screen is unknown, the primary screen is taken, or else the first.
        main ??= screens.FirstOrDefault(screen => screen.IsPrimary) ?? screens[0];

        // Screens are matched by bounds, so one with the same bounds as the main screen, as when
        // mirrored, never counts. Example: main at 0,0 1920×1080 and a beamer at 1920,0 gives the
        // beamer.
        return screens.FirstOrDefault(screen => screen.Bounds != main.Bounds);
    }

    private void Open(Screen screen)
    {
        Close();

        // Example: a 3840×2160 screen at scaling 2 gives a window of 1920×1080.
        var window = new SlideshowWindow
        {
            DataContext = new SlideshowViewModel(_services, touchHint: false),

            // Erst die Stelle, dann die Größe: vollformatig auf diesem Bildschirm. Die Größe
            // ist in geräteunabhängigen Pixeln anzugeben, der Bildschirm meldet Echtpixel.
            Position = screen.Bounds.Position,
            Width = screen.Bounds.Width / screen.Scaling,
            Height = screen.Bounds.Height / screen.Scaling,
        };

        // Unaufgefordert oder mit Absicht – ist das Fenster zu, wird sein ViewModel
        // aufgeräumt. Daran erkennt die Prüfung wieder, dass eines fehlt.
        window.Closed += (_, _) =>
        {
            (window.DataContext as SlideshowViewModel)?.Dispose();

            // An old window that closes late must not clear the fields of its successor.
            if (ReferenceEquals(_window, window))
            {
                _window = null;
                _windowScreen = null;
            }
        };

        _window = window;
        _windowScreen = screen.Bounds;
        window.Show();

        // Vollbild statt eines festen Fotoformats, damit jede Ecke des Beamers
        // bedient wird.
        window.WindowState = WindowState.FullScreen;
    }

    private void Close()
    {
        // The fields are cleared before Close, so this window's Closed handler leaves any new
        // window alone.
        var window = _window;
        _window = null;
        _windowScreen = null;

        window?.Close();
    }

    private void Report(string status)
    {
        // Every tick reports again, so an unchanged status must not raise Changed.
        if (status == Status)
        {
            return;
        }

        Status = status;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // May be called both from the owner's Closed event and directly. Only the first call acts.
        _disposed = true;

        _timer?.Stop();
        Close();
    }
}
