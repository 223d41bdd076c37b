/*
 * Checks for, downloads and applies Velopack updates, and exposes download state to the UI through
 * observable properties. The Manager getter builds the UpdateManager lazily, and IsAvailable gates
 * CheckAsync, which hands any found UpdateInfo to the caller in an UpdateCheck.
 * DownloadAndRestartAsync then takes that UpdateInfo, reports progress on the UI thread, runs
 * BeforeRestart, hands the release to Velopack and shuts the desktop app down. Failures are logged
 * and come back as display text rather than exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;
using Velopack;

namespace Fotobox.App;

/// <summary>Update-Prüfung und -Installation über Velopack: die App fragt, ob es
/// ein neueres Paket gibt, lädt es dann und startet neu.
/// Wird die Anwendung direkt aus der Build-Ausgabe gestartet, ist sie nicht
/// installiert - dann meldet die App das statt abzustürzen.</summary>
public sealed partial class UpdateService : ObservableObject
{
    private readonly string _url;
    /// <summary>
    /// Filled in lazily by the Manager getter; it stays null while the URL is blank or when
    /// construction throws.
    /// </summary>
    private UpdateManager? _manager;
    /// <summary>
    /// Only set while DownloadAndRestartAsync runs, so CancelDownload does nothing outside a
    /// download.
    /// </summary>
    private CancellationTokenSource? _download;

    public UpdateService(string? url = null)
    {
        // A null argument falls back to the built-in update address.
        _url = url ?? "https://updates.example/";
    }

    public string CurrentVersion => Branding.Version;

    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private int _progress;

    /// <summary>
    /// Reading this can trigger the lazy UpdateManager construction and its logging.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(_url) && Manager?.IsInstalled == true;

    public string UnavailableReason => string.IsNullOrWhiteSpace(_url)
            ? "In dieser Version sind keine Updates eingerichtet."
            : "Updates gibt es nur für die mit dem Installer eingerichtete Fotobox.";

    private UpdateManager? Manager
    {
        get
        {
            // If construction throws, _manager stays null, so the next access tries again and logs
            // again.
            if (_manager is null && !string.IsNullOrWhiteSpace(_url))
                try { _manager = new UpdateManager(_url); }
                catch (Exception e)
                {
                    App.LogError(e, FehlerBereich.Update, FehlerSchwere.Hinweis,
                        "Updates nicht verfügbar (nicht über den Installer eingerichtet?): " + e.Message);
                }
            return _manager;
        }
    }

    public async Task<UpdateCheck> CheckAsync()
    {
        if (!IsAvailable)
            return new UpdateCheck(UnavailableReason, null);
        try
        {
            // Manager! relies on IsAvailable having just returned true, which requires a non-null
            // manager.
            UpdateInfo? update = await Manager!.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result from Velopack means no newer package was found.
            return update is null
                ? new UpdateCheck("Die Fotobox ist aktuell (Version " + CurrentVersion + ").", null)
                : new UpdateCheck($"Version {update.TargetFullRelease.Version} ist verfügbar.", update);
        }
        catch (Exception e)
        {
            App.LogError(e, FehlerBereich.Update, FehlerSchwere.Hinweis,
                "Update-Prüfung: keine Verbindung zum Update-Server (" + e.Message + ")");
            return new UpdateCheck("Keine Verbindung zum Update-Server: " + e.Message, null);
        }
    }

    /// <summary>Wird vor dem Neustart aufgerufen.</summary>
    public Action? BeforeRestart { get; set; }

    public void CancelDownload() => _download?.Cancel();

    /// <summary>Lädt das Update und startet neu. Bei Abbruch bleibt die
    /// bisherige Version unverändert.</summary>
    public async Task<string> DownloadAndRestartAsync(UpdateInfo update)
    {
        _download = new CancellationTokenSource();
        IsDownloading = true;
        Progress = 0;
        try
        {
            // The progress callback may run off the UI thread, so each value is posted to the
            // dispatcher before it touches the bound Progress property.
            await Manager!.DownloadUpdatesAsync(update, p =>
                Dispatcher.UIThread.Post(() => Progress = p), _download.Token).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                BeforeRestart?.Invoke();
                // Velopack waits for this process to exit before applying, so the shutdown below
                // is what lets the update proceed.
                Manager!.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: false, restart: true, restartArgs: null);
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    desktop.Shutdown();
            });
            return "Die Fotobox startet neu …";
        }
        catch (OperationCanceledException)
        {
            // Reached when CancelDownload fires the token during the download.
            return "Update abgebrochen. Die bisherige Version bleibt installiert.";
        }
        catch (Exception e)
        {
            App.LogError(e, FehlerBereich.Update, FehlerSchwere.Fehler,
                "Update fehlgeschlagen, die bisherige Version bleibt: " + e.Message);
            return "Update fehlgeschlagen: " + e.Message;
        }
        finally
        {
            // Runs on every path, so the UI always leaves the downloading state before the token
            // source is disposed and cleared.
            await Dispatcher.UIThread.InvokeAsync(() => IsDownloading = false);
            _download.Dispose();
            _download = null;
        }
    }
}

/// <summary>Ergebnis einer Update-Prüfung: die Meldung für die Anzeige und,
/// falls vorhanden, das verfügbare Update.</summary>
public sealed record UpdateCheck(string Message, UpdateInfo? Available);
