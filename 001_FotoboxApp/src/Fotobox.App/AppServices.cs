using Fotobox.Core;
using Fotobox.Core.Events;
using Fotobox.Core.Licensing;
using Fotobox.App.Camera;
using Fotobox.App.Printing;
using Fotobox.App.Sharing;
using Fotobox.App.Slideshow;

namespace Fotobox.App;

/// <summary>
/// Hier hängt die Anwendung zusammen: Datenbank, Einstellungen, Kamera, Druck, Freigabe und Lizenz.
/// </summary>
public sealed class AppServices : IDisposable
{
    /// <summary>Unter diesem freien Platz auf dem Zielstick warnt die Fotobox (2 GB).</summary>
    public const long LowSpaceBytes = 2L * 1024 * 1024 * 1024;

    private readonly string _dataFolder;
    private readonly DateTime _sessionDate = DateTime.Now;
    private readonly object _trialLock = new();
    private TrialStatus? _trialStatus;
    private DateTimeOffset _trialCheckedAt;

    public LoginGuard LoginGuard { get; } = new LoginGuard(null);
    public ExposureTuner AutoExposure { get; } = new ExposureTuner();
    public PhotoHandover Handover { get; } = new PhotoHandover();
    public UpdateService Updates { get; } = new UpdateService(null);
    public DriverService Drivers { get; } = new DriverService(null);

    public AppServices(string databasePath, string? defaultPhotoRoot = null,
        Func<string, ICamera>? cameraFactory = null, Func<SettingsStore, LicenseManager>? license = null,
        Func<FotoboxDatabase, TrialPeriod>? trial = null, Func<ISonySdk?>? sonySdk = null,
        Func<ISonyPtpDevices?>? sonyPtp = null, Func<ISonyPtpDevices?>? nikon = null)
    {
        _dataFolder = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        var database = new FotoboxDatabase(databasePath);

        Database = database;
        Fehler = new Fehlerspeicher(database)
        {
            Rueckfall = App.LogNote,
            Kontext = () => (SessionFolder is { } f ? Path.GetFileName(f.Path) : null, ActiveEventName()),
        };
        Fehler.MachAktuell();

        Tasks = new TaskRepository(database);
        Settings = new SettingsStore(database);
        Storage = new PhotoStorage(defaultPhotoRoot ?? PhotoStorage.DesktopRoot);

        if (!Settings.Load().DefaultTasksImported)
        {
            Tasks.ImportDefaults();
            Settings.Update(s => s.DefaultTasksImported = true);
        }
        // PIN 1611 ist der Auslieferungsstand: einmalig gesetzt, solange noch kein Passwort vergeben ist.
        Settings.Update(s =>
        {
            if (s.DefaultPinApplied)
            {
                return;
            }
            s.AdminPasswordHash ??= PasswordHasher.Hash("1611");
            s.DefaultPinApplied = true;
        });

        SessionFolder = PrepareSessionFolder(Settings.Load());
        if (SessionFolder.Warning is { } warning)
        {
            Fehler.Report(FehlerBereich.Speichern, FehlerSchwere.Warnung, warning, null, "fotoordner");
        }

        CheckFreeSpace();

        License = license?.Invoke(Settings) ?? new LicenseManager(Settings);
        if (license is null)
        {
            // Die mitgelieferte Hauslizenz.
            License.ActivateHouseLicense(Hauslizenz.Key);
        }

        Trial = trial?.Invoke(database) ?? new TrialPeriod(
            new ITrialMarkerStore[]
            {
                new DatabaseTrialMarkerStore(database),
            },
            TrialPeriod.ThisComputer());
        var trialStatus = TrialStatus;
        if (License.StoredKeyProblem is { } keyProblem)
        {
            Fehler.Report(FehlerBereich.Lizenz, FehlerSchwere.Warnung,
                "Der gespeicherte Lizenzschlüssel gilt nicht: " + keyProblem,
                trialStatus?.IsExpired == true
                    ? "Die Testzeit ist abgelaufen: Die Fotobox nimmt keine Fotos auf, bis ein gültiger Schlüssel eingegeben ist."
                    : "Die Fotobox läuft deshalb als Testversion.",
                "lizenz");
        }
        Layouts = new LayoutService(Path.Combine(_dataFolder, "Layouts"));
        Effects = new EffectsService(Layouts.AssetsFolder);
        Sounds = new SoundService(Layouts.AssetsFolder);
        Events = new EventStore(database, Settings, Layouts.AssetsFolder);
        Printing = new PrintService();
        Results = new ResultLog(database);
        PrintQueue = new PrintQueueService(database, Printing, Settings, EnsurePhotoFolder, null, Fehler);
        ShareViews = new ShareViewLog(database);
        Statistics = new FeierStatisticsService(database, PrintQueue.Log, ShareViews);
        Watchdog = new CrashGuard(_dataFolder);
        Updates.BeforeRestart = Watchdog.StopForUpdate;
        Camera = new CameraService(cameraFactory, () => Settings.Load().SonyNoticeAccepted, sonySdk, sonyPtp, nikon);
        Sharing = new ShareService(database) { IsLocked = () => IsLocked, AssetsFolder = Layouts.AssetsFolder };
        Sharing.Server.PageViewed = CountShareView;
        Sharing.Server.SlideshowSource = () => Results.ForFolder(SessionFolder.Path);
        Results.Changed += Sharing.Server.RefreshSlideshow;
        Sharing.Apply(Settings.Load());
        SecondScreen = new SecondScreenSlideshow(this);
        License.Changed += OnLicenseChanged;
    }

