/*
 * Backs the grading panel. Each slider item wraps a core slider definition and reports every value
 * change to its owner, which rebuilds a `Grading` from all sliders and renders a preview off the
 * UI thread. Render requests are coalesced: while a render runs, further requests only set a
 * pending flag, and the loop then renders once more with the latest values. Each finished result
 * is combined with the untouched source into a before/after JPEG split at `Split`. The current
 * grading can be saved as a new look, written into the look being edited, or exported as a .cube
 * file, and closing releases the bitmaps.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.ViewModels;

/// <summary>Ein Schieberegler auf dem Fenster, dünn über der Definition in der Kern-Bibliothek.</summary>
public sealed partial class GradingSliderItem : ObservableObject
{
    private readonly GradingViewModel _owner;

    public GradingSliderItem(GradingViewModel owner, GradingSlider definition, double value)
    {
        _owner = owner;
        Definition = definition;
        // Setting `Value` here already calls back into the owner, but the owner ignores it until
        // its own `_loaded` flag is set.
        Value = definition.Clean(value);
    }

    public GradingSlider Definition { get; }
    public string Label => Definition.Label;
    public string Hint => Definition.Hint;

    public double Minimum => Definition.Min;
    public double Maximum => Definition.Max;
    public double SmallChange => Definition.Step;
    /// <summary>
    /// Ten steps per large change, so a step of 0.5 gives 5.
    /// </summary>
    public double LargeChange => Definition.Step * 10;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValueText), nameof(IsChanged))]
    private double value;

    public string ValueText => Definition.Format(Definition.Clean(Value));
    /// <summary>
    /// Compares the cleaned value, so a raw value that `Clean` maps to 0 counts as unchanged.
    /// </summary>
    public bool IsChanged => Definition.Clean(Value) != 0;

    [RelayCommand]
    private void Reset() => Value = 0;

    /// <summary>
    /// Every change, including `Reset` and the owner's `ResetAll`, goes to the owner and can start
    /// a render.
    /// </summary>
    partial void OnValueChanged(double value) => _owner.OnSliderChanged();
}

/// <summary>
/// Das Grading-Panel: Schieberegler, Vorher/Nachher und alles, was man mit dem fertigen
/// Ergebnis tun will.
/// </summary>
public partial class GradingViewModel : ViewModelBase
{
    /// <summary>
    /// Only used as the size requested from `PreviewSource` when no source bitmap is passed in.
    /// </summary>
    public const int PreviewSide = 960;

    private readonly AppServices _services;

    /// <summary>Wird nach jedem Speichern als Look gerufen; bool ist true, wenn es ein neuer Look ist.</summary>
    private readonly System.Action<CustomLook, bool> _saved;
    private readonly System.Action _close;

    /// <summary>Die Ausgangsvorschau; <see cref="OnClosed"/> gibt sie wieder frei.</summary>
    private readonly SKBitmap _source;

    private readonly bool _loaded;

    /// <summary>Die zuletzt fertig gerechnete Vorschau.</summary>
    private SKBitmap? _after;
    /// <summary>
    /// True from the start of `RenderLoopAsync` until its `finally` block runs.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Set when a render is requested while one is running; the running loop then makes another
    /// pass.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set once by `OnClosed`; after that no render starts, and a running one discards its result.
    /// </summary>
    private bool _closed;

    public GradingViewModel(AppServices services, Grading start, string startName, string startLabel,
                            string? editingLook, SKBitmap? source, System.Action<CustomLook, bool> saved,
                            System.Action close)
    {
        _services = services;
        _saved = saved;
        _close = close;
        EditingLook = editingLook;
        StartLabel = startLabel;
        // Keeps at most 40 characters and trims trailing spaces, so a 45-character name keeps its
        // first 40.
        LookName = startName.Length > 40 ? startName[..40].TrimEnd() : startName;

        (_source, bool real) = source != null ? (source, true) : EffectsViewModel.PreviewSource(services, PreviewSide);
        SourceLabel = real ? "Vorschau am letzten Foto von heute" : "Vorschau am Beispielbild (noch kein Foto von heute)";

        foreach (GradingSlider definition in Grading.Sliders)
        {
            var item = new GradingSliderItem(this, definition, definition.Get(start));
            switch (definition.Group)
            {
                case GradingGroup.Light: LightSliders.Add(item); break;
                case GradingGroup.Color: ColorSliders.Add(item); break;
                // Any group other than Light or Color lands in the Look list.
                default: LookSliders.Add(item); break;
            }
        }

        // Erst nach dem Aufbau der Schieberegler: deren Einstellung löst schon Vorschauen aus.
        _loaded = true;
        // The single initial render, since the slider changes made during construction were
        // ignored.
        RequestRender();
    }

    internal void OnSliderChanged()
    {
        if (!_loaded) return;
        // Any slider change clears the last save or export message.
        Message = null;
        RequestRender();
    }

    public System.Collections.Generic.List<GradingSliderItem> LightSliders { get; } = [];
    public System.Collections.Generic.List<GradingSliderItem> ColorSliders { get; } = [];
    public System.Collections.Generic.List<GradingSliderItem> LookSliders { get; } = [];

    /// <summary>
    /// Lists the sliders in the order Light, Color, Look.
    /// </summary>
    public System.Collections.Generic.IEnumerable<GradingSliderItem> AllSliders =>
        LightSliders.Concat(ColorSliders).Concat(LookSliders);

    /// <summary>Die Datei-Kennung des bearbeiteten Looks; null ist ein neuer Look.</summary>
    public string? EditingLook { get; }
    public bool IsEditingLook => EditingLook != null;

    public string StartLabel { get; }

    public string SourceLabel { get; }

    /// <summary>Das, was die Schieberegler gerade einstellen.</summary>
    public Grading Current
    {
        get
        {
            // Builds a new `Grading` on every read, so the render loop and the save paths each get
            // their own snapshot.
            var grading = new Grading();
            foreach (GradingSliderItem item in AllSliders)
            {
                item.Definition.Set(grading, item.Definition.Clean(item.Value));
            }
            return grading;
        }
    }

    [ObservableProperty]
    public partial Bitmap? Preview { get; private set; }

    [ObservableProperty]
    private double split = 50;

    partial void OnSplitChanged(double value)
    {
        // Moving the split only recomposes the existing result and starts no new render; before
        // the first result there is nothing to compose.
        if (_after != null) Compose();
    }

    [ObservableProperty]
    private string? lookName;

    [ObservableProperty]
    private string? message;

    [ObservableProperty]
    private bool isError;

    [ObservableProperty]
    private bool isExportOpen;

    /// <summary>
    /// .cube hat keine Pixel, nur einen Farbwürfel: die Rastertricks gehen nicht hinein.
    /// Der Hinweis zählt nur das auf, was man dort einstellen konnte.
    /// </summary>
    public string ExportHint
    {
        get
        {
            Grading grading = Current;
            // Collects sliders whose value cannot go into the cube (`InCube` false) but are set to
            // a non-zero cleaned value.
            var lost = Grading.Sliders.Where(s => !s.InCube && s.Clean(s.Get(grading)) != 0)
                                      .Select(s => s.Label).ToList();
            string note = "Eine .cube-Datei (3D-LUT) enthält nur Farben und Tonwerte: Belichtung, Kontrast, Lichter, Tiefen, Farbtemperatur, Tönung, Dynamik, Sättigung und Matt. Klarheit, Vignette und Körnung hängen vom Ort im Bild ab und lassen sich darin nicht abbilden; Lightroom und Photoshop bekommen sie also nicht mit.";
            return lost.Count == 0 ? note
                : note + " Bei diesem Grading fehlen deshalb: " + string.Join(", ", lost)
                    + ". In der Fotobox selbst bleibt alles erhalten, wenn du es als eigenen Look speicherst.";
        }
    }

    [RelayCommand]
    private void ResetAll()
    {
        foreach (GradingSliderItem item in AllSliders)
        {
            // Each assignment requests a render. While the first render runs, the others only mark
            // it pending, so this causes at most one extra pass.
            item.Value = 0;
        }
        Message = null;
    }

    [RelayCommand]
    private void Close() => _close();

    /// <summary>Esc klappt erst die Export-Karte zu, statt das Fenster zu schließen.</summary>
    public override void OnEscape()
    {
        if (IsExportOpen)
        {
            IsExportOpen = false;
            return;
        }
        _close();
    }

    [RelayCommand]
    private void SaveAsLook()
    {
        try
        {
            // Errors from creating the look arrive as `InvalidDataException`, whose message is
            // shown to the user.
            CustomLook look = EffectsService.CreateGradingLook(Current, LookName!, _services.Settings.Load());
            _services.Settings.Update(s => s.CustomLooks.Add(look));
            Show("„" + look.Label + "“ ist als eigener Look gespeichert.", isError: false);
            // true marks a newly created look.
            _saved?.Invoke(look, true);
        }
        catch (System.IO.InvalidDataException ex)
        {
            Show(ex.Message, isError: true);
        }
    }

    [RelayCommand]
    private void SaveChanges()
    {
        string? id = EditingLook;
        // Only works while an existing look is being edited.
        if (id == null) return;

        Grading grading = Current;
        string? name = (LookName ?? "").Trim();
        // An empty name after trimming keeps the look's current name (see below).
        if (name.Length > 40) name = name[..40].TrimEnd();
        CustomLook? changed = null;

        _services.Settings.Update(s =>
        {
            // Updates every stored look with this file id. If none matches, `changed` stays null
            // and the user is told to save as a new look.
            foreach (CustomLook look in s.CustomLooks.Where(l => l.File == id))
            {
                look.Grading = grading.Cleaned();
                if (name.Length > 0) look.Name = name;
                changed = look;
            }
        });

        if (changed == null)
        {
            Show("Diesen Look gibt es nicht mehr. Speichere das Grading als neuen Look.", isError: true);
            return;
        }
        Show("Änderungen an „" + changed.Label + "“ gespeichert.", isError: false);
        _saved?.Invoke(changed, false);
    }

    [RelayCommand]
    private void AskExport()
    {
        // `ExportHint` is computed on each read, so this makes the card show the hint for the
        // current sliders.
        OnPropertyChanged(nameof(ExportHint));
        IsExportOpen = true;
    }

    [RelayCommand]
    private void CancelExport() => IsExportOpen = false;

    public string ExportFileName
    {
        get
        {
            string name = string.IsNullOrWhiteSpace(LookName) ? "Fotobox-Look" : LookName.Trim();
            // Replaces invalid file-name characters, plus `/`, `\` and `:`, with spaces. For
            // example, "Warm: Abend" becomes "Warm  Abend.cube". If nothing is left after
            // trimming, the default name is used.
            string file = new string(name.Select(c =>
                System.IO.Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? ' ' : c).ToArray()).Trim();
            return (file.Length > 0 ? file : "Fotobox-Look") + ".cube";
        }
    }

    /// <summary>Schreibt <see cref="Current"/> als .cube an den vom Nutzer gewählten Ort.</summary>
    public void ExportCube(string path)
    {
        IsExportOpen = false;
        try
        {
            // The check ignores case, so "look.CUBE" keeps its ending.
            if (!path.EndsWith(".cube", System.StringComparison.OrdinalIgnoreCase))
            {
                path += ".cube";
            }
            string title = string.IsNullOrWhiteSpace(LookName) ? "Fotobox-Look" : LookName.Trim();
            string text = GradingMath.CubeText(Current, title);
            // Writes to a temporary file first and then moves it over the target, so a failed
            // write leaves an existing target unchanged.
            string temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, text);
            System.IO.File.Move(temp, path, overwrite: true);
            Show("Als " + System.IO.Path.GetFileName(path) + " exportiert. Klarheit, Vignette und Körnung sind darin nicht enthalten.", isError: false);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Only I/O and access errors are shown here; any other exception propagates.
            Show("Die Datei ließ sich nicht schreiben: " + ex.Message, isError: true);
        }
    }

    private void Show(string message, bool isError)
    {
        Message = message;
        IsError = isError;
    }

    /// <summary>Wartet, bis die zuletzt angestoßene Berechnung fertig ist.</summary>
    public async Task WhenRenderedAsync()
    {
        // `_lastRender` is replaced only when no loop is running, so awaiting it waits for the
        // whole coalesced loop. The loop repeats in case a new request came in afterwards.
        while (_rendering || _pending)
        {
            await _lastRender;
        }
        await _lastRender;
    }

    private Task _lastRender = Task.CompletedTask;

    private void RequestRender()
    {
        if (_closed) return;
        // Coalesces requests: the running loop picks up the pending flag instead of a second loop
        // starting in parallel.
        if (_rendering)
        {
            _pending = true;
            return;
        }
        // `RenderLoopAsync` sets `_rendering` before its first await, so a request that follows
        // immediately sees it.
        _lastRender = RenderLoopAsync();
    }

    private async Task RenderLoopAsync()
    {
        _rendering = true;
        try
        {
            while (true)
            {
                // Cleared before reading the sliders, so a change made during the computation
                // triggers one more pass.
                _pending = false;
                Grading grading = Current;
                // Captured into locals on the calling thread; the background task only sees these
                // snapshots.
                SKBitmap source = _source;
                SKBitmap result = await Task.Run(() => GradingRenderer.Apply(source, grading));

                // If the panel closed during the computation, the result is thrown away and
                // `finally` frees the source.
                if (_closed)
                {
                    result.Dispose();
                    return;
                }

                // Swaps first and disposes afterwards, so `_after` never refers to a disposed
                // bitmap.
                SKBitmap? previous = _after;
                _after = result;
                previous?.Dispose();
                Compose();

                if (!_pending) break;
            }
        }
        catch (System.Exception ex)
        {
            // A failed render is logged and ends the loop; the next slider change starts a new
            // one.
            App.LogError(ex);
        }
        finally
        {
            // Reset here, so a later request can start a fresh loop even after an exception.
            _rendering = false;
            _pending = false;
            // Whichever finishes last, this loop or `OnClosed`, disposes the source, because the
            // loop is still reading it.
            if (_closed)
            {
                _source.Dispose();
            }
        }
    }

    /// <summary>Setzt Vorher und Nachher an die jetzige Kante und malt diese darüber.</summary>
    private void Compose()
    {
        SKBitmap? after = _after;
        if (after == null) return;

        int width = _source.Width, height = _source.Height;
        // `Split` is clamped to 0–100. For example, 25 on a 960-pixel width gives an edge at 240:
        // the source ("before") shows left of it and the graded result to the right.
        float edge = (float)(System.Math.Clamp(Split, 0, 100) / 100 * width);

        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        SKCanvas canvas = surface.Canvas;
        canvas.DrawBitmap(after, 0, 0);
        // At edge 0 only the graded result is visible.
        if (edge > 0)
        {
            canvas.Save();
            canvas.ClipRect(new SKRect(0, 0, edge, height), SKClipOperation.Intersect, false);
            canvas.DrawBitmap(_source, 0, 0);
            canvas.Restore();

            // At the right border (`Split` 100) the whole image is the source, and no divider line
            // is drawn.
            if (edge < width)
            {
                // Line width is width/400 but at least 2 pixels, so 960 pixels gives 2.4.
                using var line = new SKPaint
                {
                    Color = new SKColor(255, 255, 255, 220),
                    StrokeWidth = System.Math.Max(2f, width / 400f),
                    IsAntialias = true,
                };
                canvas.DrawLine(edge, 0, edge, height, line);
            }
        }

        using SKImage image = surface.Snapshot();
        using SKData bytes = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        // The new bitmap is assigned before the old one is disposed, so the view never holds a
        // disposed bitmap.
        Bitmap? old = Preview;
        Preview = new Bitmap(new System.IO.MemoryStream(bytes.ToArray()));
        old?.Dispose();
    }

    public override void OnClosed()
    {
        // Repeated calls do nothing.
        if (_closed) return;
        _closed = true;

        Bitmap? preview = Preview;
        Preview = null;
        preview?.Dispose();

        _after?.Dispose();
        _after = null;

        // Läuft noch die Berechnung, gibt deren Ende die Ausgangsvorschau frei: sie liest sie noch.
        if (!_rendering) _source.Dispose();
    }
}

/// <summary>
/// Wraps the effects view model for the green-screen panel and passes its `OnShown` through.
/// </summary>
public sealed class GreenScreenViewModel : ViewModelBase
{
    public GreenScreenViewModel(EffectsViewModel effects) => Effects = effects;

    public EffectsViewModel Effects { get; }

    public override void OnShown() => Effects.OnShown();
}
