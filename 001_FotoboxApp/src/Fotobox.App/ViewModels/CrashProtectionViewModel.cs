using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Schaltet den Wächter „Automatisch neu starten, wenn die Fotobox abstürzt". Er läuft weiter, sobald
/// die Fotobox einmal beendet wird – darum muss er auch aus sein können.
/// </summary>
public partial class CrashProtectionViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly bool _loaded;

    public CrashProtectionViewModel(AppServices services)
    {
        _services = services;
        Enabled = services.Settings.Load().AutoRestartAfterCrash;
        Refresh();
        // Set last, because assigning Enabled above fires OnEnabledChanged, which must not save
        // the value it just loaded or switch the watchdog during construction.
        _loaded = true;
    }

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    /// <summary>Was der Wächter gerade tut – damit der Chef sieht, ob der Schalter wirkt.</summary>
    [ObservableProperty]
    public partial string State { get; private set; } = "";

    /// <summary>Wann die Fotobox gestürzt ist und neu gestartet wurde – neueste zuerst.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRestarts))]
    public partial IReadOnlyList<string> Restarts { get; private set; } = Array.Empty<string>();

    public bool HasRestarts => Restarts.Count > 0;

    public override void OnShown() => Refresh();

    private void Refresh()
    {
        // An unsupported platform wins over the switch. "On" with no running watchdog means it
        // will start together with the app.
        State = !CrashGuard.Supported
            ? "Auf diesem Rechner läuft der Wächter nicht (nur unter Windows)."
            : !Enabled
                ? "Aus: Stürzt die Fotobox ab, bleibt sie aus, bis jemand sie neu startet."
                : _services.Watchdog.IsWatchdogRunning
                    ? "An: Der Wächter passt auf."
                    : "An: Der Wächter startet mit der Fotobox.";

        // Only the five newest restarts are listed.
        Restarts = _services.Watchdog.RecentRestarts(5);
    }

    partial void OnEnabledChanged(bool value)
    {
        if (!_loaded)
        {
            return;
        }

        // The setting is stored before the watchdog is switched, and the text is refreshed
        // afterwards so it matches both.
        _services.Settings.Update(s => s.AutoRestartAfterCrash = value);
        _services.Watchdog.SetEnabled(value);
        Refresh();
    }
}
