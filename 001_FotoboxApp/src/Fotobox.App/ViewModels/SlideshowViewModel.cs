/*
 * Plays the current session's results as an on-screen slideshow, one photo or animation at a time,
 * with a fixed fade between slides. The constructor loads settings and the logo, subscribes to
 * result changes and starts a background loop. Each pass of that loop reloads the session's
 * entries and settings, updates the playlist, and advances once the current slide has stood for
 * SlideTime plus FadeTime or the list has changed. A results-change event completes a wake task so
 * that the loop's wait ends early. Show keeps the outgoing slide as Previous for the fade, and
 * Dispose stops the loop and releases the slides and the logo.
 */
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.App.Media;
using Fotobox.App.Printing;
using Fotobox.App.Sharing;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Die Diashow auf dem Bildschirm: Die Ergebnisse dieser Sitzung, mit sanften Übergängen abgespielt.</summary>
public sealed partial class SlideshowViewModel : ViewModelBase, IDisposable
{
	/// <summary>
	/// While no slide is shown, the loop checks again after this interval, even without a change
	/// event.
	/// </summary>
	private static readonly TimeSpan EmptyRecheck = TimeSpan.FromSeconds(10);
	private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

	private readonly AppServices _services;
	private readonly int _maxSide;
	private readonly SlideshowPlaylist _playlist = new();
	private readonly CancellationTokenSource _stop = new();
	/// <summary>
	/// Completed after the first pass, whether it succeeded or failed, and also in Dispose, so code
	/// awaiting FirstLoad cannot wait forever.
	/// </summary>
	private readonly TaskCompletionSource _firstLoad = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Replaced at the start of a pass only once it has completed. A change signalled while a step
	/// runs therefore still cuts the following wait short.
	/// </summary>
	private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private AppSettings _settings;
	/// <summary>
	/// UTC start time of the current slide. It is compared against SlideTime plus FadeTime to
	/// decide when to advance.
	/// </summary>
	private DateTime _shownAt;
	/// <summary>
	/// Limits error logging to the first problem seen by this instance.
	/// </summary>
	private bool _loggedProblem;
	private bool _disposed;

	/// <summary>Feste Standzeit eines Bildes anstelle der Einstellung.</summary>
	public static TimeSpan? SlideTimeOverride { get; set; }

	/// <summary>Die Dauer des Übergangs zwischen zwei Bildern.</summary>
	public static TimeSpan FadeTime { get; } = TimeSpan.FromMilliseconds(1200);

	/// <summary>
	/// maxSide bounds the decoded photo size. The loop is started last, after every field it reads
	/// has been set.
	/// </summary>
	public SlideshowViewModel(AppServices services, bool touchHint, int maxSide = 1920)
	{
		_services = services;
		_maxSide = maxSide;
		_settings = services.Settings.Load();
		CompanyLogo = LoadCompanyLogo(_settings);
		ShowsTouchHint = touchHint;
		services.Results.Changed += OnResultsChanged;
		Running = RunAsync(_stop.Token);
	}

	public Task Running { get; }

