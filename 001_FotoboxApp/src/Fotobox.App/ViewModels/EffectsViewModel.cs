/*
 * Backs the settings page for green screen, photo filters and custom looks, the guests' filter
 * choice and sharpening. The constructor copies settings into observable properties before
 * `_loaded` is set, so the generated change handlers do nothing during construction. After that,
 * each change is written back through `Settings.Update`, and some changes re-render the camera
 * probe after a 150 ms debounce once `ProbeAsync` has captured a live frame. Background, filter
 * and look item lists are rebuilt from settings when `OnShown` finds they differ. Replaced items
 * are disposed. While a `GradingViewModel` is open it owns the page.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Media;
using Fotobox.App.Camera;
using SkiaSharp;

namespace Fotobox.App.ViewModels;

public partial class EffectsViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by every handler; each call loads or updates settings through it instead of caching a
    /// copy.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Set only as the constructor's last step; `Save`, `RenderProbe`, `OnGuestToggled` and
    /// `OnSelectedSharpeningChanged` ignore calls while it is false.
    /// </summary>
    private readonly bool _loaded;
    /// <summary>
    /// Debounces probe renders: `ScheduleProbe` restarts it on every change, so a slider drag
    /// yields one render 150 ms after the last move.
    /// </summary>
    private readonly DispatcherTimer _probeTimer;
    /// <summary>
    /// Token source of the probe that is currently running; `OnClosed` cancels it, and the
    /// `finally` block compares against it to see whether its probe is still the current one.
    /// </summary>
    private CancellationTokenSource? _probe;

    /// <summary>
    /// Side in pixels of the visible sharpening comparison; `Margin` is added on each side, so the
    /// crop actually drawn is 276 × 276 when the photo is large enough.
    /// </summary>
    public const int SharpenCropSide = 260;
    private const int Margin = 8;

    /// <summary>
    /// Accepts only `Foto_` plus date, time, an optional `_number` and `.jpg`, so files with
    /// anything else after the timestamp are never picked as the preview source.
    /// </summary>
    private static readonly Regex OriginalPhoto =
        new(@"^Foto_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(_\d+)?\.jpg$", RegexOptions.IgnoreCase);

    public EffectsViewModel(AppServices services)
    {
        _services = services;
        // Every property below is assigned while `_loaded` is still false, so none of these
        // assignments writes settings back or schedules a probe.
        var settings = services.Settings.Load();
        GreenScreenEnabled = settings.GreenScreenEnabled;
        // A stored colour that matches no entry, compared case-insensitively, falls back to the
        // first entry.
        SelectedKeyColor = KeyColors.FirstOrDefault(c => string.Equals(c.Value, settings.GreenScreenColor,
            StringComparison.OrdinalIgnoreCase)) ?? KeyColors[0];
        Tolerance = settings.GreenScreenTolerance;
        Softness = settings.GreenScreenSoftness;
        Spill = settings.GreenScreenSpill;
        FilterGuestChoice = settings.FilterGuestChoice;
        // Must exist before filter previews are requested, because every `FilterPreview` call
        // renders onto this bitmap.
        _sample = SampleImage();
        foreach (var (id, label) in services.Effects.Filters(settings))
            Filters.Add(NewFilterItem(id, label, settings));
        RefreshLastForGuests();
        // `Filters[0]` assumes the service returned at least one filter.
        SelectedFilter = Filters.FirstOrDefault(f => f.Id == EffectsService.ResolveFilter(settings, null)) ?? Filters[0];
        // The stored level is clamped into `Off..Strong` first, so an out-of-range value selects
        // the nearest end of the scale instead of nothing.
        SelectedSharpening = SharpeningChoices.FirstOrDefault(c => c.Value == Math.Clamp(settings.Sharpening, Sharpening.Off, Sharpening.Strong))
                             ?? SharpeningChoices[0];
        LoadLooks(settings);
        LoadBackgrounds(settings);
        _probeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The tick stops the timer first, so each restart produces exactly one render.
        _probeTimer.Tick += (_, _) =>
        {
            _probeTimer.Stop();
            RenderProbe();
        };
        _loaded = true;
    }

    /// <summary>
    /// `Value` is the colour string stored in `GreenScreenColor`; `Label` is what the list shows.
    /// </summary>
    public IReadOnlyList<Choice<string>> KeyColors { get; } =
    [
        new("#00B140", "Grün (Green Screen)"),
        new("#0047BB", "Blau (Blue Screen)")
    ];

    /// <summary>Die Hintergründe mit Vorschaubild und Freigabe für die Gäste.</summary>
    public ObservableCollection<BackgroundItem> Backgrounds { get; } = [];

    public ObservableCollection<FilterItem> Filters { get; } = [];

    /// <summary>Vom Gastgeber hochgeladene Looks und Grading-Looks.</summary>
    public ObservableCollection<CustomLookItem> CustomLooks { get; } = [];

    /// <summary>
    /// Not tracked automatically; `LoadLooks` raises the change after rebuilding `CustomLooks`.
    /// </summary>
    public bool HasCustomLooks => CustomLooks.Count > 0;

    public IReadOnlyList<SharpenOption> SharpeningChoices { get; } =
        Sharpening.Levels.Select(l => new SharpenOption(l.Value, l.Label)).ToList();

    #region Green Screen

    [ObservableProperty] public partial bool GreenScreenEnabled { get; set; }

    [ObservableProperty] public partial Choice<string> SelectedKeyColor { get; set; }

    /// <summary>
    /// `Tolerance`, `Softness` and `Spill` are doubles for the sliders, but are stored rounded to
    /// whole numbers by `Save`.
    /// </summary>
    [ObservableProperty] public partial double Tolerance { get; set; }

    [ObservableProperty] public partial double Softness { get; set; }

    [ObservableProperty] public partial double Spill { get; set; }

    /// <summary>
    /// Counts the items currently switched on; `OnBackgroundToggled` relies on it already
    /// reflecting the toggle being handled.
    /// </summary>
    public int EnabledBackgroundCount => Backgrounds.Count(b => b.Enabled);

    /// <summary>
    /// With exactly one background enabled there is nothing for guests to choose.
    /// </summary>
    public bool GuestsChooseBackground => EnabledBackgroundCount > 1;

    #endregion

    #region Filter

    /// <summary>
    /// Briefly set to null by `RebuildFilters` even though the type is non-nullable; `Save` and
    /// `SelectedFilterText` handle that null.
    /// </summary>
    [ObservableProperty] public partial FilterItem SelectedFilter { get; set; }

    [ObservableProperty] public partial bool FilterGuestChoice { get; set; }

    [ObservableProperty] public partial Avalonia.Media.Imaging.Bitmap? ProbeImage { get; set; }

    /// <summary>
    /// Drives `CanProbe`, so the probe command is disabled while a probe is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProbeCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial string? Message { get; set; }

    [ObservableProperty] public partial bool IsError { get; set; }

    #endregion

    /// <summary>
    /// Filter preview source, 240 pixels wide, built once in the constructor from the newest
    /// session photo or the placeholder.
    /// </summary>
    private readonly SKBitmap _sample;

    /// <summary>
    /// Returns early before construction has finished and while a selection is null (as during
    /// `RebuildFilters`).
    /// </summary>
    private void Save()
    {
        if (!_loaded || SelectedKeyColor is null || SelectedFilter is null) return;
        var current = _services.Settings.Load();
        // Compares rounded slider values with the stored integers, so movement within the same
        // whole number writes nothing. For example, 40.4 and 40.5 both round to 40, because
        // `Math.Round` rounds halves to even.
        if (current.GreenScreenEnabled == GreenScreenEnabled &&
            current.GreenScreenColor == SelectedKeyColor.Value &&
            current.GreenScreenTolerance == (int)Math.Round(Tolerance) &&
            current.GreenScreenSoftness == (int)Math.Round(Softness) &&
            current.GreenScreenSpill == (int)Math.Round(Spill) &&
            current.PhotoFilter == SelectedFilter.Id &&
            current.FilterGuestChoice == FilterGuestChoice)
            return;
        _services.Settings.Update(s =>
        {
            s.GreenScreenEnabled = GreenScreenEnabled;
            s.GreenScreenColor = SelectedKeyColor.Value;
            s.GreenScreenTolerance = (int)Math.Round(Tolerance);
            s.GreenScreenSoftness = (int)Math.Round(Softness);
            s.GreenScreenSpill = (int)Math.Round(Spill);
            s.PhotoFilter = SelectedFilter.Id;
            s.FilterGuestChoice = FilterGuestChoice;
        });
    }

    private void SaveAndRefreshProbe()
    {
        Save();
        ScheduleProbe();
    }

    /// <summary>
    /// Only saves, because the probe always renders with the green screen on, so this switch does
    /// not change the preview.
    /// </summary>
    partial void OnGreenScreenEnabledChanged(bool value) => Save();

    partial void OnSelectedKeyColorChanged(Choice<string> value) => SaveAndRefreshProbe();

    partial void OnToleranceChanged(double value) => SaveAndRefreshProbe();

    partial void OnSoftnessChanged(double value) => SaveAndRefreshProbe();

    partial void OnSpillChanged(double value) => SaveAndRefreshProbe();

    /// <summary>
    /// Also fires with null during `RebuildFilters`; in that case `Save` returns early, and the
    /// detail notifications still update the text and the customize button.
    /// </summary>
    partial void OnSelectedFilterChanged(FilterItem value)
    {
        SaveAndRefreshProbe();
        OnSelectedFilterDetailsChanged();
    }

    /// <summary>
    /// The guests' choice does not affect the probe image, so no re-render is scheduled.
    /// </summary>
    partial void OnFilterGuestChoiceChanged(bool value) => Save();

    // ------------------------------------------------------------------
    // Hintergrundbilder
    // ------------------------------------------------------------------

    private void ScheduleProbe()
    {
        // Without a captured frame there is nothing to re-render. Stop followed by Start restarts
        // the full 150 ms interval.
        if (_probeFrame is null) return;
        _probeTimer.Stop();
        _probeTimer.Start();
    }

    private void LoadBackgrounds(AppSettings settings)
    {
        // While this flag is set, `OnBackgroundToggled` ignores the `Enabled` values assigned
        // below as each item is built.
        _updatingBackgrounds = true;
        var old = Backgrounds.ToList();
        Backgrounds.Clear();
        // Old items leave the collection before they are disposed, so the view no longer shows
        // them.
        foreach (var item in old) item.Dispose();
        var builtIn = _services.Effects.Backgrounds(settings).Select(b => b.Id).ToHashSet();
        // Own images are de-duplicated by name, and `OfType` drops every entry that `Describe` did
        // not resolve to a `BackgroundChoice`, nulls included.
        var own = settings.GreenScreenImages.Distinct()
            .Select(_services.Effects.Describe)
            .OfType<BackgroundChoice>();
        foreach (var meta in BuiltInBackgrounds.All.Concat(own))
        {
            // Copied into a local so each thumbnail delegate keeps its own id.
            var id = meta.Id;
            Backgrounds.Add(new BackgroundItem(this, id, meta.Name,
                () => _services.Effects.Thumbnail(id, 240, 160)) { Enabled = builtIn.Contains(id) });
        }
        _updatingBackgrounds = false;
        // Items were built while the flag was set, so their toggle state is refreshed once at the
        // end.
        RefreshCanToggle();
    }

    private void RefreshCanToggle()
    {
        foreach (var b in Backgrounds) b.RefreshCanToggle();
        OnPropertyChanged(nameof(GuestsChooseBackground));
    }

    public void OnBackgroundToggled(BackgroundItem item, bool enabled)
    {
        if (_updatingBackgrounds) return;
        // The count already excludes this item. If it was the last enabled background, the count
        // is 0 and the toggle is reverted under the flag, so the revert does not re-enter this
        // method.
        if (!enabled && EnabledBackgroundCount == 0)
        {
            // Es muss immer mindestens ein Hintergrund wählbar bleiben.
            _updatingBackgrounds = true;
            item.Enabled = true;
            _updatingBackgrounds = false;
            Show("Mindestens ein Hintergrund muss freigegeben sein.", isError: true);
            return;
        }
        Message = null;
        // Stored in list order; `OnShown` compares against this order to decide whether to
        // rebuild.
        var enabledIds = Backgrounds.Where(b => b.Enabled).Select(b => b.Id).ToList();
        _services.Settings.Update(s => s.GreenScreenBackgrounds = enabledIds);
        RefreshCanToggle();
        ScheduleProbe();
    }

    public void ImportBackground(string path)
    {
        try
        {
            // Copies the file into the "greenscreen" store and returns the stored name, which
            // becomes the background's id.
            var name = _services.Layouts.Import(path, "greenscreen");
            var settings = _services.Settings.Update(s =>
            {
                s.GreenScreenImages.Add(name);
                s.GreenScreenBackgrounds.Add(name);
            });
            // Rebuilds from the settings returned by `Update`, so the new item appears already
            // enabled.
            LoadBackgrounds(settings);
            Show("Hintergrund hinzugefügt und freigegeben. Am besten im Querformat und mindestens " +
                 "1800 × 1200 Pixel.");
            ScheduleProbe();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Show(ex.Message, isError: true);
        }
    }

    public void RemoveBackground(BackgroundItem item)
    {
        // Built-in backgrounds cannot be removed.
        if (!item.IsOwn) return;
        var settings = _services.Settings.Update(s =>
        {
            s.GreenScreenImages.Remove(item.Id);
            s.GreenScreenBackgrounds.Remove(item.Id);
            // Keeps the at-least-one rule: if the removed image was the only enabled background,
            // the first built-in background is enabled again.
            if (s.GreenScreenBackgrounds.Count == 0)
                s.GreenScreenBackgrounds.Add(BuiltInBackgrounds.All[0].Id);
        });
        LoadBackgrounds(settings);
        Message = null;
        ScheduleProbe();
    }

    private bool CanProbe() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanProbe))]
    private async Task ProbeAsync()
    {
        // A fresh token source is stored in `_probe` before any await, so cleanup can tell whether
        // this probe is still the current one.
        IsBusy = true;
        Show("Kamera wird verbunden …");
        var probe = new CancellationTokenSource();
        _probe = probe;
        var token = probe.Token;
        var settings = _services.Settings.Load();
        var camera = _services.Camera.Get(settings);
        var exposure = settings.ExposureControl;
        try
        {
            // Connects only when needed, and sets live-view exposure only when exposure control is
            // on; `finally` restores exposure under the same condition.
            if (!camera.IsConnected) await camera.ConnectAsync(token);
            if (exposure)
                _services.Camera.ReportExposure(await camera.SetExposureAsync(
                    CameraExposure.ForLiveView(settings), token));
            await camera.StartLiveViewAsync(token);
            byte[]? frame = null;
            // Polls at most 20 times with 100 ms pauses, about two seconds plus fetch time, before
            // giving up on the live image.
            for (var i = 0; i < 20 && frame is null; i++)
            {
                frame = await camera.GetLiveViewFrameAsync(token);
                if (frame is null) await Task.Delay(100, token);
            }
            // A missing frame becomes a `CameraException`, which the catch below shows as a plain
            // message.
            _probeFrame = frame ?? throw new CameraException("Die Kamera liefert kein Live-Bild.");
            // Die Probe zeigt den Green Screen immer; ist er für die Gäste aus, sagt das der Hinweis.
            Message = GreenScreenEnabled
                ? null
                : "Die Probe zeigt den Green Screen schon jetzt. Für die Gäste ist er erst an, wenn oben " +
                  "„Green Screen benutzen“ eingeschaltet ist.";
            IsError = false;
            // Renders immediately rather than through the debounce timer, so the first image
            // appears without delay.
            RenderProbe();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Abgebrochen: kein Fehlertext.
        }
        catch (CameraException ex)
        {
            Show(ex.Message, isError: true);
        }
        catch (Exception ex)
        {
            // Only unexpected exceptions are logged. A cancellation that did not come from this
            // probe's token also ends up here.
            App.LogError(ex);
            Show($"Unerwarteter Fehler: {ex.Message}", isError: true);
        }
        finally
        {
            // Bei einer abgelösten Probe läuft Live-View schon für die neue weiter — nicht abstellen.
            if (ReferenceEquals(_probe, probe))
            {
                try
                {
                    // Cleanup is limited to 3 and 10 seconds, and its camera or timeout errors are
                    // ignored so that cleanup never replaces the message already shown.
                    await camera.StopLiveViewAsync().WaitAsync(TimeSpan.FromSeconds(3));
                    if (exposure) await camera.RestoreExposureAsync().WaitAsync(TimeSpan.FromSeconds(10));
                }
                catch (Exception ex) when (ex is CameraException or TimeoutException)
                {
                }
            }
            if (ReferenceEquals(_probe, probe)) _probe = null;
            probe.Dispose();
            // Always re-enables the command, whatever path the probe took.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Last live frame, kept so that later setting changes can re-render the probe without touching
    /// the camera.
    /// </summary>
    private byte[]? _probeFrame;
    /// <summary>
    /// Incremented by each render and by `OnClosed`, so only the newest render may publish its
    /// result.
    /// </summary>
    private int _probeGeneration;
    private bool _updatingBackgrounds;

    private async void RenderProbe()
    {
        var frame = _probeFrame;
        if (frame is null || !_loaded) return;
        // For example, render 3 starts and then render 4 starts; if render 3 finishes later, 3 ≠ 4
        // and its image is dropped.
        var generation = ++_probeGeneration;
        // Die Probe zeigt den Green Screen immer, vor dem ersten freigegebenen Hintergrund.
        var settings = _services.Settings.Load();
        // Changes only the loaded settings object for this render; `Update` is not called, so the
        // host's switch is not written.
        settings.GreenScreenEnabled = true;
        var first = Backgrounds.FirstOrDefault(b => b.Enabled)?.Id;
        try
        {
            // The heavy processing runs on the thread pool. Because this method is async void,
            // every exception is caught below so none escapes.
            var png = await Task.Run(() => _services.Effects.ProcessLiveFrame(frame, settings, first, null));
            // Eine neuere Probe hat die Vorschau inzwischen ersetzt — die Fassung hier ist veraltet.
            if (generation != _probeGeneration) return;
            var previous = ProbeImage;
            ProbeImage = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png));
            // The previous bitmap is disposed only after the property points to the new one, so
            // the view is never bound to a disposed image.
            previous?.Dispose();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    public override void OnShown()
    {
        var settings = _services.Settings.Load();
        // Rebuilds backgrounds only when the enabled ids differ from settings in content or order.
        if (!settings.GreenScreenBackgrounds.SequenceEqual(
                Backgrounds.Where(b => b.Enabled).Select(b => b.Id)))
            LoadBackgrounds(settings);
        // Looks are compared with their names trimmed and their strengths rounded, the same
        // normalisation `OnLookEdited` applies before storing them.
        if (!_services.Effects.Filters(settings).Select(f => f.Id).ToList()
                .SequenceEqual(Filters.Select(f => f.Id)) ||
            !settings.CustomLooks.Select(l => (l.File, l.Name, l.Strength)).SequenceEqual(
                CustomLooks.Select(l => (l.File, Name: l.Name.Trim(), Strength: (int)Math.Round(l.Strength)))))
            RebuildFilters(settings);
        else
        {
            var hiddenFromList = settings.GuestHiddenFilters.ToHashSet();
            // Only guest visibility has changed; the flag stops `OnGuestToggled` from writing
            // these values back.
            _updatingGuests = true;
            foreach (var filter in Filters) filter.ForGuests = !hiddenFromList.Contains(filter.Id);
            _updatingGuests = false;
            RefreshLastForGuests();
        }
        var level = Math.Clamp(settings.Sharpening, Sharpening.Off, Sharpening.Strong);
        // Assigns only on a real difference, so opening the page does not discard the cached
        // "after" preview.
        if (SelectedSharpening is null || SelectedSharpening.Value != level)
            SelectedSharpening = SharpeningChoices.First(c => c.Value == level);
    }

    private void RebuildFilters(AppSettings settings)
    {
        // Resolved from settings before the list is cleared, so the host's stored choice is
        // restored afterwards.
        var selected = EffectsService.ResolveFilter(settings, null);
        var old = Filters.ToList();
        // Erst die Auswahl lösen: Wird ein Filter entfernt, der gerade gewählt ist, würde die Liste ihn von selbst
        // ersetzen — und dann stünde hier die falsche Beschriftung. So gilt immer das, was der Gastgeber sieht.
        SelectedFilter = null!;
        Filters.Clear();
        foreach (var (id, label) in _services.Effects.Filters(settings))
            Filters.Add(NewFilterItem(id, label, settings));
        // Old items are disposed only after the new list is in place.
        foreach (var item in old) item.Dispose();
        RefreshLastForGuests();
        // `Filters[0]` is the fallback when the stored filter no longer exists.
        SelectedFilter = Filters.FirstOrDefault(f => f.Id == selected) ?? Filters[0];
        LoadLooks(settings);
    }

    public override void OnClosed()
    {
        // Cancels the probe, stops the timer and bumps the generation so an in-flight render
        // discards its result. Clearing the frame turns later schedule and render calls into
        // no-ops.
        _probe?.Cancel();
        _probeTimer.Stop();
        _probeGeneration++;
        _probeFrame = null;
        var image = ProbeImage;
        ProbeImage = null;
        image?.Dispose();
        foreach (var item in Backgrounds)
            item.Dispose();
        foreach (var item in Filters)
            item.Dispose();
        foreach (var item in CustomLooks)
            item.Dispose();
        // Also closes an open grading editor and releases the cached sharpening bitmaps.
        CloseGrading();
        DisposeSharpenPreview();
    }

    private void Show(string message, bool isError = false)
    {
        Message = message;
        IsError = isError;
    }

    #region Filter-Vorschaubilder

    /// <summary>
    /// 240 pixels wide for the filter tiles; the `RealPhoto` flag is not needed here.
    /// </summary>
    private SKBitmap SampleImage() => PreviewSource(_services, 240).Image;

    /// <summary>Das jüngste Originalfoto der Session, oder null.</summary>
    internal static string? LatestPhoto(AppServices services)
    {
        try
        {
            // Any IO or access error while listing the folder yields null, the same result as an
            // empty folder. `MaxBy` returns null when no file matches.
            var folder = services.SessionFolder.Path;
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).GetFiles("Foto_*.jpg").Where(f => OriginalPhoto.IsMatch(f.Name))
                    .MaxBy(f => f.LastWriteTimeUtc)?.FullName
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Das Bild für die Effekt-Vorschaubilder: das jüngste Foto der Session, sonst ein Platzhalter.
    /// </summary>
    internal static (SKBitmap Image, bool RealPhoto) PreviewSource(AppServices services, int width)
    {
        try
        {
            var latest = LatestPhoto(services);
            if (latest is not null)
            {
                var original = ImageTools.LoadUpright(latest, width);
                try
                {
                    // A landscape photo is scaled to the given width. A portrait photo is scaled
                    // so its height equals that width: for a 3000 × 4000 photo at width 240, the
                    // result is 240 × 3000 / 4000 = 180 wide and 240 high.
                    return (original.Width >= original.Height
                    ? Scaled(original, width)
                    : Scaled(original, Math.Max(1, width * original.Width / original.Height)), true);
                }
                finally { original?.Dispose(); }
            }
        }
        // Kein Foto lesbar: dann eben der Platzhalter.
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { }
        // Placeholder is a 3:2 landscape, for example 240 × 160. Its shapes are laid out in
        // 240-wide units and multiplied by `s` to fit any width.
        var height = width * 2 / 3;
        var image = BuiltInBackgrounds.Render("eingebaut:sonnenuntergang", width, height);
        var s = width / 240f;
        using var canvas = new SKCanvas(image);
        using var sun = new SKPaint { Color = new SKColor(216, 156, 124), IsAntialias = true };
        using var figure = new SKPaint { Color = new SKColor(47, 110, 181), IsAntialias = true };
        canvas.DrawCircle(120 * s, 70 * s, 28 * s, sun);
        canvas.DrawRoundRect(78 * s, 104 * s, 84 * s, 70 * s, 30 * s, 30 * s, figure);
        return (image, false);
    }

    private static SKBitmap Scaled(SKBitmap source, int width)
    {
        // Keeps the aspect ratio with integer arithmetic: 1800 × 1200 scaled to width 240 gives
        // height 160. The result is never below 1.
        var height = Math.Max(1, source.Height * width / source.Width);
        return source.Resize(new SKImageInfo(width, height), ImageTools.Sampling(source.Width, width));
    }

    /// <summary>
    /// The preview is passed as a delegate, so a tile renders only when it is requested. A filter
    /// starts visible to guests unless its id is in `GuestHiddenFilters`.
    /// </summary>
    private FilterItem NewFilterItem(string id, string label, AppSettings settings) =>
        new(id, label, () => FilterPreview(id), Describe(id, settings),
            !settings.GuestHiddenFilters.Contains(id),
            OnGuestToggled);

    private byte[] FilterPreview(string filter)
    {
        // Renders with the current settings, so a changed look strength appears once the tile
        // fetches its preview again.
        using var image = _services.Effects.ApplyFilter(_sample, _services.Settings.Load(), filter);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
        return data.ToArray();
    }

    #endregion

    #region Eigene Looks

    private void LoadLooks(AppSettings settings)
    {
        // Disposes the old items before clearing; `DistinctBy` keeps only the first stored entry
        // for each file.
        foreach (var item in CustomLooks) item.Dispose();
        CustomLooks.Clear();
        foreach (var look in settings.CustomLooks.DistinctBy(l => l.File))
        {
            var file = look.File;
            CustomLooks.Add(new CustomLookItem(this, look, _services.Effects.LookAvailable(file),
                () => FilterPreview(file)) { IsGrading = look.IsGrading });
        }
        OnPropertyChanged(nameof(HasCustomLooks));
    }

    public void ImportLook(string path)
    {
        try
        {
            // The service validates and stores the file. Rejected content arrives as
            // `InvalidDataException` and is shown with its own wording.
            var look = _services.Effects.ImportLook(path, _services.Settings.Load());
            var settings = _services.Settings.Update(s => s.CustomLooks.Add(look));
            LoadLooks(settings);
            // Appends a single filter item instead of calling `RebuildFilters`, so the current
            // selection and the other tiles stay as they are.
            Filters.Add(NewFilterItem(look.File, look.Label, settings));
            RefreshLastForGuests();
            Show($"Look „{look.Label}“ hinzugefügt. Wähle ihn unter „Filter“ für alle Fotos, " +
                 "oder lass die Gäste wählen.");
        }
        catch (InvalidDataException ex)
        {
            Show("Dieser Look lässt sich nicht verwenden. " + ex.Message, isError: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Show("Die Datei lässt sich nicht lesen: " + ex.Message, isError: true);
        }
    }

    /// <summary>Der Gastgeber hat den Namen oder die Stärke geändert; beides wirkt sofort.</summary>
    public void OnLookEdited(CustomLookItem item, bool strengthChanged)
    {
        // Normalises before comparing: the name is trimmed and cut to 40 characters, and the
        // strength is clamped to 0..100 and rounded, so 73.6 is stored as 74.
        var name = (item.Name ?? "").Trim();
        if (name.Length > 40) name = name[..40];
        var strength = (int)Math.Round(Math.Clamp(item.Strength, 0, 100));
        var current = _services.Settings.Load().CustomLooks.FirstOrDefault(l => l.File == item.File);
        // Nothing is written if the look is gone from settings or if the normalised values match
        // what is stored.
        if (current is null || current.Name == name && current.Strength == strength) return;
        _services.Settings.Update(s =>
        {
            // Updates every stored entry for this file, including duplicates that `LoadLooks`
            // hides.
            foreach (var stored in s.CustomLooks.Where(l => l.File == item.File))
            {
                stored.Name = name;
                stored.Strength = strength;
            }
        });
        var filter = Filters.FirstOrDefault(f => f.Id == item.File);
        // Die Vorschau lädt lazy und wird nur einmal geholt: Nach einer Änderung muss die neue Stärke neu her,
        // sonst zeigt die Kachel den alten.
        if (strengthChanged && item.Available)
        {
            item.RefreshPreview();
            filter?.RefreshPreview();
            // The probe is re-rendered only when the edited look is the selected filter.
            if (SelectedFilter?.Id == item.File) ScheduleProbe();
        }
        // Der Anzeigename ändert sich mit.
        if (filter is not null)
            filter.Label = new CustomLook { Name = name }.Label;
    }

    public void RemoveLook(CustomLookItem item)
    {
        var filter = Filters.FirstOrDefault(f => f.Id == item.File);
        // Moves the selection to the first filter before this filter's item is removed from the
        // list.
        if (filter is not null && ReferenceEquals(SelectedFilter, filter)) SelectedFilter = Filters[0];
        var settings = _services.Settings.Update(s =>
        {
            s.CustomLooks.RemoveAll(l => l.File == item.File);
            s.GuestHiddenFilters.Remove(item.File);
            // If the photo filter was this look, it falls back to no filter in the same update.
            if (s.PhotoFilter == item.File) s.PhotoFilter = PhotoFilters.None;
        });
        if (filter is not null)
        {
            Filters.Remove(filter);
            filter.Dispose();
        }
        RefreshLastForGuests();
        LoadLooks(settings);
        Message = null;
    }

    #endregion

    #region Mehr als acht Filter: Auswahl für die Gäste

    /// <summary>
    /// Set while code assigns `ForGuests`, so `OnGuestToggled` does not treat those assignments as
    /// user toggles.
    /// </summary>
    private bool _updatingGuests;

    private void OnGuestToggled(FilterItem item)
    {
        if (_updatingGuests || !_loaded) return;
        // The toggle has already taken effect. If no filter is left visible, it is reverted under
        // the flag, and an error message is shown.
        if (!item.ForGuests && Filters.All(f => !f.ForGuests))
        {
            // Ohne eine einzige Wahl gäbe die Kamera keinen Filter mehr zur Auswahl.
            _updatingGuests = true;
            item.ForGuests = true;
            _updatingGuests = false;
            Show("Mindestens ein Filter muss für die Gäste sichtbar bleiben.", isError: true);
            return;
        }
        // Gemerkt wird nur, was ausgeblendet ist: Filter aus einer Verbindung, die gerade nicht offen ist,
        // dürfen nicht verloren gehen.
        var shown = Filters.Select(f => f.Id).ToHashSet();
        var hidden = Filters.Where(f => !f.ForGuests).Select(f => f.Id).ToList();
        _services.Settings.Update(s =>
        {
            // Example: stored hidden ids are [a, x], the current list holds a and b, and b is now
            // hidden. Then x is kept because it is not in the list, and the result is [x, b].
            var keep = s.GuestHiddenFilters.Where(id => !shown.Contains(id));
            s.GuestHiddenFilters = keep.Concat(hidden).Distinct().ToList();
        });
        RefreshLastForGuests();
        OnPropertyChanged(nameof(GuestFilterCount));
    }

    private void RefreshLastForGuests()
    {
        var visible = Filters.Count(f => f.ForGuests);
        // Every item is marked once at most one filter is visible, so the view can lock the last
        // visible switch.
        foreach (var filter in Filters) filter.IsLastForGuests = visible <= 1;
        OnPropertyChanged(nameof(GuestFilterCount));
    }

    /// <summary>„3 Filter in der Filterwahl“ / „1 Filter in der Filterwahl“.</summary>
    public string GuestFilterCount
    {
        get
        {
            // For example, 9 visible filters produce the count text with the extra note about
            // smaller swipe tiles; 8 or fewer produce the count text alone.
            var visible = Filters.Count(f => f.ForGuests);
            return (visible == 1 ? "1 Filter in der Filterwahl der Gäste" : $"{visible} Filter in der Filterwahl der Gäste") + (visible > 8 ? " (mehr als 8: kleinere Kacheln zum Wischen)" : "");
        }
    }

    #endregion

    private static string Describe(string id, AppSettings settings)
    {
        // A preset's description wins. Otherwise a stored custom look is described by its kind,
        // and an unknown id gets an empty string.
        if (Fotobox.Core.Media.GradingPresets.Find(id)?.Description is { } description) return description;
        if (settings.CustomLooks.FirstOrDefault(l => l.File == id) is not { } custom) return "";
        if (!custom.IsGrading) return "Eigener Look (.cube-Datei)";
        return "Eigener Look (Grading)";
    }

    /// <summary>
    /// Shows the label alone when there is no description, and an empty string while no filter is
    /// selected.
    /// </summary>
    public string SelectedFilterText =>
        SelectedFilter is not { } filter ? ""
        : string.IsNullOrEmpty(filter.Description) ? filter.Label
        : filter.Label + " – " + filter.Description;

    /// <summary>
    /// Loads settings on every read, which is why `OnSelectedFilterDetailsChanged` must raise it
    /// explicitly.
    /// </summary>
    public bool CanCustomize =>
        SelectedFilter is { } filter && EffectsService.GradingOf(_services.Settings.Load(), filter.Id) is not null;

    private void OnSelectedFilterDetailsChanged()
    {
        OnPropertyChanged(nameof(SelectedFilterText));
        OnPropertyChanged(nameof(CanCustomize));
        // The command's can-execute state is separate from the property, so it has to be notified
        // as well.
        CustomizeCommand.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------------
    // Grading-Editor
    // ------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGradingOpen))]
    [NotifyPropertyChangedFor(nameof(IsPageVisible))]
    public partial GradingViewModel? GradingEditor { get; private set; }

    public bool IsGradingOpen => GradingEditor is not null;

    /// <summary>
    /// Solange der Editor offen ist, gehört ihm die Seite; der Rest bleibt ausgeblendet.
    /// </summary>
    public bool IsPageVisible => GradingEditor is null;

    [RelayCommand]
    private void OpenGrading()
    {
        // Starts from a default grading, with no preset label and no existing look to overwrite.
        ShowGrading(new Grading(), "Eigenes Grading", null, null);
    }

    [RelayCommand(CanExecute = nameof(CanCustomize))]
    private void Customize()
    {
        // Stops when the filter has no grading that can be edited.
        if (SelectedFilter is not { } filter ||
            EffectsService.GradingOf(_services.Settings.Load(), filter.Id) is not { } grading) return;
        var preset = GradingPresets.Find(filter.Id);
        // A non-preset grading keeps its label; the "none" preset becomes "Eigenes Grading"; any
        // other preset gets " (angepasst)" added. Only a real preset produces the "Ausgangspunkt"
        // line.
        var name = preset is null ? filter.Label
            : preset.Id == GradingPresets.None ? "Eigenes Grading"
            : filter.Label + " (angepasst)";
        ShowGrading(grading, name, preset is null || preset.Id == GradingPresets.None
            ? null : $"Ausgangspunkt: Vorlage „{filter.Label}“", null);
    }

    /// <summary>Bearbeitet einen schon gespeicherten Grading-Look; das Ergebnis geht als Kopie wieder rein.</summary>
    public void EditLook(CustomLookItem item)
    {
        var look = _services.Settings.Load().CustomLooks.FirstOrDefault(l => l.File == item.File);
        if (look?.Grading is not { } grading) return;
        // The editor receives a copy, so edits do not change the loaded look. The file name is
        // passed so that saving writes to the existing look.
        ShowGrading(grading.Copy(), look.Label, $"Bearbeitet: eigener Look „{look.Label}“", look.File);
    }

    private void ShowGrading(Grading start, string name, string? label, string? editing)
    {
        // Closes any open editor first, so at most one editor exists at a time.
        CloseGrading();
        Message = null;
        // Two callbacks connect the editor to this page: `OnGradingSaved` runs after a save, and
        // `CloseGrading` closes the editor.
        GradingEditor = new GradingViewModel(_services, start, name, label, editing, source: null,
            OnGradingSaved, CloseGrading);
    }

    public void CloseGrading()
    {
        if (GradingEditor is not { } editor) return;
        // The property is cleared before the editor's own close runs, so the page becomes visible
        // again first.
        GradingEditor = null;
        editor.OnClosed();
    }

    /// <summary>Neu angelegt: den Look in die Filter-Auswahl, weg vom Editor. Vorhandener: neue Kopie der Datei.</summary>
    private void OnGradingSaved(CustomLook look, bool isNew)
    {
        // Rebuilds from settings, so a new or changed look shows up as a filter with a fresh
        // preview.
        RebuildFilters(_services.Settings.Load());
        if (isNew)
        {
            CloseGrading();
            Show($"„{look.Label}“ steht jetzt bei den Filtern: fest für alle Fotos oder zur Wahl für die Gäste. " +
                 "Unten bei den eigenen Looks lässt er sich weiter bearbeiten.");
        }
        else if (SelectedFilter?.Id == look.File)
            ScheduleProbe();
    }

    public override void OnEscape()
    {
        // Escape matters only while the grading editor is open; otherwise nothing happens.
        GradingEditor?.OnEscape();
    }

    #region Schärfe

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SharpeningHint), nameof(IsSharpeningOn))]
    public partial SharpenOption? SelectedSharpening { get; set; }

    /// <summary>
    /// A null selection compares as false.
    /// </summary>
    public bool IsSharpeningOn => SelectedSharpening?.Value > 0;

    /// <summary>
    /// Uses the level value as an index into `Levels`.
    /// </summary>
    public string SharpeningHint => SelectedSharpening is null
        ? ""
        : Sharpening.Levels[SelectedSharpening.Value].Description;

    /// <summary>Der Ausschnitt vorher.</summary>
    public Avalonia.Media.Imaging.Bitmap SharpenBefore => _sharpenBefore ??= ToBitmap(SharpenCrop());

    /// <summary>Der Ausschnitt nachher, mit der eingestellten Schärfe.</summary>
    public Avalonia.Media.Imaging.Bitmap SharpenAfter =>
        _sharpenAfter ??= ToBitmap(SharpenCrop(), SelectedSharpening?.Value ?? 0);

    /// <summary>
    /// Unsharpened crop shared by both previews; `_sharpenBefore` is built once, and
    /// `_sharpenAfter` is rebuilt for each level.
    /// </summary>
    private SKBitmap? _sharpenCrop;
    private Avalonia.Media.Imaging.Bitmap? _sharpenBefore;
    private Avalonia.Media.Imaging.Bitmap? _sharpenAfter;

    private static Avalonia.Media.Imaging.Bitmap ToBitmap(SKBitmap crop, int? level = null)
    {
        // Sharpens a copy, so the cached crop stays unsharpened for the next level.
        using var bitmap = crop.Copy();
        if (level is { } l) Sharpener.Apply(bitmap, l);
        // Den mitgeschärften Rand wieder abschneiden.
        using var cropped = new SKBitmap(bitmap.Width - Margin * 2, bitmap.Height - Margin * 2, false);
        // Removes the `Margin` border on each side, so a 276-pixel crop becomes 260 pixels wide.
        bitmap.ExtractSubset(cropped, new SKRectI(Margin, Margin, bitmap.Width - Margin, bitmap.Height - Margin));
        using var image = SKImage.FromBitmap(cropped);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return new Avalonia.Media.Imaging.Bitmap(new MemoryStream(data.ToArray()));
    }

    private SKBitmap SharpenCrop()
    {
        if (_sharpenCrop is not null) return _sharpenCrop;
        var format = PrintFormats.ById(_services.Settings.Load().PrintFormat);
        // Loads the photo at the print format's long side, so the crop shows detail at roughly
        // print scale.
        using var photo = PreviewSource(_services, format.LongPixels).Image;
        // Ein Rand rund um den Ausschnitt wird mitgeschärft und für die Vorschau wieder abgeschnitten,
        // damit die Kante des Ausschnitts den Vergleich nicht verfälscht.
        var side = Math.Min(SharpenCropSide + Margin * 2, Math.Min(photo.Width, photo.Height));
        // Waagerecht mittig, senkrecht etwas über der Mitte; geklemmt, damit der Ausschnitt im Bild bleibt.
        var left = Math.Clamp(photo.Width / 2 - side / 2, 0, photo.Width - side);
        // Example: a 1800 × 1200 photo gives side 276, left = 900 − 138 = 762, top = 504 − 138 =
        // 366. The clamps keep the square inside the image.
        var top = Math.Clamp((int)(photo.Height * 0.42) - side / 2, 0, photo.Height - side);
        var result = new SKBitmap(new SKImageInfo(side, side, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(result))
            canvas.DrawBitmap(photo, new SKRect(left, top, left + side, top + side),
                              new SKRect(0, 0, side, side));
        return _sharpenCrop = result;
    }

    private void DisposeSharpenPreview()
    {
        // Disposes all three bitmaps and clears them, so the next read rebuilds the previews from
        // a fresh photo.
        _sharpenBefore?.Dispose();
        _sharpenAfter?.Dispose();
        _sharpenCrop?.Dispose();
        _sharpenBefore = _sharpenAfter = null;
        _sharpenCrop = null;
    }

    partial void OnSelectedSharpeningChanged(SharpenOption? value)
    {
        // Ignored during construction and when the selection is cleared.
        if (!_loaded || value is null) return;
        // Sobald der Gastgeber einmal einen Wert wählt, gilt er für alle Fotos.
        if (_services.Settings.Load().Sharpening != value.Value)
            _services.Settings.Update(s => s.Sharpening = value.Value);
        // „Nachher“ muss die neue Stärke zeigen; die Vorher-Vorschau bleibt.
        var old = _sharpenAfter;
        // Only the "after" image is invalidated. The property is raised before the old bitmap is
        // disposed, so the view moves to the new image first.
        _sharpenAfter = null;
        OnPropertyChanged(nameof(SharpenAfter));
        old?.Dispose();
    }

    #endregion
}
