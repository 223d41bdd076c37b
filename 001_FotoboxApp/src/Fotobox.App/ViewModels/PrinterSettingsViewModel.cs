/*
 * Backs the admin page for printing: the constructor loads the stored app settings into observable
 * properties, and later property changes write them back through the settings service. Saving is
 * suppressed while `_loaded` is false. The printer list comes from the print service's queues,
 * with photo printers sorted first. A hint line and an asynchronous diagnosis line are derived
 * from the chosen queue, its recognised model and the driver's paper list. The test print and
 * driver install commands share `IsBusy`, which disables both while either runs. Printer health
 * watching starts and stops with the page's shown/closed calls.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Druckeinstellungen in der Admin-Oberfläche inklusive Testdruck und Befundfeld.</summary>
public partial class PrinterSettingsViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// False while the constructor or Refresh assigns properties, so the change callbacks that
    /// loading triggers do not call Save and write half-loaded values back to the settings.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Incremented by each diagnosis run; only the run whose number is still current may write its
    /// result, so an older, slower query cannot overwrite a newer one.
    /// </summary>
    private int _diagnosisRun;
    /// <summary>
    /// Set by AddPrinter and consumed once by OnWindowActivated, so the printer list is reread only
    /// on the first activation after the Windows settings were opened.
    /// </summary>
    private bool _refreshOnReturn;

    /// <summary>Papierformate, auswählbar nach Format und Länge.</summary>
    public IReadOnlyList<Choice<string>> Formats { get; } =
        Fotobox.Core.PrintFormats.All.Select(f => new Choice<string>(f.Id, f.Label)).ToList();

    /// <summary>Anzahl Abzüge standardmäßig, wenn der Gast keine Wahl hat.</summary>
    public IReadOnlyList<Choice<int>> CopyOptions { get; } = new[]
    {
        new Choice<int>(1, "1 Abzug"), new Choice<int>(2, "2 Abzüge"), new Choice<int>(3, "3 Abzüge"),
    };

    /// <summary>Obergrenze für eine Gastwahl, bis 10.</summary>
    public IReadOnlyList<Choice<int>> MaxCopyOptions { get; } = Enumerable.Range(1, PrintRun.MaxCopies)
        .Select(n => new Choice<int>(n, n == 1 ? "1 Abzug" : $"{n} Abzüge")).ToList();

    /// <summary>Erkannte Drucker zur Auswahl.</summary>
    [ObservableProperty] private IReadOnlyList<Choice<string>> _printers = Array.Empty<Choice<string>>();

    /// <summary>Entpackte Treiber-Pakete aus dem Datenordner.</summary>
    public IReadOnlyList<BundledDriver> BundledDrivers { get; }

    /// <summary>Ob der Datenordner Treiber-Pakete liefert.</summary>
    public bool HasBundledDrivers => BundledDrivers.Count > 0;

    /// <summary>Treiber-Downloads für die Drucker im Produktkatalog.</summary>
    public IReadOnlyList<DriverDownload> Downloads => DriverService.Downloads;

    /// <summary>Druckt die Fotobox, und ob der Gast wählt.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAutomatic), nameof(IsGuestChoice), nameof(IsOff),
        nameof(PrintEnabled), nameof(ShowsMaxCopies), nameof(CanReprint))]
    private PrintMode _mode;

    /// <summary>Ob automatisch gedruckt wird.</summary>
    public bool IsAutomatic
    {
        // The three mode flags act like radio buttons. Each setter only reacts to true, so an
        // option being deselected leaves Mode alone and the newly selected option sets it.
        get => Mode == PrintMode.Automatic;
        set
        {
            if (value) Mode = PrintMode.Automatic;
        }
    }

    /// <summary>Ob der Gast entscheidet.</summary>
    public bool IsGuestChoice
    {
        get => Mode == PrintMode.GuestChoice;
        set
        {
            if (value) Mode = PrintMode.GuestChoice;
        }
    }

    /// <summary>Ob gar nicht gedruckt wird.</summary>
    public bool IsOff
    {
        get => Mode == PrintMode.Off;
        set
        {
            if (value) Mode = PrintMode.Off;
        }
    }

    /// <summary>Ob gedruckt wird; hält die bestehende Einstellung nachziehbar.</summary>
    public bool PrintEnabled
    {
        get => Mode != PrintMode.Off;
        set
        {
            // Switching printing on from Off always picks GuestChoice. The equality check stops a
            // redundant true from turning Automatic into GuestChoice: with Mode Automatic, setting
            // true changes nothing.
            if (value != PrintEnabled) Mode = value ? PrintMode.GuestChoice : PrintMode.Off;
        }
    }

    /// <summary>Mehrfachwahl nur dort, wo der Gast überhaupt etwas wählt.</summary>
    public bool ShowsMaxCopies => IsGuestChoice || (CanReprint && GalleryReprints);

    /// <summary>Obergrenze, bis zu der der Gast Abzüge wählen kann.</summary>
    [ObservableProperty] private Choice<int> _selectedMaxCopies;

    /// <summary>Bildergalerie am Ausgang.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanReprint), nameof(ShowsMaxCopies))]
    private bool _galleryEnabled;

    /// <summary>Nachdruck erlaubt.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsMaxCopies))]
    private bool _galleryReprints;

    /// <summary>Nachdruck setzt eine aktive Galerie voraus.</summary>
    public bool CanReprint => GalleryEnabled && PrintEnabled;

    /// <summary>Sekunden ohne Auswahl, dann geht's weiter.</summary>
    [ObservableProperty] private int _galleryTimeoutSeconds;

    /// <summary>Untergrenze der Galerie-Sekunden.</summary>
    public int GalleryTimeoutMin => TimeSettings.Gallery.Min;

    /// <summary>Obergrenze der Galerie-Sekunden.</summary>
    public int GalleryTimeoutMax => TimeSettings.Gallery.Max;

    /// <summary>Ob eine begrenzte Gesamtzahl Drucke gilt.</summary>
    [ObservableProperty] private bool _quotaEnabled;

    /// <summary>Höchstzahl Drucke insgesamt.</summary>
    [ObservableProperty] private decimal? _quotaLimit;

    /// <summary>Obergrenze der Gesamt-Drucke.</summary>
    public int MaxQuota => 9999;

    /// <summary>
    /// Backing field; only UpdateQuotaText writes it, through the private setter.
    /// </summary>
    private string _quotaText = "";

    /// <summary>Stand der Gesamtanzahl, eine Zeile.</summary>
    public string QuotaText
    {
        get => _quotaText;
        private set => SetProperty(ref _quotaText, value);
    }

    /// <summary>
    /// Backing field; set only by UpdateQuotaText from the remaining quota.
    /// </summary>
    private bool _quotaUsedUp;

    /// <summary>Ob die Gesamtzahl erreicht ist.</summary>
    public bool QuotaUsedUp
    {
        get => _quotaUsedUp;
        private set => SetProperty(ref _quotaUsedUp, value);
    }

    /// <summary>Gewählter Drucker, null für den ersten erkannten Fotodrucker.</summary>
    [ObservableProperty] private Choice<string>? _selectedPrinter = new(null!, "");

    /// <summary>Gewähltes Papierformat.</summary>
    [ObservableProperty] private Choice<string>? _selectedFormat;

    /// <summary>Anzahl Abzüge je Gast.</summary>
    [ObservableProperty] private Choice<int>? _selectedCopies;

    /// <summary>Diagnosebefund zum aktuellen Drucker, eine Zeile.</summary>
    [ObservableProperty] private string? _diagnosis = "";

    /// <summary>Wird gerade gedruckt.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestPrintCommand)), NotifyCanExecuteChangedFor(nameof(InstallDriverCommand))]
    private bool _isBusy;

    /// <summary>Meldung zum Testdruck.</summary>
    [ObservableProperty] private string? _status;

    /// <summary>Meldung zur Treiber-Installation.</summary>
    [ObservableProperty] private string? _driverStatus;

    public PrinterSettingsViewModel(AppServices services)
    {
        _services = services;
        Health = new PrinterHealthViewModel(services);

        AppSettings settings = services.Settings.Load();
        // PrintEnabled false gives Off whatever PrintGuestChoice says; otherwise the guest-choice
        // flag picks between GuestChoice and Automatic.
        Mode = settings.PrintEnabled ? settings.PrintGuestChoice ? PrintMode.GuestChoice : PrintMode.Automatic : PrintMode.Off;
        // Uses First, so the id returned by PrintFormats.ById must appear in Formats, or the
        // constructor throws.
        SelectedFormat = Formats.First(f => f.Value == PrintFormats.ById(settings.PrintFormat).Id);
        // An unknown stored copy count falls back to the first option; for example, a stored 5
        // shows as 1 copy.
        SelectedCopies = CopyOptions.FirstOrDefault(c => c.Value == settings.PrintCopies) ?? CopyOptions[0];
        // Clamping to 1..PrintRun.MaxCopies makes every stored value match an entry: a stored 0
        // becomes 1 and 50 becomes MaxCopies. MaxCopyOptions[1], meaning 2, is used only if
        // nothing matches.
        SelectedMaxCopies = MaxCopyOptions.FirstOrDefault(c => c.Value == Math.Clamp(settings.PrintMaxCopies, 1, PrintRun.MaxCopies))
            ?? MaxCopyOptions[1];
        GalleryEnabled = settings.GalleryEnabled;
        GalleryReprints = settings.GalleryReprints;
        // Brings a stored timeout back into the gallery range before it is shown.
        GalleryTimeoutSeconds = TimeSettings.Gallery.Clamp(settings.GalleryTimeoutSeconds);
        QuotaEnabled = settings.PrintQuotaEnabled;
        QuotaLimit = PrintQuota.Limit(settings);
        UpdateQuotaText(settings);

        BundledDrivers = services.Drivers.Bundled();
        // LoadPrinters runs before `_loaded` becomes true, so selecting the saved printer here
        // does not save.
        LoadPrinters(settings);
        _loaded = true;
        // The diagnosis starts without being awaited; its result arrives later on the UI context.
        _ = UpdateDiagnosisAsync();
    }

    /// <summary>Ob die Fotobox unter Windows läuft.</summary>
    public bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>Zustand des Druckers.</summary>
    public PrinterHealthViewModel Health { get; }

    /// <summary>Beobachtet den Drucker, solange die Seite offen ist.</summary>
    public override void OnShown() => Health.OnShown();

    /// <summary>Beim Verlassen endet die Beobachtung.</summary>
    public override void OnClosed() => Health.OnClosed();

    [RelayCommand]
    private void Refresh()
    {
        // Clearing `_loaded` around the reload keeps the reset printer selection from being saved.
        // OnSelectedPrinterChanged still refreshes the hint.
        _loaded = false;
        LoadPrinters(_services.Settings.Load());
        _loaded = true;
        _ = UpdateDiagnosisAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task TestPrintAsync()
    {
        // Setting IsBusy re-evaluates CanExecute for both TestPrintCommand and
        // InstallDriverCommand.
        IsBusy = true;
        Status = "Testseite wird vorbereitet …";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Status is set where the UI
            // expects it.
            PrintResult result = await _services.Printing.PrintTestPageAsync(_services.Settings.Load(), _services.EnsurePhotoFolder()).ConfigureAwait(true);
            // Success names the print file. A failure shows the message alone when there is no
            // file, or the message followed by the file in brackets.
            Status = result.Printed ? "Testseite geschickt. Druckbild: " + result.PrintFile
                : result.PrintFile == null ? result.Message
                : result.Message + " (" + result.PrintFile + ")";
        }
        finally
        {
            // Reset in finally, so the commands become usable again even if printing throws.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task InstallDriverAsync(BundledDriver driver)
    {
        IsBusy = true;
        // IsBusy is set first, so a second install or a test print cannot start while this one
        // waits.
        DriverStatus = "Treiber „" + driver.Name + "“ wird installiert … Bitte die Windows-Abfrage bestätigen.";
        try
        {
            DriverStatus = await _services.Drivers.InstallAsync(driver).ConfigureAwait(true);
            // Rereads queues so a printer created by the driver appears in the list and the
            // diagnosis.
            Refresh();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenDownload(DriverDownload download)
    {
        string? error = SystemLauncher.Open(download.Url);
        // A failed launch shows the error together with the address, so it can be opened by hand.
        if (error != null) DriverStatus = "Die Seite lässt sich nicht öffnen: " + error + ". Adresse: " + download.Url;
    }

    [RelayCommand]
    private void ResetQuota() => UpdateQuotaText(_services.Settings.Update(PrintQuota.Reset));

    private void UpdateQuotaText(AppSettings settings)
    {
        // Usage is evaluated against the current local time.
        int used = PrintQuota.Used(settings, DateTime.Now);
        QuotaText = settings.PrintQuotaEnabled
            ? $"{used} von {PrintQuota.Limit(settings)} gedruckt"
            : $"Bisher gedruckt: {used}";
        // The used-up flag depends only on Remaining reaching zero, not on the text chosen above.
        QuotaUsedUp = PrintQuota.Remaining(settings, DateTime.Now) == 0;
    }

    private bool CanRun() => !IsBusy;

    private IReadOnlyList<PrinterQueue> _queues = Array.Empty<PrinterQueue>();

    private void LoadPrinters(AppSettings settings)
    {
        IReadOnlyList<PrinterQueue> queues = _services.Printing.Queues();
        // Kept so OnSelectedPrinterChanged can compute a hint without querying the queues again.
        _queues = queues;

        // A null value means automatic selection; it is always the first entry and the fallback
        // below.
        var choices = new List<Choice<string?>> { new(null, "Automatisch: erster erkannter Fotodrucker") };
        choices.AddRange(OrderForChoice(queues).Select(q => new Choice<string?>(q.Name, Label(q))));

        // Gespeicherter, aber nicht mehr vorhandener Drucker bleibt anwählbar und auffällig.
        string? saved = settings.PrinterName;
        // A saved printer that no queue matches is still listed, with a suffix, so the stored
        // choice stays selected rather than silently switching to automatic.
        if (saved != null && queues.All(q => q.Name != saved)) choices.Add(new Choice<string?>(saved, saved + " (nicht gefunden)"));

        Printers = choices;
        // The saved name is always in the list, and a null name matches the automatic entry, so
        // Printers[0] is only a last resort.
        SelectedPrinter = Printers.FirstOrDefault(p => p.Value == settings.PrinterName) ?? Printers[0];
        // Set explicitly because assigning an equal selection raises no change callback that would
        // update the hint.
        PrinterHint = Hint(SelectedPrinter.Value, queues);
    }

    /// <summary>Fotodrucker zuerst, so wie der Änderungsdialog es tut.</summary>
    public static IReadOnlyList<PrinterQueue> OrderForChoice(IReadOnlyList<PrinterQueue> queues) =>
        queues.OrderBy(q => PrintService.IsPhotoPrinter(q) ? 0 : PrintService.IsVirtualPrinter(q) ? 2 : 1).ToList();

    /// <summary>Name mit Offline-Hinweis, was jeder Dialog anzeigt.</summary>
    public static string Label(PrinterQueue queue) =>
        queue.Name + (queue.Offline ? " (offline)" : "") + (PrintService.IsVirtualPrinter(queue) ? " (kein echter Drucker)" : "");

    /// <summary>Was gut oder schlecht ist für den gewählten Drucker; null wenn nichts zu sagen ist.</summary>
    public static string? Hint(string? chosen, IReadOnlyList<PrinterQueue> queues)
    {
        if (chosen == null)
        {
            // For automatic selection, a hint appears only when queues exist and none of them is a
            // photo printer. An empty list, or any photo printer, gives null.
            return queues.Count <= 0 || queues.Any(PrintService.IsPhotoPrinter) ? null
                : "Automatisch nimmt die Fotobox nur erkannte Fotodrucker. Einen anderen Drucker hier ausdrücklich wählen; das Papier wird dann nach Größe gewählt.";
        }

        PrinterQueue? queue = queues.FirstOrDefault(q => q.Name == chosen);
        // A name with no queue, such as a missing saved printer, gets no hint here.
        if (queue == null) return null;
        if (PrintService.IsVirtualPrinter(queue))
        {
            return "„" + queue.Name + "“ schreibt eine Datei oder faxt, er druckt keine Fotos. Bitte einen Fotodrucker wählen.";
        }

        // With no recognised model, paper is matched by size; a known model gets its tuned notes.
        PrinterModel? model = PrintService.Model(queue);
        return model == null
            ? "Papier wird nach Größe gewählt. Für dieses Modell hat die Fotobox keine eigenen Hinweise; prüf Format und Rand mit der Testseite."
            : "Vorab abgestimmt auf den " + model.Name + " (nach den Treiberangaben des Herstellers). Prüf ihn mit der Testseite.";
    }

    private string? _printerHint;

    /// <summary>Was gut oder schlecht ist für den gewählten Drucker, eine Zeile.</summary>
    public string? PrinterHint
    {
        get => _printerHint;
        private set => SetProperty(ref _printerHint, value);
    }

    [RelayCommand]
    private void AddPrinter()
    {
        // Opens the Windows printers settings page; a non-null return is the error text.
        string? error = _services.OpenUrl("ms-settings:printers");
        if (error != null)
        {
            DriverStatus = "Die Windows-Einstellungen lassen sich nicht öffnen: " + error + ". Bitte über Start › Einstellungen › Bluetooth und Geräte › Drucker und Scanner.";
            return;
        }

        // Armed only when the settings page opened, so a failed launch never triggers a reread.
        _refreshOnReturn = true;
        DriverStatus = "Windows-Einstellungen sind offen. Wenn der Drucker hinzugefügt ist, hierher zurückkehren; die Liste wird dann neu gelesen (sonst „Neu suchen“).";
    }

    /// <summary>Liest die Druckerliste neu, wenn das Fenster nach dem Hinzufügen eines Druckers wieder aktiv wird.</summary>
    public void OnWindowActivated()
    {
        // Does nothing unless AddPrinter armed the flag; clearing it first makes the refresh
        // happen only once.
        if (!_refreshOnReturn) return;
        _refreshOnReturn = false;
        Refresh();
    }

    private void Save()
    {
        // Nothing is saved during loading or while any selection is null.
        if (!_loaded || SelectedPrinter == null || SelectedFormat == null || SelectedCopies == null || SelectedMaxCopies == null) return;

        // Every writable field is rewritten in one update; the returned settings feed the quota
        // line.
        AppSettings settings = _services.Settings.Update(s =>
        {
            s.PrintEnabled = Mode != PrintMode.Off;
            // When the mode is Off, the stored guest-choice flag is left unchanged.
            if (Mode != PrintMode.Off) s.PrintGuestChoice = Mode == PrintMode.GuestChoice;
            s.PrinterName = SelectedPrinter.Value;
            s.PrintFormat = SelectedFormat.Value;
            s.PrintCopies = SelectedCopies.Value;
            s.PrintMaxCopies = SelectedMaxCopies.Value;
            s.GalleryEnabled = GalleryEnabled;
            s.GalleryReprints = GalleryReprints;
            s.PrintQuotaEnabled = QuotaEnabled;
            // A null limit keeps the stored limit. Otherwise the value is rounded with
            // Math.Round's banker's rounding and clamped to 1..9999: 2.5 becomes 2, 0.4 becomes 1,
            // and 12000 becomes 9999.
            if (QuotaLimit is decimal n)
            {
                s.PrintQuotaLimit = (int)Math.Clamp(Math.Round(n), 1, MaxQuota);
            }
        });
        UpdateQuotaText(settings);
        // The diagnosis is rerun because the printer or format may have changed.
        _ = UpdateDiagnosisAsync();
    }

    /// <summary>Fragt den gewählten Drucker und sagt eine Zeile, was die Fotobox tut und woran es hakt.</summary>
    private async Task UpdateDiagnosisAsync()
    {
        // Off Windows, no queue or paper query is made; only this fixed note is shown.
        if (!OperatingSystem.IsWindows())
        {
            Diagnosis = "Auf diesem Rechner wird nicht gedruckt. Jedes Druckbild wird trotzdem fertig aufbereitet und im Ordner „Drucke“ abgelegt.";
            return;
        }

        // The run number is taken before any await, so later runs supersede this one.
        int run = ++_diagnosisRun;
        AppSettings settings = _services.Settings.Load();
        // The queue actually used may differ from the stored name; the comparison below reports
        // that.
        PrinterQueue? queue = PrintService.ResolvePrinter(settings, _services.Printing.Queues());
        string? printer = queue?.Name;
        if (printer == null)
        {
            Diagnosis = settings.PrinterName == null
                ? "Kein Fotodrucker gefunden. Ist der Drucker eingeschaltet, per USB verbunden und sein Treiber installiert? Danach „Neu suchen“. Ein Drucker, den die Fotobox nicht von selbst erkennt, lässt sich oben ausdrücklich wählen."
                : "Drucker „" + settings.PrinterName + "“ nicht gefunden.";
            return;
        }

        // Non-null here because the printer name came from this queue.
        string offline = queue!.Offline
            ? " Achtung: Windows meldet ihn als offline (ausgeschaltet, USB getrennt oder anderer Anschluss)."
            : "";
        string? requested = settings.PrinterName;
        // When a different queue than the requested one was resolved, that is appended to the same
        // suffix.
        if (requested != null && requested != printer)
        {
            offline += " „" + requested + "“ ist offline, deshalb wird die Kopie an diesem Anschluss benutzt.";
        }

        // An interim line shows until the paper query returns.
        Diagnosis = "Drucker: " + printer + ". Papier wird geprüft …";
        string result;
        try
        {
            // The paper query runs off the UI thread; the inner platform check ensures it is only
            // made on Windows.
            IReadOnlyList<DriverPaper> papers = await Task.Run(() => OperatingSystem.IsWindows()
                ? WindowsPrinting.Papers(printer) : Array.Empty<DriverPaper>()).ConfigureAwait(true);
            result = Describe(printer, PrintService.Model(queue!), PrintFormats.ById(settings.PrintFormat), papers) + offline;
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into a diagnosis line instead of escaping the
            // unawaited task.
            App.LogError(ex);
            result = "Drucker: " + printer + ". Die Papierliste ließ sich nicht abfragen: " + ex.Message;
        }

        // For example, if runs 3 and 4 overlap and run 3 finishes last, its result is dropped.
        if (run == _diagnosisRun) Diagnosis = result;
    }

    /// <summary>Der Befund als Text, ohne den computergebundenen Teil, damit er sich testen lässt.</summary>
    public static string Describe(string printer, PrinterModel? model, PrintFormat format, IReadOnlyList<DriverPaper> papers)
    {
        // Looks for a driver paper that fits the configured format; null means none was found.
        DriverPaper? paper = PrintFormats.MatchPaper(format, papers);
        // A matching paper is named; otherwise the model-specific missing-paper text explains the
        // gap.
        string text = paper != null
            ? $"Drucker: {printer}. Papier im Treiber für {format.Label}: {paper.Name}."
            : "Drucker: " + printer + ". " + PrinterModels.MissingPaper(printer, model, format, papers);

        if (paper != null)
        {
            // Format warnings only apply when a paper was found.
            string? note = PrinterModels.FormatWarning(model, format);
            if (note != null) text += " " + note;
        }

        if (model != null)
        {
            // A known model lists its formats only if it supports the current one, but its strip
            // note is always added.
            text += (model.Supports(format) ? $" Der {model.Name} kann {model.FormatList}." : "")
                + " " + model.StripNote + ".";
        }
        else if (paper != null)
        {
            // An unknown model with a matching paper gets test-page advice, plus either the strip
            // paper found or how strips are cut instead.
            text += " Das Papier wurde nach Größe gefunden; prüf Rand und Ausrichtung mit der Testseite."
                + (PrintFormats.MatchStripPaper(papers) is { } strip
                    ? " Für Fotostreifen nimmt die Fotobox das Treiberpapier „" + strip.Name + "“."
                    : " Fotostreifen schneidet er nur über eine eigene Warteschlange mit eingeschaltetem Schnitt (Admin › Layouts).");
        }

        return text;
    }

    /// <summary>
    /// These callbacks route changes to Save, which ignores them until loading is done.
    /// </summary>
    partial void OnModeChanged(PrintMode value) => Save();
    partial void OnSelectedMaxCopiesChanged(Choice<int> value) => Save();
    partial void OnGalleryEnabledChanged(bool value) => Save();
    partial void OnGalleryReprintsChanged(bool value) => Save();

    /// <summary>
    /// The gallery timeout bypasses Save: it writes only this field, clamped to the gallery range,
    /// and triggers no diagnosis.
    /// </summary>
    partial void OnGalleryTimeoutSecondsChanged(int value)
    {
        if (!_loaded) return;
        _services.Settings.Update(s => s.GalleryTimeoutSeconds = TimeSettings.Gallery.Clamp(value));
    }

    partial void OnQuotaEnabledChanged(bool value) => Save();
    partial void OnQuotaLimitChanged(decimal? value) => Save();

    /// <summary>
    /// The hint is updated even during loading; only the save respects `_loaded`.
    /// </summary>
    partial void OnSelectedPrinterChanged(Choice<string>? value)
    {
        PrinterHint = Hint(value?.Value, _queues);
        Save();
    }

    partial void OnSelectedFormatChanged(Choice<string>? value) => Save();
    partial void OnSelectedCopiesChanged(Choice<int>? value) => Save();
}