	public Task FirstLoad => _firstLoad.Task;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasSlides))]
	public partial Slide? Current { get; private set; }

	/// <summary>
	/// The slide being faded out. It is set by Show and disposed on the following slide change.
	/// </summary>
	public Slide? Previous { get; private set; }

	public bool HasSlides => Current is not null;

	[ObservableProperty]
	public partial bool IsEmpty { get; private set; }

	public int SlideNumber { get; private set; }

	public bool ShowsTouchHint { get; }

	/// <summary>
	/// The setting is clamped to 3–20 seconds, so 1 becomes 3 and 30 becomes 20. A static override
	/// wins and is not clamped.
	/// </summary>
	public TimeSpan SlideTime => SlideTimeOverride ?? TimeSpan.FromSeconds(Math.Clamp(_settings.SlideshowSlideSeconds, 3, 20));

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasCompanyLogo))]
	public partial CompanyLogoImage? CompanyLogo { get; private set; }

	public bool HasCompanyLogo => CompanyLogo is not null;

	private CompanyLogoImage? LoadCompanyLogo(AppSettings settings) =>
		CompanyLogoImage.For(settings, _services.Layouts.AssetsFolder, CompanyLogoPlace.Slideshow, 160);

	public string EventLine => _settings.Design.Line2.Trim().ToUpper(German);

	public bool HasEventLine => EventLine.Length > 0;

	public string Title
	{
		get
		{
			var line = _settings.Design.Line1.Trim();
			// Falls back to the trimmed brand name when the first design line is blank.
			return string.IsNullOrEmpty(line) ? _settings.BrandName.Trim() : line;
		}
	}

	public bool HasTitle => Title.Length > 0;

	/// <summary>
	/// The font choices apply only when a first design line is set.
	/// </summary>
	public bool UsesScriptFont => HasCouple && _settings.Design.Font == "handschrift";

	public bool UsesClassicFont => HasCouple && _settings.Design.Font == "klassisch";

	private bool HasCouple => _settings.Design.Line1.Trim().Length > 0;

	/// <summary>
	/// Uses the configured event date, otherwise the day that SharePage.EventDay derives from the
	/// current time, in long German form with weekday and month names.
	/// </summary>
	public string DateText =>
		(_settings.Design.EventDate?.ToDateTime(TimeOnly.MinValue) ?? SharePage.EventDay(DateTime.Now))
			.ToString("dddd, d. MMMM yyyy", German);

	public bool ShowsDate => HasCouple && _settings.Design.ShowDate;

	private async Task RunAsync(CancellationToken token)
	{
		// Yields so that the constructor returns before the first step runs.
		await Task.Yield();
		while (!token.IsCancellationRequested)
		{
			if (_wake.Task.IsCompleted)
				_wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			var wake = _wake.Task;

			try
			{
				await StepAsync(token);
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
				break;
			}
			catch (Exception e)
			{
				ReportOnce(e);
			}
			// Signalled after every pass, so the first load counts as finished even if it failed.
			_firstLoad.TrySetResult();

			// Example: a slide shown at time t with an 8 s SlideTime is followed by the next pass
			// at t + 9.2 s. A 20 ms floor stops an overdue or negative wait from spinning the
			// loop.
			var wait = Current is null ? EmptyRecheck : _shownAt + SlideTime + FadeTime - DateTime.UtcNow;
			if (wait < TimeSpan.FromMilliseconds(20))
				wait = TimeSpan.FromMilliseconds(20);

			try
			{
				// Returns on a result change, when the wait elapses, or on cancellation; the loop
				// condition then notices the cancellation.
				await Task.WhenAny(wake, Task.Delay(wait, token));
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	private async Task StepAsync(CancellationToken token)
	{
		var folder = _services.SessionFolder.Path;
		// Settings are reloaded on every pass, so design edits show up without restarting the
		// slideshow.
		var (entries, settings) = await Task.Run(
			() => (_services.Results.ForFolder(folder, false), _services.Settings.Load()), token);
		// Dispose may have run during the await; in that case nothing is touched.
		if (_disposed)
			return;

		ApplySettings(settings);
		var changed = _playlist.Update(entries);
		// Advances only when nothing is shown, the playlist changed, or the slide's time plus the
		// fade has elapsed.
		if (!(Current is null || changed || DateTime.UtcNow - _shownAt >= SlideTime + FadeTime))
			return;

		var next = _playlist.Next();
		IsEmpty = next is null;
		if (next is null)
		{
			Show(null);
			return;
		}

		var current = Current;
		// If the playlist returns the same entry and file again, for example when there is a
		// single result, the slide is kept and only its timer restarts.
		if (current is not null && current.Entry.Id == next.Id && current.Entry.ShownPath == next.ShownPath)
		{
			_shownAt = DateTime.UtcNow;
			return;
		}

		// A slide that finishes loading after disposal or cancellation is released instead of
		// shown.
		var slide = await Task.Run(() => Load(next), token);
		if (_disposed || token.IsCancellationRequested)
		{
			slide?.Dispose();
			return;
		}
		// A failed load leaves the current slide in place; the next pass tries again after the
		// wait.
		if (slide is not null)
			Show(slide);
	}

	private Slide? Load(ResultEntry entry)
	{
		try
		{
			// Non-photo results get an animation player. Photos are decoded scaled to maxSide and
			// wrapped in a bitmap.
			if (entry.Kind != ResultKind.Photo)
				return new Slide(entry, new AnimationPlayer(entry.ShownPath));
			return new Slide(entry, new Bitmap(new MemoryStream(ImageTools.LoadForDisplay(entry.ShownPath, _maxSide, null))));
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			ReportOnce(e);
			return null;
		}
	}

	private void Show(Slide? slide)
	{
		// A new slide moves Current to Previous and disposes the old Previous. A null slide
		// disposes and clears both.
		var old = Previous;
		Previous = slide is null ? null : Current;
		if (slide is null)
			Current?.Dispose();
		old?.Dispose();
		if (slide is not null)
		{
			SlideNumber++;
			_shownAt = DateTime.UtcNow;
			slide.Start();
		}
		Current = slide;
	}

	private void ApplySettings(AppSettings settings)
	{
		// Only these fields feed the text properties, so changes to other settings raise no
		// notifications.
		var textChanged = settings.Design.Line1 != _settings.Design.Line1
			|| settings.Design.Line2 != _settings.Design.Line2
			|| settings.BrandName != _settings.BrandName
			|| settings.Design.Font != _settings.Design.Font
			|| settings.Design.ShowDate != _settings.Design.ShowDate
			|| settings.Design.EventDate != _settings.Design.EventDate;
		var logoChanged = settings.CompanyLogo != _settings.CompanyLogo
			|| settings.CompanyLogoInSlideshow != _settings.CompanyLogoInSlideshow;
		_settings = settings;

		// The new logo is assigned before the old one is disposed, so the view never binds a
		// disposed image.
		if (logoChanged && !_disposed)
		{
			var oldLogo = CompanyLogo;
			CompanyLogo = LoadCompanyLogo(settings);
			oldLogo?.Dispose();
		}

		if (!textChanged)
			return;
		// These computed properties read _settings directly, so they must be notified by name
		// after it is replaced.
		foreach (var name in new[] { "EventLine", "HasEventLine", "Title", "HasTitle", "UsesScriptFont", "UsesClassicFont", "DateText", "ShowsDate" })
			OnPropertyChanged(name);
	}

	private void OnResultsChanged()
	{
		// Changed may fire on any thread. Marshalling to the UI thread keeps _wake from being read
		// while the loop replaces it.
		if (!Dispatcher.UIThread.CheckAccess())
		{
			Dispatcher.UIThread.Post(OnResultsChanged);
			return;
		}
		_wake.TrySetResult();
	}

	private void ReportOnce(Exception e)
	{
		if (_loggedProblem)
			return;
		_loggedProblem = true;
		App.LogError(e);
	}

	/// <summary>
	/// Safe to call twice. It completes FirstLoad so that waiters return, and it clears the
	/// properties before disposing the slides and logo they pointed to.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		_services.Results.Changed -= OnResultsChanged;
		_stop.Cancel();
		_firstLoad.TrySetResult();

		var current = Current;
		var previous = Previous;
		Previous = null;
		Current = null;
		current?.Dispose();
		previous?.Dispose();

		var logo = CompanyLogo;
		CompanyLogo = null;
		logo?.Dispose();
	}

	public override void OnClosed() => Dispose();
}