    /// <summary>
    /// Die Testzeit auf diesem Rechner.
    /// </summary>
    public TrialPeriod Trial { get; }

    /// <summary>
    /// Die Testzeit auf diesem Rechner, ohne die übrigen Dienste aufzubauen.
    /// </summary>
    public static TrialPeriod TrialForThisComputer(FotoboxDatabase database)
        => new(TrialPeriod.StoresForThisComputer(database), TrialPeriod.ThisComputer());

    /// <summary>
    /// Frisch geprüft, aber höchstens einmal pro Minute neu – die Anzeige fragt auch im leerlaufenden
    /// Zustand ständig.
    /// </summary>
    public TrialStatus? TrialStatus
    {
        get
        {
            if (License.IsLicensed)
            {
                // Mit Lizenz gibt es keine Testzeit.
                return null;
            }
            lock (_trialLock)
            {
                var now = Trial.Clock.GetUtcNow();
                if (_trialStatus is null || now < _trialCheckedAt
                    || now - _trialCheckedAt >= TimeSpan.FromMinutes(1))
                {
                    _trialStatus = Trial.Check();
                    _trialCheckedAt = now;
                }
                return _trialStatus;
            }
        }
    }

    /// <summary>
    /// Aufnahmesperre nach Ablauf der Testzeit, solange kein gültiger Lizenzschlüssel eingegeben ist.
    /// </summary>
    public bool IsLocked => TrialStatus is { IsExpired: true };

    /// <summary>Der Preishinweis zum heutigen Datum.</summary>
    public string PriceHint => Branding.PriceHint(DateOnly.FromDateTime(Trial.Clock.GetLocalNow().DateTime));

    /// <summary>Der Hinweis nach dem Auslösen, solange die Testzeit vorbei ist.</summary>
    public string? CaptureLockedHint => IsLocked
        ? "Die 14 Tage Testzeit sind abgelaufen. Fotos aufnehmen geht erst wieder mit Lizenzschlüssel (Einstellungen › Lizenz & Updates)."
        : null;

