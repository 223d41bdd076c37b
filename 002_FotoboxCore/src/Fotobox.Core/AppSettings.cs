using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Fotobox.Core.Layouts;
using Fotobox.Core.Media;
using Fotobox.Core.StartScreen;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// The app settings. Serialized as a single JSON document under the key "app" in
/// einstellungen, so adding a setting never needs a database change. New fields need
/// defaults that keep the behaviour of the last release when missing.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The factory PIN.</summary>
    public const string DefaultPin = "1611";

    public string BrandName { get; set; } = "Meine Fotobox";
    public string? CompanyLogo { get; set; }
    public bool CompanyLogoOnStart { get; set; } = true;
    public bool CompanyLogoOnGuestPage { get; set; }
    /// <summary>Whether the slideshow shows the company logo.</summary>
    public bool CompanyLogoInSlideshow { get; set; } = true;
    /// <summary>Whether the share page shows the company logo.</summary>
    public bool CompanyLogoOnSharePage { get; set; } = true;
    public string UserTitle { get; set; } = "";
    public string UserSubtitle { get; set; } = "";
    public bool StartCardPhotos { get; set; }
    public bool ShowTasks { get; set; } = true;
    public string Occasion { get; set; } = TaskFilter.GeneralOccasion;
    public bool HideCheeky { get; set; }
    public bool HideProps { get; set; }
    public string? AdminPasswordHash { get; set; }
    /// <summary>The PIN for closing the app.</summary>
    public string? ExitPasswordHash { get; set; }
    /// <summary>Remembers that the factory PIN (DefaultPin) has been applied.</summary>
    public bool DefaultPinApplied { get; set; }
    /// <summary>Remembers that the standard tasks have been imported once.</summary>
    public bool DefaultTasksImported { get; set; }
    public string? PhotoFolder { get; set; }
    public string? Camera { get; set; }
    /// <summary>Whether the Sony notice has been confirmed yet.</summary>
    public bool SonyNoticeAccepted { get; set; }
    public int CountdownSeconds { get; set; } = 5;
    /// <summary>
    /// Whether the live view is flipped horizontally, so it works like a mirror. The
    /// photo itself stays unmirrored.
    /// </summary>
    public bool MirrorLiveView { get; set; }
    /// <summary>How long the finished picture stays on screen. 0 shows none.</summary>
    public int ResultSeconds { get; set; } = 2;
    /// <summary>Seconds of no interaction on the PIN prompt before it closes itself.</summary>
    public int PinPromptTimeoutSeconds { get; set; } = 30;
    /// <summary>Whether there is a pause between shots, so the pose can be changed.</summary>
    public bool ShotPauseEnabled { get; set; } = true;
    public int ShotPauseSeconds { get; set; } = 3;
    /// <summary>
    /// Whether each shot is shown briefly and a wrong shot can be redone before
    /// the run goes on.
    /// </summary>
    public bool ShotReviewEnabled { get; set; }
    public int ShotReviewSeconds { get; set; } = 5;
    /// <summary>How often a shot can be redone during the review.</summary>
    public int ShotReviewRetakes { get; set; } = 1;

    // sounds
    public bool SoundsEnabled { get; set; } = true;
    public int SoundVolume { get; set; } = 80;
    /// <summary>Whether the finished photo is announced.</summary>
    public bool SoundDone { get; set; } = true;
    public string? SoundShutterFile { get; set; }
    public string? SoundCountdownFile { get; set; }

    // take the photo
    /// <summary>
    /// How the live view is turned, in degrees clockwise: 0 keeps the sensor's own
    /// angle, 90 turns it a quarter to the right, 180 upside down, 270 a quarter
    /// to the left.
    /// </summary>
    public int CameraRotation { get; set; }
    /// <summary>
    /// Whether the live view shows the picture as it will sit in the strip, so the
    /// guests pose inside it.
    /// </summary>
    public bool LiveLayoutOverlay { get; set; }
    public bool WhiteFlash { get; set; }
    /// <summary>Stops the live view before the shot.</summary>
    public bool StopLiveViewBeforeCapture { get; set; } = true;
    /// <summary>Whether the camera's exposure is set centrally, so all guests get the same picture.</summary>
    public bool ExposureControl { get; set; } = true;
    /// <summary>The ISO for the photo. Null leaves it to the camera.</summary>
    public string? PhotoIso { get; set; }
    public string? PhotoShutter { get; set; }
    public string? PhotoAperture { get; set; }
    public string? LiveIso { get; set; }
    public string? LiveShutter { get; set; }
    /// <summary>The exposure compensation as a camera step, such as "+2/3". Null changes nothing.</summary>
    public string? PhotoCompensation { get; set; }
    /// <summary>
    /// Keeps measuring the exposure during the event. Off keeps whatever was
    /// measured before the first shot.
    /// </summary>
    public bool AutoExposureDuringEvent { get; set; }
    public bool PhotoBrighten { get; set; }
    /// <summary>Whether measuring during the event may count on the flash.</summary>
    public bool AutoExposureFlash { get; set; }
    /// <summary>The lowest ISO measuring is allowed to pick.</summary>
    public int AutoExposureIsoMin { get; set; } = 100;
    /// <summary>The highest ISO measuring is allowed to pick.</summary>
    public int AutoExposureIsoMax { get; set; } = 3200;

    // printing
    public bool PrintEnabled { get; set; }
    public bool PrintGuestChoice { get; set; }
    /// <summary>The windows printer name. Empty means the standard printer.</summary>
    public string? PrinterName { get; set; }
    /// <summary>Print format id, such as "10x15".</summary>
    public string PrintFormat { get; set; } = "10x15";
    public int PrintCopies { get; set; } = 1;
    /// <summary>How many copies a guest may choose at most.</summary>
    public int PrintMaxCopies { get; set; } = PrintRun.MaxCopies;
    // Wiedergabegalerie
    public bool GalleryEnabled { get; set; }
    /// <summary>Whether a bigger copy of an already printed picture may be ordered.</summary>
    public bool GalleryReprints { get; set; }
    public int GalleryTimeoutSeconds { get; set; } = 150;
    /// <summary>Slideshow on the screen while nobody presses anything.</summary>
    public bool SlideshowIdleEnabled { get; set; }
    public int SlideshowIdleSeconds { get; set; } = 30;
    public int SlideshowSlideSeconds { get; set; } = 6;
    /// <summary>True when the slideshow goes to the second screen.</summary>
    public bool SlideshowSecondScreen { get; set; }
    /// <summary>True when the slideshow is also offered as a web page.</summary>
    public bool SlideshowWebEnabled { get; set; }
    /// <summary>Whether printing is limited to a quota.</summary>
    public bool PrintQuotaEnabled { get; set; }
    /// <summary>Number of prints the quota allows.</summary>
    public int PrintQuotaLimit { get; set; } = 100;
    public int PrintQuotaUsed { get; set; }
    /// <summary>When the last picture was printed.</summary>
    public System.DateTime? PrintQuotaLastPrint { get; set; }
    public List<string> EnabledLayouts { get; set; } = LayoutCatalog.DefaultEnabled();
    public EventDesign Design { get; set; } = new();

    /// <summary>The start screen. Never null, older settings without it get the defaults.</summary>
    public StartScreenDesign StartScreen
    {
        get => startScreen;
        // A stored null becomes the defaults, so callers never see a null start screen.
        set => startScreen = value ?? new StartScreenDesign();
    }
    private StartScreenDesign startScreen = new();
    /// <summary>One overlay per layout id. Missing entries fall back to the built in design.</summary>
    public Dictionary<string, string> LayoutOverlays { get; set; } = [];
    /// <summary>The admin's own layouts.</summary>
    public List<CustomLayout> CustomLayouts { get; set; } = [];
    /// <summary>Windows printer for strips, empty uses the standard printer.</summary>
    public string? StripPrinterName { get; set; }

    // Teilen
    public bool SharingEnabled { get; set; }
    /// <summary>Fixed port so the web address on the printed paper keeps working. 0 lets Windows choose.</summary>
    public int SharePort { get; set; } = 8080;
    /// <summary>Address in the guest's browser, by default "fotobox" on the local network.</summary>
    public string? ShareAddress { get; set; } = "fotobox";
    /// <summary>The Wi-Fi name of the evening, shown on the share card and in its QR code.</summary>
    public string? ShareWifiName { get; set; }
    /// <summary>The Wi-Fi key of the evening, the QR code logs the guest in with it. Saved in plain text in the settings document like the rest of the Teilen settings.</summary>
    public string? ShareWifiPassword { get; set; }

    // GIF
    public bool GifEnabled { get; set; }
    public int GifFrames { get; set; } = 4;

    // Boomerang
    public bool BoomerangEnabled { get; set; }

    // Greenscreen
    public bool GreenScreenEnabled { get; set; }
    public string GreenScreenColor { get; set; } = "#00B140";
    public int GreenScreenTolerance { get; set; } = 25;
    public int GreenScreenSoftness { get; set; } = 40;
    public int GreenScreenSpill { get; set; } = 50;
    public List<string> GreenScreenBackgrounds { get; set; } = ["eingebaut:nacht", "eingebaut:gold"];
    /// <summary>Backgrounds the admin uploaded, file names only, the files live next to the settings.</summary>
    public List<string> GreenScreenImages { get; set; } = [];

    // color grading
    public string PhotoFilter { get; set; } = "keiner";
    public bool FilterGuestChoice { get; set; }
    /// <summary>The admin's own looks.</summary>
    public List<CustomLook> CustomLooks { get; set; } = [];
    public List<string> GuestHiddenFilters { get; set; } = [];
    /// <summary>Whether the settings already know the current filter list.</summary>
    public bool EightFiltersKnown { get; set; }
    /// <summary>Extra sharpening of the picture.</summary>
    public int Sharpening { get; set; }

    // sticky notes
    public bool PropsEnabled { get; set; }
    public List<string> DisabledProps { get; set; } = [];
    public List<string> PropImages { get; set; } = [];

    // Crash-Auto-Neustart
    public bool AutoRestartAfterCrash { get; set; } = true;

    // licensing
    public string? LicenseKey { get; set; }

    // setup flow
    public bool SetupCompleted { get; set; }
    public string? SetupStep { get; set; }
    public string? AcceptedEula { get; set; }

    /// <summary>
    /// Derived properties are never stored, so they never show up as keys in the document and need
    /// no legacy entry.
    /// </summary>
    [JsonIgnore]
    public TaskFilter TaskFilter => new(Occasion, HideCheeky, HideProps);

    /// <summary>True when guests can choose between strip and single image.</summary>
    [JsonIgnore]
    public bool GuestsChoosePrints => PrintEnabled && PrintGuestChoice;

    /// <summary>Whether a bigger copy of an already printed picture may be ordered at all. Only ever with a printer.</summary>
    [JsonIgnore]
    public bool GalleryReprintsAllowed => GalleryEnabled && GalleryReprints && PrintEnabled;

    /// <summary>The settings with every legacy value applied.</summary>
    public static AppSettings Legacy()
    {
        var settings = new AppSettings();
        foreach (var value in LegacyValues.Values)
        {
            value(settings);
        }
        return settings;
    }

    /// <summary>
    /// A setting added after a device could already be set up keeps the behaviour that
    /// device knew before. Keys missing from the stored settings get these values on
    /// loading, a fresh install keeps the defaults above.
    /// </summary>
    public static IReadOnlyDictionary<string, Action<AppSettings>> LegacyValues { get; } =
        new Dictionary<string, Action<AppSettings>>
        {
            [nameof(PrintGuestChoice)] = settings => settings.PrintGuestChoice = false,
            [nameof(GuestHiddenFilters)] = settings => settings.GuestHiddenFilters = [.. GradingPresets.HiddenForGuestsClassic],
            [nameof(EightFiltersKnown)] = settings =>
            {
                // Retired filters leave the hidden list; when the old factory list is
                // hidden in full, matt is shown again.
                var factoryHidden = new[] { "film", "sommer", "kuehl", "weich", "sepia", "matt" }.All(settings.GuestHiddenFilters.Contains);
                // For example, a hidden list holding all six factory ids loses matt and any
                // retired ids. A list missing even one of the six keeps matt.
                settings.GuestHiddenFilters = settings.GuestHiddenFilters
                    .Where(id => !GradingPresets.Retired.Contains(id) &&
                                 !(factoryHidden && (id == "matt")))
                    .ToList();
            },
        };
}

