/*
 * Drives the license page: it shows trial and license state, takes a key from text input, the
 * clipboard or a file, removes the license after a password step, and checks for and installs
 * updates. Refresh reads the license, trial status, stored-key problem and settings, then
 * recomputes every display property. It runs from the constructor, after a successful activation
 * and after removal. Keys flow through PasteKey or LoadKeyFile into TakeKey, then into Activate.
 * The two update commands share IsBusy and _update, so an install only becomes possible after a
 * check has found an update.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;
using Fotobox.Core.Licensing;
using Velopack;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Lizenzseite mit Testzeit, Schlüsseleingabe und Updates.
/// </summary>
public partial class LicenseViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AppServices _services;
    /// <summary>
    /// Takes a title, a button label and the action to run. Remove passes the actual removal as
    /// that action, so nothing is removed unless this callback invokes it.
    /// </summary>
    private readonly Action<string, string, Action> _requirePassword;
    /// <summary>
    /// Set by CheckUpdatesAsync and consumed by InstallUpdateAsync; null means there is nothing to
    /// install.
    /// </summary>
    private UpdateInfo? _update;

    public LicenseViewModel(MainViewModel main, AppServices services, Action<string, string, Action> requirePassword)
    {
        _main = main;
        _services = services;
        CrashProtection = new CrashProtectionViewModel(services);
        _requirePassword = requirePassword;
        // Fills all display properties before the page is first shown.
        Refresh();
        UpdateStatus = services.Updates.IsAvailable
            ? "Installiert: Version " + Branding.Version
            : services.Updates.UnavailableReason;
    }

    /// <summary>Absturzschutz.</summary>
    public CrashProtectionViewModel CrashProtection { get; }

    public override void OnShown() => CrashProtection.OnShown();

    /// <summary>Zeile mit Produktname und Version.</summary>
    public string ProductLine => $"Fotobox von EvsaTo · Version {Branding.Version}";

    /// <summary>Ob der Shop-Link gesetzt ist und der Knopf angezeigt wird.</summary>
    public bool HasShop => !string.IsNullOrWhiteSpace(AppServices.ShopUrl);

    /// <summary>Hinweis neben der Shop-Schaltfläche.</summary>
    public string ShopHint =>
        "Die Lizenz gibt es im Shop von EvsaTo. Den Schlüssel bekommst du per E-Mail und trägst ihn hier ein, neu installieren musst du nicht.";

    [ObservableProperty] private string buyTitle = "Gefällt dir die Fotobox?";
    [ObservableProperty] private string? priceHint;
    [ObservableProperty] private bool isTrialEndingSoon;

    /// <summary>Die Lizenzbedingungen zum Nachlesen.</summary>
    public string Eula => LegalTexts.Eula;

    /// <summary>Verwendete Fremdkomponenten.</summary>
    public string ThirdParty => LegalTexts.ThirdParty;

    /// <summary>Ob Updates für diese Installation möglich sind.</summary>
    public bool UpdatesAvailable => _services.Updates.IsAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageInCard), nameof(MessageBelow))]
    private bool isLicensed;

    [ObservableProperty] private string licenseText = "";
    [ObservableProperty] private string trialStatus = "";
    [ObservableProperty] private bool isLocked;
    [ObservableProperty] private string trialBadge = "TESTVERSION";
    [ObservableProperty] private string trialStartText = "";
    [ObservableProperty] private string trialEndText = "";
    [ObservableProperty] private string trialDaysText = "";
    [ObservableProperty] private string? clockProblem;
    [ObservableProperty] private string licenseTitle = "";
    [ObservableProperty] private string licenseDetails = "";
    [ObservableProperty] private string keyInput = "";
    [ObservableProperty] private string? storedKey;
    [ObservableProperty] private string? shortKey;
    [ObservableProperty] private bool confirmRemove;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageBelow))]
    private string? message;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageInCard), nameof(MessageBelow))]
    private bool isError;

    /// <summary>Fehlermeldung unter dem Text ausnahmsweise innerhalb der Karte, wenn sie das Eingabefeld selbst betrifft.</summary>
    public bool MessageInCard => IsError && !IsLicensed;

    /// <summary>
    /// Derived from Message and MessageInCard. An error while unlicensed concerns the input field
    /// and shows in the card. A note or an error while licensed, such as a copy failure, shows
    /// below it.
    /// </summary>
    public bool MessageBelow => Message != null && !MessageInCard;

    [ObservableProperty] private string? shopProblem;

    /// <summary>Einblendung nach erfolgreicher Freischaltung.</summary>
    [ObservableProperty] private LicenseSuccessViewModel? success;
    /// <summary>
    /// Raising CanExecuteChanged for both commands disables their buttons while a check or download
    /// runs.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CheckUpdatesCommand), nameof(InstallUpdateCommand))]
    private bool isBusy;
    [ObservableProperty] private string updateStatus = "";
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    private bool hasUpdate;

    [RelayCommand]
    private void Activate()
    {
        // Activate returns a problem text, or null on success. On failure the input stays so the
        // user can correct it.
        var problem = _services.License.Activate(KeyInput);
        if (problem != null) { Show(problem, true); return; }

        KeyInput = "";
        Message = null;
        IsError = false;
        Refresh();

        // The overlay gets a close callback that clears Success, which hides it again.
        if (_services.License.Current is {} license)
            Success = new LicenseSuccessViewModel(license, DateTime.Today, () => Success = null);
    }

    /// <summary>
    /// Übernimmt den Schlüssel aus der Zwischenablage.
    /// </summary>
    public void PasteKey(string? text) =>
        TakeKey(text, "In der Zwischenablage ist kein Text. Den Schlüssel in der E-Mail markieren, kopieren und noch einmal tippen – oder einfach abtippen.");

    /// <summary>
    /// Liest den Schlüssel aus einer Textdatei.
    /// </summary>
    public void LoadKeyFile(string path)
    {
        try
        {
            // The size is checked before reading, so an oversized file is never loaded whole; the
            // limit is 64 KiB.
            if (new FileInfo(path).Length > 65536)
            {
                Show("Diese Datei ist zu groß für einen Lizenzschlüssel. Bitte die Textdatei mit dem Schlüssel wählen.", true);
                return;
            }
            TakeKey(File.ReadAllText(path), "In dieser Datei steht kein Lizenzschlüssel.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Show("Die Datei lässt sich nicht lesen (" + e.Message + ").", true);
        }
    }

    private void TakeKey(string? text, string whenEmpty)
    {
        // Once licensed, pasted or loaded text is ignored.
        if (IsLicensed) return;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) { Show(whenEmpty, true); return; }

        var shorts = ShortLicenseKey.Find(text);
        // Exactly one short key found in the text is used alone. With none or several, the trimmed
        // text goes on, capped at 4000 characters. Example: an e-mail body holding one short key
        // passes just that key; a 5000-character text passes its first 4000 characters.
        KeyInput = shorts.Count == 1 ? shorts[0] : (text.Length > 4000 ? text[..4000] : text);
        Activate();
    }

    /// <summary>Rückmeldung des Kopierens in der Zwischenablage.</summary>
    public void KeyCopied(string? problem) => Show(
        problem == null
            ? "Schlüssel kopiert. Auf dem neuen Rechner unter Lizenz & Updates einfügen und freischalten."
            : "Kopieren hat nicht geklappt (" + problem + "). Den Schlüssel bitte von Hand übertragen.",
        problem != null);

    /// <summary>
    /// These only toggle the confirmation; the removal itself happens in Remove.
    /// </summary>
    [RelayCommand] private void AskRemove() => ConfirmRemove = true;
    [RelayCommand] private void CancelRemove() => ConfirmRemove = false;

    [RelayCommand]
    private void Remove()
    {
        // The confirmation is closed before the password step starts.
        ConfirmRemove = false;
        _requirePassword("Lizenz entfernen", "Entfernen", () =>
        {
            // The key is captured first because Refresh sets StoredKey to null once no license
            // remains, and the message must still show the key for moving it.
            var key = StoredKey;
            _services.License.Remove();
            Refresh();
            Show(
                $"Die Lizenz wurde von diesem Rechner entfernt. Der Schlüssel kann jetzt auf einem anderen Rechner eingegeben werden: {key}",
                false);
        });
    }

    /// <summary>
    /// A null result clears an earlier shop problem.
    /// </summary>
    [RelayCommand] private void OpenShop() => ShopProblem = _services.OpenShop();

    [RelayCommand]
    private void RunSetup() => _main.ShowSetup();

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckUpdatesAsync()
    {
        // Setting IsBusy also disables both update commands for the duration of the call.
        IsBusy = true;
        UpdateStatus = "Suche nach Updates …";
        try
        {
            var result = await _services.Updates.CheckAsync();
            // Each check replaces the previous result, so a check that finds nothing also disables
            // install.
            _update = result.Available;
            HasUpdate = _update != null;
            UpdateStatus = result.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallUpdateAsync()
    {
        // Guards against running without a found update.
        if (_update == null) return;
        IsBusy = true;
        UpdateStatus = "Update wird geladen …";
        try { UpdateStatus = await _services.Updates.DownloadAndRestartAsync(_update); }
        finally { IsBusy = false; }
    }

    private bool CanCheck() => !IsBusy;
    private bool CanInstall() => !IsBusy && HasUpdate;

    public override void OnEscape()
    {
        // Escape closes the success overlay first; only when none is shown does it cancel the
        // removal confirmation.
        if (Success != null) { Success = null; return; }
        ConfirmRemove = false;
    }

    private void Refresh()
    {
        var license = _services.License.Current;
        IsLicensed = license != null;

        var trial = _services.TrialStatus;
        // A null trial counts as not expired through the property pattern.
        IsLocked = trial is { IsExpired: true };
        TrialBadge = IsLocked ? "TESTZEIT ABGELAUFEN" : "TESTVERSION";
        TrialStartText = trial == null ? "" : $"{trial.Start:dd.MM.yyyy}";
        TrialEndText = trial == null ? "" : $"{trial.LastDay:dd.MM.yyyy}";
        // Example: DaysLeft 1 gives "1 Tag (heute)" and DaysLeft 5 gives "5 Tage"; an expired or
        // absent trial skips the count.
        TrialDaysText = trial == null ? "" : trial.IsExpired ? "abgelaufen"
                      : trial.DaysLeft == 1 ? "1 Tag (heute)"
                      : $"{trial.DaysLeft} Tage";
        ClockProblem = trial is { ClockTurnedBack: true }
            ? "Systemzeit prüfen: Das Datum dieses Rechners liegt vor dem Tag, an dem die Fotobox zuletzt lief. Stimmen Datum und Uhrzeit wieder, geht es weiter."
            : null;
        IsTrialEndingSoon = trial is { IsEndingSoon: true };
        BuyTitle = IsLocked ? "Sichere dir deine Fotobox" : "Gefällt dir die Fotobox?";
        // The price is shown only to unlicensed users whose trial has ended or is ending soon.
        PriceHint = license == null && (IsLocked || IsTrialEndingSoon) ? _services.PriceHint : null;

        // While the trial runs, or when there is no trial, TrialTexts.Reminder is used, falling
        // back to the fixed 14-day text when it returns null.
        var reminder = trial is not { IsExpired: true }
            ? TrialTexts.Reminder(trial) ?? "Alle Funktionen kostenlos, 14 Tage lang. Danach ist ein Lizenzschlüssel nötig; Fotos und Einstellungen bleiben erhalten."
            : TrialTexts.LockedText;

        // Ein gespeicherter, aber nicht nutzbarer Schlüssel wird vor dem Testhinweis genannt.
        var storedProblem = _services.License.StoredKeyProblem;
        // When locked, the problem is simply followed by the lock text; otherwise a phrase saying
        // the trial still runs joins it to the reminder.
        var storedNote = storedProblem != null
            ? (IsLocked ? storedProblem + " " : storedProblem + " Bis dahin läuft die Testversion: ")
            : null;

        // A license whose Licensee is "Shop" is described without an issue date.
        LicenseText = license == null
            ? (storedNote != null ? storedNote + reminder : "Testversion: " + reminder)
            : license.Licensee == "Shop"
                ? $"Freigeschaltet: {LicenseKey.Describe(license)}."
                : $"Freigeschaltet: {LicenseKey.Describe(license)} vom {license.Issued:dd.MM.yyyy}.";
        // This is built even when licensed; a null storedNote concatenates as an empty string.
        TrialStatus = storedNote + reminder;
        LicenseTitle = license == null ? "" : license.Licensee == "Shop" ? "Deine Fotobox ist freigeschaltet." : license.Licensee;
        LicenseDetails = license == null ? "" : license.Licensee == "Shop"
            ? $"Lizenz Nr. {license.Number}"
            : $"Lizenz Nr. {license.Number} · ausgestellt am {license.Issued:dd.MM.yyyy}";
        // The full key is read from settings only while a license is active.
        StoredKey = license == null ? null : _services.Settings.Load().LicenseKey;
        ShortKey = Shorten(StoredKey);
    }

    /// <summary>
    /// Verkürzt Schlüssel mit mehr als drei Teilen zur Anzeige.
    /// </summary>
    public static string? Shorten(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // RemoveEmptyEntries makes doubled or trailing dashes not count as parts.
        var parts = key.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Example: "AAAA-BBBB-CCCC-DDDD" has four parts and becomes "AAAA-BBBB … DDDD"; a key of
        // three or fewer parts is returned trimmed.
        return parts.Length > 3 ? $"{parts[0]}-{parts[1]} … {parts[^1]}" : key.Trim();
    }

    /// <summary>
    /// Message and IsError are always set together, so the derived placement properties stay
    /// consistent.
    /// </summary>
    private void Show(string message, bool isError)
    {
        Message = message;
        IsError = isError;
    }
}