    private void OnLicenseChanged()
    {
        lock (_trialLock)
        {
            _trialStatus = null;
        }
        try
        {
            Sharing.Apply(Settings.Load());
            SecondScreen.Apply();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    /// <summary>
    /// Der Fehlerspeicher der Anwendung.
    /// </summary>
    public Fehlerspeicher Fehler { get; }

    private string? ActiveEventName()
    {
        try { return Events?.Active()?.Event.Name; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    private void CheckFreeSpace()
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(SessionFolder.Path));
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            var free = new DriveInfo(root).AvailableFreeSpace;
            if (free < LowSpaceBytes)
            {
                Fehler.Report(FehlerBereich.Speichern, FehlerSchwere.Warnung,
                    $"Wenig Platz für Fotos: nur noch {free / 1024d / 1024 / 1024:0.0} GB frei auf {root}",
                    "Fotoordner: " + SessionFolder.Path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Laufwerksgröße nicht lesbar → Warnung ist nicht kritisch; Anwendung läuft weiter.
        }
    }

    public FotoboxDatabase Database { get; }
    public TaskRepository Tasks { get; }
    public SettingsStore Settings { get; }
    public PhotoStorage Storage { get; }
    public CameraService Camera { get; }
    public PrintService Printing { get; }
    public ResultLog Results { get; }
    public PrintQueueService PrintQueue { get; }
    public ShareViewLog ShareViews { get; }
    public FeierStatisticsService Statistics { get; }
    public CrashGuard Watchdog { get; }

    /// <summary>
    /// Zählt einen Aufruf der privaten Galerieseite; ein Fehler dabei wird nur protokolliert.
    /// </summary>
    private void CountShareView(string token)
    {
        try
        {
            ShareViews.Count(token, DateTime.Now);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }
    public LicenseManager License { get; }
    public LayoutService Layouts { get; }
    public EffectsService Effects { get; }
    public SoundService Sounds { get; }
    public EventStore Events { get; }
    public ShareService Sharing { get; }
    public SecondScreenSlideshow SecondScreen { get; }

    /// <summary>Öffnet eine Adresse im Browser; liefert bei Fehlschlag den Grund.</summary>
    public Func<string, string?> OpenUrl { get; set; } = SystemLauncher.Open;

    /// <summary>Die Shop-Seite, auf der es die Lizenz gibt.</summary>
    public static string ShopUrl => Branding.ShopUrl;

    /// <returns>Der Grund, falls der Browser nicht öffnete.</returns>
    public string? OpenShop()
    {
        var problem = OpenUrl(ShopUrl);
        return problem is null
            ? null
            : $"Der Browser lässt sich nicht öffnen ({problem.TrimEnd('.', ' ')}). Die Lizenz gibt es unter {Branding.ShopAddress}";
    }

    /// <summary>
    /// Der Tagesordner, in dem Aufnahmen, Collagen und Ausdrucke landen. Lässt er sich nicht
    /// anlegen, liegt er unter den Anwendungsdaten.
    /// </summary>
    public SessionFolder SessionFolder { get; private set; }

    /// <summary>Setzt den Fotoordner (leer: Standard) und legt den Tagesordner neu an.</summary>
    public void ChangePhotoFolder(string? folder)
    {
        var settings = Settings.Update(s => s.PhotoFolder = string.IsNullOrWhiteSpace(folder) ? null : folder);
        SessionFolder = PrepareSessionFolder(settings);
    }

    /// <summary>
    /// Legt den Tagesordner neu an, wenn er fehlt (gelöscht, verschoben oder USB-Stick abgezogen),
    /// und meldet das.
    /// </summary>
    public string EnsurePhotoFolder()
    {
        if (!Directory.Exists(SessionFolder.Path))
        {
            var gone = SessionFolder.Path;
            SessionFolder = PrepareSessionFolder(Settings.Load());
            Fehler.Report(FehlerBereich.Speichern,
                SessionFolder.Warning is null ? FehlerSchwere.Hinweis : FehlerSchwere.Warnung,
                SessionFolder.Warning ?? "Der Tagesordner war weg (gelöscht, verschoben oder USB-Stick abgezogen) und wurde neu angelegt.",
                $"Vorher: {gone}{Environment.NewLine}Jetzt: {SessionFolder.Path}");
        }
        return SessionFolder.Path;
    }

    private SessionFolder PrepareSessionFolder(AppSettings settings)
    {
        try
        {
            return Storage.Prepare(settings, _sessionDate);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "Fotos", _sessionDate.ToString("yyyy-MM-dd"))).FullName;
            return new SessionFolder(folder,
                $"Der Fotoordner lässt sich nicht anlegen ({ex.Message}). Fotos werden in {folder} gespeichert.");
        }
    }

    /// <summary>
    /// Reiht einen Druck in die Druckwarteschlange ein.
    /// </summary>
    public Task<PrintResult> PrintResultAsync(ResultEntry result, int copies, AppSettings settings)
        => PrintQueue.PrintAsync(result, copies, settings);

    /// <summary>Wie viele Drucke für diese Feier noch übrig sind – unbegrenzt: <c>null</c>.</summary>
    public int? RemainingPrints()
    {
        try
        {
            var remaining = PrintQuota.Remaining(Settings.Load(), DateTime.Now);
            return remaining is { } n ? Math.Max(0, n - PrintQueue.PendingCopies()) : null;
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return null;
        }
    }

    /// <summary>
    /// Der Hinweis, wenn die Drucke für diese Feier aufgebraucht sind.
    /// </summary>
    public static string QuotaUsedUp(AppSettings settings)
        => settings.SharingEnabled
            ? "Die Drucke für diese Feier sind aufgebraucht – euer Foto gibt’s per QR-Code aufs Handy."
            : "Die Drucke für diese Feier sind aufgebraucht. Euer Foto ist sicher gespeichert.";

    /// <summary>Hintertür, wenn der Zugang verloren wurde – setzt den PIN auf den Auslieferungsstand zurück.</summary>
    public void ResetPin() => Settings.Update(s =>
    {
        s.AdminPasswordHash = PasswordHasher.Hash("1611");
        s.ExitPasswordHash = null;
    });

    public void Dispose()
    {
        Camera.Dispose();
        Sharing.Dispose();
        PrintQueue.Dispose();
        Watchdog.Dispose();
        SecondScreen.Dispose();
        Sounds.Dispose();
    }

    /// <summary>
    /// Datenbank standardmäßig in den Anwendungsdaten des aktuellen Nutzers – bewusst nicht
    /// neben der EXE, damit sie bei Updates/Re-Installation nicht gelöscht wird.
    /// </summary>
    public static string DefaultDatabasePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Fotobox", "fotobox.db");
}