/// <summary>
/// The settings document in the database. Access is serialized so that a guest's
/// download never overwrites the admin UI's update.
/// </summary>
public sealed class SettingsStore
{
    private readonly FotoboxDatabase database;

    public SettingsStore(FotoboxDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// The single row that holds all settings. Changing it makes Load find nothing and start from
    /// defaults.
    /// </summary>
    private const string Key = "app";

    public AppSettings Load()
    {
        using var connection = database.Open();
        return Load(connection);
    }

    /// <summary>
    /// The read, the change and the write all run in one transaction, so the change is applied to
    /// the stored state rather than to an earlier copy. If change throws, Commit is never reached
    /// and nothing is written. Serialize writes every stored property, so after the first save no
    /// legacy value runs again.
    /// </summary>
    public AppSettings Update(Action<AppSettings> change)
    {
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();
        var settings = Load(connection);
        change(settings);
        // An upsert, so the first save creates the row and later saves replace the whole document.
        FotoboxDatabase.Execute(connection,
            "INSERT INTO einstellungen (schluessel, wert) VALUES ($key, $wert)\n" +
            "ON CONFLICT (schluessel) DO UPDATE SET wert = excluded.wert",
            ("$key", Key),
            ("$wert", JsonSerializer.Serialize(settings)));
        transaction.Commit();
        return settings;
    }

    /// <summary>
    /// Reads the document for the key "app". A missing row means a fresh install: it gets the class
    /// defaults and no legacy values. The same happens for a stored JSON null, because Parse then
    /// yields no JsonObject.
    /// </summary>
    private static AppSettings Load(SqliteConnection connection)
    {
        using var command = FotoboxDatabase.Command(connection,
            "SELECT wert FROM einstellungen WHERE schluessel = $key",
            ("$key", Key));
        var json = command.ExecuteScalar() as string;
        if (json is null) return new AppSettings();
        var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        // Every key that arrived explicitly keeps its value; only the missing ones
        // get their earlier behaviour back.
        if (JsonNode.Parse(json) is JsonObject present)
        {
            // The legacy keys are property names from nameof and are matched case-sensitively
            // against the stored keys. Renaming a property therefore makes every stored document
            // look as if it lacks that key, so its legacy value is applied again.
            foreach (var (key, value) in AppSettings.LegacyValues)
            {
                // A key that is present with a null value still counts as present and keeps what
                // deserializing gave it.
                if (!present.ContainsKey(key)) value(settings);
            }
        }
        return settings;
    }
}
