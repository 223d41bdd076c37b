/*
 * Builds the start page and a small preview of it. StartScreenPreviewModel.From collects the
 * enabled layouts, the optional GIF and boomerang modes, the texts, the date and the logos into a
 * StartScreenData, and it disposes them again. StartViewModel derives trial and lock state,
 * activates a typed or pasted license key, checks the printer in the background and reports new
 * error entries and camera or storage warnings. It opens the user, admin or error-report views,
 * putting a password prompt first whenever an admin hash is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;
using Fotobox.Core.Events;
using Fotobox.Core.Layouts;
using Fotobox.Core.Licensing;
using Fotobox.Core.StartScreen;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Mini-Abbild des Startbildschirms als Vorschau.
/// </summary>
public sealed class StartScreenPreviewModel : IDisposable
{
    private StartScreenPreviewModel(StartScreenDesign design, StartScreenData data)
    {
        Design = design;
        Data = data;
    }

    /// <summary>
    /// Layout previews are only rendered when the delegate is called: 260 pixels, with no photos.
    /// Today's date is read once, so the previews and the date text agree.
    /// </summary>
    public static StartScreenPreviewModel From(AppServices services, AppSettings settings)
    {
        var assets = services.Layouts.AssetsFolder;
        var today = DateTime.Today;
        var options = services.Layouts.Enabled(settings)
            .Select(layout => new StartOption(layout.Id, CaptureMode.Photo, layout.ShortName,
                () => Printing.LayoutRenderer.RenderPreview(
                    services.Layouts.Input(layout, [], settings, today), 260)))
            .ToList();
        if (settings.GifEnabled) options.Add(new StartOption("gif", CaptureMode.Gif, "GIF",
            Media.ModePreviews.Gif));
        if (settings.BoomerangEnabled) options.Add(new StartOption("boomerang", CaptureMode.Boomerang, "Boomerang",
            Media.ModePreviews.Boomerang));

        var data = new StartScreenData
        {
            AssetsFolder = assets,
            Names = settings.Design.Line1.Trim(),
            Occasion = settings.Design.Line2.Trim(),
            Date = (settings.Design.EventDate?.ToDateTime(TimeOnly.MinValue) ?? today)
                .ToString("dddd, d. MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
            Title = settings.UserTitle,
            Subtitle = settings.UserSubtitle,
            Studio = settings.BrandName,
            EventLogo = LoadImage(assets, settings.Design.LogoImage),
            CompanyLogo = Media.CompanyLogoImage.For(
                settings, assets, Media.CompanyLogoPlace.GuestPage, 160),
            Options = options,
            Gallery = settings.GalleryEnabled,
            Task = settings.ShowTasks ? services.Tasks.GetRandom(settings.TaskFilter)?.Text : null,
        };
        return new StartScreenPreviewModel(settings.StartScreen.Normalized(), data);
    }

    private static Avalonia.Media.Imaging.Bitmap? LoadImage(string folder, string file)
    {
        // Non-image names and missing files return null without logging. Read or decode errors are
        // logged and also return null, so a broken logo does not stop the preview.
        if (!EventSettings.IsImageFileName(file)) return null;
        try
        {
            var path = Path.Combine(folder, file);
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // Decoded directly to a height of 240 pixels.
            return Avalonia.Media.Imaging.Bitmap.DecodeToHeight(stream, 240);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return null;
        }
    }

    public StartScreenDesign Design { get; }
    public StartScreenData Data { get; }

    /// <summary>
    /// From created every option and logo, so this preview releases all of them.
    /// </summary>
    public void Dispose()
    {
        foreach (var option in Data.Options) option.Dispose();
        Data.EventLogo?.Dispose();
        Data.CompanyLogo?.Dispose();
    }
}

public partial class StartViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AppServices _services;

    /// <summary>
    /// Appended to the camera warnings below.
    /// </summary>
    private const string OlderSonyStillWork = "Sony-Kameras über „PC-Fernsteuerung“ (z. B. Alpha 6000) gehen trotzdem.";

    public StartViewModel(MainViewModel main, AppServices services)
    {
        _main = main;
        _services = services;
        var settings = services.Settings.Load();
        // Read once at construction; AdminHint depends on it.
        IsAdminProtected = settings.AdminPasswordHash != null;
        CompanyLogo = Media.CompanyLogoImage.For(
            settings, services.Layouts.AssetsFolder, Media.CompanyLogoPlace.Start, 240);
        // Die Druckerprüfung läuft im Hintergrund: Direktabfragen können auf
        // manchen Rechnern eine Weile brauchen, und der Start darf trotzdem sofort
        // aufgehen. Das Banner erscheint dann, sobald das Ergebnis da ist.
        PrinterChecked = CheckPrinterAsync();
        ErrorReportHint = ReadErrorReportHint();
        RefreshTrial();
    }

    // --- Testversion ----------------------------------------------------------

    /// <summary>Läuft die kostenlose Testzeit?</summary>
    [ObservableProperty] public partial bool IsTrial { get; private set; }

    /// <summary>Die Testzeit ist vorbei — die Bedienung ist gesperrt.</summary>
    [ObservableProperty] public partial bool IsLocked { get; private set; }

    /// <summary>Das Banner nur über der offenen Bedienung (das Sperrbild erklärt alles).</summary>
    public bool ShowsTrialBar => IsTrial && !IsLocked;

    /// <summary>„Noch 5 Tage kostenlos mit allen Funktionen.“</summary>
    [ObservableProperty] public partial string? TrialHint { get; private set; }

    /// <summary>Die Testzeit endet bald: lauter, und der Preis gehört dazu.</summary>
    [ObservableProperty] public partial bool IsTrialEndingSoon { get; private set; }

    /// <summary>Hinweis, wie der Schlüssel nach dem Kauf eingetragen wird.</summary>
    [ObservableProperty] public partial string? TrialReminder { get; private set; }

    [ObservableProperty] public partial string? PriceHint { get; private set; }

    public string LockTitle => "Sichere dir deine Fotobox";

    public string LockText => TrialTexts.LockedText;

    /// <summary>Rückwärts-Uhr auf diesem Rechner: warum die Testzeit so merkwürdig läuft.</summary>
    [ObservableProperty] public partial string? ClockProblem { get; private set; }

    // --- Vollversion: Schlüssel hier eintippen --------------------------------

    /// <summary>Der Schlüsseltext, den der Kunde in der E-Mail bekommt.</summary>
    [ObservableProperty] private string? keyInput = "";

    [ObservableProperty] public partial string? KeyError { get; private set; }

    /// <summary>„Danke! Lizenz Nr. … freigeschaltet …“</summary>
    [ObservableProperty] public partial string? ActivationMessage { get; private set; }

    /// <summary>
    /// A null trial status means the full version: no trial, no lock, empty hint and no price. For
    /// example, DaysLeft 1 gives the last-day text and 5 gives the five-days text. An expired trial
    /// also gets an empty hint. ShowsTrialBar is computed, so it is notified by hand at the end.
    /// </summary>
    private void RefreshTrial()
    {
        var trial = _services.TrialStatus;
        IsTrial = trial != null;
        IsLocked = trial is { IsExpired: true };
        IsTrialEndingSoon = trial is { IsEndingSoon: true };
        TrialHint = trial is { IsExpired: false }
            ? (trial.DaysLeft == 1
                ? "Heute ist der letzte Tag der kostenlosen Testzeit."
                : $"Noch {trial.DaysLeft} Tage kostenlos mit allen Funktionen.")
            : "";
        TrialReminder = IsTrialEndingSoon
            ? "Nach dem Kauf kommt dein Lizenzschlüssel sofort per E-Mail. Du tippst ihn einfach "
              + "unter Admin › Lizenz & Updates ein, alle Einstellungen bleiben erhalten."
            : null;
        PriceHint = IsTrialEndingSoon || IsLocked ? _services.PriceHint : null;
        ClockProblem = trial is { ClockTurnedBack: true }
            ? "Systemzeit prüfen: Das Datum dieses Rechners liegt vor dem Tag, an dem die "
              + "Fotobox zuletzt lief."
            : null;
        OnPropertyChanged(nameof(ShowsTrialBar));
    }

    [RelayCommand]
    private void Activate()
    {
        // Blank input is rejected before the license service is called.
        if (string.IsNullOrWhiteSpace(KeyInput))
        {
            KeyError = "Bitte den Lizenzschlüssel aus der E-Mail eingeben.";
            return;
        }
        // Activate returns an error text, or null on success.
        var problem = _services.License.Activate(KeyInput);
        if (problem != null)
        {
            KeyError = problem;
            return;
        }
        // Clears the input and the error, then refreshes the trial state so that the banner and
        // the lock disappear.
        KeyInput = "";
        KeyError = null;
        var license = _services.License.Current;
        ActivationMessage = license != null
            ? $"Danke! Lizenz Nr. {license.Number} ist freigeschaltet. Deine Fotobox ist jetzt die Vollversion."
            : null;
        RefreshTrial();
    }

    /// <summary>
    /// Übernimmt eingefügten Text als Schlüssel und schaltet gleich frei.
    /// </summary>
    public void PasteKey(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            KeyError = "In der Zwischenablage ist kein Text. Den Schlüssel in der E-Mail markieren, "
                       + "kopieren und noch einmal tippen – oder einfach abtippen.";
            return;
        }
        // Der Schlüssel reicht allein — wir schneiden alles andere ab, das der Mail-Client
        // sonst noch ins Clipboard haut (Link-Fragment, Zeilenumbruch etc.).
        var hits = ShortLicenseKey.Find(text);
        // Exactly one key found is used on its own. With no key or several keys, the whole text is
        // passed on, cut to 4000 characters, and activation then reports the problem.
        KeyInput = hits.Count == 1 ? hits[0] : text.Length > 4000 ? text[..4000] : text;
        Activate();
    }

    /// <summary>Hinweis unter „Fehlerbericht“, wenn neue Einträge darauf warten; sonst null.</summary>
    public string? ErrorReportHint { get; }

    public bool HasErrorReportHint => ErrorReportHint != null;

    private string? ReadErrorReportHint()
    {
        try
        {
            // 0 gives null, so HasErrorReportHint is false; 1 gives the singular text; any other
            // count gives the plural text with the number.
            return _services.Fehler.NeueAnzahl() switch
            {
                0 => null,
                1 => "1 neuer Eintrag im Fehlerbericht",
                var n => $"{n} neue Einträge im Fehlerbericht",
            };
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException
                                       or InvalidOperationException)
        {
            App.LogToFile(ex);
            return null;
        }
    }

    [RelayCommand]
    private void OpenErrorReport()
    {
        // Ignored while a prompt is open, so repeated taps do not stack prompts.
        if (Prompt != null) return;
        // Nur schützen, wenn für die Einstellungen auch etwas gesetzt ist — gleiche Regel wie
        // beim Öffnen der Einstellungen selbst.
        var hash = _services.Settings.Load().AdminPasswordHash;
        if (hash == null)
        {
            _main.ShowErrorReport();
            return;
        }
        // The prompt receives the stored hash, the login guard, the view to open, and a callback
        // that clears Prompt.
        Prompt = new PasswordPromptViewModel("Fehlerbericht", hash, _services.LoginGuard,
            _main.ShowErrorReport, () => Prompt = null, "Öffnen");
    }

    // --- Drucker: höflicher Hinweis, nie blockierend ---------------------------

    [ObservableProperty] public partial string? PrinterWarning { get; private set; }

    /// <summary>Die Druckerprüfung im Hintergrund; fertig, sobald der Hinweis feststeht.</summary>
    public Task PrinterChecked { get; }

    private async Task CheckPrinterAsync()
    {
        try
        {
            var settings = _services.Settings.Load();
            if (!settings.PrintEnabled) return; // ohne Druck kein Hinweis
            // The printer status and the queue count are read on the thread pool.
            var (status, queued) = await Task.Run(() =>
                (_services.PrintQueue.ReadStatus(settings), _services.PrintQueue.Store.Count()));
            var parts = new List<string>();
            var warning = status.StartWarning;
            if (warning != null) parts.Add(warning);
            // Example: a status warning plus 2 queued jobs gives the warning followed by the
            // plural "Drucke warten" text and the settings path.
            if (queued > 0)
                parts.Add((queued == 1 ? "1 Druck wartet" : $"{queued} Drucke warten")
                          + " (Einstellungen › Drucker).");
            PrinterWarning = parts.Count > 0 ? string.Join(" ", parts) : null;
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    // --- Sperre ---------------------------------------------------------------

    public bool IsAdminProtected { get; }

    /// <summary>Firmenlogo für den Start; sonst null.</summary>
    public Media.CompanyLogoImage? CompanyLogo { get; }

    public bool HasCompanyLogo => CompanyLogo != null;

    /// <summary>
    /// The start page's logo is released when the page closes.
    /// </summary>
    public override void OnClosed() => CompanyLogo?.Dispose();

    /// <summary>Markenname als Überlabel des Startschilds — frei änderbar in den Einstellungen.</summary>
    public string Eyebrow
    {
        get
        {
            var brand = _services.Settings.Load().BrandName;
            // A blank brand name uses a fixed fallback label. Settings are reloaded on every read,
            // and the result is upper-cased with invariant rules.
            return (string.IsNullOrWhiteSpace(brand) ? "Fotobox von Borekk" : brand.Trim()).ToUpperInvariant();
        }
    }

    public string VersionText => "Version " + Branding.Version;

    /// <summary>Shop-Link gesetzt?</summary>
    public bool HasShop => !string.IsNullOrWhiteSpace(
        "https://www.fotobox-shop.example/products/fotobox-software?utm_source=app&utm_medium=testversion&utm_campaign=fotobox-software");

    [ObservableProperty] private string? shopProblem;

    [RelayCommand]
    private void OpenShop() => ShopProblem = _services.OpenShop();

    public string AdminHint
        => IsAdminProtected
            ? "Mit Admin-PIN geschützt"
            : "Ohne PIN – für jeden offen";

    /// <summary>Einmaliger Hinweis beim Start.</summary>
    public string? Notice { get; init; }

    /// <summary>Sofort-Hinweis, wenn die gewählte Kamerafamilie nicht einsatzbereit ist.</summary>
    public string? CameraWarning
    {
        get
        {
            // Evaluated on every read. A pending camera notice takes precedence, even off Windows.
            var kind = CameraKinds.Effective(_services.Settings.Load());
            // Sony-Kamera steckt, Hinweis von Sony noch nicht bestätigt: der geht vor.
            if (_services.Camera.SonyNoticePending)
                return "Kamera: Eine Sony-Kamera ist angeschlossen. Bitte einmal unter "
                       + "Einstellungen › Kamera den Hinweis von Sony lesen und bestätigen.";
            // The SDK file checks run only on Windows.
            if (!OperatingSystem.IsWindows()) return null;
            var canonMissing = Camera.CanonCamera.FindSdkFolder() == null;
            // Each explicit camera kind warns only about its own missing files. "auto" warns only
            // when both sets are missing, and every other kind gets no warning.
            return kind switch
            {
                "canon" when canonMissing =>
                    "Kamera: Das Canon-SDK fehlt. Die Fotobox neu installieren, oder Einstellungen › Kamera › „Canon-Dateien hinzufügen“.",
                "sony" when Camera.SonyCamera.MissingPart() is { } part =>
                    "Kamera: " + part + " " + OlderSonyStillWork,
                "auto" when canonMissing && Camera.SonyCamera.MissingPart() is not null =>
                    "Kamera: Weder das Canon-SDK noch die Sony-Dateien sind da. Die Fotobox neu "
                    + "installieren, oder Einstellungen › Kamera. " + OlderSonyStillWork
                    + " Nikon braucht keine Zusatzdateien.",
                _ => null,
            };
        }
    }

    /// <summary>
    /// Passed through from the session folder service.
    /// </summary>
    public string? StorageWarning => _services.SessionFolder.Warning;

    /// <summary>Vollbild-Passwortabfrage, bevor die Einstellungen aufgehen.</summary>
    [ObservableProperty] private PasswordPromptViewModel? prompt;

    [RelayCommand]
    private void OpenUser()
    {
        // A locked trial blocks only the user view; admin stays reachable.
        if (IsLocked) return; // die Testzeit ist vorbei: Admin macht weiter, Nutzer nicht
        _main.ShowUser(false);
    }

    [RelayCommand]
    private void OpenAdmin()
    {
        // Same rule as the error report: no prompt while one is open, and no prompt at all without
        // a hash.
        if (Prompt != null) return;
        var hash = _services.Settings.Load().AdminPasswordHash;
        if (hash == null)
        {
            _main.ShowAdmin();
            return;
        }
        Prompt = new PasswordPromptViewModel("Einstellungen", hash, _services.LoginGuard,
            _main.ShowAdmin, () => Prompt = null, "Öffnen");
    }

    /// <summary>
    /// Escape goes only to an open prompt; otherwise it does nothing.
    /// </summary>
    public override void OnEscape()
    {
        Prompt?.OnEscape();
    }
}
