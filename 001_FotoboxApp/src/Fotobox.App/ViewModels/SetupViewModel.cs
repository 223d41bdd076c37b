/*
 * Runs the first-run guided setup as eight fixed steps, some of which embed their own settings
 * screen, and moves between them by changing Index. Each index change updates the step flags and
 * stores the reached step title, plus EULA acceptance once past the welcome, so a restart can
 * resume there. Arriving on the last step starts a readiness check. It publishes placeholder items
 * at once, then checks printer, storage and PIN concurrently, replacing each item as its check
 * finishes unless a newer run has begun. The class also handles license key entry, the default-PIN
 * question and a cached print preview bitmap.
 */
using System.ComponentModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Licensing;
using Fotobox.Core.Layouts;

namespace Fotobox.App.ViewModels;

/// <summary>Kurzanleitung für Neue. Jede Einstellung gibt es hier auch allein im Einstellungs-Fenster, diese Schritte sammeln sie.</summary>
public partial class SetupViewModel : ViewModelBase
{
    /// <summary>
    /// 10 GiB in bytes (10,737,418,240); the L suffix keeps the multiplication in long, where int
    /// would overflow.
    /// </summary>
    private const long LowDiskBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>
    /// Wait between the PIN-saved event and moving on; a zero or negative value skips the wait,
    /// because OnPinSaved only delays when it is greater than zero.
    /// </summary>
    public static TimeSpan PinSavedPause { get; set; } = TimeSpan.FromMilliseconds(700);

    private readonly MainViewModel _main;
    private readonly AppServices _services;
    private readonly CameraSettingsViewModel _camera;
    private readonly SecurityViewModel _security;
    private readonly SetupAppearanceViewModel _appearance;
    /// <summary>
    /// Serializes the stale-run check and the publish in Collect, so results of concurrent checks
    /// neither interleave nor overwrite a newer run.
    /// </summary>
    private readonly object _readinessLock = new();
    /// <summary>
    /// Null means not tested, or the camera selection changed since the test; true or false is the
    /// outcome of the last finished test.
    /// </summary>
    private bool? _cameraTest;
    /// <summary>
    /// Previous IsBusy value, kept so a busy-to-idle transition can be recognised as a finished
    /// test.
    /// </summary>
    private bool _cameraWasBusy;
    /// <summary>
    /// Set by OnPinSaved and cleared on every index change; while set, Next on the PIN step skips
    /// the own-PIN and default-PIN handling.
    /// </summary>
    private bool _pinSaved;
    /// <summary>
    /// Raised by each UpdateReadiness run; results that arrive carrying an older number are thrown
    /// away.
    /// </summary>
    private int _readinessRun;
    /// <summary>
    /// Created lazily by the PrintPreview getter and disposed only by InvalidatePrintPreview.
    /// </summary>
    private Bitmap? _printPreview;

    /// <summary>Die laufende Bereitschaftsprüfung am Ende der Kurzanleitung.</summary>
    public Task ReadinessChecked { get; private set; } = Task.CompletedTask;

    public SetupViewModel(MainViewModel main, AppServices services, bool firstRun = false)
    {
        _main = main;
        _services = services;
        var settings = services.Settings.Load();
        // True only if the stored acceptance matches the current EULA version, so a newer EULA has
        // to be accepted again.
        AcceptEula = settings.AcceptedEula == LegalTexts.EulaVersion;

        _camera = new CameraSettingsViewModel(services);
        _camera.PropertyChanged += OnCameraChanged;
        _security = new(services, RequirePassword, true);
        _security.Saved += OnPinSaved;
        _appearance = new(services);

        // The titles double as keys: resuming, GoToStep and the readiness Jump commands all find
        // steps by title.
        Steps = new[]
        {
            new SetupStep("Willkommen", null),
            new SetupStep("Lizenz", null),
            new SetupStep("Kamera", _camera),
            new SetupStep("Drucker", new PrinterSettingsViewModel(services)),
            new SetupStep("Speicherort", new StorageSettingsViewModel(services)),
            new SetupStep("PIN", _security),
            new SetupStep("Auftritt", _appearance),
            new SetupStep("Fertig", null),
        };
        // Numbers are 1-based for display; only the final step is marked as last.
        for (var i = 0; i < Steps.Count; i++) Steps[i].Number = i + 1;
        Steps[^1].IsLast = true;

        // Wer die Kurzanleitung unterbrochen hat, macht dort weiter, wo er war.
        var resumeAt = firstRun && AcceptEula
            ? Steps.ToList().FindIndex(s => s.Title == settings.SetupStep)
            : -1;
        // Both 0 (welcome) and -1 (title not found, not a first run, or EULA not yet accepted)
        // start at the beginning. For example, a stored "Drucker" gives 3 and opens the printer
        // screen.
        if (resumeAt > 0)
        {
            Index = resumeAt;
            Step.Content?.OnShown();
            // Set after Index on purpose: the Index change runs OnIndexChanged, which clears
            // ResumeNotice.
            ResumeNotice = "Willkommen zurück. Deine Einstellungen sind gespeichert, es geht hier weiter.";
        }

        // Needed when Index stays 0, because then no change notification runs UpdateSteps.
        UpdateSteps();
        UpdateLicense();
    }

