/*
 * Runs one guest round of the photo booth as a state machine over `Phase`. The round goes from the
 * idle start screen through optional option and background choices, then countdown with live view
 * and capture of photos, GIF poses or boomerang live frames. Each shot can be reviewed with
 * retakes, then come filter choice, layout composition, stickers, strip export, and a result
 * screen with share codes and printing. `_session` marks the current round, gallery or option
 * choice. `Finish` cancels it and resets every screen, and late continuations compare their own
 * session with `_session` before touching the UI. `_choice` holds the one pending guest answer,
 * which the commands and the sticker editor complete, and every `Replace*` helper disposes the
 * image it replaces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Camera;
using Fotobox.App.Media;
using Fotobox.App.Printing;
using Fotobox.App.Sharing;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using Fotobox.Core.StartScreen;
using SkiaSharp;

namespace Fotobox.App.ViewModels;

public partial class UserViewModel : ViewModelBase
{
    /// <summary>
    /// Pause between two live-view frame requests in `RunLiveViewAsync`; with 40 ms and no
    /// processing time the preview tops out at about 25 frames per second.
    /// </summary>
    private static readonly TimeSpan LiveViewInterval = TimeSpan.FromMilliseconds(40);
    /// <summary>Wie lange ein gemachtes Foto auf dem Bildschirm bleibt, bevor es zum nächsten Foto geht.</summary>
    public static TimeSpan ReviewTime { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Wie lange die Auswahlscreens offen bleiben, bevor von alleine weitergegangen wird.</summary>
    public static TimeSpan ChoiceTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Wie lange hoechstens Sticker gesetzt werden duerfen.</summary>
    public static TimeSpan DecorateTimeout { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Length of the boomerang recording window; it also sets the per-frame delay of the boomerang
    /// preview and file, so a longer window at the same frame count plays slower.
    /// </summary>
    public static TimeSpan BoomerangLength { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Time the error screen stays up before `ReturnAfterErrorAsync` calls `Finish`, provided the
    /// round is still the current one.
    /// </summary>
    public static TimeSpan ErrorTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// When set, replaces the clamped review time from the settings in `DecideAsync`; null means
    /// the settings decide.
    /// </summary>
    public static TimeSpan? ShotReviewTime { get; set; }

    /// <summary>
    /// Lower bound for the hard end of the result screen: `KeepResult` can push the deadline out,
    /// but never past `_resultLimit`, which lies at least this long after the result appears.
    /// </summary>
    private static readonly TimeSpan MaxResultTime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Used for uppercasing the event line and for the long date text, so both follow German rules
    /// regardless of the machine's culture.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    // Das frische Standardfeld, nicht das gespeicherte — so erkennt die Ansicht, ob der Festwert noch aktuell ist.
    private static readonly string DefaultSubtitle = new AppSettings().UserSubtitle;
    /// <summary>
    /// Start option ids that `StartAsync` maps to GIF and boomerang mode; every other id, including
    /// null, means photo mode and is handed to layout resolution as a layout id.
    /// </summary>
    public const string GifOptionId = "gif";
    public const string BoomerangOptionId = "boomerang";
    /// <summary>
    /// With more than eight filter choices `HasManyFilters` becomes true, so the view can switch to
    /// its layout for many entries.
    /// </summary>
    public const int MaxFiltersOnOneScreen = 8;

    private readonly AppServices _services;
    private readonly AppSettings _settings;
    /// <summary>
    /// Target for leaving the guest page: the admin page when this page was opened from there,
    /// otherwise the start page.
    /// </summary>
    private readonly Action _leave;
    /// <summary>
    /// Always the start page; used when the services report a lock so no round starts.
    /// </summary>
    private readonly Action _showStart;
    /// <summary>
    /// Local date when this instance was created, taken from the injected clock if given; it feeds
    /// the layout texts and is the fallback for `EventDateText`.
    /// </summary>
    private readonly DateTime _eventDay;
    /// <summary>
    /// Builds a fresh ".jpg" path in the photo folder from the current time;
    /// `CountdownAndCaptureAsync` passes both one result and the method itself to
    /// `CameraRetry.CaptureAsync`.
    /// </summary>
    private string NextPhotoPath() => PhotoStorage.NextPhotoPath(_services.EnsurePhotoFolder(), DateTime.Now, ".jpg", "Foto");

    /// <summary>
    /// Shot paths the last round used, set once capture is over; after filtering, the round itself
    /// continues with the processed copies. Boomerang rounds leave it empty because their frames
    /// never become files.
    /// </summary>
    public IReadOnlyList<string> UsedShots { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Paths of shots dropped by "retake" in the current round, after they were moved away; cleared
    /// at each start and exposed as `DiscardedShots`.
    /// </summary>
    private readonly List<string> _discarded = new();
    /// <summary>
    /// Answers sent through `_choice`: the sticker editor sends done or skip, and the review
    /// buttons send keep or retake. `DecorateAsync` and `DecideAsync` compare against these
    /// strings.
    /// </summary>
    private const string AnswerDone = "fertig";
    private const string AnswerSkip = "ohne";
    private const string AnswerKeep = "passt";
    private const string AnswerRetake = "nochmal";
    /// <summary>
    /// Minimum number of seconds the result screen stays while the print picker is offered.
    /// </summary>
    private const int PrintChoiceSeconds = 20;
    /// <summary>
    /// Guest texts used when a `CameraException` carries no guest message of its own; the second
    /// applies once `savedShots` is above zero.
    /// </summary>
    private const string CameraPause = "Die Kamera braucht einen Moment. Probiert es gleich noch einmal.";
    private const string CameraPauseWithPhotos = "Die Kamera braucht einen Moment. Probiert es gleich noch einmal – eure Fotos bis hierhin sind gespeichert.";
    /// <summary>
    /// Token source of whatever currently owns the screen: a round, the gallery or the option
    /// choice. `Finish` cancels and clears it, and stale continuations detect that with
    /// `ReferenceEquals`.
    /// </summary>
    private CancellationTokenSource? _session;
    /// <summary>
    /// The single pending guest choice; `WaitForChoiceAsync` installs it, and commands complete it
    /// with `TrySetResult`, so taps with nothing pending do nothing.
    /// </summary>
    private TaskCompletionSource<string?>? _choice;
    /// <summary>
    /// Option of the most recent start, reused by `RetryAsync` to restart the same mode and layout.
    /// </summary>
    private string? _lastOptionId;
    /// <summary>
    /// Green-screen background for this round; null when the green screen is off. Every effects
    /// call passes it along.
    /// </summary>
    private string? _backgroundId;
    /// <summary>
    /// Filter for the live view and the review previews: none when guests pick a filter later,
    /// otherwise the configured filter, so the preview already shows the final look.
    /// </summary>
    private string? _liveFilter;
    /// <summary>
    /// While non-null, `RunLiveViewAsync` appends every raw live JPEG to this list; `StartAsync`
    /// sets it only for the boomerang recording window.
    /// </summary>
    private List<byte[]>? _recordedFrames;
    /// <summary>
    /// Layout and zero-based slot whose frame preview is drawn over the live image; null when no
    /// guide is shown.
    /// </summary>
    private (LayoutTemplate Layout, int Slot)? _guide;
    /// <summary>
    /// Layout, slot, width and height of the last guide render, so `UpdateGuideAsync` renders again
    /// only when one of them changes.
    /// </summary>
    private (LayoutTemplate, int, int, int)? _guideKey;
    /// <summary>
    /// Current end of the result screen (UTC); `RestartResultTimer` moves it, and the wait loop in
    /// `StartAsync` rereads it after each delay.
    /// </summary>
    private DateTime _resultDeadline;
    /// <summary>
    /// Hard end of the result screen (UTC) that `RestartResultTimer` never passes.
    /// </summary>
    private DateTime _resultLimit;
    /// <summary>
    /// Display length of the result screen for this round, also the span `KeepResult` restarts.
    /// </summary>
    private TimeSpan _resultLength;
    /// <summary>
    /// Inactivity tracker shared by the password prompt and the gallery; disposed in `OnDispose`.
    /// </summary>
    private readonly Inactivity _activity;
    /// <summary>
    /// Cancels the watcher task of the password prompt currently shown; replaced whenever `Prompt`
    /// changes.
    /// </summary>
    private CancellationTokenSource? _promptWatch;

    /// <summary>
    /// Loads the settings once and builds the start options: one per enabled layout, then GIF and
    /// boomerang if enabled. Start screen data is only prepared when a start design is enabled.
    /// </summary>
    public UserViewModel(MainViewModel main, AppServices services, bool fromAdmin = false, TimeProvider? clock = null)
    {
        _services = services;
        // This loaded settings object is used for every later decision of this instance.
        _settings = services.Settings.Load();
        _leave = fromAdmin ? main.ShowAdmin : main.ShowStart;
        _showStart = main.ShowStart;
        _eventDay = (clock ?? TimeProvider.System).GetLocalNow().Date;
        _activity = new Inactivity(clock);

        // `RemainingPrints` returning null also passes, and `OfferPrint` later treats null as no
        // quota limit; only an exhausted quota hides the print hint.
        var print = _settings.PrintEnabled && _services.RemainingPrints() is not 0;
        var share = _settings.SharingEnabled;
        // Recent session photos serve as sample content in the layout previews, only when the
        // setting asks for them.
        IReadOnlyList<string> recent = _settings.StartCardPhotos
            ? LayoutService.RecentPhotos(services.SessionFolder.Path)
            : Array.Empty<string>();
        // The preview renders lazily when first needed. A layout gets the recent photos only if
        // there are enough to fill it: with 3 recent photos a 4-photo layout renders with an empty
        // list.
        var options = services.Layouts.Enabled(_settings)
            .Select(layout => new StartOption(layout.Id, CaptureMode.Photo, layout.ShortName,
                () => LayoutRenderer.RenderPreview(
                    services.Layouts.Input(layout, recent.Count < layout.PhotoCount ? Array.Empty<string>() : recent, _settings, _eventDay), 260),
                LayoutHint(layout, print)))
            .ToList();
        // GIF and boomerang options are added after the layouts, so they always appear last; their
        // hints mention phones only when sharing is on.
        if (_settings.GifEnabled)
        {
            options.Add(new StartOption(GifOptionId, CaptureMode.Gif, "GIF", ModePreviews.Gif, share ? "Kurzer Film fürs Handy" : "Kurzer Film"));
        }

        if (_settings.BoomerangEnabled)
        {
            options.Add(new StartOption(BoomerangOptionId, CaptureMode.Boomerang, "Boomerang", ModePreviews.Boomerang, share ? "Vor und zurück · fürs Handy" : "Vor und zurück"));
        }

        StartOptions = options;
        // Decoded at a height of 240 pixels; a missing, invalid or path-like file name yields no
        // logo.
        Logo = LoadLogo(services.Layouts.AssetsFolder, _settings.Design.LogoImage);
        CompanyLogo = CompanyLogoImage.For(_settings, services.Layouts.AssetsFolder, CompanyLogoPlace.GuestPage, 160);
        // Picks the first photo task right away, so the idle screen has one before any round.
        if (_settings.ShowTasks)
        {
            NextTask();
        }

        // Start screen data is built only for an enabled design, and the normalized design is
        // stored. It carries texts, images, options and commands; its `Task` text is kept current
        // by `OnCurrentTaskChanged`.
        var design = _settings.StartScreen;
        if (design is not null && design.Enabled)
        {
            StartDesign = design.Normalized();
            StartData = new StartScreenData
            {
                AssetsFolder = services.Layouts.AssetsFolder,
                Names = CoupleNames,
                Occasion = _settings.Design.Line2.Trim(),
                Date = EventDateText,
                Title = Title,
                Subtitle = Subtitle,
                Studio = BrandName,
                EventLogo = Logo,
                CompanyLogo = CompanyLogo,
                Options = StartOptions,
                Gallery = ShowsGalleryButton,
                Start = StartCommand,
                Choose = OpenOptionsCommand,
                OpenGallery = OpenGalleryCommand,
                NextTask = NextTaskCommand,
                Task = CurrentTask?.Text,
            };
        }
        Idle = new IdleSlideshow(this, services, _settings);
    }

    public StartScreenDesign? StartDesign { get; }

    public StartScreenData? StartData { get; }

    public bool UsesStartDesign => StartDesign is not null;

    public IdleSlideshow Idle { get; }
    public IReadOnlyList<StartOption> StartOptions { get; }
    /// <summary>
    /// Only with more than one start option does the guest see a choice; this also switches the
    /// default subtitle text.
    /// </summary>
    public bool HasChoice => StartOptions.Count > 1;

    public CompanyLogoImage? CompanyLogo { get; private set; }
    public bool HasCompanyLogo => CompanyLogo is not null;

    public string BrandName => _settings.BrandName;
    public bool HasBrandName => !string.IsNullOrWhiteSpace(_settings.BrandName);
    /// <summary>
    /// The brand footer is hidden when the start design is used, because the design data carries
    /// the brand name as `Studio`.
    /// </summary>
    public bool HasFooter => HasBrandName && !UsesStartDesign;
    public string Title => _settings.UserTitle;
    public bool HasTitle => !string.IsNullOrWhiteSpace(_settings.UserTitle);
    /// <summary>
    /// The replacement text applies only when a choice is offered and the stored subtitle still
    /// equals the default of a fresh settings object; any custom subtitle is shown unchanged.
    /// </summary>
    public string Subtitle =>
        HasChoice && _settings.UserSubtitle == DefaultSubtitle
            ? "Wählt aus und zeigt euch von eurer besten Seite."
            : _settings.UserSubtitle;
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
    /// <summary>
    /// Mirroring is done in the view by a horizontal scale of -1; the captured photos are not
    /// flipped by this.
    /// </summary>
    public double LiveViewScaleX => _settings.MirrorLiveView ? -1 : 1;
    public bool UsesWhiteFlash => _settings.WhiteFlash;

    public DateTime EventDay => _eventDay;
    public string CoupleNames => _settings.Design.Line1.Trim();
    public bool HasCouple => CoupleNames.Length > 0;
    /// <summary>
    /// Uppercased with German rules after trimming; an empty line hides the event line through
    /// `HasEventLine`.
    /// </summary>
    public string EventLine => _settings.Design.Line2.Trim().ToUpper(German);
    public bool HasEventLine => EventLine.Length > 0;
    /// <summary>
    /// Uses the configured event date at midnight if set, otherwise the day of creation, formatted
    /// as long weekday, day, full month name and four-digit year.
    /// </summary>
    public string EventDateText =>
        (_settings.Design.EventDate is { } date ? date.ToDateTime(TimeOnly.MinValue) : _eventDay)
            .ToString("dddd, d. MMMM yyyy", German);
    /// <summary>
    /// The date is shown only together with couple names and when the design enables it.
    /// </summary>
    public bool ShowsEventDate => HasCouple && _settings.Design.ShowDate;

    /// <summary>
    /// The two font keys select the script and classic styles; any other value leaves both false.
    /// </summary>
    public bool UsesScriptFont => _settings.Design.Font == "handschrift";
    public bool UsesClassicFont => _settings.Design.Font == "klassisch";
    public Bitmap? Logo { get; private set; }
    public bool HasLogo => Logo is not null;
    /// <summary>
    /// Couple names as headline on the result screen; without names a fixed compliment is shown.
    /// </summary>
    public string ResultHeadline => HasCouple ? CoupleNames : "Wunderschön!";
    public bool ShowsGalleryButton => _settings.GalleryEnabled;

    /// <summary>Der Ausstieg fehlt, solange Countdown und Aufnahme laufen.</summary>
    public bool ShowsExit => Phase is not (SessionPhase.Countdown or SessionPhase.Capturing or SessionPhase.Recording);

    /// <summary>
    /// Current photo task; changes notify `HasTask` and are copied into the start screen data by
    /// `OnCurrentTaskChanged`.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTask))]
    private PhotoTask? _currentTask;

    public bool HasTask => CurrentTask is not null;

    /// <summary>
    /// Central screen state. Every change notifies all derived flags and re-queries `CanExecute` of
    /// Start, OpenGallery and OpenOptions, which run only while idle; `OnPhaseChanged` then
    /// refreshes the return hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsChoosingBackground), nameof(IsPreparing),
        nameof(IsCountdown), nameof(IsCapturing), nameof(IsRecording), nameof(IsReview), nameof(IsChoosingFilter),
        nameof(IsComposing), nameof(IsDecorating), nameof(IsResult), nameof(IsError), nameof(IsGallery),
        nameof(IsChoosingOption), nameof(ShowsLiveView), nameof(ShowsExit))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(OpenGalleryCommand), nameof(OpenOptionsCommand))]
    private SessionPhase _phase = SessionPhase.Idle;

    /// <summary>
    /// Also the `CanExecute` condition of the three start commands, so none of them can begin while
    /// another flow owns the screen.
    /// </summary>
    public bool IsIdle => Phase == SessionPhase.Idle;
    public bool IsChoosingBackground => Phase == SessionPhase.ChoosingBackground;
    public bool IsPreparing => Phase == SessionPhase.Preparing;
    public bool IsCountdown => Phase == SessionPhase.Countdown;
    public bool IsCapturing => Phase == SessionPhase.Capturing;
    public bool IsRecording => Phase == SessionPhase.Recording;
    public bool IsReview => Phase == SessionPhase.Review;
    public bool IsChoosingFilter => Phase == SessionPhase.ChoosingFilter;
    public bool IsComposing => Phase == SessionPhase.Composing;
    public bool IsDecorating => Phase == SessionPhase.Decorating;
    public bool IsResult => Phase == SessionPhase.Result;
    public bool IsError => Phase == SessionPhase.Error;
    public bool IsGallery => Phase == SessionPhase.Gallery;
    public bool IsChoosingOption => Phase == SessionPhase.ChoosingOption;
    /// <summary>
    /// Live view is shown in exactly the phases in which the exit button is hidden.
    /// </summary>
    public bool ShowsLiveView => Phase is SessionPhase.Countdown or SessionPhase.Capturing or SessionPhase.Recording;

    /// <summary>
    /// Seconds left in the running countdown; set to 0 before each countdown phase begins.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLastSecond))]
    private int _countdown;

    /// <summary>
    /// True on the final second, so the view can style it differently.
    /// </summary>
    public bool IsLastSecond => Countdown == 1;

    /// <summary>
    /// Text under the countdown; `StartAsync` sets it each round, with a movement cue for
    /// boomerangs.
    /// </summary>
    [ObservableProperty]
    public partial string CountdownCue { get; private set; } = "Lächeln!";

    /// <summary>
    /// True from the capture phase until the capture call returns or fails, so the view can show
    /// the flash.
    /// </summary>
    [ObservableProperty]
    public partial bool FlashOn { get; private set; }

    /// <summary>
    /// Line above the live view naming the shot or take; null hides it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShotLabel))]
    private string? _shotLabel;

    public bool HasShotLabel => ShotLabel is not null;

    /// <summary>
    /// One entry per shot of a multi-shot layout, true for each shot already taken.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewLabel))]
    public partial IReadOnlyList<bool> ShotDots { get; private set; } = Array.Empty<bool>();

    /// <summary>
    /// Counts the finished shots: dots of true, true, false give "FOTO 2 VON 3"; no dots give an
    /// empty label.
    /// </summary>
    public string ReviewLabel => ShotDots.Count == 0 ? "" : $"FOTO {ShotDots.Count(d => d)} VON {ShotDots.Count}";

    /// <summary>
    /// Still preview shown during review; replaced only through `ReplaceReviewImage`, which
    /// disposes the previous bitmap.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _reviewImage;

    /// <summary>
    /// Latest decoded live-view frame; each new frame disposes the old one.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _liveFrame;

    /// <summary>
    /// Frame guide drawn over the live image, rendered by `UpdateGuideAsync`.
    /// </summary>
    [ObservableProperty]
    public partial Bitmap? LiveOverlay { get; private set; }

    /// <summary>
    /// Result still for photo rounds; GIF and boomerang rounds show `ResultAnimation` instead, and
    /// each round clears the other.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _resultImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResultAnimation))]
    private AnimationPlayer? _resultAnimation;

    public bool HasResultAnimation => ResultAnimation is not null;

    /// <summary>
    /// True for GIF and boomerang results and for an uncomposed single photo, so the view can show
    /// them without the framed result design.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBareResult { get; private set; } = true;

    /// <summary>
    /// Time left when the result timer was last restarted; `ResultTimerStarts` increases on each
    /// restart so the view can restart its progress display.
    /// </summary>
    public TimeSpan ResultTimeLeft { get; private set; }
    public TimeSpan ResultTimeTotal => _resultLength;

    [ObservableProperty]
    public partial int ResultTimerStarts { get; private set; }

    /// <summary>
    /// True while a keep-or-retake answer is awaited; false during the plain pause between shots,
    /// which switches headline and hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewHeadline), nameof(ReviewHint))]
    public partial bool IsDeciding { get; private set; }

    /// <summary>
    /// Whether "Nochmal" is allowed for the shot under review; reset to false as soon as the answer
    /// arrives.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewHeadline), nameof(ReviewHint))]
    public partial bool CanRetake { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewHeadline), nameof(ReviewHint))]
    public partial bool ReviewHasMore { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewHeadline))]
    public partial CaptureMode ReviewMode { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReviewAnimation))]
    public partial FramePlayer? ReviewAnimation { get; private set; }

    public bool HasReviewAnimation => ReviewAnimation is not null;

    /// <summary>
    /// Not deciding means the plain pause text; deciding without a retake left means the shot is
    /// kept anyway; otherwise the question names the capture mode.
    /// </summary>
    public string ReviewHeadline =>
        !IsDeciding ? "Super! Gleich kommt das nächste Foto …"
        : !CanRetake ? "Super, das nehmen wir!"
        : ReviewMode switch { CaptureMode.Gif => "Gefällt euch euer GIF?", CaptureMode.Boomerang => "Gefällt euch euer Boomerang?", _ => "Gefällt euch das Foto?" };

    /// <summary>
    /// Without a retake left the hint says whether another photo or the final picture comes next;
    /// with a retake the hint explains the button.
    /// </summary>
    public string ReviewHint => !IsDeciding ? ""
        : !CanRetake ? (ReviewHasMore ? "Gleich kommt das nächste Foto …" : "Gleich ist euer Bild fertig …")
        : "Tippt auf „Nochmal“ für einen neuen Versuch – sonst geht es gleich weiter.";

    /// <summary>
    /// Length of the current review wait; `ReviewTimerStarts` increases with every review so the
    /// view can restart its timer.
    /// </summary>
    public TimeSpan ReviewTimeTotal { get; private set; }

    [ObservableProperty]
    public partial int ReviewTimerStarts { get; private set; }
    /// <summary>
    /// Live view of the discarded list, not a copy, so it reflects later additions in the same
    /// round.
    /// </summary>
    public IReadOnlyList<string> DiscardedShots => _discarded;

    /// <summary>
    /// Filter previews for the guest's choice; replaced only through `ReplaceFilterChoices`, which
    /// disposes the old images.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasManyFilters))]
    [NotifyPropertyChangedFor(nameof(HasFewFilters))]
    public partial IReadOnlyList<ImageChoice> FilterChoices { get; private set; } = Array.Empty<ImageChoice>();

    public bool HasManyFilters => FilterChoices.Count > MaxFiltersOnOneScreen;
    public bool HasFewFilters => !HasManyFilters;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWifiQr))]
    private Bitmap? _wifiQr;

    /// <summary>
    /// The Wi-Fi code appears only when sharing produced a link and a network name is set.
    /// </summary>
    public bool HasWifiQr => WifiQr is not null;
    public string WifiName => _settings.ShareWifiName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShareQr))]
    private Bitmap? _shareQr;

    public bool HasShareQr => ShareQr is not null;

    /// <summary>
    /// Thumbnail choices for the green-screen background; empty outside the background choice.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<ImageChoice> BackgroundChoices { get; private set; } = Array.Empty<ImageChoice>();

    /// <summary>
    /// Sticker editor of the decorating phase; null outside it.
    /// </summary>
    [ObservableProperty]
    public partial PropEditorViewModel? PropEditor { get; private set; }

    /// <summary>
    /// Newest file of the round: set after each capture, then to the composed result and, after
    /// stickers, to the decorated file.
    /// </summary>
    [ObservableProperty]
    private string? _lastPhotoPath;

    /// <summary>
    /// Guest-facing print status; an empty or null value hides it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPrintStatus))]
    private string? _printStatus;

    public bool HasPrintStatus => !string.IsNullOrEmpty(PrintStatus);

    /// <summary>
    /// Copy picker shown on the result screen when guests choose prints; cleared, not disposed,
    /// when replaced.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResultPrint))]
    public partial PrintPickerViewModel? ResultPrint { get; private set; }

    public bool HasResultPrint => ResultPrint is not null;

    /// <summary>
    /// Gallery view model while the gallery is open; disposed when replaced or when `Finish` runs.
    /// </summary>
    [ObservableProperty]
    public partial GalleryViewModel? Gallery { get; private set; }

    [ObservableProperty]
    private string? _errorText;

    /// <summary>
    /// Technical detail shown under the guest error text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorDetail))]
    private string? _errorDetail;

    public bool HasErrorDetail => !string.IsNullOrWhiteSpace(ErrorDetail);

    /// <summary>
    /// Password prompt for leaving the page; changes are handled in `OnPromptChanged`, which starts
    /// and stops its inactivity watcher.
    /// </summary>
    [ObservableProperty]
    private PasswordPromptViewModel? _prompt;

    /// <summary>
    /// Both timeouts are clamped by their `TimeSettings` ranges, so a setting outside the range
    /// cannot give an endless or instant timeout.
    /// </summary>
    public TimeSpan PinPromptTimeout => TimeSpan.FromSeconds(TimeSettings.PinPrompt.Clamp(_settings.PinPromptTimeoutSeconds));
    public TimeSpan GalleryTimeout => TimeSpan.FromSeconds(TimeSettings.Gallery.Clamp(_settings.GalleryTimeoutSeconds));

    /// <summary>
    /// Seconds shown in the return hint; null hides it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasReturnHint", nameof(ReturnHint))]
    public partial int? ReturnSeconds { get; private set; }

    public bool HasReturnHint => ReturnSeconds is not null;

    public string ReturnHint => ReturnSeconds is { } seconds ? $"Zurück zur Fotobox in {seconds} …" : "";

    /// <summary>
    /// Called for guest input in the gallery and in the prompt: resets the inactivity timer and
    /// recomputes the hint right away.
    /// </summary>
    public void NoteActivity()
    {
        _activity.Touch();
        UpdateReturnHint();
    }

    /// <summary>
    /// The prompt timeout takes precedence over the gallery timeout. Outside both, no hint is
    /// shown. `Inactivity.HintFor` turns the remaining time into the shown seconds.
    /// </summary>
    private void UpdateReturnHint()
    {
        var remaining = Prompt is not null ? _activity.Remaining(PinPromptTimeout)
            : IsGallery ? _activity.Remaining(GalleryTimeout)
            : null;
        ReturnSeconds = remaining is { } left ? Inactivity.HintFor(left) : null;
    }

    /// <summary>
    /// Only typing in the prompt counts as activity; other property changes of the prompt are
    /// ignored.
    /// </summary>
    private void OnPromptInput(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PasswordPromptViewModel.Input))
        {
            NoteActivity();
        }
    }

    /// <summary>
    /// Closes an unanswered prompt after the prompt timeout. It stops when `Prompt` has been
    /// replaced in the meantime, and ends quietly when its token is cancelled.
    /// </summary>
    private async Task WatchPromptAsync(PasswordPromptViewModel prompt, CancellationToken token)
    {
        try
        {
            while (true)
            {
                // The timeout is read through a delegate on each wait, and each progress callback
                // refreshes the visible countdown hint.
                await _activity.WaitAsync(() => PinPromptTimeout, token, _ => UpdateReturnHint());
                if (!ReferenceEquals(Prompt, prompt))
                {
                    return;
                }

                // If cancelling is not possible at that moment, the loop waits one tick and starts
                // the inactivity wait again.
                if (prompt.CancelCommand.CanExecute(null))
                {
                    prompt.CancelCommand.Execute(null);
                    return;
                }

                await Task.Delay(Inactivity.Tick, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Asks the task service for a random task matching the filter, handing over the current task's
    /// id along with it; the result may be null, which hides the task.
    /// </summary>
    [RelayCommand]
    private void NextTask()
    {
        CurrentTask = _services.Tasks.GetRandom(_settings.TaskFilter, CurrentTask?.Id);
    }

    /// <summary>
    /// Completes the pending choice with the tapped id; with nothing pending, or after an answer
    /// was already given, the tap has no effect.
    /// </summary>
    [RelayCommand]
    private void Choose(string? id) => _choice?.TrySetResult(id);

    /// <summary>
    /// Only on the result screen does a tap restart the timer; `OfferPrint` also hands this in as
    /// the picker's keep-alive action.
    /// </summary>
    [RelayCommand]
    private void KeepResult()
    {
        if (IsResult)
        {
            RestartResultTimer();
        }
    }

    /// <summary>
    /// Deadline is now plus the display length, capped at the hard limit. Example: length 25 s,
    /// limit 60 s after the result appeared, tap at 50 s: 75 s is capped to 60 s, so 10 s remain.
    /// </summary>
    private void RestartResultTimer()
    {
        var now = DateTime.UtcNow;
        _resultDeadline = now + _resultLength;
        if (_resultDeadline > _resultLimit)
        {
            _resultDeadline = _resultLimit;
        }

        ResultTimeLeft = _resultDeadline - now;
        ResultTimerStarts++;
    }

    /// <summary>
    /// Restarts the same option after an error or from the result: it ends the round first, then
    /// starts again only once the old `StartAsync` has really finished.
    /// </summary>
    [RelayCommand]
    private async Task RetryAsync()
    {
        var optionId = _lastOptionId;
        Finish();
        // Finish() löst die Runde ab; wir starten erst, wenn sie wirklich beendet ist,
        // sonst bleibt Idle stehen und der Neustart geht spurlos verloren.
        var task = StartCommand.ExecutionTask;
        if (task is not null && !task.IsCompleted)
        {
            await AwaitQuietlyAsync(task);
        }
        // The restart happens only when the screen is idle again, so a flow opened in the meantime
        // is not overridden.
        if (IsIdle && StartCommand.CanExecute(optionId))
        {
            StartCommand.Execute(optionId);
        }
    }

    /// <summary>
    /// Runs one whole round; allowed only while idle. Every phase change goes through the local
    /// `SetPhase`, which throws after cancellation, so a round ended by `Finish` or a newer round
    /// stops at its next step.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task StartAsync(string? optionId)
    {
        // Wenn der Admin in der Oberfläche gesperrt wurde, während ein alter Start-Tastendruck noch auslöst,
        // beginnt hier kein weiterer Foto-Ablauf mit fremden Sessiondaten.
        if (_services.IsLocked)
        {
            // A locked booth sends the guest back to the start page instead of beginning a round.
            _showStart();
            return;
        }

        // Photo rounds pass the option id to layout resolution; GIF and boomerang pass null and
        // let the settings choose the layout.
        var mode = optionId switch { GifOptionId => CaptureMode.Gif, BoomerangOptionId => CaptureMode.Boomerang, _ => CaptureMode.Photo };
        var layout = _services.Layouts.Resolve(_settings, mode == CaptureMode.Photo ? optionId : null);

        // The new source is published in `_session`, so `Finish` can cancel this round and
        // `ShowError` and `PrintAsync` can tell whether it is still current.
        var session = new CancellationTokenSource();
        _session = session;
        _lastOptionId = optionId;
        var token = session.Token;
        // Parent token for every live-view loop of the round; each capture or recording links its
        // own source to it, and the outer `finally` cancels it to stop any loop still running.
        var liveView = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Task of the most recent live-view loop; the local helpers replace it and the cleanup
        // awaits it.
        var liveViewLoop = Task.CompletedTask;
        try
        {
        // These locals are captured by the local functions at the end of the method and change as
        // the round goes on; the cleanup and the error messages read them.
        ICamera? camera = null;
        var liveViewStarted = false;
        var savedShots = 0;
        LastPhotoPath = null;
        _backgroundId = null;
        CountdownCue = mode == CaptureMode.Boomerang ? "Bewegt euch!" : "Lächeln!";
        // Clears everything left from the previous round's result before any new screen is shown.
        ReplaceResultImage(null);
        ReplaceResultAnimation(null);
        ReplaceShareQr(null);
        ReplaceWifiQr(null);
        // When guests choose a filter later, the live view stays unfiltered until then.
        _liveFilter = _settings.FilterGuestChoice ? PhotoFilters.None : _settings.PhotoFilter;
        _guide = null;
        var exposure = _settings.ExposureControl;
        var exposureTouched = false;
        // Exposure for photos is fixed once per round; `AutoExposure.Observe` then learns from
        // each captured file.
        var photoExposure = _services.AutoExposure.ForRound(_settings);
        // Pause between shots: the configured pause clamped to its range when enabled, otherwise
        // `ReviewTime`.
        var pause = _settings.ShotPauseEnabled
            ? TimeSpan.FromSeconds(TimeSettings.ShotPause.Clamp(_settings.ShotPauseSeconds))
            : ReviewTime;
        var reviewShots = _settings.ShotReviewEnabled;
        // Tracks per slot how many retakes remain; GIF and boomerang always use slot 0.
        var retakes = new ShotRetakes(_settings.ShotReviewRetakes);
        _discarded.Clear();
        UsedShots = Array.Empty<string>();
        try
        {
            // The first background is the default; a choice screen appears only with more than one
            // background.
            if (_settings.GreenScreenEnabled)
            {
                var backgrounds = _services.Effects.Backgrounds(_settings);
                _backgroundId = backgrounds[0].Id;
                if (backgrounds.Count > 1)
                {
                    SetPhase(SessionPhase.Preparing);
                    // Thumbnails are rendered on a worker thread; the bitmaps are built afterwards
                    // on the continuation.
                    var thumbnails = await Task.Run(() => backgrounds
                        .Select(b => (b.Id, b.Name, Pixels: _services.Effects.Thumbnail(b.Id, 360, 240)))
                        .ToList(), token);
                    // The token given to `Task.Run` only prevents a start that has not happened
                    // yet, so cancellation is checked again before the results are used.
                    token.ThrowIfCancellationRequested();
                    ReplaceBackgroundChoices(thumbnails.Select(t => new ImageChoice(t.Id, t.Name, new Bitmap(new MemoryStream(t.Pixels)))).ToList());
                    SetPhase(SessionPhase.ChoosingBackground);
                    // A timeout, or a choice of null, keeps the first background.
                    _backgroundId = await WaitForChoiceAsync(ChoiceTimeout, token) ?? _backgroundId;
                    ReplaceBackgroundChoices(Array.Empty<ImageChoice>());
                }
            }

            // Preparing covers connecting the camera, which `CameraRetry.EnsureConnectedAsync`
            // handles.
            SetPhase(SessionPhase.Preparing);
        camera = _services.Camera.Get(_settings);
        await CameraRetry.EnsureConnectedAsync(camera, token);
        token.ThrowIfCancellationRequested();

        // Countdown length in seconds, clamped to the allowed range from `TimeSettings`.
        var countdown = TimeSettings.Countdown.Clamp(_settings.CountdownSeconds);
        var shots = new List<string>();
        var frames = new List<byte[]>();
        switch (mode)
        {
            case CaptureMode.Photo:
                // Each slot repeats until a shot is kept. Without review, the shot is kept at once
                // and a pause follows every shot but the last. With review, a rejected shot is
                // discarded and the same slot is shot again.
                for (var shot = 1; shot <= layout.PhotoCount; shot++)
                {
                    for (var attempt = 0; ; attempt++)
                    {
                        ShotLabel = attempt > 0 ? RetakeLabel(shot, layout.PhotoCount)
                            : layout.PhotoCount > 1 ? $"Foto {shot} von {layout.PhotoCount}" : null;
                        // The zero-based slot index selects the frame guide for this shot.
                        var path = await CountdownAndCaptureAsync(countdown, shot - 1);
                        if (!reviewShots)
                        {
                            shots.Add(path);
                            if (shot < layout.PhotoCount)
                            {
                                await PauseBetweenShotsAsync(path, shot, layout.PhotoCount);
                            }
                            break;
                        }
                        // When no retake is left for the slot, `DecideAsync` keeps the shot
                        // regardless of the answer.
                        var keep = await DecidePhotoAsync(path, shot, layout.PhotoCount, retakes.CanRetake(shot - 1), token);
                        if (keep)
                        {
                            shots.Add(path);
                            break;
                        }
                        retakes.Retake(shot - 1);
                        DiscardShot(path);
                    }
                }
                ShotDots = Array.Empty<bool>();
                break;

            case CaptureMode.Gif:
                // GIF poses are clamped to 2..8. Only the first pose gets the full countdown;
                // later poses wait at most 2 s, so a 5 s countdown becomes 2 s from pose 2 on.
                var count = Math.Clamp(_settings.GifFrames, 2, 8);
                for (var take = 0; ; take++)
                {
                    for (var shot = 1; shot <= count; shot++)
                    {
                        ShotLabel = shot == 1
                            ? (take > 0 ? $"GIF · neuer Versuch · Pose 1 von {count}" : $"GIF · Pose 1 von {count}")
                            : $"Andere Pose! · {shot} von {count}";
                        var path = await CountdownAndCaptureAsync(shot == 1 ? countdown : Math.Min(countdown, 2));
                        shots.Add(path);
                        // Unlike photo mode, a GIF pauses between poses only when the shot pause
                        // is enabled.
                        if (_settings.ShotPauseEnabled && shot < count)
                        {
                            await PauseBetweenShotsAsync(path, shot, count);
                        }
                    }
                    // The whole GIF is reviewed at once; a retake discards all poses and shoots
                    // the full sequence again.
                    var keep = !reviewShots || await DecideAnimationAsync(CaptureMode.Gif, shots, Array.Empty<byte[]>(), retakes.CanRetake(0), token);
                    if (keep)
                    {
                        break;
                    }
                    retakes.Retake(0);
                    foreach (var path in shots)
                    {
                        DiscardShot(path);
                    }
                    shots.Clear();
                }
                ShotDots = Array.Empty<bool>();
                break;

            case CaptureMode.Boomerang:
                // Each take runs a live view whose frames are collected into `frames` while
                // `_recordedFrames` points at it, for `BoomerangLength`.
                for (var take = 0; ; take++)
                {
                    // A take-specific source lets this take stop its loop without cancelling the
                    // round's live-view parent.
                    using (var recordLiveView = CancellationTokenSource.CreateLinkedTokenSource(liveView.Token))
                    {
                        ShotLabel = take > 0 ? "Boomerang · neuer Versuch – gleich bewegen!" : "Boomerang · gleich bewegen!";
                        await StartLiveViewAsync(recordLiveView.Token);
                        await CountdownAsync(countdown);
                        ShotLabel = "Aufnahme läuft …";
                        // Collection starts only now, so frames from the countdown are not part of
                        // the recording.
                        _recordedFrames = frames;
                        SetPhase(SessionPhase.Recording);
                        _services.Sounds.Play(GuestSound.Shutter, _settings);
                        await Task.Delay(BoomerangLength, token);
                        // Collection stops before the loop is stopped, so no frame arriving during
                        // shutdown is added.
                        _recordedFrames = null;
                        await StopLoopQuietlyAsync(recordLiveView);
                        await StopLiveViewQuietlyAsync(camera);
                        liveViewStarted = false;
                    }
                    // A take without any live frame ends the round through the camera error path.
                    if (frames.Count == 0)
                    {
                        throw new CameraException("Die Kamera hat kein Live-Bild geliefert. Bitte noch einmal versuchen.");
                    }
                    var keep = !reviewShots || await DecideAnimationAsync(CaptureMode.Boomerang, Array.Empty<string>(), frames, retakes.CanRetake(0), token);
                    if (keep)
                    {
                        break;
                    }
                    retakes.Retake(0);
                    // Boomerang frames exist only in memory, so a retake just clears them and
                    // nothing is moved to the discarded photos.
                    frames.Clear();
                }
                break;
        }
        ShotLabel = null;
        // Boomerang rounds store an empty list here, since they never add anything to `shots`.
        UsedShots = shots.ToArray();

        // Configured filter; it stays in effect if guests do not pick one in time.
        var filter = EffectsService.ResolveFilter(_settings, null);
        // Filter previews come from the middle boomerang frame or from the first shot scaled to
        // 420 pixels, processed once per guest filter with the chosen background.
        if (_settings.FilterGuestChoice)
        {
            SetPhase(SessionPhase.Composing);
            var sample = mode == CaptureMode.Boomerang ? frames[frames.Count / 2] : null;
            var first = shots.FirstOrDefault();
            var filterChoices = await Task.Run(() =>
            {
                var source = sample ?? ImageTools.LoadForDisplay(first!, 420);
                return _services.Effects.GuestFilters(_settings)
                    .Select(f => (f.Id, f.Name, Pixels: _services.Effects.ProcessLiveFrame(source, _settings, _backgroundId, f.Id)))
                    .ToList();
            }, token);
            token.ThrowIfCancellationRequested();
            ReplaceFilterChoices(filterChoices.Select(f => new ImageChoice(f.Id, f.Name, new Bitmap(new MemoryStream(f.Pixels)))).ToList());
            SetPhase(SessionPhase.ChoosingFilter);
            // A timeout, or a choice of null, keeps the configured filter.
            filter = await WaitForChoiceAsync(ChoiceTimeout, token) ?? filter;
            ReplaceFilterChoices(Array.Empty<ImageChoice>());
        }

        SetPhase(SessionPhase.Composing); // Während der Verarbeitung wird kein Live-Bild mehr gebraucht.
        // Files and frames are processed only when background or filter change the picture.
        // Boomerang frames are processed in memory, while photos are written to new files and the
        // round continues with those.
        if (EffectsService.ChangesPhoto(_settings, filter))
        {
            if (mode == CaptureMode.Boomerang)
            {
                frames = await Task.Run(() => frames.Select(f => _services.Effects.ProcessLiveFrame(f, _settings, _backgroundId, filter)).ToList(), token);
            }
            else
            {
                shots = await ProcessShotsAsync(shots, filter, token);
            }
        }

        bool composed = false;
        string resultPath;
        string shownPath;
        switch (mode)
        {
            case CaptureMode.Gif:
                // The value 600 matches the 600 ms interval the GIF review preview uses in
                // `DecideAnimationAsync`.
                resultPath = Fotobox.Core.PhotoStorage.NextPhotoPath(_services.EnsurePhotoFolder(), DateTime.Now, ".gif", "GIF");
                await Task.Run(() => AnimationBuilder.BuildGif(shots, resultPath, 600), token);
                break;
            case CaptureMode.Boomerang:
                resultPath = Fotobox.Core.PhotoStorage.NextPhotoPath(_services.EnsurePhotoFolder(), DateTime.Now, ".gif", "Boomerang");
                // Frame delay in ms, clamped to 40..150. Example: 2000 ms over 40 frames gives 50
                // ms, 10 frames give 200 ms, clamped to 150, and 100 frames give 20 ms, clamped to
                // 40.
                var delay = (int)Math.Clamp(BoomerangLength.TotalMilliseconds / Math.Max(1, frames.Count), 40, 150);
                await Task.Run(() => AnimationBuilder.BuildBoomerang(frames, resultPath, delay), token);
                break;
            default:
                // Ein randloses Einzelfoto ohne Overlay bleibt die Aufnahme, wie die Kamera sie liefert.
                composed = !layout.FullBleedSingle || _settings.LayoutOverlays.ContainsKey(layout.Id);
                // Without composition the result is the first, possibly filtered, shot file
                // itself.
                resultPath = shots[0];
                if (composed)
                {
                    // `&&` binds tighter than `||`, so the "Rahmen" name applies to full-bleed
                    // singles and to custom one-photo layouts; everything else is named "Collage".
                    resultPath = Fotobox.Core.PhotoStorage.NextPhotoPath(_services.EnsurePhotoFolder(), DateTime.Now, ".jpg", layout.FullBleedSingle || layout.IsCustom && layout.PhotoCount == 1 ? "Rahmen" : "Collage");
                    var layoutInput = _services.Layouts.Input(layout, shots, _settings, _eventDay);
                    await Task.Run(() => LayoutRenderer.RenderToFile(layoutInput, resultPath), token);
                }
                break;
        }
        // Set before stickers, so it already points at the composed file if decorating is skipped
        // or times out.
        LastPhotoPath = resultPath;

        // Stickers are offered only for photo rounds and only when props exist; `DecorateAsync`
        // returns the same path when none are placed.
        if (mode == CaptureMode.Photo && _settings.PropsEnabled)
        {
            var props = _services.Effects.Props(_settings);
            if (props is { Count: > 0 })
            {
                resultPath = await DecorateAsync(resultPath, props, layout, token);
            }
        }

        // `shownPath` is what guests see, share and what is shown as the result; `resultPath`
        // keeps the full sheet when a strip export produces a separate file.
        shownPath = resultPath;
        if (mode == CaptureMode.Photo && layout.Strip)
        {
            shownPath = await ExportStripAsync(resultPath, layout, token);
        }

        // Photo results are decoded at most 1800 pixels on the long side for display.
        if (mode == CaptureMode.Photo)
        {
            var displayBytes = await Task.Run(() => ImageTools.LoadForDisplay(shownPath, 1800), token);
            token.ThrowIfCancellationRequested();
            ReplaceResultAnimation(null);
            ReplaceResultImage(new Bitmap(new MemoryStream(displayBytes)));
        }
        else
        {
            // The player is built on a worker thread; if the round was cancelled meanwhile,
            // nothing else holds it, so it is disposed here before the cancellation is thrown.
            var animation = await Task.Run(() => new AnimationPlayer(resultPath), token);
            if (token.IsCancellationRequested)
            {
                animation.Dispose();
                token.ThrowIfCancellationRequested();
            }
            ReplaceResultImage(null);
            ReplaceResultAnimation(animation);
            animation.Start();
        }

        // Runs before the share codes are created for the same path.
        if (_settings.SharingEnabled)
        {
            await Task.Run(() => ShareService.WebVersion(shownPath, _settings.Sharpening), token);
        }
        ShowShareCodes(shownPath);

        IsBareResult = mode != CaptureMode.Photo || !composed;
        // Stored with id 0; the entry the store returns replaces it, and if storing fails the
        // unsaved entry is used for printing anyway.
        var entry = RememberResult(new ResultEntry(0, resultPath, shownPath,
            mode switch { CaptureMode.Gif => ResultKind.Gif, CaptureMode.Boomerang => ResultKind.Boomerang, _ => ResultKind.Photo },
            composed, mode == CaptureMode.Photo && layout.Strip, DateTime.Now, false));
        // Printing is only for photo rounds: with guest choice a picker appears on the result
        // screen, otherwise printing starts by itself once the result is shown.
        var offerPrint = mode == CaptureMode.Photo && _settings.PrintEnabled;
        if (offerPrint && _settings.PrintGuestChoice)
        {
            OfferPrint(entry, session);
        }
        // Display seconds are clamped to 2..60, then raised for share codes and the picker.
        // Example: 10 s with a QR code becomes 25 s; 10 s with only the picker becomes 20 s.
        var seconds = Math.Clamp(_settings.ResultSeconds, 2, 60);
        // Die Codes dürfen nicht verschwinden, bevor jemand sie abfotografiert hat.
        if (HasShareQr)
        {
            seconds = Math.Max(seconds, 25);
        }
        if (HasResultPrint)
        {
            seconds = Math.Max(seconds, PrintChoiceSeconds);
        }
        _resultLength = TimeSpan.FromSeconds(seconds);
        // Since the length is at most 60 s, the limit always lands 60 s after this moment.
        _resultLimit = DateTime.UtcNow + (_resultLength > MaxResultTime ? _resultLength : MaxResultTime);
        RestartResultTimer();
        SetPhase(SessionPhase.Result);
        _services.Sounds.Play(GuestSound.Done, _settings);
        if (offerPrint && !_settings.PrintGuestChoice)
        {
            // Printing runs without being awaited; copies are clamped to 1..`PrintRun.MaxCopies`,
            // and the status is only updated while this session is current.
            _ = PrintAsync(entry, Math.Clamp(_settings.PrintCopies, 1, PrintRun.MaxCopies), session);
        }

        // Robust gegen das Schlafen des Rechners: Die Gesamtzeit wird nach jedem Warten neu gerechnet.
        var remaining = _resultDeadline - DateTime.UtcNow;
        // An extension by `KeepResult` moves `_resultDeadline`; the loop sees it after the current
        // delay ends and waits again for the rest.
        while (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining, token);
            remaining = _resultDeadline - DateTime.UtcNow;
        }
        // Ending normally also goes through `Finish`, which cancels this round's own token before
        // the `finally` cleanup runs.
        Finish();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Finish läuft gerade, oder die Runde wird abgelöst – nichts zu zeigen, nichts zu loggen.
        }
        catch (CameraException ex)
        {
            // Camera faults are logged with the camera area; the guest sees the exception's own
            // message if it has one, otherwise a pause text depending on whether photos were
            // saved.
            App.LogError(ex, FehlerBereich.Kamera, FehlerSchwere.Fehler, $"Gäste sahen „Kleine Pause“: {ex.Message}");
            ShowError(session, ex.GuestMessage ?? (savedShots > 0 ? CameraPauseWithPhotos : CameraPause), ex.Message);
        }
        catch (Exception ex)
        {
            // Any other fault picks its guest text by progress: nothing saved, saved but composing
            // or decorating failed, or saved but not displayable.
            var extra = savedShots == 0 ? "kein Foto" : $"{savedShots} Foto(s) gespeichert";
            App.LogError(ex, severity: FehlerSchwere.Fehler, detail: $"Runde mit Fehler beendet ({extra}): {ex.Message}");
            ShowError(session,
                savedShots == 0
                    ? "Das Foto ist leider nichts geworden. Bitte noch einmal versuchen."
                    : Phase is SessionPhase.Composing or SessionPhase.Decorating
                        ? "Eure Fotos sind gespeichert, aber das Ergebnis konnte nicht erstellt werden."
                        : "Euer Foto ist gespeichert, kann aber gerade nicht angezeigt werden.",
                ex.Message);
        }
        finally
        {
            // Cleanup order matters: stop recording and the guide, cancel every live-view loop,
            // wait for the last one, then stop the camera's live view and restore its exposure
            // only if this round changed them.
            _recordedFrames = null;
            _guide = null;
            liveView.Cancel();
            await AwaitQuietlyAsync(liveViewLoop);
            if (liveViewStarted && camera is not null)
            {
                await StopLiveViewQuietlyAsync(camera);
            }
            if (exposureTouched && camera is not null)
            {
                await RestoreExposureQuietlyAsync(camera);
            }
        }

        // Throws once the round is cancelled, so a finished or replaced round cannot overwrite the
        // phase that `Finish` or a newer round has set.
        void SetPhase(SessionPhase phase)
        {
            token.ThrowIfCancellationRequested();
            Phase = phase;
        }

        // Startet das Live-Bild; hängt die Kamera, nachdem schon Fotos gespeichert sind, geht die Runde ohne Live-Bild weiter.
        async Task StartLiveViewAsync(CancellationToken loopToken)
        {
            // Set before the start attempt, so cleanup also tries to stop a live view that failed
            // halfway.
            liveViewStarted = true;
            try
            {
                if (exposure)
                {
                    exposureTouched = true;
                    // Live-view exposure is applied first; the photo exposure follows just before
                    // capture.
                    await ApplyExposureAsync(camera!, CameraExposure.ForLiveView(_settings));
                }
                await camera!.StartLiveViewAsync(token);
                // Only a successful start replaces `liveViewLoop`; a camera fault after saved
                // photos leaves the countdown running without live image.
                liveViewLoop = RunLiveViewAsync(camera, loopToken);
            }
            catch (CameraException ex) when (savedShots > 0)
            {
                App.LogError(ex);
            }
        }

        // Cancels the given loop, waits until it has really ended, then clears the frame, so the
        // loop cannot put a new frame on screen after the clear.
        async Task StopLoopQuietlyAsync(CancellationTokenSource loop)
        {
            loop.Cancel();
            await AwaitQuietlyAsync(liveViewLoop);
            ReplaceLiveFrame(null);
        }

        async Task CountdownAsync(int seconds)
        {
            // Reset before the phase switch, so the countdown screen does not first show the 1
            // left over from the previous countdown.
            Countdown = 0;
            SetPhase(SessionPhase.Countdown);
            // Example with 3 s: shows 3, 2 and 1 with the normal sound twice and the final sound
            // once, about 3 s in total.
            for (var left = seconds; left > 0; left--)
            {
                Countdown = left;
                _services.Sounds.Play(left == 1 ? GuestSound.CountdownLast : GuestSound.Countdown, _settings);
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
        }

        // Per shot: guide, live view, countdown, flash, stop the loop, optional live-view stop,
        // photo exposure, capture, then stop the live view. `guideSlot` is given only in photo
        // mode.
        async Task<string> CountdownAndCaptureAsync(int seconds, int? guideSlot = null)
        {
            using var loop = CancellationTokenSource.CreateLinkedTokenSource(liveView.Token);
            // The guide is set only in photo mode and when the live layout overlay is enabled.
            _guide = guideSlot is { } slot && _settings.LiveLayoutOverlay ? (layout, slot) : null;
            // Clearing the key forces `UpdateGuideAsync` to render the overlay for the new slot on
            // the first frame.
            _guideKey = null;
            ReplaceLiveOverlay(null);
            await StartLiveViewAsync(loop.Token);
            await CountdownAsync(seconds);
            SetPhase(SessionPhase.Capturing);
            FlashOn = true;
            _services.Sounds.Play(GuestSound.Shutter, _settings);
            string path;
            try
            {
                // The frame loop stops before capture, so it no longer requests live frames while
                // the camera takes the photo.
                await StopLoopQuietlyAsync(loop);
                token.ThrowIfCancellationRequested();
                if (_settings.StopLiveViewBeforeCapture && liveViewStarted)
                {
                    await StopLiveViewQuietlyAsync(camera!);
                    liveViewStarted = false;
                    token.ThrowIfCancellationRequested();
                }
                if (exposure)
                {
                    exposureTouched = true;
                    await ApplyExposureAsync(camera!, photoExposure);
                    token.ThrowIfCancellationRequested();
                }
                // Capture goes through `CameraRetry` with a fresh path and the path builder
                // itself.
                path = await CameraRetry.CaptureAsync(camera!, NextPhotoPath(), NextPhotoPath, token);
            }
            finally
            {
                // The flash goes off also when capture fails or the round is cancelled.
                FlashOn = false;
            }

            LastPhotoPath = path;
            // Counts captured photos of this round; the error messages depend on it.
            savedShots++;
            _services.AutoExposure.Observe(path, _settings);
            _guide = null;
            // If live view was not stopped before capture, it is stopped now, so each shot ends
            // with the camera out of live view.
            if (liveViewStarted)
            {
                await StopLiveViewQuietlyAsync(camera!);
                liveViewStarted = false;
            }
            return path;
        }

        // Shows the shot just taken with background and live filter, plus the shot dots, in review
        // phase without a decision, for the length of `pause`.
        async Task PauseBetweenShotsAsync(string path, int done, int count)
        {
            var bytes = await Task.Run(() => DisplayWithEffects(path, 1200), token);
            token.ThrowIfCancellationRequested();
            ResetShotReview();
            ReplaceReviewImage(new Bitmap(new MemoryStream(bytes)));
            ShotDots = Enumerable.Range(1, count).Select(i => i <= done).ToList();
            SetPhase(SessionPhase.Review);
            await Task.Delay(pause, token);
        }
        }
        finally
        {
            // Disposed only after the inner cleanup has waited for the live-view loops that used
            // its token.
            liveView.Dispose();
        }
    }

    /// <summary>
    /// Exposure failures and timeouts after 12 s become camera warnings instead of errors, so the
    /// round goes on with the current exposure; `WaitAsync` only stops waiting.
    /// </summary>
    private async Task ApplyExposureAsync(ICamera camera, CameraExposure values)
    {
        try
        {
            var warnings = await camera.SetExposureAsync(values).WaitAsync(TimeSpan.FromSeconds(12));
            _services.Camera.ReportExposure(warnings);
        }
        catch (Exception ex) when (ex is CameraException or TimeoutException)
        {
            _services.Camera.ReportExposure(new[] { $"Belichtung ließ sich nicht setzen: {ex.Message}" });
        }
    }

    /// <summary>
    /// Restores the camera's exposure with a 12 s limit; failures are only logged.
    /// </summary>
    private static async Task RestoreExposureQuietlyAsync(ICamera camera)
    {
        try
        {
            await camera.RestoreExposureAsync().WaitAsync(TimeSpan.FromSeconds(12));
        }
        catch (Exception ex) when (ex is CameraException or TimeoutException)
        {
            App.LogError(ex);
        }
    }

    /// <summary>Das fertig gestaltete Ergebnis als Streifen; scheitert der Export, bleibt es beim Bogen.</summary>
    private async Task<string> ExportStripAsync(string sheetPath, LayoutTemplate layout, CancellationToken token)
    {
        try
        {
            // IO, access and invalid-operation faults keep the sheet as shown result; other
            // exceptions, including cancellation, propagate to the round.
            return await Task.Run(() => StripExport.Save(sheetPath, layout, PrintFormats.ById(_settings.PrintFormat)), token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            App.LogError(ex);
            return sheetPath;
        }
    }

    /// <summary>
    /// Scales first, then applies the preview effects with the live filter, so reviews look like
    /// the live image and the processing works on the small image.
    /// </summary>
    private byte[] DisplayWithEffects(string path, int maxSide)
    {
        var bytes = ImageTools.LoadForDisplay(path, maxSide);

        return _services.Effects.ProcessShotPreview(bytes, _settings, _backgroundId, _liveFilter);
    }

    /// <summary>
    /// Processes the shots one by one into new effect files, keeping the originals, and returns the
    /// new paths in the same order.
    /// </summary>
    private async Task<List<string>> ProcessShotsAsync(IReadOnlyList<string> shots, string filter, CancellationToken token)
    {
        var processed = new List<string>();
        foreach (var shot in shots)
        {
            var target = EffectsService.EffectPath(shot);
            await Task.Run(() => _services.Effects.ProcessFile(shot, target, _settings, _backgroundId, filter), token);
            processed.Add(target);
        }

        return processed;
    }

    /// <summary>Lässt die Gäste Sticker setzen; ohne Sticker bleibt das Bild unverändert.</summary>
    private async Task<string> DecorateAsync(string resultPath, IReadOnlyList<PropDefinition> props, LayoutTemplate layout, CancellationToken token)
    {
        var format = PrintFormats.ById(_settings.PrintFormat);
        // For strips the sticker areas are the layout's relative areas, and the preview shows only
        // the first one; other layouts use the full image.
        IReadOnlyList<SKRect>? areas = layout.Strip ? LayoutRenderer.RelativeAreas(layout, format) : null;
        var (preview, pngs) = await Task.Run(() => (
            ImageTools.LoadForDisplay(resultPath, 1600, areas?[0]),
            props.Select(p => (p.Id, p.Name, p.Aspect, Png: _services.Effects.PropPng(p.Id, 320))).ToList()), token);
        token.ThrowIfCancellationRequested();

        // The editor's callback completes the pending choice with done or skip, which ends the
        // wait below.
        var editor = new PropEditorViewModel(
            new Bitmap(new MemoryStream(preview)),
            pngs.Select(p => new PropChoice(p.Id, p.Name, p.Aspect, new Bitmap(new MemoryStream(p.Png)))).ToList(),
            done => _choice?.TrySetResult(done ? AnswerDone : AnswerSkip));
        ReplacePropEditor(editor);
        // Set directly, since cancellation was checked just before.
        Phase = SessionPhase.Decorating;
        var answer = await WaitForChoiceAsync(DecorateTimeout, token);
        // Skip drops all stickers; done or a timeout keeps whatever the editor has placed so far.
        var placed = answer == AnswerSkip ? Array.Empty<PlacedProp>() : editor.Result;
        ReplacePropEditor(null);
        if (placed.Count == 0)
        {
            return resultPath;
        }

        Phase = SessionPhase.Composing;
        // Stickers go into a separate file, so the undecorated result stays on disk.
        var decorated = EffectsService.PropsPath(resultPath);
        await Task.Run(() => _services.Effects.ApplyProps(resultPath, decorated, placed, areas), token);
        LastPhotoPath = decorated;
        return decorated;
    }

    /// <summary>Wartet auf die Wahl; läuft die Zeit ab, kommt null zurück.</summary>
    private async Task<string?> WaitForChoiceAsync(TimeSpan timeout, CancellationToken token)
    {
        // Continuations run asynchronously, so a command completing the choice does not run the
        // rest of the round inside its own call.
        var choice = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Replaces any earlier pending choice; only one wait is active at a time.
        _choice = choice;
        try
        {
            // Cancellation of the round also cancels the choice, so awaiting it throws instead of
            // hanging.
            using var registration = token.Register(() => choice.TrySetCanceled(token));
            var finished = await Task.WhenAny(choice.Task, Task.Delay(timeout, token));
            // Cancellation wins even if an answer arrived at the same time.
            token.ThrowIfCancellationRequested();
            // Ohne Wahl bis zum Zeitlimit gilt der Standard, kein Fehler.
            return finished == choice.Task ? await choice.Task : null;
        }
        finally
        {
            // Cleared only if no newer wait has installed its own choice meanwhile.
            if (ReferenceEquals(_choice, choice))
            {
                _choice = null;
            }
        }
    }

    /// <summary>
    /// Both codes are cleared before new ones are built, so a result without codes never shows the
    /// previous round's codes.
    /// </summary>
    private void ShowShareCodes(string resultPath)
    {
        ReplaceShareQr(null);
        ReplaceWifiQr(null);
        var (qr, wifi) = ShareCodes(_services, _settings, resultPath);
        ReplaceShareQr(qr);
        ReplaceWifiQr(wifi);
    }

    /// <summary>Teilen und WLAN-Code zu einem Ergebnis; ohne Link oder nach einem Fehler bleibt beides leer.</summary>
    internal static (Bitmap? Share, Bitmap? Wifi) ShareCodes(AppServices services, AppSettings settings, string path)
    {
        // With sharing off, no link is created and no code is built.
        if (!settings.SharingEnabled)
        {
            return (null, null);
        }

        try
        {
            // A null link means there is nothing to share, so both codes stay empty.
            var url = services.Sharing.Share(path, settings);
            if (url is null)
            {
                return (null, null);
            }
            // Both QR images are rendered with the value 10 passed to `QrPng`.
            var qr = new Bitmap(new MemoryStream(ShareService.QrPng(url, 10)));
            // The Wi-Fi code needs a network name; the password is passed as stored.
            var wifi = string.IsNullOrWhiteSpace(settings.ShareWifiName) ? null
                : new Bitmap(new MemoryStream(ShareService.QrPng(ShareService.WifiQrText(settings.ShareWifiName, settings.ShareWifiPassword), 10)));
            return (qr, wifi);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            App.LogError(ex);
            return (null, null);
        }
    }

    /// <summary>
    /// Saving to the result store must not end the round: on any failure the given entry is
    /// returned unchanged.
    /// </summary>
    private ResultEntry RememberResult(ResultEntry result)
    {
        try
        {
            return _services.Results.Add(result);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return result;
        }
    }

    /// <summary>
    /// Disposes the inactivity tracker shared by prompt and gallery.
    /// </summary>
    protected override void OnDispose()
    {
        _activity.Dispose();
    }

    /// <summary>
    /// Shows the quota-used-up text instead of a picker when no prints remain. Otherwise the
    /// maximum is the clamped setting capped by the remaining quota: setting 4, 2 prints left gives
    /// 2; no quota gives the setting.
    /// </summary>
    private void OfferPrint(ResultEntry result, CancellationTokenSource session)
    {
        var remaining = _services.RemainingPrints();
        if (remaining == 0)
        {
            PrintStatus = AppServices.QuotaUsedUp(_settings);
            return;
        }

        var maxCopies = Math.Min(Math.Clamp(_settings.PrintMaxCopies, 1, PrintRun.MaxCopies), remaining ?? int.MaxValue);
        ReplaceResultPrint(new PrintPickerViewModel(maxCopies,
            copies => { ReplaceResultPrint(null); _ = PrintAsync(result, copies, session); },
            KeepResult));
    }

    /// <summary>
    /// Opens the gallery as its own session; the gallery receives `NoteActivity` for input and
    /// `Finish` for closing. Only when idle and the gallery is enabled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task OpenGalleryAsync()
    {
        if (!_settings.GalleryEnabled)
        {
            return;
        }

        var session = new CancellationTokenSource();
        _session = session;
        ReplaceGallery(new GalleryViewModel(_services, _settings, NoteActivity, Finish));
        _activity.Touch();
        Phase = SessionPhase.Gallery;

        try
        {
            // While a prompt is open the gallery timeout is `TimeSpan.MaxValue`, so the gallery
            // does not close under the prompt.
            await _activity.WaitAsync(
                () => Prompt is null ? GalleryTimeout : TimeSpan.MaxValue,
                session.Token,
                _ => UpdateReturnHint());
            // A timeout ends the gallery only if it still owns the screen.
            if (ReferenceEquals(_session, session))
            {
                Finish();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Shows the option choice as its own session and starts the chosen option afterwards.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task OpenOptionsAsync()
    {
        // Wenn der Admin in der Oberfläche gesperrt wurde, während ein alter Start-Tastendruck noch auslöst,
        // beginnt hier kein weiterer Foto-Ablauf mit fremden Sessiondaten.
        if (_services.IsLocked)
        {
            _showStart();
            return;
        }

        var session = new CancellationTokenSource();
        _session = session;
        Phase = SessionPhase.ChoosingOption;
        string? optionId;
        try
        {
            // A timeout returns null; cancellation by `Finish` or a newer session ends here
            // without further action.
            optionId = await WaitForChoiceAsync(ChoiceTimeout, session.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A newer session took over while waiting, so nothing is started.
        if (!ReferenceEquals(_session, session))
        {
            return;
        }

        // `Finish` comes first because `StartCommand` only executes while idle; a null choice just
        // returns to the start screen.
        Finish();
        if (optionId is not null && StartCommand.CanExecute(optionId))
        {
            StartCommand.Execute(optionId);
        }
    }

    /// <summary>Setzt alles auf den Startzustand zurück (auch nachdem eine Auswahl abgelaufen oder eine Sitzung abgelöst wurde).</summary>
    [RelayCommand]
    private void Finish()
    {
        // Cancelling first makes every await of the old flow end with cancellation, and its
        // `SetPhase` calls throw instead of changing the screen.
        _session?.Cancel();
        _session = null;
        // A pending choice is cancelled, so its waiter ends rather than receiving a value.
        _choice?.TrySetCanceled();
        _choice = null;
        Phase = SessionPhase.Idle;
        FlashOn = false;
        ShotLabel = null;
        ShotDots = Array.Empty<bool>();
        // Every image, player, editor and gallery is released through its `Replace*` helper, so
        // nothing from the old round stays on screen or in memory.
        ReplaceResultImage(null);
        ReplaceResultAnimation(null);
        ReplaceReviewImage(null);
        ResetShotReview();
        ReplaceLiveFrame(null);
        ReplaceLiveOverlay(null);
        _guide = null;
        _guideKey = null;
        ReplaceShareQr(null);
        ReplaceWifiQr(null);
        ReplaceBackgroundChoices(Array.Empty<ImageChoice>());
        ReplaceFilterChoices(Array.Empty<ImageChoice>());
        ReplacePropEditor(null);
        ReplaceResultPrint(null);
        ReplaceGallery(null);
        PrintStatus = null;
        ErrorText = null;
        ErrorDetail = null;
        // Each return to idle shows a new photo task when tasks are enabled.
        if (_settings.ShowTasks)
        {
            NextTask();
        }
    }

    [RelayCommand]
    private void RequestExit()
    {
        // A second request while the prompt is open is ignored.
        if (Prompt is not null)
        {
            return;
        }

        // The exit password falls back to the admin password; with neither set, the page is left
        // without a prompt.
        var exitHash = _settings.ExitPasswordHash ?? _settings.AdminPasswordHash;
        var adminHash = _settings.AdminPasswordHash;
        var hash = exitHash ?? adminHash;
        if (hash is null)
        {
            // An active round is ended before leaving.
            if (!IsIdle)
            {
                Finish();
            }

            Leave();
            return;
        }

        // Confirming ends any round and leaves; cancelling only closes the prompt. The admin hash
        // is passed as the last argument only when a separate exit password exists, otherwise
        // null.
        Prompt = new PasswordPromptViewModel("Benutzerseite verlassen", hash, _services.LoginGuard, () =>
        {
            Finish();
            Leave();
        }, () => Prompt = null, "Verlassen", _settings.ExitPasswordHash is null ? null : adminHash);
    }

    private void Leave()
    {
        _leave();
    }

    /// <summary>
    /// Cancels the prompt watcher, ends any active round, then disposes the slideshow, the option
    /// previews and both logos.
    /// </summary>
    public override void OnClosed()
    {
        _promptWatch?.Cancel();
        if (!IsIdle)
        {
            Finish();
        }

        Idle.Dispose();
        foreach (var option in StartOptions)
        {
            option.Dispose();
        }

        Logo?.Dispose();
        Logo = null;
        CompanyLogo?.Dispose();
        CompanyLogo = null;
    }

    /// <summary>Esc löst immer die aktuelle Parallel-Ansicht oder Runde zuerst auf; sonst erst der Sperr-Dialog.</summary>
    public override void OnEscape()
    {
        if (Prompt is not null)
        {
            Prompt.OnEscape();
        }
        else if (Gallery is { IsDetail: true } gallery)
        {
            gallery.OnEscape();
        }
        else if (!IsIdle)
        {
            // A round, the gallery overview, the option choice or the error screen ends at once,
            // without password.
            Finish();
        }
        else
        {
            RequestExit();
        }
    }

    /// <summary>Zeigt den Fehlerbildschirm, solange die Runde noch aktuell ist.</summary>
    private void ShowError(CancellationTokenSource session, string guestMessage, string? detail)
    {
        // An error from a round that was already finished or replaced is not shown.
        if (!ReferenceEquals(_session, session))
        {
            return;
        }

        ErrorText = guestMessage;
        ErrorDetail = detail;
        Phase = SessionPhase.Error;
        // The return timer runs without being awaited and is tied to this session, so `Finish`
        // cancels it.
        _ = ReturnAfterErrorAsync(session);
    }

    /// <summary>
    /// After `ErrorTimeout` returns to idle, but only if this session still owns the screen and the
    /// error is still shown.
    /// </summary>
    private async Task ReturnAfterErrorAsync(CancellationTokenSource session)
    {
        try
        {
            await Task.Delay(ErrorTimeout, session.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (ReferenceEquals(_session, session) && IsError)
        {
            Finish();
        }
    }

    /// <summary>
    /// The printing status appears immediately; the final status replaces it only if the same
    /// session is still current, so a later round never shows a stale status.
    /// </summary>
    private async Task PrintAsync(ResultEntry entry, int copies, CancellationTokenSource session)
    {
        PrintStatus = "Wird gedruckt …";
        var result = await _services.PrintResultAsync(entry, copies, _settings);
        if (ReferenceEquals(_session, session))
        {
            PrintStatus = result.ForGuests;
        }
    }

    /// <summary>
    /// Hint under a start option: strips give "Zwei Streifen", several photos "Collage", one photo
    /// "Ein Foto", each followed by "· Druck" when printing is available.
    /// </summary>
    private static string LayoutHint(LayoutTemplate layout, bool print)
    {
        var basis = layout.Strip ? "Zwei Streifen" : layout.PhotoCount > 1 ? "Collage" : "Ein Foto";
        return print ? $"{basis} · Druck" : basis;
    }

    [RelayCommand]
    private void AcceptShot()
    {
        // Keeping is always allowed; with nothing pending the tap does nothing.
        _choice?.TrySetResult(AnswerKeep);
    }

    [RelayCommand]
    private void RetakeShot()
    {
        // A retake is sent only while the current review allows it.
        if (CanRetake)
        {
            _choice?.TrySetResult(AnswerRetake);
        }
    }

    private static Bitmap? LoadLogo(string folder, string? file)
    {
        // Only a bare file name is accepted: "logo.png" passes, while a name containing a folder
        // part differs from its `GetFileName` and is rejected.
        if (string.IsNullOrWhiteSpace(file) || Path.GetFileName(file) != file)
        {
            return null;
        }

        var path = Path.Combine(folder, file);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            // Decoded to a height of 240 pixels; any failure is logged and yields no logo.
            return Bitmap.DecodeToHeight(stream, 240);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return null;
        }
    }

    private static async Task StopLiveViewQuietlyAsync(ICamera camera)
    {
        // Uses no cancellation token, so stopping also works during cleanup of a cancelled round;
        // camera faults and the 5 s limit are only logged.
        try { await camera.StopLiveViewAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) when (ex is CameraException or TimeoutException)
        { App.LogError(ex); }
    }

    /// <summary>Wartet auf einen Task, der absichtlich abgebrochen worden ist oder fehlschlagen durfte.</summary>
    private static async Task AwaitQuietlyAsync(Task task)
    {
        // Cancellation counts as a normal stop; any other fault is logged and not rethrown.
        try { await task; }
        catch (OperationCanceledException) { /* bewusstes Stoppen */ }
        catch (Exception ex) { App.LogError(ex); }
    }

    private void ReplaceLiveFrame(Bitmap? frame)
    {
        // The new frame is published before the old one is disposed, so the bound property never
        // points at a disposed bitmap; all the `Replace*` helpers below use this order.
        var old = LiveFrame;
        LiveFrame = frame;
        old?.Dispose();
    }

    private void ReplaceLiveOverlay(Bitmap? overlay)
    {
        var old = LiveOverlay;
        LiveOverlay = overlay;
        old?.Dispose();
    }

    private void ReplaceReviewImage(Bitmap? image)
    {
        var old = ReviewImage;
        ReviewImage = image;
        old?.Dispose();
    }

    private void ReplaceResultImage(Bitmap? image)
    {
        var old = ResultImage;
        ResultImage = image;
        old?.Dispose();
    }

    private void ReplaceResultAnimation(AnimationPlayer? player)
    {
        var old = ResultAnimation;
        ResultAnimation = player;
        old?.Dispose();
    }

    private void ReplaceShareQr(Bitmap? image)
    {
        var old = ShareQr;
        ShareQr = image;
        old?.Dispose();
    }

    private void ReplaceWifiQr(Bitmap? image)
    {
        var old = WifiQr;
        WifiQr = image;
        old?.Dispose();
    }

    private void ReplaceBackgroundChoices(IReadOnlyList<ImageChoice> choices)
    {
        var old = BackgroundChoices;
        BackgroundChoices = choices;
        // The list is swapped first, then every old choice image is disposed.
        foreach (var choice in old)
        {
            choice.Image.Dispose();
        }
    }

    private void ReplaceFilterChoices(IReadOnlyList<ImageChoice> choices)
    {
        var old = FilterChoices;
        FilterChoices = choices;
        foreach (var choice in old)
        {
            choice.Image.Dispose();
        }
    }

    private void ReplacePropEditor(PropEditorViewModel? editor)
    {
        var old = PropEditor;
        PropEditor = editor;
        old?.Dispose();
    }

    /// <summary>
    /// Only cleared, not disposed; the picker holds no image.
    /// </summary>
    private void ReplaceResultPrint(PrintPickerViewModel? picker) => ResultPrint = picker;

    private void ReplaceGallery(GalleryViewModel? gallery)
    {
        var old = Gallery;
        Gallery = gallery;
        old?.Dispose();
    }

    /// <summary>Rechnet die Rahmen-Vorschau über dem Live-Bild neu, sobald sich Slot oder Bildgröße ändern.</summary>
    private async Task UpdateGuideAsync(int width, int height, CancellationToken token)
    {
        // Without a guide, nothing is rendered and the current overlay stays as it is.
        if (_guide is not ({ } layout, var slot))
        {
            return;
        }

        var key = (layout, slot, width, height);
        // Same layout, slot and frame size as the last render means the overlay is still current.
        if (_guideKey == key)
        {
            return;
        }

        // The key is stored before rendering, so the following frames do not start the same render
        // again.
        _guideKey = key;
        var input = _services.Layouts.Input(layout, Array.Empty<string>(), _settings, _eventDay);
        var png = await Task.Run(() => LiveGuide.Render(input, slot, width, height), token);
        // The render is used only if the loop is still running and no other key replaced this one
        // meanwhile.
        if (!token.IsCancellationRequested && _guideKey == key)
        {
            ReplaceLiveOverlay(new Bitmap(new MemoryStream(png)));
        }
    }

    /// <summary>
    /// Loops until cancelled: fetch a frame, record it if recording, apply effects when needed,
    /// show it and update the guide, then wait `LiveViewInterval`. A camera fault ends the loop and
    /// is logged.
    /// </summary>
    private async Task RunLiveViewAsync(ICamera camera, CancellationToken token)
    {
        // Whether effects apply is decided once when the loop starts, from the green-screen
        // setting and the live filter.
        var effects = _settings.GreenScreenEnabled || EffectsService.Changes(_settings, _liveFilter);
        var loggedBadFrame = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var jpeg = await camera.GetLiveViewFrameAsync(token);
                if (jpeg is not null && !token.IsCancellationRequested)
                {
                    // The raw frame is recorded before effects, so the boomerang is later
                    // processed from the original frames with the final filter.
                    _recordedFrames?.Add(jpeg);
                    try
                    {
                        var shown = effects
                            ? await Task.Run(() => _services.Effects.ProcessLiveFrame(jpeg, _settings, _backgroundId, _liveFilter), token)
                            : jpeg;
                        if (!token.IsCancellationRequested)
                        {
                            var bitmap = new Bitmap(new MemoryStream(shown));
                            ReplaceLiveFrame(bitmap);
                            await UpdateGuideAsync(bitmap.PixelSize.Width, bitmap.PixelSize.Height, token);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Faulty frames are skipped; only the first one of a loop is logged, so a
                        // broken stream does not flood the log.
                        if (!loggedBadFrame)
                        {
                            App.LogError(ex);
                        }
                        loggedBadFrame = true;
                    }
                }

                await Task.Delay(LiveViewInterval, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (CameraException ex)
        {
            App.LogError(ex);
        }
    }

    private async Task<bool> DecideAsync(CaptureMode mode, bool canRetake, bool more, CancellationToken token)
    {
        // Review time: the override if set, otherwise the clamped setting.
        var wait = ShotReviewTime ?? TimeSpan.FromSeconds(TimeSettings.ShotReview.Clamp(_settings.ShotReviewSeconds));
        ReviewMode = mode;
        ReviewHasMore = more;
        CanRetake = canRetake;
        IsDeciding = true;
        ReviewTimeTotal = wait;
        // A cancelled round throws before the review screen is shown.
        token.ThrowIfCancellationRequested();
        Phase = SessionPhase.Review;
        ReviewTimerStarts++;
        var answer = await WaitForChoiceAsync(wait, token);
        // Reset right after the answer, so a late "Nochmal" tap no longer reaches a later choice.
        CanRetake = false;
        // Returns true unless a retake was allowed and requested; a timeout answers null and keeps
        // the shot.
        return !canRetake || answer != AnswerRetake;
    }

    /// <summary>True = behalten. Ohne Antwort geht es mit dem Foto weiter.</summary>
    private async Task<bool> DecidePhotoAsync(string path, int done, int count, bool canRetake, CancellationToken token)
    {
        var bytes = await Task.Run(() => DisplayWithEffects(path, 1200), token);
        token.ThrowIfCancellationRequested();
        ReplaceReviewAnimation(null);
        ReplaceReviewImage(new Bitmap(new MemoryStream(bytes)));
        // Dots appear only for layouts with several photos; `more` tells the hint whether another
        // photo follows.
        ShotDots = count <= 1
            ? new List<bool>()
            : Enumerable.Range(1, count).Select(i => i <= done).ToList();
        return await DecideAsync(CaptureMode.Photo, canRetake, more: done < count, token);
    }

    private async Task<bool> DecideAnimationAsync(CaptureMode mode, IReadOnlyList<string> photos, IReadOnlyList<byte[]> liveFrames, bool canRetake, CancellationToken token)
    {
        var boomerang = mode == CaptureMode.Boomerang;
        // Boomerangs show at most 36 processed live frames; GIFs show each pose at 900 pixels with
        // the live effects.
        var sample = boomerang ? Sample(liveFrames, 36) : new List<byte[]>();
        var displayed = await Task.Run(() => boomerang
            ? sample.Select(f => _services.Effects.ProcessLiveFrame(f, _settings, _backgroundId, _liveFilter)).ToList()
            : photos.Select(p => DisplayWithEffects(p, 900)).ToList(), token);
        token.ThrowIfCancellationRequested();
        // Boomerang preview spreads the window over the shown frames, with the same clamp of
        // 40..150 ms as the file; GIF poses change every 600 ms.
        var interval = boomerang
            ? TimeSpan.FromMilliseconds(Math.Clamp(BoomerangLength.TotalMilliseconds / Math.Max(1, displayed.Count), 40, 150))
            : TimeSpan.FromMilliseconds(600);
        var player = new FramePlayer(displayed.Select(i => new Bitmap(new MemoryStream(i))).ToList(), interval, boomerang);
        ReplaceReviewImage(null);
        ReplaceReviewAnimation(player);
        player.Start();
        ShotDots = Array.Empty<bool>();
        return await DecideAsync(mode, canRetake, more: false, token);
    }

    /// <summary>
    /// Picks evenly spaced frames when there are more than `max`. Example: 100 frames with max 36
    /// gives indexes 0, 2, 5, 8 and so on; the long product keeps the multiplication from
    /// overflowing.
    /// </summary>
    private static List<byte[]> Sample(IReadOnlyList<byte[]> frames, int max) =>
        frames.Count <= max ? frames.ToList() : Enumerable.Range(0, max).Select(i => frames[(int)((long)i * frames.Count / max)]).ToList();

    /// <summary>
    /// The shot is moved away, and the new location is recorded; if moving fails, the original path
    /// is recorded.
    /// </summary>
    private void DiscardShot(string path)
    {
        try
        {
            // Im Papierkorb statt gelöscht: Ein Fehlgriff muss sich noch zurückholen lassen.
            _discarded.Add(DiscardedPhotos.Discard(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.LogError(ex);
            _discarded.Add(path);
        }
    }

    /// <summary>
    /// One-photo layouts show only the retake text; others also name the shot, for example "Foto 2
    /// von 3 · neuer Versuch".
    /// </summary>
    private static string RetakeLabel(int shot, int count) =>
        count <= 1 ? "Neuer Versuch" : $"Foto {shot} von {count} · neuer Versuch";

    /// <summary>
    /// Returns the review screen to the plain-pause state and disposes any review animation.
    /// </summary>
    private void ResetShotReview()
    {
        IsDeciding = false;
        CanRetake = false;
        ReviewHasMore = false;
        ReplaceReviewAnimation(null);
    }

    private void ReplaceReviewAnimation(FramePlayer? player)
    {
        var old = ReviewAnimation;
        ReviewAnimation = player;
        old?.Dispose();
    }

    /// <summary>
    /// Keeps the task text of the start screen data in line with the current task.
    /// </summary>
    partial void OnCurrentTaskChanged(PhotoTask? value) => StartData?.Task = value?.Text;

    /// <summary>
    /// Every phase change recomputes the return hint, so it disappears when leaving the gallery.
    /// </summary>
    partial void OnPhaseChanged(SessionPhase value)
    {
        UpdateReturnHint();
    }

    /// <summary>
    /// Moves the input listener from the old prompt to the new one, cancels the old watcher, and
    /// starts a fresh timeout for a new prompt.
    /// </summary>
    partial void OnPromptChanged(PasswordPromptViewModel? oldValue, PasswordPromptViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnPromptInput;
        }

        _promptWatch?.Cancel();
        _promptWatch = null;
        if (newValue is not null)
        {
            newValue.PropertyChanged += OnPromptInput;
            _activity.Touch();
            var watch = new CancellationTokenSource();
            _promptWatch = watch;
            _ = WatchPromptAsync(newValue, watch.Token);
        }

        UpdateReturnHint();
    }
}
