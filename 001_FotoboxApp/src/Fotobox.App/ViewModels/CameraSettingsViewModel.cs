/*
 * Backs the camera settings page: it loads the saved settings into observable properties and
 * writes each change straight back through the settings service. It also runs camera actions for
 * the page: a test photo, reading the exposure values the camera offers, and the automatic
 * exposure setup with undo. Each generated property setter calls one of three save methods (Save,
 * SaveAutoExposure, SaveReviewAndSounds). The shared _loaded flag stops those saves while the code
 * itself refills the properties. IsBusy blocks the camera commands from running at the same time.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Camera;
using Fotobox.App.Printing;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

public partial class CameraSettingsViewModel : ViewModelBase
{
	/// <summary>
	/// The token source of the calibration that is running, so that CancelCalibration can reach it.
	/// It is null at all other times. The finally block in CalibrateAsync clears it before the
	/// using declaration disposes the source, so a later cancel never touches a disposed source.
	/// </summary>
	private CancellationTokenSource? _calibration;

	/// <summary>Einstellungen, die die „Einrichten"-Runde geändert hat, damit sie sich zurücknehmen lässt.</summary>
	private (bool On, string Iso, string Shutter, string Aperture, string Compensation)? _beforeCalibration;

	private readonly AppServices _services;

	/// <summary>
	/// Every generated setter triggers a save method, and each of those returns at once while this
	/// is false. The constructor, ReloadExposure and ReadExposureChoicesAsync clear it while they
	/// fill properties themselves.
	/// </summary>
	private bool _loaded; // erst nach dem Laden übernehmen, sonst speichern die eigenen Rückmeldungen

	/// <summary>Der erste Eintrag jeder Belichtungsliste: den Wert lassen, der an der Kamera eingestellt ist.</summary>
	public const string AsOnCamera = "Wie an der Kamera";

	public const string NikonTestPhase = "Nikon ist neu und in der Testphase. Probier es kostenlos mit deiner Nikon aus und sag uns kurz, wie es läuft: mit dem Knopf „Rückmeldung zu Nikon geben …“ oder per E-Mail an support@fotobox-hilfe.example. Klappt etwas nicht, bitte unter Einstellungen › Fehlerbericht „Bericht speichern …“ und den Bericht mitschicken.";

	public const string SonyTestPhase = "Sony ist neu und in der Testphase. Wenn etwas nicht klappt, bitte unter Einstellungen › Fehlerbericht „Bericht speichern …“ und den Bericht an support@fotobox-hilfe.example schicken.";

	/// <summary>
	/// Fills every property from one settings snapshot. The order matters only in that _loaded
	/// stays false until the end, so none of these assignments writes the settings back.
	/// </summary>
	public CameraSettingsViewModel(AppServices services)
	{
		_services = services;
		AppSettings settings = services.Settings.Load();
		// First throws if the effective camera kind matches none of the CameraOptions values, so
		// CameraKinds.Effective must return one of them.
		SelectedCamera = CameraOptions.First(o => o.Value == CameraKinds.Effective(settings));
		CountdownSeconds = TimeSettings.Countdown.Clamp(settings.CountdownSeconds);
		ResultSeconds = TimeSettings.Result.Clamp(settings.ResultSeconds);
		MirrorLiveView = settings.MirrorLiveView;
		// A stored rotation that matches none of the four options falls back to the first one,
		// "Nicht drehen".
		SelectedRotation = RotationOptions.FirstOrDefault(o => o.Value == CameraRotation.Normalize(settings.CameraRotation)) ?? RotationOptions[0];
		ShotPauseEnabled = settings.ShotPauseEnabled;
		ShotPauseSeconds = TimeSettings.ShotPause.Clamp(settings.ShotPauseSeconds);
		LiveLayoutOverlay = settings.LiveLayoutOverlay;
		WhiteFlash = settings.WhiteFlash;
		StopLiveViewBeforeCapture = settings.StopLiveViewBeforeCapture;
		ExposureControl = settings.ExposureControl;
		// No camera list is available yet, so the standard labels are used, plus any stored values
		// that are not among them.
		FillExposureOptions(fromCamera: null, settings);
		ExposureNotice = services.Camera.ExposureNotice;
		SonyNoticeAccepted = settings.SonyNoticeAccepted;
		UpdateSdkStatus();
		RefreshActiveCamera();
		LoadReviewAndSounds(settings);
		LoadAutoExposure(settings);
		// Only from here on do property changes count as user edits and get saved.
		_loaded = true;
	}

	// ---- Automatische Belichtung --------------------------------------------------------------

	[ObservableProperty]
	private bool autoExposureFlash;

	/// <summary>
	/// TunerWarning depends on this flag, so the view must re-read it when the flag flips.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(TunerWarning), nameof(HasTunerWarning))]
	private bool autoExposureDuringEvent;

	[ObservableProperty]
	private bool photoBrighten;

	[ObservableProperty]
	private Choice<int>? selectedIsoMin;

	[ObservableProperty]
	private Choice<int>? selectedIsoMax;

	/// <summary>
	/// Turns the cancel command on and off. Progress reports are also ignored once this is false.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelCalibrationCommand))]
	private bool isCalibrating;

	/// <summary>
	/// A blank or null status hides both the info box and the error box. CalibrationIsError then
	/// decides which of the two shows the text.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasCalibrationStatus), nameof(ShowCalibrationInfo), nameof(ShowCalibrationError))]
	private string? calibrationStatus;

	public bool HasCalibrationStatus => !string.IsNullOrWhiteSpace(CalibrationStatus);

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCalibrationInfo), nameof(ShowCalibrationError))]
	private bool calibrationIsError;

	public bool ShowCalibrationInfo => HasCalibrationStatus && !CalibrationIsError;
	public bool ShowCalibrationError => HasCalibrationStatus && CalibrationIsError;

	/// <summary>
	/// Only the before image decides whether the preview area shows. The after image may be null
	/// while the before image is set.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasCalibrationPreview))]
	public partial Bitmap? CalibrationBefore { get; private set; }

	[ObservableProperty]
	public partial Bitmap? CalibrationAfter { get; private set; }

	public bool HasCalibrationPreview => CalibrationBefore != null;

	[ObservableProperty]
	public partial string? CalibrationBeforeLabel { get; private set; }

	[ObservableProperty]
	public partial string? CalibrationAfterLabel { get; private set; }

	/// <summary>
	/// Set after a successful calibration and cleared by an undo. Together with IsBusy it decides
	/// whether the undo command can run.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoCalibrationCommand))]
	public partial bool CanUndoCalibration { get; private set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasTunerStatus))]
	public partial string? TunerStatus { get; private set; }

	public bool HasTunerStatus => !string.IsNullOrWhiteSpace(TunerStatus);

	/// <summary>Fehlt eine feste Grundlage, nachgeführt würde nichts.</summary>
	public string? TunerWarning
	{
		// Reads the saved settings instead of the properties on this page, so the warning reflects
		// what has actually been stored. That is why Save and ReloadExposure raise change
		// notifications for it.
		get
		{
			if (!AutoExposureDuringEvent) return null;
			AppSettings settings = _services.Settings.Load();
			// Both a tuning base and the exposure control setting are needed. If either is
			// missing, the warning text is returned.
			return ExposureTuner.HasBase(settings) && settings.ExposureControl
				? null
				: "Nachregeln braucht eine feste ISO (Modus M) oder eine feste Belichtungskorrektur (P, Av, Tv). Am einfachsten: oben „Automatisch einstellen“.";
		}
	}

	public bool HasTunerWarning => TunerWarning != null;

	/// <summary>
	/// Called from the constructor while _loaded is still false, so these assignments do not
	/// trigger SaveAutoExposure.
	/// </summary>
	private void LoadAutoExposure(AppSettings settings)
	{
		AutoExposureFlash = settings.AutoExposureFlash;
		AutoExposureDuringEvent = settings.AutoExposureDuringEvent;
		PhotoBrighten = settings.PhotoBrighten;
		SelectedIsoMin = NearestIso(settings.AutoExposureIsoMin);
		SelectedIsoMax = NearestIso(settings.AutoExposureIsoMax);
		RefreshTunerStatus();
	}

	/// <summary>Der Grenzwert einer alten Einrichtung ist vielleicht keine der angebotenen Stufen.</summary>
	private Choice<int> NearestIso(int iso) => IsoLimitOptions
		.MinBy(o => Math.Abs(Math.Log2((double)o.Value / Math.Max(1, iso))))!;

	/// <summary>
	/// Builds a multi-line status from the tuner's last measurement, its current offset and the
	/// first five protocol entries. The status stays null when there is nothing to report.
	/// </summary>
	private void RefreshTunerStatus()
	{
		ExposureTuner tuner = _services.AutoExposure;
		List<string> lines = [];
		string? lastMeasurement = tuner.LastMeasurement;
		if (lastMeasurement != null) lines.Add("Letztes Foto: " + lastMeasurement);
		// The offset counts in thirds of a stop. For example, -2 gives "2 Drittelstufen dunkler",
		// and +1 gives "1 Drittelstufe heller" with no plural ending.
		if (tuner.Offset != 0)
			lines.Add($"Zurzeit {Math.Abs(tuner.Offset)} Drittelstufe{(Math.Abs(tuner.Offset) == 1 ? "" : "n")} {(tuner.Offset > 0 ? "heller" : "dunkler")} als eingestellt.");
		lines.AddRange(tuner.Protocol.Take(5));
		TunerStatus = lines.Count == 0 ? null : string.Join("\n", lines);
		// Tuning state can change whether the warning applies, so it is re-announced together with
		// the status.
		OnPropertyChanged(nameof(TunerWarning));
		OnPropertyChanged(nameof(HasTunerWarning));
	}

	private void SaveAutoExposure()
	{
		// Skips saving during loading, and whenever a limit has no selection.
		if (!_loaded || SelectedIsoMin == null || SelectedIsoMax == null) return;
		_services.Settings.Update(s =>
		{
			s.AutoExposureFlash = AutoExposureFlash;
			s.AutoExposureDuringEvent = AutoExposureDuringEvent;
			s.PhotoBrighten = PhotoBrighten;
			// The limits are stored in order even if the user picks them reversed. For example, a
			// minimum of 3200 and a maximum of 400 are saved as 400 and 3200. The selections on
			// the page stay as they were picked.
			s.AutoExposureIsoMin = Math.Min(SelectedIsoMin.Value, SelectedIsoMax.Value);
			s.AutoExposureIsoMax = Math.Max(SelectedIsoMin.Value, SelectedIsoMax.Value);
		});
	}

	/// <summary>
	/// Richtet die Belichtung mit einigen Testaufnahmen automatisch ein und speichert das Ergebnis. Dauert einige Sekunden.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanTest))]
	private async Task CalibrateAsync()
	{
		// A non-null hint means capturing is blocked right now. The command reports it as an error
		// and does not touch the busy state.
		string? locked = _services.CaptureLockedHint;
		if (locked != null) { CalibrationStatus = locked; CalibrationIsError = true; return; }
		using CancellationTokenSource cancel = new();
		// Published so that CancelCalibration can cancel this run. The using declaration disposes
		// the source when the method returns.
		_calibration = cancel;
		IsBusy = true;
		IsCalibrating = true;
		CalibrationIsError = false;
		CalibrationStatus = "Kamera wird verbunden …";
		try
		{
			AppSettings settings = _services.Settings.Load();
			ICamera camera = _services.Camera.Get(settings);
			if (!camera.IsConnected) await camera.ConnectAsync(cancel.Token);

			// Progress reports can arrive after the run has ended. The check keeps a late report
			// from overwriting the final message.
			Progress<string> progress = new(text => { if (IsCalibrating) CalibrationStatus = text; });
			CalibrationResult result = await AutoExposureCalibration.RunAsync(camera, settings, _services.EnsurePhotoFolder(), progress, cancel.Token);

			string message = result.Message;
			BelichtungsStand? after = result.After;
			if (after != null)
			{
				// The snapshot is taken from the settings loaded before this run, so an undo
				// returns to the state just before the latest successful calibration. It does not
				// go back any further.
				_beforeCalibration = (settings.ExposureControl, settings.PhotoIso, settings.PhotoShutter, settings.PhotoAperture, settings.PhotoCompensation);
				AppSettings saved = _services.Settings.Update(s =>
				{
					s.ExposureControl = true;
					// A manual result sets ISO, shutter and aperture and leaves the compensation
					// alone. Any other result sets only the compensation. An undo restores all
					// five values either way.
					if (after.Manuell) { s.PhotoIso = after.Iso; s.PhotoShutter = after.Zeit; s.PhotoAperture = after.Blende; }
					else s.PhotoCompensation = after.Korrektur;
				});
				// Earlier tuner measurements belong to the old exposure values, so the tuner
				// starts fresh.
				_services.AutoExposure.Reset();
				ReloadExposure(saved); // die Listen und Häkchen zeigen, was jetzt gilt
				CanUndoCalibration = true;
				// Uses the settings loaded before the update. The extra sentence about exposure
				// control being switched on appears only if it was off before.
				message += settings.ExposureControl
					? " Gespeichert (unter „Für Profis“)."
					: " Gespeichert: „Belichtung aus der Software“ ist jetzt an, die Werte stehen unter „Für Profis“.";
			}
			// The preview photos are loaded before the final message is set.
			await ShowCalibrationShotsAsync(result);
			CalibrationStatus = message;
			// An error only when there is no result and the run was not cancelled. A cancelled run
			// without a result is not shown as an error.
			CalibrationIsError = result.After == null && !result.Cancelled;
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			// Only cancellations requested through this run's own token land here.
			// CalibrationIsError keeps the false value it was given at the start.
			CalibrationStatus = "Abgebrochen. Es bleibt bei den bisherigen Werten.";
		}
		catch (CameraException ex)
		{
			// Camera errors carry a message for the user and are not logged.
			CalibrationStatus = ex.Message;
			CalibrationIsError = true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			// These three exception types are logged and shown. Any other exception propagates,
			// although the finally block still runs.
			App.LogError(ex);
			CalibrationStatus = "Das hat nicht geklappt: " + ex.Message;
			CalibrationIsError = true;
		}
		finally
		{
			// Runs on every path, so the busy flags are always reset and the cancel command turns
			// off again.
			_calibration = null;
			IsCalibrating = false;
			IsBusy = false;
			RefreshTunerStatus(); // die Messungen stehen jetzt aus den Testfotos
		}
	}

	private bool CanCancelCalibration() => IsCalibrating;

	[RelayCommand(CanExecute = nameof(CanCancelCalibration))]
	private void CancelCalibration()
	{
		// Does nothing if no calibration is running. The status text is set in either case.
		_calibration?.Cancel();
		CalibrationStatus = "Wird abgebrochen (das laufende Testfoto wird noch fertig) …";
	}

	private bool CanUndo() => CanUndoCalibration && !IsBusy;

	[RelayCommand(CanExecute = nameof(CanUndo))]
	private void UndoCalibration()
	{
		// Returns at once if there is no snapshot, for example after an undo has already been
		// done.
		if (_beforeCalibration is not var (on, iso, shutter, aperture, compensation)) return;
		AppSettings settings = _services.Settings.Update(s =>
		{
			s.ExposureControl = on;
			s.PhotoIso = iso;
			s.PhotoShutter = shutter;
			s.PhotoAperture = aperture;
			s.PhotoCompensation = compensation;
		});
		_services.AutoExposure.Reset(); // die alten Testmessungen passen zu den alten Werten
		ReloadExposure(settings);
		_beforeCalibration = null;
		CanUndoCalibration = false;
		CalibrationIsError = false;
		CalibrationStatus = "Die vorherigen Werte gelten wieder.";
	}

	/// <summary>Belichtung und Auswahlen neu aus den Einstellungen zeichnen, ohne dass dabei gespeichert wird.</summary>
	private void ReloadExposure(AppSettings saved)
	{
		_loaded = false; // die Rückmeldungen der Auswahl sind kein neuer Wunsch, sonst läuft das Speichern ...
		try
		{
			// Set before the lists are refilled, while _loaded is still false, so neither
			// assignment saves.
			ExposureControl = saved.ExposureControl;
			FillExposureOptions(null, saved); // ... ein zweites Mal an und überschreibt frisch Gemessenes
		}
		finally
		{
			_loaded = true;
		}
		// The exposure control setting may have changed in the store, and TunerWarning reads the
		// store.
		OnPropertyChanged(nameof(TunerWarning));
		OnPropertyChanged(nameof(HasTunerWarning));
	}

	/// <summary>Die Vorher-/Nachher-Fotos der Einrichtung mit ihren Werten.</summary>
	private async Task ShowCalibrationShotsAsync(CalibrationResult result)
	{
		// Shows nothing if the run produced no before shot, and the previous images then stay.
		CalibrationShot? before = result.BeforeShot;
		// If there is no chosen after shot, the last test shot is used. When that is the same
		// object as the before shot, no after image or label is shown.
		CalibrationShot? after = result.AfterShot ?? result.Shots.LastOrDefault();
		if (before == null) return;

		(byte[] vorher, byte[]? nachher) = await Task.Run(() => (
			ImageTools.LoadForDisplay(before.Path, 520),
			after != null && after != before ? ImageTools.LoadForDisplay(after.Path, 520) : null));
		// The new bitmaps are assigned before the old ones are disposed, so the view never holds a
		// disposed bitmap. Decoding runs on a worker thread through Task.Run.
		Bitmap? oldBefore = CalibrationBefore, oldAfter = CalibrationAfter;
		CalibrationAfter = nachher == null ? null : new Bitmap(new MemoryStream(nachher));
		CalibrationBefore = new Bitmap(new MemoryStream(vorher));
		oldBefore?.Dispose();
		oldAfter?.Dispose();
		// The before shot is always labelled as test photo 1. The after label uses the shot's own
		// number.
		CalibrationBeforeLabel = $"Vorher (Testfoto 1): {AutoExposureCalibration.Describe(before.Exposure)} · {PhotoMeter.Percent(before.Rating.Messung)}, {PhotoMeter.Describe(before.Rating)}";
		CalibrationAfterLabel = after == null || after == before
			? null
			: $"Nachher (Testfoto {after.Number}): {AutoExposureCalibration.Describe(after.Exposure)} · {PhotoMeter.Percent(after.Rating.Messung)}, {PhotoMeter.Describe(after.Rating)}";
	}

	/// <summary>Die ISO-Grenzen für die Belichtungs-Automatik: die üblichen ISO-Stufen.</summary>
	public IReadOnlyList<Choice<int>> IsoLimitOptions { get; } = CanonExposure.StandardLabels(ExposureProperty.Iso)
		.Select(l => Core.BelichtungsRegler.IsoZahl(l) is { } v ? new Choice<int>((int)v, "ISO " + l) : null)
		.OfType<Choice<int>>()
		.ToList();

	public IReadOnlyList<Choice<int>> RotationOptions { get; } =
	[
		new(0, "Nicht drehen"),
		new(90, "90° nach rechts (hochkant montiert)"),
		new(180, "180° (kopfüber montiert)"),
		new(270, "90° nach links (hochkant montiert)"),
	];

	/// <summary>
	/// The values are what gets stored in the camera setting and compared with
	/// CameraKinds.Effective. The labels are what the user sees.
	/// </summary>
	public IReadOnlyList<Choice<string>> CameraOptions { get; } =
	[
		new("auto", "Automatisch (Canon, Nikon oder Sony)"),
		new("canon", "Canon EOS über USB"),
		new("nikon", "Nikon über USB"),
		new("sony", "Sony Alpha über USB"),
		new("demo", "Demo-Kamera (ohne Hardware, zum Ausprobieren)"),
	];

	/// <summary>
	/// These lists stay empty until FillExposureOptions runs in the constructor.
	/// </summary>
	[ObservableProperty] public partial IReadOnlyList<Choice<string>> IsoOptions { get; private set; } = Array.Empty<Choice<string>>();
	[ObservableProperty] public partial IReadOnlyList<Choice<string>> ShutterOptions { get; private set; } = Array.Empty<Choice<string>>();
	[ObservableProperty] public partial IReadOnlyList<Choice<string>> ApertureOptions { get; private set; } = Array.Empty<Choice<string>>();
	[ObservableProperty] public partial IReadOnlyList<Choice<string>> CompensationOptions { get; private set; } = Array.Empty<Choice<string>>();

	/// <summary>
	/// A selection whose value is null is the "Wie an der Kamera" entry. It is saved as a null
	/// setting.
	/// </summary>
	[ObservableProperty] private Choice<string>? selectedPhotoIso;
	[ObservableProperty] private Choice<string>? selectedPhotoShutter;
	[ObservableProperty] private Choice<string>? selectedPhotoAperture;
	[ObservableProperty] private Choice<string>? selectedLiveIso;
	[ObservableProperty] private Choice<string>? selectedLiveShutter;
	[ObservableProperty] private Choice<string>? selectedPhotoCompensation;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasExposureNotice))]
	private string? exposureNotice;

	public bool HasExposureNotice => !string.IsNullOrWhiteSpace(ExposureNotice);

	[ObservableProperty]
	private string? exposureStatus;

	/// <summary>
	/// Rebuilds all four value lists, from the camera's lists or the standard labels, and then
	/// re-selects the saved values. Callers clear _loaded first, because each selection assignment
	/// would otherwise call Save.
	/// </summary>
	private void FillExposureOptions(ExposureChoices? fromCamera, AppSettings settings)
	{
		// The ISO list keeps both the photo and the live ISO, so that both selections find an
		// entry even if the camera does not offer them.
		IsoOptions = BuildExposureList(
			fromCamera?.Iso ?? CanonExposure.StandardLabels(ExposureProperty.Iso),
			settings.PhotoIso,
			settings.LiveIso);
		ShutterOptions = BuildExposureList(
			fromCamera?.Shutter ?? CanonExposure.StandardLabels(ExposureProperty.Shutter),
			settings.PhotoShutter,
			settings.LiveShutter);
		// Aperture has only a photo setting, so only that value is kept.
		ApertureOptions = BuildExposureList(
			fromCamera?.Aperture ?? CanonExposure.StandardLabels(ExposureProperty.Aperture),
			settings.PhotoAperture);
		// Eine leere Liste der Kamera zählt wie keine: dann stehen die üblichen Korrekturwerte zur Wahl.
		IReadOnlyList<string>? compensation = fromCamera?.Compensation;
		CompensationOptions = BuildExposureList(
			compensation is { Count: > 0 } ? compensation : CanonExposure.StandardLabels(ExposureProperty.Compensation),
			settings.PhotoCompensation);
		// Each selection falls back to the first entry, "Wie an der Kamera", when the saved value
		// is null or missing from its list.
		SelectedPhotoIso = ChoiceFor(IsoOptions, settings.PhotoIso);
		SelectedPhotoShutter = ChoiceFor(ShutterOptions, settings.PhotoShutter);
		SelectedPhotoAperture = ChoiceFor(ApertureOptions, settings.PhotoAperture);
		SelectedLiveIso = ChoiceFor(IsoOptions, settings.LiveIso);
		SelectedLiveShutter = ChoiceFor(ShutterOptions, settings.LiveShutter);
		SelectedPhotoCompensation = ChoiceFor(CompensationOptions, settings.PhotoCompensation);
	}

	/// <summary>Fragt die Kamera, welche Belichtungswerte sie anbietet, und füllt die Listen damit.</summary>
	[RelayCommand(CanExecute = nameof(CanTest))]
	private async Task ReadExposureChoicesAsync()
	{
		// Reads the settings twice: once to pick the camera, and again after the camera query to
		// fill the lists with the current saved values.
		IsBusy = true;
		ExposureStatus = "Kamera wird gefragt …";
		try
		{
			ICamera camera = _services.Camera.Get(_services.Settings.Load());
			if (!camera.IsConnected) await camera.ConnectAsync();
			// A null result means the camera gave no lists. FillExposureOptions then uses the
			// standard labels for every property.
			ExposureChoices? choices = await camera.GetExposureChoicesAsync();

			AppSettings settings = _services.Settings.Load();
			_loaded = false; // die Übernahme der Listen ist keine Änderung der Wünsche
			FillExposureOptions(choices, settings);
			_loaded = true;

			// The message depends only on whether any choices came back, not on how many.
			ExposureStatus = choices == null
				? "Die Kamera hat keine Liste geliefert; es stehen die üblichen Werte zur Wahl."
				: "Die Listen zeigen jetzt, was die Kamera anbietet.";
		}
		catch (CameraException ex)
		{
			ExposureStatus = ex.Message;
		}
		finally
		{
			_loaded = true; // auch wenn das Füllen der Listen schiefging
			IsBusy = false;
		}
	}

	/// <summary>
	/// These limits come from TimeSettings, which the constructor and Save also use for clamping,
	/// so the view's range and the stored range stay the same.
	/// </summary>
	public int CountdownMin => TimeSettings.Countdown.Min;
	public int CountdownMax => TimeSettings.Countdown.Max;
	public int ResultMin => TimeSettings.Result.Min;
	public int ResultMax => TimeSettings.Result.Max;
	public int ShotPauseMin => TimeSettings.ShotPause.Min;
	public int ShotPauseMax => TimeSettings.ShotPause.Max;
	public int ShotReviewMin => TimeSettings.ShotReview.Min;
	public int ShotReviewMax => TimeSettings.ShotReview.Max;

	// ---- Canon EDSDK --------------------------------------------------------------------------

	[ObservableProperty] private string canonSdkStatus = "";
	[ObservableProperty, NotifyPropertyChangedFor(nameof(ImportSdkText))]
	private bool hasCanonSdk;
	public string ImportSdkText => HasCanonSdk ? "Andere Canon-Dateien wählen …" : "Canon-Dateien hinzufügen …";

	/// <summary>Übernimmt die ausgewählten Canon-SDK-Dateien in die Fotobox.</summary>
	public void ImportCanonSdk(IReadOnlyList<string> files)
	{
		try
		{
			// After an import the search runs again, so the status and button text reflect the new
			// folder.
			CanonCamera.ImportSdk(files);
			UpdateSdkStatus();
			Status = "Canon-Dateien übernommen. Wurde die Kamera heute schon benutzt, die Fotobox einmal neu starten; dann „Testfoto machen“.";
			IsError = false;
		}
		catch (Exception ex) when (ex is CameraException or IOException or UnauthorizedAccessException)
		{
			Status = ex.Message;
			IsError = true;
		}
	}

	/// <summary>
	/// Refreshes the SDK status for both camera kinds and whether a driver is bundled. MissingPart
	/// returns null when nothing is missing, and then the folder is shown instead.
	/// </summary>
	private void UpdateSdkStatus()
	{
		string? folder = CanonCamera.FindSdkFolder();
		HasCanonSdk = folder != null;
		CanonSdkStatus = folder == null
			? "Fehlt. Es gehört zum Installationsprogramm: die Fotobox einmal neu installieren. Eine eigene Fassung (EDSDK.dll und EdsImage.dll aus EDSDK_64\\Dll) lässt sich auch hier einbinden."
			: "Vorhanden: " + folder;
		SonySdkStatus = SonyCamera.MissingPart() ?? "Vorhanden: " + SonyNative.FindSdkFolder();
		HasSonyDriver = SonyDriver.Bundled() != null;
	}

	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsCanon), nameof(IsSony), nameof(IsNikon), nameof(ShowSonyNotice))]
	private Choice<string>? selectedCamera;

	/// <summary>
	/// "auto" counts as every kind, so all three sets of hints show while the automatic choice is
	/// selected.
	/// </summary>
	public bool IsCanon => SelectedCamera?.Value is "canon" or "auto";
	public bool IsSony => SelectedCamera?.Value is "sony" or "auto";
	public bool IsNikon => SelectedCamera?.Value is "nikon" or "auto";

	// ---- Nikon --------------------------------------------------------------------------------

	public string NikonHint => "Nikon-Spiegelreflexkameras wie D3300, D5300, D5600 oder D7200 laufen ohne Treiber direkt über USB. An der Kamera: Moduswahlrad auf M (oder A, S, P), Bildqualität JPEG (oder RAW+JPEG), Ausschaltzeit („Standby-Vorlaufzeit“) möglichst lang. Am besten einmal scharfstellen und das Objektiv auf M (manueller Fokus) stellen. Netzteil bzw. Akku-Dummy empfohlen. Programme wie Nikon Transfer oder NX Studio vorher schließen.";

	public string NikonTestPhaseText => NikonTestPhase;

	/// <summary>
	/// True only when the current camera name starts with "Nikon " followed by a space. A null name
	/// counts as false.
	/// </summary>
	private bool NikonActive => _services.Camera.CurrentName?.StartsWith("Nikon ", StringComparison.Ordinal) == true;

	/// <summary>Eine Mail an den Support mit ausgefülltem Betreff und vorgedrucktem Rückmelde-Bogen.</summary>
	public string NikonFeedbackLink()
	{
		string? camera = _services.Camera.CurrentName;
		// The model is the part of the current name before the first comma. Without a matching
		// name, a placeholder asks the user to fill it in.
		string model = camera is not null && camera.StartsWith("Nikon ", StringComparison.Ordinal) ? camera.Split(',')[0] : "Nikon (Modell bitte eintragen)";
		string subject = "Nikon-Test: " + model + ", Fotobox " + Branding.Version;
		string[] lines =
		[
			"Kamera: " + model,
			"Fotobox-Version: " + Branding.Version,
			"",
			"Testfoto (Einstellungen › Kamera): klappt / klappt nicht",
			"Live-Bild auf der Benutzerseite: ja / nein",
			"Auslösen und Foto auf dem Bildschirm: ja / nein, Dauer ungefähr … Sekunden",
			"Autofokus: ja / nein / Objektiv steht auf manuell",
			"",
			"Was mir aufgefallen ist:",
			"",
		];
		string body = string.Join("\n", lines);
		// Subject and body are escaped with Uri.EscapeDataString so that spaces, line breaks and
		// umlauts survive in the mailto link.
		return $"mailto:support@fotobox-hilfe.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
	}

	[RelayCommand]
	private void NikonFeedback()
	{
		// OpenUrl returns null on success and a failure text otherwise. The failure text is not
		// shown. A fixed hint is shown in its place.
		string? failure = _services.OpenUrl(NikonFeedbackLink());
		if (failure == null)
		{
			Status = "Das E-Mail-Programm ist geöffnet. Danke für deine Rückmeldung!";
			IsError = false;
		}
		else
		{
			Status = "Auf diesem Rechner ist kein E-Mail-Programm eingerichtet. Schreib uns einfach an support@fotobox-hilfe.example, am besten mit Kameramodell.";
			IsError = false;
		}
	}

	[ObservableProperty] private string sonySdkStatus = "";

	public string SonySetupHint => "Sony-Kamera: Menü › Netzwerk › PC-Fernbedienung (bei manchen Modellen: Einrichtung › USB › USB-Verbindungsmodus) auf „Fernaufnahme“/„PC-Fernbedienung“ über USB stellen, Speicherziel „Nur PC“ oder „PC+Speicherkarte“, Dateiformat JPEG (oder RAW+JPEG), Energiesparen/Automatische Abschaltung aus, Netzteil statt Akku. Imaging Edge muss geschlossen sein.";

	/// <summary>Die ältere Bauart: PTP statt der modernen PC-Fernsteuerung.</summary>
	public string SonyPtpHint => "Ältere Sony wie Alpha 6000, 6300, 6400 oder 7 III laufen ohne Sony-Treiber über „PC-Fernsteuerung“: an der Kamera „USB-Verbindung“ auf „PC-Fernsteuerung“ stellen (manche Modelle zusätzlich „USB-LUN-Einstellung: Einzeln“), Moduswahlrad auf M, A, S oder P. Netzteil bzw. Akku-Dummy empfohlen.";

	public string SonyTestPhaseText => SonyTestPhase;

	[ObservableProperty] private string? activeCamera;

	/// <summary>Zeigt, welche Kamera die letzte Verbindung gefunden hat.</summary>
	private void RefreshActiveCamera()
	{
		// Names that start with the labels of the automatic, Sony and demo options are hidden. Any
		// other name is shown with the "Aktive Kamera" prefix.
		string? current = _services.Camera.CurrentName;
		ActiveCamera = current is null || current.StartsWith("Automatisch", StringComparison.Ordinal)
			|| current.StartsWith("Sony Alpha über USB", StringComparison.Ordinal)
			|| current.StartsWith("Demo", StringComparison.Ordinal)
			? null : "Aktive Kamera: " + current;
	}

	[ObservableProperty, NotifyPropertyChangedFor(nameof(SonyDriverText), nameof(ShowSonyDriverText))]
	private bool hasSonyDriver;

	/// <summary>Sichtbar, wenn der Treiber mitgeliefert ist oder die Kamera ohne ihn nicht gefunden wurde.</summary>
	public bool ShowSonyDriverText => HasSonyDriver || SonyDriverNeeded;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSonyDriverText))]
	private bool sonyDriverNeeded;

	/// <summary>
	/// The text depends on whether SonyDriver.Bundled found a driver, which UpdateSdkStatus sets.
	/// </summary>
	public string SonyDriverText => HasSonyDriver
		? "Unter Windows braucht die Kamera einmalig den Sony-USB-Treiber. Windows fragt dabei einmal nach Administratorrechten."
		: "Sony-USB-Treiber: Unter Windows braucht die Kamera einmalig den Treiber „Sony Remote Control Camera“. Er ist in dieser Fassung der Fotobox nicht enthalten; bitte beim Support melden (support@fotobox-hilfe.example). Installiert steht die Kamera (eingeschaltet, auf PC-Fernbedienung) im Geräte-Manager unter „libusbK Usb Devices“.";

	[ObservableProperty] private string? sonyDriverStatus;

	/// <summary>Installiert den mitgelieferten Treiber. Windows fragt einmal nach Administratorrechten.</summary>
	[RelayCommand]
	private async Task InstallSonyDriverAsync()
	{
		SonyDriverStatus = "Treiber wird installiert …";
		// The first text shows while the install runs. The returned text then replaces it.
		SonyDriverStatus = await SonyDriver.InstallAsync();
	}

	// ---- Sony-Hinweis -------------------------------------------------------------------------

	public bool ShowSonyNotice =>
		!SonyNoticeAccepted && (SelectedCamera?.Value == "sony"
			|| (SelectedCamera?.Value == "auto" && _services.Camera.SonyNoticePending));

	/// <summary>Der Hinweis zur Steuerung einer Sony-Kamera über diese Software.</summary>
	public string SonyNoticeText => "Hinweis von Sony: Die Steuerung der Kamera über diese Software kann die Herstellergarantie von Sony für die Kamera beeinträchtigen. Die Software stammt nicht von Sony und wird von Sony weder empfohlen noch unterstützt; Support: support@fotobox-hilfe.example.";

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSonyNotice))]
	private bool sonyNoticeAccepted;

	/// <summary>Die Bedingung, unter der die Sony benutzt werden darf, einmalig bestätigen.</summary>
	[RelayCommand]
	private void AcceptSonyNotice()
	{
		// Stored first, so that OnShown, which re-reads the setting, keeps the notice hidden.
		_services.Settings.Update(s => s.SonyNoticeAccepted = true);
		SonyNoticeAccepted = true;
		Status = "Danke. Jetzt lässt sich die Sony-Kamera nutzen: „Testfoto machen“.";
		IsError = false;
	}

	// ---- Countdown, Ergebnis, Testfoto --------------------------------------------------------

	[ObservableProperty] private int countdownSeconds;
	[ObservableProperty] private int resultSeconds;
	[ObservableProperty] private bool mirrorLiveView;
	[ObservableProperty] private Choice<int>? selectedRotation;
	[ObservableProperty] private bool shotPauseEnabled;
	[ObservableProperty] private int shotPauseSeconds;
	[ObservableProperty] private bool liveLayoutOverlay;
	[ObservableProperty] private bool whiteFlash;
	[ObservableProperty] private bool stopLiveViewBeforeCapture;
	[ObservableProperty] private bool exposureControl;

	/// <summary>
	/// Each camera command checks this flag, so their enabled state must update whenever it
	/// changes.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestPhotoCommand), nameof(ReadExposureChoicesCommand),
		nameof(CalibrateCommand), nameof(UndoCalibrationCommand))]
	private bool isBusy;

	[ObservableProperty] private string? status;
	[ObservableProperty] private bool isError;

	/// <summary>Macht eine Testaufnahme, ohne etwas zu drucken. Mit den eingestellten Belichtungswerten, wenn die Belichtungssteuerung aus ist ohne.</summary>
	[RelayCommand(CanExecute = nameof(CanTest))]
	private async Task TestPhotoAsync()
	{
		// A blocked capture is reported and returns before IsBusy is set.
		string? locked = _services.CaptureLockedHint;
		if (locked != null) { Status = locked; IsError = true; return; }
		IsBusy = true;
		Status = "Kamera wird verbunden …";
		IsError = false;
		try
		{
			AppSettings settings = _services.Settings.Load();
			ICamera camera = _services.Camera.Get(settings);
			// Connects only when needed. Without a token, the connection attempt cannot be
			// cancelled here.
			if (!camera.IsConnected) await camera.ConnectAsync();

			string folder = _services.EnsurePhotoFolder();
			// The file name comes from the photo folder and the current local time, with the
			// ".jpg" extension and the "Foto" prefix.
			string path = PhotoStorage.NextPhotoPath(folder, DateTime.Now, ".jpg", "Foto");
			IReadOnlyList<string> notes = Array.Empty<string>();
			// Photo exposure values are set only with exposure control on. The camera's notes are
			// kept for the status line.
			if (settings.ExposureControl)
			{
				Status = "Belichtung wird gesetzt …";
				notes = await camera.SetExposureAsync(CameraExposure.ForPhoto(settings));
			}
			Status = "Löst aus …";
			try
			{
				await camera.TakePictureAsync(path);
			}
			finally
			{
				// Die Live-View-Werte wieder eintragen, auch wenn die Aufnahme schiefging.
				if (settings.ExposureControl) await camera.RestoreExposureAsync();
			}
			// The path is always shown. The camera's exposure notes are added on a second line
			// when there are any.
			Status = notes.Count == 0 ? "Testfoto gespeichert: " + path : "Testfoto gespeichert: " + path + "\nZur Belichtung: " + string.Join(" ", notes);
			if (NikonActive)
				Status += "\nDeine Nikon läuft. Sag uns gern kurz Bescheid, wie es klappt: „Rückmeldung zu Nikon geben …“.";

			// A successful shot means the camera was found, so the driver hint can go away.
			SonyDriverNeeded = false;
		}
		catch (CameraException ex)
		{
			Status = ex.Message;
			IsError = true;
			// The driver hint is offered only when no camera was found and a Sony-capable kind
			// ("sony" or "auto") is selected.
			SonyDriverNeeded = ex.NoCameraFound && IsSony;
		}
		catch (Exception ex)
		{
			App.LogError(ex);
			Status = "Unerwarteter Fehler: " + ex.Message;
			IsError = true;
		}
		finally
		{
			IsBusy = false;
			OnPropertyChanged(nameof(ShowSonyNotice)); // die Erklärung taucht auch erst beim Ausprobieren auf
			RefreshActiveCamera();
		}
	}

	/// <summary>
	/// Shared by the test photo, read-lists and calibrate commands, so only one of them runs at a
	/// time.
	/// </summary>
	private bool CanTest() => !IsBusy;

	/// <summary>
	/// Called each time the page is shown. It refreshes the values that other parts of the app can
	/// change after construction.
	/// </summary>
	public override void OnShown()
	{
		// Neu lesen, falls die Meldung erst nach dem Start eintrifft.
		ExposureNotice = _services.Camera.ExposureNotice;
		// Reads the stored flag, so an acceptance made elsewhere also hides the notice here.
		SonyNoticeAccepted = _services.Settings.Load().SonyNoticeAccepted;
		OnPropertyChanged(nameof(ShowSonyNotice));
		RefreshActiveCamera();
		RefreshTunerStatus();
	}

	/// <summary>
	/// Writes every camera, timing and exposure property in one update. Nothing is written while
	/// loading or while any selection is null.
	/// </summary>
	private void Save()
	{
		// Every selection must be set, because its Value is written without a null check.
		if (!_loaded || SelectedCamera == null || SelectedRotation == null || SelectedPhotoIso == null || SelectedPhotoShutter == null
		    || SelectedPhotoAperture == null || SelectedLiveIso == null || SelectedLiveShutter == null || SelectedPhotoCompensation == null) return;
		_services.Settings.Update(s =>
		{
			s.Camera = SelectedCamera.Value;
			// Times are clamped again, so values outside the range never reach the store. For
			// example, a countdown above TimeSettings.Countdown.Max is stored as that maximum.
			s.CountdownSeconds = TimeSettings.Countdown.Clamp(CountdownSeconds);
			s.ResultSeconds = TimeSettings.Result.Clamp(ResultSeconds);
			s.MirrorLiveView = MirrorLiveView;
			s.CameraRotation = SelectedRotation.Value;
			s.ShotPauseEnabled = ShotPauseEnabled;
			s.ShotPauseSeconds = TimeSettings.ShotPause.Clamp(ShotPauseSeconds);
			s.LiveLayoutOverlay = LiveLayoutOverlay;
			s.WhiteFlash = WhiteFlash;
			s.StopLiveViewBeforeCapture = StopLiveViewBeforeCapture;
			s.ExposureControl = ExposureControl;
			s.PhotoIso = SelectedPhotoIso.Value;
			s.PhotoShutter = SelectedPhotoShutter.Value;
			s.PhotoAperture = SelectedPhotoAperture.Value;
			s.LiveIso = SelectedLiveIso.Value;
			s.LiveShutter = SelectedLiveShutter.Value;
			s.PhotoCompensation = SelectedPhotoCompensation.Value;
		});
		// Feste ISO oder Korrektur entscheiden, ob das Nachregeln eine Grundlage hat.
		OnPropertyChanged(nameof(TunerWarning));
		OnPropertyChanged(nameof(HasTunerWarning));
	}

	[ObservableProperty]
	private bool shotReviewEnabled;

	[ObservableProperty]
	private int shotReviewSeconds;

	[ObservableProperty]
	private Choice<int>? selectedShotReviewRetakes;
	/// <summary>
	/// The values are the maximum retakes per photo. An unknown stored value falls back to the
	/// second entry, which allows one retake.
	/// </summary>
	public IReadOnlyList<Choice<int>> ShotReviewRetakeOptions { get; } =
	[
		new(0, "Kein „Nochmal“ (nur ansehen)"),
		new(1, "Höchstens 1-mal je Foto"),
		new(2, "Höchstens 2-mal je Foto"),
		new(3, "Höchstens 3-mal je Foto"),
	];

	// Töne: mitgelieferte Standardtöne oder eigene Dateien.
	[ObservableProperty]
	private bool soundsEnabled;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(SoundVolumeText))]
	private double soundVolume;
	/// <summary>
	/// Rounds the slider value for display. For example, 37.6 shows as "38 %".
	/// </summary>
	public string SoundVolumeText => $"{(int)Math.Round(SoundVolume)} %";

	[ObservableProperty]
	private bool soundDone;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShutterSoundLabel), nameof(HasCustomShutterSound))]
	public partial string? ShutterSoundFile { get; private set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CountdownSoundLabel), nameof(HasCustomCountdownSound))]
	public partial string? CountdownSoundFile { get; private set; }

	/// <summary>
	/// A null file means the built-in sound is used. LoadReviewAndSounds clears a name that
	/// CustomFile cannot resolve.
	/// </summary>
	public bool HasCustomShutterSound => ShutterSoundFile != null;
	public bool HasCustomCountdownSound => CountdownSoundFile != null;
	public string ShutterSoundLabel => ShutterSoundFile != null ? $"Eigene Datei ({ShutterSoundFile})" : "Mitgelieferter Klick";
	public string CountdownSoundLabel => CountdownSoundFile != null ? $"Eigene Datei ({CountdownSoundFile})" : "Mitgelieferter Pieps (letzte Sekunde höher)";

	/// <summary>Kein Gerät für die Wiedergabe gefunden: der Benutzerseite fehlt dann jedes Geräusch.</summary>
	public bool SoundsSilentHere => !_services.Sounds.IsAudible;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSoundStatus))]
	private string? soundStatus;

	public bool HasSoundStatus => !string.IsNullOrWhiteSpace(SoundStatus);

	/// <summary>
	/// Called from the constructor while _loaded is false. The clamps keep stored values inside the
	/// ranges the view offers.
	/// </summary>
	private void LoadReviewAndSounds(AppSettings settings)
	{
		ShotReviewEnabled = settings.ShotReviewEnabled;
		ShotReviewSeconds = TimeSettings.ShotReview.Clamp(settings.ShotReviewSeconds);
		// A stored retake count that is not offered falls back to one retake.
		SelectedShotReviewRetakes = ShotReviewRetakeOptions.FirstOrDefault(o => o.Value == settings.ShotReviewRetakes) ?? ShotReviewRetakeOptions[1];
		SoundsEnabled = settings.SoundsEnabled;
		// The volume is limited to 0 to 100 before it is shown.
		SoundVolume = Math.Clamp(settings.SoundVolume, 0, 100);
		SoundDone = settings.SoundDone;
		// Nur Dateien anzeigen, die sich auch finden lassen.
		ShutterSoundFile = _services.Sounds.CustomFile(GuestSound.Shutter, settings) == null ? null : settings.SoundShutterFile;
		CountdownSoundFile = _services.Sounds.CustomFile(GuestSound.Countdown, settings) == null ? null : settings.SoundCountdownFile;
	}

	/// <summary>
	/// Writes the review and sound settings together. It returns early during loading or when no
	/// retake option is selected.
	/// </summary>
	private void SaveReviewAndSounds()
	{
		if (!_loaded || SelectedShotReviewRetakes == null) return;
		_services.Settings.Update(s =>
		{
			s.ShotReviewEnabled = ShotReviewEnabled;
			s.ShotReviewSeconds = TimeSettings.ShotReview.Clamp(ShotReviewSeconds);
			s.ShotReviewRetakes = SelectedShotReviewRetakes.Value;
			s.SoundsEnabled = SoundsEnabled;
			// The slider value is clamped and then rounded. For example, 37.6 is stored as 38.
			s.SoundVolume = (int)Math.Round(Math.Clamp(SoundVolume, 0, 100));
			s.SoundDone = SoundDone;
		});
	}

	/// <summary>„ausloeser", „countdown" oder „fertig" von der Benutzerseite.</summary>
	public const string ShutterKind = "ausloeser";
	public const string CountdownKind = "countdown";
	public const string DoneKind = "fertig";

	[RelayCommand]
	private void PreviewSound(string kind)
	{
		// "ausloeser" plays the shutter sound and "fertig" plays the done sound. Any other kind
		// plays the last countdown beep.
		_services.Sounds.Preview(kind == ShutterKind ? GuestSound.Shutter : kind == DoneKind ? GuestSound.Done : GuestSound.CountdownLast, _services.Settings.Load());
		SoundStatus = null;
	}

	/// <summary>
	/// Copies the chosen file in through the sound service and stores the name it returns. Any kind
	/// other than ShutterKind is treated as the countdown sound.
	/// </summary>
	public void ImportSound(string kind, string path)
	{
		try
		{
			// The second argument is the base name for the imported copy, one for each sound slot.
			string name = _services.Sounds.Import(path, kind == ShutterKind ? "ton-ausloeser" : "ton-countdown");
			_services.Settings.Update(s =>
			{
				if (kind == ShutterKind) s.SoundShutterFile = name; else s.SoundCountdownFile = name;
			});
			// The property is set only after the setting has been stored, so the label never shows
			// a file the store does not know.
			if (kind == ShutterKind) ShutterSoundFile = name; else CountdownSoundFile = name;
			SoundStatus = "Ton übernommen. Mit „Probehören“ kannst du ihn prüfen.";
		}
		catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
		{
			SoundStatus = ex.Message;
		}
	}

	[RelayCommand]
	private void ResetSound(string kind)
	{
		// Clearing the stored name brings back the built-in sound. Any kind other than ShutterKind
		// resets the countdown sound.
		_services.Settings.Update(s =>
		{
			if (kind == ShutterKind) s.SoundShutterFile = null; else s.SoundCountdownFile = null;
		});
		if (kind == ShutterKind) ShutterSoundFile = null; else CountdownSoundFile = null;
		SoundStatus = null;
	}

	/// <summary>
	/// The generated setters call these hooks after a value changes. Each one routes to the save
	/// method that owns that group of settings, and all three return early while _loaded is false.
	/// </summary>
	partial void OnAutoExposureFlashChanged(bool value) => SaveAutoExposure();
	partial void OnAutoExposureDuringEventChanged(bool value) => SaveAutoExposure();
	partial void OnPhotoBrightenChanged(bool value) => SaveAutoExposure();
	partial void OnSelectedIsoMinChanged(Choice<int>? value) => SaveAutoExposure();
	partial void OnSelectedIsoMaxChanged(Choice<int>? value) => SaveAutoExposure();
	partial void OnSelectedRotationChanged(Choice<int>? value) => Save();
	partial void OnShotPauseEnabledChanged(bool value) => Save();
	partial void OnShotPauseSecondsChanged(int value) => Save();
	partial void OnLiveLayoutOverlayChanged(bool value) => Save();
	partial void OnWhiteFlashChanged(bool value) => Save();
	partial void OnStopLiveViewBeforeCaptureChanged(bool value) => Save();
	partial void OnExposureControlChanged(bool value) => Save();
	partial void OnSelectedPhotoIsoChanged(Choice<string>? value) => Save();
	partial void OnSelectedPhotoShutterChanged(Choice<string>? value) => Save();
	partial void OnSelectedPhotoApertureChanged(Choice<string>? value) => Save();
	partial void OnSelectedLiveIsoChanged(Choice<string>? value) => Save();
	partial void OnSelectedLiveShutterChanged(Choice<string>? value) => Save();
	partial void OnSelectedPhotoCompensationChanged(Choice<string>? value) => Save();
	partial void OnSelectedCameraChanged(Choice<string>? value) => Save();
	partial void OnCountdownSecondsChanged(int value) => Save();
	partial void OnResultSecondsChanged(int value) => Save();
	partial void OnMirrorLiveViewChanged(bool value) => Save();
	/// <summary>
	/// The review and sound properties are saved separately from the camera settings, so they are
	/// not held back by an empty exposure selection.
	/// </summary>
	partial void OnShotReviewEnabledChanged(bool value) => SaveReviewAndSounds();
	partial void OnShotReviewSecondsChanged(int value) => SaveReviewAndSounds();
	partial void OnSelectedShotReviewRetakesChanged(Choice<int>? value) => SaveReviewAndSounds();
	partial void OnSoundsEnabledChanged(bool value) => SaveReviewAndSounds();
	partial void OnSoundVolumeChanged(double value) => SaveReviewAndSounds();
	partial void OnSoundDoneChanged(bool value) => SaveReviewAndSounds();

	/// <summary>Belichtungs-Auswahlen um „Wie an der Kamera" ergänzen und um Werte, die noch drinstehen, die Kamera aber nicht anbietet.</summary>
	internal static IReadOnlyList<Choice<string>> BuildExposureList(IEnumerable<string> labels, params string?[] keep)
	{
		// The labels are materialised once, because they are read both for the choices and for the
		// membership test below.
		List<string> values = labels.ToList();
		// The first entry always has a null value. This makes list[0] the fallback in ChoiceFor
		// and gives null settings a match.
		List<Choice<string>> list = [new(null, AsOnCamera)];
		list.AddRange(values.Select(v => new Choice<string>(v, v)));
		// Kept values that are null, already listed or repeated are skipped. For example, labels
		// "100" and "200" with kept values "400", null and "400" give the entries: the first
		// entry, 100, 200, and "400 (bietet die Kamera nicht an)".
		foreach (string extra in keep.Where(k => k != null && !values.Contains(k)).Distinct())
			list.Add(new Choice<string>(extra, extra + " (bietet die Kamera nicht an)"));
		return list;
	}

	/// <summary>
	/// Returns the entry with the same value, or the first entry. A null value matches the first
	/// entry directly, because its value is null.
	/// </summary>
	internal static Choice<string> ChoiceFor(IReadOnlyList<Choice<string>> list, string? value)
		=> list.FirstOrDefault(c => c.Value == value) ?? list[0];
}
