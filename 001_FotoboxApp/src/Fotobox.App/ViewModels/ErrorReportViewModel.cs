/*
 * A settings screen reads the app's error store through a filter built from area, period and "only
 * errors", and wraps each entry in an item view model while keeping store-wide counts. The
 * constructor picks defaults and loads once. OnShown subscribes to the store's Changed event and
 * reloads, and OnClosed unsubscribes. Store changes are coalesced into one background-priority
 * reload on the UI thread. Mark-read and clear go through Run and then Reload. Saving gathers
 * device details on a background task and writes a zip to a chosen path or to a removable drive,
 * while IsSaving blocks the drive command.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Camera;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Licensing;
using Microsoft.Data.Sqlite;

namespace Fotobox.App.ViewModels;

/// <summary>"Fehlerbericht" der Einstellungen: der Fehlerspeicher zum Weitergeben an den Support.
/// Er zeigt, was die Anwendung selbst bemerkt – eine Kamera, die nicht mehr antwortet, ein Druck, der nicht
/// rauskommt, ein Speichern, das nicht klappt. Einträge lassen sich als gelesen markieren oder löschen; das
/// textliche fehler.log läuft unabhängig davon mit.</summary>
public partial class ErrorReportViewModel : ViewModelBase
{
    /// <summary>Welcher Zeitraum gefiltert wird. Die letzten 7 Tage sind die Vorgabe.</summary>
    public const string PeriodToday = "heute";
    /// <summary>
    /// "feier" filters by the current session folder's name instead of a start date, and "alles"
    /// sets neither a date nor a folder.
    /// </summary>
    public const string PeriodFeier = "feier";
    public const string PeriodWeek = "7tage";
    public const string PeriodAll = "alles";

    private readonly AppServices _services;
    /// <summary>
    /// True while the window is shown and subscribed. It prevents double subscription and stops
    /// queued reloads after closing.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Coalesces Changed events so that only one UI reload is pending at a time.
    /// </summary>
    private bool _reloadQueued;

    public ErrorReportViewModel(AppServices services)
    {
        _services = services;
        // Setting SelectedArea already triggers Reload, which returns early because SelectedPeriod
        // is still null. Setting the period triggers a full read, and the explicit Reload below
        // reads again.
        SelectedArea = AreaChoices[0];
        SelectedPeriod = PeriodChoices[2];
        Reload();
        LoadDrives();
    }

    /// <summary>
    /// Index 0 holds the null area, which the filter treats as all areas. Then there is one choice
    /// per enum value, labelled through Fehlerspeicher.Label.
    /// </summary>
    public IReadOnlyList<Choice<FehlerBereich?>> AreaChoices { get; } = [
        new(null, "Alle Bereiche"),
        .. Enum.GetValues<FehlerBereich>().Select(b => new Choice<FehlerBereich?>(b, Fehlerspeicher.Label(b))),
    ];

    public IReadOnlyList<Choice<string>> PeriodChoices { get; } = [
        new(PeriodToday, "Heute"),
        new(PeriodFeier, "Diese Feier"),
        new(PeriodWeek, "Letzte 7 Tage"),
        new(PeriodAll, "Alles"),
    ];

    /// <summary>
    /// Changing any of these three fields reloads the list through the partial handlers at the end
    /// of the class.
    /// </summary>
    [ObservableProperty] private Choice<FehlerBereich?>? _selectedArea;
    [ObservableProperty] private Choice<string>? _selectedPeriod;
    [ObservableProperty] private bool _onlyErrors;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasEntries), nameof(IsEmpty))]
    public partial IReadOnlyList<ErrorEntryItemViewModel> Entries { get; private set; } = [];
    [ObservableProperty] public partial string EmptyText { get; private set; } = "";
    /// <summary>
    /// A change of NewCount re-evaluates whether MarkRead can run.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasNew), nameof(Summary))] [NotifyCanExecuteChangedFor(nameof(MarkReadCommand))]
    public partial int NewCount { get; private set; }
    /// <summary>
    /// A change of TotalCount re-evaluates whether Clear can run.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Summary), nameof(HasAny))] [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    public partial int TotalCount { get; private set; }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasDrives))]
    public partial IReadOnlyList<HandoverDrive> Drives { get; private set; } = [];
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string? Message { get; private set; }
    [ObservableProperty] public partial bool MessageIsProblem { get; private set; }
    /// <summary>
    /// While saving, UseDriveCommand is disabled, so a second report can't start on top of the
    /// first.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(UseDriveCommand))]
    public partial bool IsSaving { get; private set; }

    public bool HasEntries => Entries.Count > 0;
    public bool IsEmpty => Entries.Count == 0;
    public bool HasNew => NewCount > 0;
    public bool HasAny => TotalCount > 0;
    public bool HasDrives => Drives.Count > 0;
    public bool HasMessage => Message is not null;

    /// <summary>
    /// Example: TotalCount 3 and NewCount 1 give "3 Einträge gespeichert, davon 1 neue Warnung oder
    /// neuer Fehler.". With TotalCount 0, NewCount is ignored.
    /// </summary>
    public string Summary => TotalCount == 0
        ? "Der Fehlerspeicher ist leer."
        : (TotalCount == 1 ? "1 Eintrag" : $"{TotalCount} Einträge") + " gespeichert"
            + (NewCount > 0 ? ", davon " + (NewCount == 1 ? "1 neue Warnung oder neuer Fehler" : $"{NewCount} neue Warnungen und Fehler") + "." : ", nichts Neues.");

    /// <summary>Vorschlagsname für den Speicherdialog.</summary>
    public static string SuggestedFileName => Fehlerbericht.FileName(DateTime.Now);

    public override void OnShown()
    {
        // Subscribes only once per showing, so repeated OnShown calls without a close don't add
        // the handler twice. Entries and drives are still reread on every call.
        if (!_shown)
        {
            _shown = true;
            _services.Fehler.Changed += OnStoreChanged;
        }
        Reload();
        LoadDrives();
    }

    public override void OnClosed()
    {
        // Ein geschlossenes Fenster muss den Speicher nicht mehr neu lesen.
        _shown = false;
        // In .NET, removing a handler that was never added leaves the event unchanged.
        _services.Fehler.Changed -= OnStoreChanged;
    }

    /// <summary>Der Filter, wie er in diesem Fenster eingestellt ist.</summary>
    public FehlerFilter CurrentFilter() => new(
        SelectedArea?.Value,
        SelectedPeriod?.Value switch
        {
            PeriodToday => DateTime.Today,
            PeriodWeek => DateTime.Today.AddDays(-6),
            _ => null,
        },
        SelectedPeriod?.Value == PeriodFeier ? Path.GetFileName(_services.SessionFolder.Path) : null,
        OnlyErrors,
        Limit: 500);

    /// <summary>Liest den Speicher neu. Wird von jedem Filter-, Lösch- und Quittieren-Vorgang ausgelöst.</summary>
    [RelayCommand]
    public void Reload()
    {
        // The flag is cleared first, so a store change arriving after this point queues a fresh
        // reload.
        _reloadQueued = false;
        // This covers the constructor phase, in which only one of the two choices has been set so
        // far.
        if (SelectedArea is null || SelectedPeriod is null)
        {
            return;
        }
        try
        {
            // Aufgeklappte Einträge bleiben nach dem Neulesen aufgeklappt.
            var expanded = Entries.Where(e => e.IsExpanded).Select(e => e.Entry.Id).ToHashSet();
            // CurrentFilter caps the list at 500 entries. Its week period starts at today minus
            // six days, so together with today it spans seven calendar days.
            Entries = _services.Fehler.Eintraege(CurrentFilter())
                .Select(e => new ErrorEntryItemViewModel(e) { IsExpanded = expanded.Contains(e.Id) })
                .ToList();
            // Both counts come from the whole store, not the filter. Summary and Clear therefore
            // describe everything stored, while the list shows only the filtered part.
            TotalCount = _services.Fehler.Anzahl();
            NewCount = _services.Fehler.NeueAnzahl();
            // The text tells an empty store apart from a filter that matches nothing.
            EmptyText = TotalCount == 0
                ? "Noch keine Einträge. Was an Drucker, Kamera, Speichern, Teilen, Updates oder Lizenz vorfällt, " +
                  "steht ab jetzt hier – mit Zeit und Versuchen."
                : "Für diese Auswahl gibt es keine Einträge. Stell oben einen anderen Bereich oder Zeitraum ein.";
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
        {
            // Das eigene Versagen des Fehlerspeichers landet nur in fehler.log.
            App.LogToFile(ex);
            // On a read failure the list empties, but TotalCount and NewCount keep their previous
            // values.
            Entries = [];
            EmptyText = "Der Fehlerspeicher lässt sich gerade nicht lesen (" + ex.Message + "). Die Meldungen stehen weiter in fehler.log.";
        }
    }

    private bool CanMarkRead() => NewCount > 0;

    [RelayCommand(CanExecute = nameof(CanMarkRead))]
    private void MarkRead()
    {
        // MessageIsProblem is reset first so that a failure reported by Run can be detected after
        // Reload. Otherwise a stale problem flag would suppress the success message.
        MessageIsProblem = false;
        Run(() => _services.Fehler.AlleGelesen());
        Reload();
        if (!MessageIsProblem)
        {
            Show("Alle Einträge sind als gelesen markiert. Neue Warnungen und Fehler zeigt die Startauswahl wieder an.", false);
        }
    }

    private bool CanClear() => TotalCount > 0;

    [RelayCommand(CanExecute = nameof(CanClear))]
    private void Clear()
    {
        // The count is captured before clearing, because Reload sets TotalCount to the new total,
        // 0 after a successful clear. With count 1 the message reads "1 Eintrag gelöscht".
        var count = TotalCount;
        MessageIsProblem = false;
        Run(() => _services.Fehler.Leeren());
        Reload();
        if (!MessageIsProblem)
        {
            Show((count == 1 ? "1 Eintrag" : $"{count} Einträge") + " gelöscht. fehler.log bleibt als Protokoll erhalten.", false);
        }
    }

    [RelayCommand]
    private void RefreshDrives() => LoadDrives();

    private bool CanSave() => !IsSaving;

    /// <summary>
    /// The file goes to the drive's root directory under a name stamped with the current time.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task UseDriveAsync(HandoverDrive drive) =>
        SaveReportToAsync(Path.Combine(drive.Path, Fehlerbericht.FileName(DateTime.Now)));

    /// <summary>Schreibt den Bericht an <paramref name="path"/>.</summary>
    public async Task SaveReportToAsync(string path)
    {
        // The finally block resets IsSaving on every path, including failures.
        IsSaving = true;
        try
        {
            // The settings are loaded once and feed the device details, the settings export and
            // the list of secret values.
            var settings = _services.Settings.Load();
            // Das Abfragen der Geräte läuft im Hintergrund, damit das Fenster währenddessen reagiert.
            var info = await Task.Run(() => CollectInfo(settings));
            // This call omits the filter's other fields and raises the limit to 5000, so the
            // report isn't limited by the window's current filter.
            var entries = _services.Fehler.Eintraege(new FehlerFilter(Limit: 5000));
            var total = _services.Fehler.Anzahl();
            // Das fehler.log liegt im selben Datenordner wie die Datenbank.
            var dataFolder = Path.GetDirectoryName(_services.Database.Path);
            // Writing the zip also runs off the UI thread. The four settings values are passed to
            // WriteZip as secrets.
            await Task.Run(() => Fehlerbericht.WriteZip(
                path,
                Fehlerbericht.Text(info, entries, total),
                Fehlerbericht.SafeSettings(settings, _services.License.Current?.Number),
                Path.Combine(dataFolder!, "fehler.log"),
                _services.Watchdog.Files.LogPath,
                secrets: [settings.ShareWifiPassword, settings.LicenseKey, settings.AdminPasswordHash, settings.ExitPasswordHash]));
            Show("Bericht gespeichert: " + path + ". Schick die Datei an den Support; PIN, WLAN-Passwort und Lizenzschlüssel stehen nicht darin.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Ein misslungener Bericht wird als Warnung festgehalten und im Fenster gemeldet.
            App.LogError(ex, FehlerBereich.Sonstiges, FehlerSchwere.Warnung,
                "Fehlerbericht ließ sich nicht speichern: " + ex.Message);
            // Disk and archive problems are recorded in the error store as a warning and also
            // shown in the window.
            Show("Der Bericht ließ sich nicht speichern: " + ex.Message, true);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // Das eigene Versagen des Fehlerspeichers landet nur in fehler.log.
            App.LogToFile(ex);
            // Failures of the store itself go only to fehler.log, so the report's own error isn't
            // written into the store that just failed.
            Show("Der Bericht ließ sich nicht speichern: " + ex.Message, true);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Die Angaben zu System, Kamera, Drucker und Lizenz für den Bericht.</summary>
    public FehlerberichtInfo CollectInfo(AppSettings settings)
    {
        // A connected camera reports its own name. Otherwise the configured kind is described as
        // not yet connected, with "Demo-Kamera" for any other kind.
        var camera = _services.Camera.CurrentName
            ?? (CameraKinds.Effective(settings) switch
            {
                CameraKinds.Canon => "Canon EOS (noch nicht verbunden)",
                CameraKinds.Sony => "Sony (noch nicht verbunden)",
                CameraKinds.Nikon => "Nikon (noch nicht verbunden)",
                CameraKinds.Auto => "Automatisch, Canon, Nikon oder Sony (noch nicht verbunden)",
                _ => "Demo-Kamera",
            });

        // Whether the Sony notice has been accepted is added whenever the effective kind may be
        // Sony.
        if (CameraKinds.MayBeSony(CameraKinds.Effective(settings)))
        {
            camera += settings.SonyNoticeAccepted ? ", Sony-Hinweis bestätigt" : ", Sony-Hinweis noch nicht bestätigt";
        }

        // Die eingestellte Drehung der Kamera gehört ebenfalls dazu.
        if (settings.CameraRotation != 0)
        {
            // A non-zero rotation is added in normalized form.
            camera += $", gedreht um {CameraRotation.Normalize(settings.CameraRotation)}°";
        }

        string printer;
        try
        {
            // Every printer query sits in one try block. Any failure except OutOfMemoryException
            // becomes the text "nicht lesbar" instead of aborting the report.
            var queues = _services.Printing.Queues();
            var queue = PrintService.ResolvePrinter(settings, queues);
            var status = _services.PrintQueue.ReadStatus(settings);
            // There are three outcomes: printing is off, printing is on but no queue resolves
            // (with wording that depends on Windows or not), or the queue name, driver, optional
            // model and status headline.
            printer = settings.PrintEnabled
                ? (queue is null
                    ? (OperatingSystem.IsWindows() ? "kein Fotodrucker gefunden" : "auf diesem Rechner wird nicht gedruckt")
                    : $"{queue.Name} (Treiber {queue.Driver}{(PrintService.Model(queue) is { } m ? ", Modell " + m.Name : "")}), Zustand: {status.Headline}")
                : "Drucken ausgeschaltet";
            // Das eingestellte Druckformat gehört dazu.
            printer += " · Format " + PrintFormats.ById(settings.PrintFormat).Id;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            printer = "nicht lesbar: " + ex.Message;
        }

        // Die Testversion ist kein Fehler, gehört aber in den Bericht, samt abgelaufener Testzeit.
        string license;
        // The precedence is a license key first, then trial status, then a plain "Testversion".
        if (_services.License.Current is { } key)
        {
            license = $"Lizenz Nr. {key.Number}";
        }
        else if (_services.TrialStatus is { } trial)
        {
            license = trial.IsExpired ? $"Testversion, Testzeit abgelaufen (Start {trial.Start:dd.MM.yyyy})" : $"Testversion, {trial.DaysLeftText}";
        }
        else
        {
            license = "Testversion";
        }

        return new FehlerberichtInfo(
            AppVersion: Branding.Version,
            Betriebssystem: $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {Environment.OSVersion.VersionString}",
            Laufzeit: $"{RuntimeInformation.FrameworkDescription}, Prozess {RuntimeInformation.ProcessArchitecture}",
            Kamera: camera,
            Drucker: printer,
            Lizenz: license,
            Fotoordner: _services.SessionFolder.Path,
            Datenbank: _services.Database.Path,
            Erstellt: DateTime.Now);
    }

    /// <summary>Änderungen am Speicher werden gesammelt und einmal mit niedriger Priorität auf dem UI-Thread
    /// neu geladen, solange das Fenster gezeigt wird.</summary>
    private void OnStoreChanged(object? sender, EventArgs e)
    {
        // Later changes are dropped while a reload is pending. The Reload that runs clears the
        // flag again.
        if (_reloadQueued)
        {
            return;
        }
        _reloadQueued = true;
        // Background priority lets input and rendering run first. If the window closed in the
        // meantime, only the flag is reset and the store is not read.
        Dispatcher.UIThread.Post(() =>
        {
            if (_shown)
            {
                Reload();
            }
            else
            {
                _reloadQueued = false;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Run catches only SQLite and IO errors. Any other exception propagates to the command.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            // Schreibfehler des Speichers selbst landen nur in fehler.log.
            App.LogToFile(ex);
            Show("Der Fehlerspeicher lässt sich gerade nicht ändern: " + ex.Message, true);
        }
    }

    private void Show(string text, bool problem)
    {
        // MessageIsProblem is set before Message, so bindings that react to the message already
        // see the right severity.
        MessageIsProblem = problem;
        Message = text;
    }

    /// <summary>Sucht bereite Wechseldatenträger. Fehler beim Nachsehen ergeben eine leere Liste.</summary>
    private void LoadDrives()
    {
        try
        {
            // Only removable drives that report ready are offered. The name loses trailing
            // separators, so "E:\" shows as "E:", and an empty label falls back to "USB-Stick".
            Drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d =>
                {
                    var root = d.RootDirectory.FullName;
                    return new HandoverDrive(root, $"Auf {(string.IsNullOrWhiteSpace(d.VolumeLabel) ? "USB-Stick" : d.VolumeLabel)} ({d.Name.TrimEnd('\\', '/')}) speichern");
                })
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure while enumerating drives hides the drive buttons and shows no message.
            Drives = [];
        }
    }

    /// <summary>
    /// Every filter change rereads the store immediately on the caller's thread.
    /// </summary>
    partial void OnSelectedAreaChanged(Choice<FehlerBereich?>? value) => Reload();
    partial void OnSelectedPeriodChanged(Choice<string>? value) => Reload();
    partial void OnOnlyErrorsChanged(bool value) => Reload();
}