    public IReadOnlyList<SetupStep> Steps { get; }
    public string ProductName => "Fotobox von EvsaTo";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Step), nameof(IsWelcome), nameof(IsLicenseStep), nameof(IsPrinterStep), nameof(IsDone), nameof(IsFirst), nameof(IsLast), nameof(StepCounter))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand))]
    public partial int Index { get; set; }

    /// <summary>
    /// Clears the per-step state first, so a pending default-PIN question or a saved-PIN flag never
    /// carries over to another step.
    /// </summary>
    partial void OnIndexChanged(int oldValue, int newValue)
    {
        ResumeNotice = null;
        AskKeepDefaultPin = false;
        _pinSaved = false;
        UpdateSteps();
        // Den erreichten Schritt merken, damit ein Neustart hier weitermacht
        var accepted = AcceptEula && newValue > 0;
        // Writes the title rather than the index, so a resume still finds the step by name.
        var title = Steps[newValue].Title;
        _services.Settings.Update(s =>
        {
            // EULA acceptance is stored only once the welcome step is left with the box ticked.
            if (accepted) s.AcceptedEula = LegalTexts.EulaVersion;
            s.SetupStep = title;
        });
        // Die Lage auf dem Zielrechner, sobald Neue durch ist
        if (IsDone) UpdateReadiness();
    }

    /// <summary>
    /// Index stays within 0 to Count-1 because Next stops on the last step and Back is disabled on
    /// the first.
    /// </summary>
    public SetupStep Step => Steps[Index];
    public bool IsWelcome => Index == 0;
    public bool IsLicenseStep => Index == 1;

    /// <summary>Der Drucker-Schritt: hier wird das Format gewählt und sein Vorschaubild steht daneben.</summary>
    public bool IsPrinterStep => Step.Content is PrinterSettingsViewModel;
    public bool IsDone => Index == Steps.Count - 1;
    public bool IsFirst => Index == 0;
    public bool IsLast => IsDone;
    /// <summary>
    /// For example, Index 2 of 8 steps reads "SCHRITT 3 VON 8".
    /// </summary>
    public string StepCounter => $"SCHRITT {Index + 1} VON {Steps.Count}";

    /// <summary>Wo Neue schon einmal war: dann geht es dort weiter und der Hinweis sagt, dass nichts verloren ist.</summary>
    [ObservableProperty] public partial string? ResumeNotice { get; set; }

    /// <summary>Ohne Zustimmung zu den Lizenzbedingungen geht es vom Willkommen nicht weiter.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NextCommand))] public partial bool AcceptEula { get; set; }
    [ObservableProperty] public partial bool IsEulaOpen { get; set; }
    public string Eula => LegalTexts.Eula;
    [ObservableProperty] public partial string? KeyInput { get; set; } = "";
    [ObservableProperty] public partial string LicenseText { get; set; } = "";
    [ObservableProperty] public partial bool IsLicensed { get; set; }
    [ObservableProperty] public partial string? LicenseError { get; set; }
    public bool HasShop => !string.IsNullOrWhiteSpace(AppServices.ShopUrl);
    /// <summary>Läuft die Testzeit bald ab oder ist sie vorbei, steht hier, was die Lizenz kostet.</summary>
    [ObservableProperty] public partial string? PriceHint { get; private set; }
    [ObservableProperty] public partial string? ShopProblem { get; set; }

    [ObservableProperty] public partial PasswordPromptViewModel? Prompt { get; set; }
    [ObservableProperty] public partial bool AskKeepDefaultPin { get; set; }

    /// <summary>Die Lage am Ende der Kurzanleitung.</summary>
    [ObservableProperty] public partial IReadOnlyList<ReadinessItem> Readiness { get; set; } = Array.Empty<ReadinessItem>();
    [ObservableProperty] public partial string ReadinessSummary { get; set; } = "";

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        // On the PIN step, a password typed into the fields is saved through the security screen
        // and the move on happens later in OnPinSaved. If the factory PIN is still active, the
        // first press only asks, and a second press with the question showing goes on.
        if (IsLast) return;
        // Ein eingetippter Schlüssel wird beim Weitergehen aktiviert
        if (IsLicenseStep && !string.IsNullOrWhiteSpace(KeyInput)) { ActivateLicense(); if (LicenseError != null) return; }
        if (Step.Content == _security && !_pinSaved)
        {
            // Tippt Neue gleich eine eigene?
            if (_security.NewPassword.Length > 0 || _security.RepeatPassword.Length > 0) { _security.SetPasswordCommand.Execute(null); return; }
            // Mit der Werks-PIN einmal nachfragen, ob sie bleiben soll
            if (!AskKeepDefaultPin && _security.CheckDefaultPinAsync().GetAwaiter().GetResult()) { AskKeepDefaultPin = true; return; }
        }
        GoTo(Index + 1);
    }

    /// <summary>
    /// Next is disabled on the last step, and on the welcome step until the EULA is accepted.
    /// </summary>
    private bool CanGoNext() => !IsLast && (!IsWelcome || AcceptEula);

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => GoTo(Index - 1);

    private bool CanGoBack() => !IsFirst;

    /// <summary>
    /// Moves on only if the PIN step is still showing, so an answer arriving after navigation
    /// cannot skip another step.
    /// </summary>
    [RelayCommand] private void KeepDefaultPin() { AskKeepDefaultPin = false; if (Step.Content == _security) GoTo(Index + 1); }
    [RelayCommand] private void ChooseOwnPin() => AskKeepDefaultPin = false;

    [RelayCommand] private void ShowEula() => IsEulaOpen = true;
    [RelayCommand] private void CloseEula() => IsEulaOpen = false;
    [RelayCommand] private void AcceptAndCloseEula() { AcceptEula = true; IsEulaOpen = false; }

    [RelayCommand]
    private void ActivateLicense()
    {
        // Activate returns an error text, or null on success; the input is cleared only on
        // success, so a wrong key stays editable.
        LicenseError = _services.License.Activate(KeyInput);
        if (LicenseError == null) KeyInput = "";
        UpdateLicense();
    }

    /// <summary>Kopieren ist die eine Hälfte, der Schlüssel erst einfügen die andere. Ein Mausklick reicht, erkannt wird der Schlüssel im Text.</summary>
    public void PasteKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            LicenseError = "In der Zwischenablage liegt kein Text. Bitte den Schlüssel in der E-Mail markieren und kopieren.";
            return;
        }
        // A single recognised key wins outright; the marker and blank-line cut below are used only
        // when Find returns none or several.
        var found = ShortLicenseKey.Find(text);
        var t = text.ReplaceLineEndings("\n");
        // Die Mail nennt vor dem Schlüssel noch Auftrag und E-Mail, die dürfen nicht mit in das Feld.
        // Eine Leerzeile beendet den Schlüssel.
        var start = t.IndexOf("FOTOBOX-", StringComparison.Ordinal);
        // A start of 0 needs no cut, and -1 (no marker) keeps the whole text.
        if (start > 0) t = t[start..];
        var end = t.IndexOf("\n\n", StringComparison.Ordinal);
        // Otherwise the field gets the text from the marker up to the first blank line, trimmed;
        // without a blank line it keeps everything to the end.
        KeyInput = found.Count == 1 ? found[0] : (end > 0 ? t[..end] : t).Trim();
        // Pasting activates at once, so the result or error shows without a further click.
        ActivateLicense();
    }

    [RelayCommand] private void OpenShop() => ShopProblem = _services.OpenShop();

    [RelayCommand]
    private void Finish()
    {
        // Clearing SetupStep keeps a later start from resuming the guide.
        _services.Settings.Update(s => { s.SetupCompleted = true; s.AcceptedEula = LegalTexts.EulaVersion; s.SetupStep = null; });
        // Nach der Kurzanleitung geht's direkt zum Start
        _main.ShowStart();
    }

    public override void OnEscape()
    {
        // Escape closes the innermost layer first: password prompt, then EULA, then the
        // default-PIN question.
        if (Prompt != null) { Prompt.OnEscape(); return; }
        if (IsEulaOpen) { IsEulaOpen = false; return; }
        if (AskKeepDefaultPin) AskKeepDefaultPin = false;
    }

    public override void OnClosed()
    {
        // Forwards closing to every embedded screen, so for example the appearance screen's
        // refresh timer is stopped.
        foreach (var s in Steps) s.Content?.OnClosed();
    }

    private void GoTo(int index)
    {
        // Index is set first so Step already refers to the new step when its OnShown runs.
        Index = index;
        Step.Content?.OnShown();
    }

    private void UpdateSteps()
    {
        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].IsCurrent = i == Index;
            // Every step before the current one counts as done, including steps skipped with
            // GoToStep.
            Steps[i].IsDone = i < Index;
        }
    }

    private void UpdateLicense()
    {
        var license = _services.License.Current;
        IsLicensed = license != null;
        var trial = _services.TrialStatus;
        // Licensed: licence number, with the licensee name unless it is "Shop". No licence and a
        // running or unknown trial: the reminder, or a 14-day fallback text. Expired trial: the
        // locked text.
        LicenseText = license != null
            ? (license.Licensee == "Shop" ? $"Lizenz Nr. {license.Number}" : $"{license.Licensee} · Lizenz Nr. {license.Number}") + ". Die Fotobox ist freigeschaltet, ohne Zeitlimit."
            : trial is null or { IsExpired: false }
                ? TrialTexts.Reminder(trial) ?? $"Ohne Schlüssel: 14 Tage kostenlos mit allen Funktionen ({trial?.DaysLeftText ?? "noch 14 Tage"}), danach ist eine Lizenz nötig. Den Schlüssel kannst du jederzeit unter Einstellungen › Lizenz & Updates nachtragen."
                : $"Sichere dir deine Fotobox: {TrialTexts.LockedText}";
        // Preis nur nennen, wenn die Testzeit bald endet oder vorbei ist
        PriceHint = license == null && trial is { IsExpired: true } or { IsEndingSoon: true } ? _services.PriceHint : null;
    }

    private void RequirePassword(string title, string confirmText, Action then)
    {
        var hash = _services.Settings.Load().AdminPasswordHash;
        // With no stored hash, or while the factory PIN is still active, the action runs without
        // asking.
        if (hash == null || _security.CheckDefaultPinAsync().GetAwaiter().GetResult()) { then(); return; }
        // On success the prompt removes itself before running the action; on cancel it is only
        // removed.
        Prompt = new PasswordPromptViewModel(title, hash, _services.LoginGuard,
            () => { Prompt = null; then(); }, () => Prompt = null, confirmText);
    }

    /// <summary>
    /// Advances only if the PIN step is still showing and _pinSaved is still set after the pause;
    /// navigating away clears it, so a late continuation does not skip a step.
    /// </summary>
    private async void OnPinSaved()
    {
        _pinSaved = true;
        // Kurz zeigen, dass gespeichert wurde, dann weiter
        if (PinSavedPause > TimeSpan.Zero) await Task.Delay(PinSavedPause);
        if (Step.Content == _security && _pinSaved) GoTo(Index + 1);
    }

    private void OnCameraChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ein anderes Gerät heißt: der Test von gerade eben sagt nichts mehr über die Kamera, die jetzt ausgewählt ist
        if (e.PropertyName == nameof(_camera.SelectedCamera)) { _cameraTest = null; return; }
        if (e.PropertyName != nameof(_camera.IsBusy)) return;
        // Ist der Test fertig, zählt, ob er geklappt hat
        if (_cameraWasBusy && !_camera.IsBusy) _cameraTest = !_camera.IsError;
        _cameraWasBusy = _camera.IsBusy;
    }

    // Springt zum Schritt mit diesem Titel, etwa aus der Liste am Ende
    [RelayCommand]
    private void GoToStep(string title)
    {
        var index = Steps.ToList().FindIndex(s => s.Title == title);
        // Unknown titles are ignored.
        if (index >= 0) GoTo(index);
    }

    private void UpdateReadiness()
    {
        var items = new List<ReadinessItem>();
        var settings = _services.Settings.Load();
        // Jede Runde bekommt eine Nummer: Ergebnisse einer älteren Runde zählen nicht mehr
        var run = ++_readinessRun;
        var license = _services.License.Current;
        items.Add(license != null
            ? new("Lizenz", $"Vollversion · Lizenz Nr. {license.Number}", CheckState.Ok)
            : _services.TrialStatus is null or { IsExpired: false }
                ? new("Lizenz", "Testversion – " + (_services.TrialStatus?.DaysLeftText ?? "noch 14 Tage") + ", danach Lizenz nötig", CheckState.Attention, "Schlüssel eingeben", Jump("Lizenz"))
                : new("Lizenz", "Testzeit vorbei – mit Lizenzschlüssel geht es sofort weiter, alles bleibt erhalten", CheckState.Attention, "Schlüssel eingeben", Jump("Lizenz")));
        // A demo camera is flagged first, whatever the test result.
        items.Add(CameraKinds.Effective(settings) == "demo"
            ? new("Kamera", "Demo-Kamera – für die Feier „Automatisch“, Canon, Nikon oder Sony wählen", CheckState.Attention, "Ändern", Jump("Kamera"))
            : _cameraTest == true ? new("Kamera", "Testfoto ist gelungen", CheckState.Ok)
            : _cameraTest == false ? new("Kamera", "Das Testfoto hat nicht geklappt", CheckState.Attention, "Erneut testen", Jump("Kamera"))
            : new("Kamera", "Noch nicht getestet – am besten jetzt ein Testfoto machen", CheckState.Unknown, "Testen", Jump("Kamera")));

        // Drucker, Speicher und PIN werden im Hintergrund geprüft, bis dahin steht ein Platzhalter.
        ReadinessItem printer = !settings.PrintEnabled
            ? new("Drucker", "Drucken ist ausgeschaltet", CheckState.Unknown, "Ändern", Jump("Drucker"))
            : !OperatingSystem.IsWindows()
                ? new("Drucker", "Auf diesem Rechner wird nicht gedruckt", CheckState.Unknown)
                : new("Drucker", "Wird gesucht …", CheckState.Unknown);
        ReadinessItem storage = new("Speicher", "Wird geprüft …", CheckState.Unknown);
        ReadinessItem pin = new("Admin-PIN", "Wird geprüft …", CheckState.Unknown);

        // Always publishes the five items in a fixed order. Unknown items count as open too, so
        // two attention items and one unknown one give the three-point summary.
        void Publish()
        {
            Readiness = new List<ReadinessItem> { items[0], items[1], printer, storage, pin };
            var open = Readiness.Count(i => !i.IsOk);
            ReadinessSummary = open == 0 ? "Alles geprüft. Viel Freude bei der ersten Feier!"
                : $"{(open == 1 ? "Einen Punkt solltest du dir vor der ersten Feier noch ansehen." : $"{open} Punkte solltest du dir vor der ersten Feier noch ansehen.")}";
        }

        Publish();

        var printerCheck = settings.PrintEnabled && OperatingSystem.IsWindows() ? CheckPrinterAsync(settings) : Task.FromResult(printer);
        // The disk query runs on the thread pool; the printer search moves its queue listing to
        // the pool inside CheckPrinterAsync.
        var storageCheck = Task.Run(CheckStorage);
        var pinCheck = CheckPinAsync(settings);

        // The set delegates assign the local printer, storage and pin variables, so each Publish
        // includes every result gathered so far.
        async Task Collect(Task<ReadinessItem> check, Action<ReadinessItem> set)
        {
            var item = await check;
            lock (_readinessLock)
            {
                // Eine neuere Runde hat die Liste übernommen: dieses Ergebnis gilt nicht mehr
                if (run != _readinessRun) return;
                set(item); Publish();
            }
        }

        // Completes when all three checks are collected, including collections dropped because a
        // newer run started.
        ReadinessChecked = Task.WhenAll(Collect(printerCheck, i => printer = i),
                                         Collect(storageCheck, i => storage = i),
                                         Collect(pinCheck, i => pin = i));
        // The preview is rebuilt on next access, so it reflects format and layout choices made
        // during setup.
        InvalidatePrintPreview();
    }

    /// <summary>
    /// Each item gets its own command that jumps to the step with that title.
    /// </summary>
    private IRelayCommand Jump(string title) => new RelayCommand(() => GoToStep(title));

    private async Task<ReadinessItem> CheckPrinterAsync(AppSettings settings)
    {
        try
        {
            // PrintService.ResolvePrinter picks a queue from the list gathered in the background;
            // a null result is reported as no photo printer found.
            var queue = PrintService.ResolvePrinter(settings, await Task.Run(_services.Printing.Queues));
            return queue == null ? new ReadinessItem("Drucker", "Kein Fotodrucker gefunden", CheckState.Attention, "Ansehen", Jump("Drucker"))
                : queue.Offline ? new ReadinessItem("Drucker", $"{queue.Name} meldet sich als offline", CheckState.Attention, "Ansehen", Jump("Drucker"))
                : new ReadinessItem("Drucker", $"{queue.Name} ist eingerichtet", CheckState.Ok);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown as unknown instead of faulting the collection.
            App.LogError(ex);
            return new ReadinessItem("Drucker", "Ließ sich nicht prüfen", CheckState.Unknown, "Ansehen", Jump("Drucker"));
        }
    }

    private ReadinessItem CheckStorage()
    {
        var folder = _services.SessionFolder;
        // A warning from the session folder wins before any disk query.
        if (folder.Warning != null)
            return new ReadinessItem("Speicher", "Der gewählte Ordner ist nicht erreichbar, Fotos landen im Ersatzordner", CheckState.Attention, "Ansehen", Jump("Speicherort"));
        try
        {
            // Free space of the drive holding the folder, found through the root of its full path.
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder.Path))!).AvailableFreeSpace;
            // Integer division truncates: 9.9 GiB free shows as 9 GB.
            var gib = free / (1024 * 1024 * 1024);
            // The threshold compares exact bytes, not the rounded figure.
            return free < LowDiskBytes
                ? new ReadinessItem("Speicher", $"Nur noch {gib} GB frei", CheckState.Attention, "Ansehen", Jump("Speicherort"))
                : new ReadinessItem("Speicher", $"{gib:N0} GB frei", CheckState.Ok);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new ReadinessItem("Speicher", "Freier Platz unbekannt", CheckState.Unknown);
        }
    }

    private async Task<ReadinessItem> CheckPinAsync(AppSettings settings)
    {
        if (settings.AdminPasswordHash == null)
            return new ReadinessItem("Admin-PIN", "Keine PIN – jeder kann die Einstellungen öffnen", CheckState.Attention, "PIN wählen", Jump("PIN"));
        // Checked only when a hash exists; a hash matching the factory PIN still needs attention.
        return await _security.CheckDefaultPinAsync()
            ? new ReadinessItem("Admin-PIN", "Noch die Werks-PIN 1611 – die kennt jeder", CheckState.Attention, "Eigene PIN", Jump("PIN"))
            : new ReadinessItem("Admin-PIN", "Eigene PIN ist gesetzt", CheckState.Ok);
    }

    // --- Vorschau eines gedruckten Blatts ---

    public Bitmap? PrintPreview
    {
        get
        {
            // Rendered on first access with empty photo paths and today's date, at 640 where the
            // appearance tiles use 360; it stays null when no layout qualifies.
            if (_printPreview == null && PreviewLayout() is { } layout)
            {
                var settings = _services.Settings.Load();
                _printPreview = new(new MemoryStream(LayoutRenderer.RenderPreview(
                    _services.Layouts.Input(layout, Array.Empty<string>(), settings, DateTime.Today), 640)));
            }
            return _printPreview;
        }
    }

    /// <summary>
    /// Both of these recompute PreviewLayout, and with it the settings load, on every access.
    /// </summary>
    public bool HasPrintPreview => PreviewLayout() != null;
    public string PrintPreviewCaption => PreviewLayout()?.Name ?? "";

    /// <summary>Das erste Layout aus der eigenen Auswahl, das einen Textkasten hat und zum gewählten Format passt</summary>
    private LayoutTemplate? PreviewLayout()
    {
        var settings = _services.Settings.Load();
        var format = PrintFormats.ById(settings.PrintFormat);
        // The order of EnabledLayouts decides which layout qualifies first.
        return settings.EnabledLayouts.Select(LayoutPresets.ById)
            .FirstOrDefault(l => l.TextArea != null && LayoutPresets.FitsFormat(l, format));
    }

    private void InvalidatePrintPreview()
    {
        // The cache is cleared and listeners notified before the old bitmap is disposed, so
        // bindings move off it first.
        var old = _printPreview;
        _printPreview = null;
        OnPropertyChanged(nameof(PrintPreview));
        OnPropertyChanged(nameof(HasPrintPreview));
        OnPropertyChanged(nameof(PrintPreviewCaption));
        old?.Dispose();
    }
}
