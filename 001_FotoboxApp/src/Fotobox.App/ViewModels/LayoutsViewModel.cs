/*
 * Backs the layout page of the photo box. On construction it reads the saved settings into
 * observable properties, builds the built-in and custom layout lists, and starts loading printer
 * queues in the background. Every design property change goes through SaveDesign, which writes a
 * fresh EventDesign into the settings and, only when the stored design really differs, restarts a
 * 300 ms timer whose tick invalidates all previews. Previews are bitmaps rendered lazily on first
 * read and disposed when invalidated. Custom layouts are imported, replaced or created here and
 * then handed to a LayoutEditorViewModel, whose save or discard returns to this class.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Events;
using Fotobox.Core.Layouts;
using SkiaSharp;
using System.Text.Json;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Lets the photographer choose which layout templates guests may use and preview them.
/// </summary>
public partial class LayoutsViewModel : ViewModelBase
{
    /// <summary>
    /// Source of settings, printing, layout files and the session folder; every read goes through
    /// Settings.Load and every write through Settings.Update.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Set at the end of the constructor; until then, property setters and enable toggles must not
    /// write settings, because the values are still being filled in one by one.
    /// </summary>
    private readonly bool _loaded;
    /// <summary>
    /// Debounce timer: each real design change restarts it, and only its tick rebuilds the
    /// previews.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// True while LoadStripPrinters rebuilds the list, so reassigning SelectedStripPrinter does not
    /// write the printer name back to the settings.
    /// </summary>
    private bool _loadingPrinters;
    /// <summary>
    /// Last queue list from the background load; null until that load has finished, which disables
    /// the strip advice update on selection.
    /// </summary>
    private IReadOnlyList<PrinterQueue>? _queues;
    /// <summary>
    /// Suppresses SaveDesign while ApplyPreset sets several properties, so only one save happens
    /// once all of them hold the preset's values.
    /// </summary>
    private bool _applyingPreset;
    /// <summary>
    /// Mirrors EventDesign.NoText; it has no setter of its own and is changed only by ApplyPreset
    /// and the constructor.
    /// </summary>
    private bool _noText;
    public bool NoTextActive => _noText;
    /// <summary>
    /// File paths used as sample photos in every preview; read again on each OnShown.
    /// </summary>
    private IReadOnlyList<string> _photos = Array.Empty<string>();
    /// <summary>
    /// Cached renders for LargePreview and DesignPreview; null means the next read renders and
    /// caches a new bitmap.
    /// </summary>
    private Bitmap? _largePreview;
    private Bitmap? _designPreview;

    /// <summary>
    /// Font choices matched to EventDesign.Font by value; the constructor falls back to the first
    /// entry when the saved value is unknown.
    /// </summary>
    public IReadOnlyList<FontChoice> Fonts { get; } =
    [
        new("modern", "Modern", new FontFamily("fonts:Inter#Inter"), FontWeight.Light),
        new("klassisch", "Klassisch",
            new FontFamily("avares://Fotobox/Assets/Fonts#Cormorant Garamond, Georgia"), SampleSize: 29),
        new("handschrift", "Handschrift",
            new FontFamily("avares://Fotobox/Assets/Fonts#Pinyon Script, Segoe Script"), SampleSize: 29),
    ];

    /// <summary>
    /// The constructor falls back to the second entry, linien, when the saved ornament value is
    /// unknown.
    /// </summary>
    public IReadOnlyList<Choice<string>> Ornaments { get; } =
        [new("keiner", "Ohne"), new("linien", "Feine Linien"), new("raute", "Raute")];

    /// <summary>
    /// Palette swatches; UpdateMarks marks the one matching the saved colour, so a custom hex code
    /// leaves none marked.
    /// </summary>
    public IReadOnlyList<ColorChoice> BackgroundColors { get; } =
    [
        new("#FFFFFF", "Weiß"), new("#F6F1E7", "Creme"), new("#F4E6E2", "Rosé"), new("#E6EBE0", "Salbei"),
        new("#C9A26A", "Gold"), new("#1F2A44", "Nachtblau"), new("#0E0C0B", "Schwarz"),
    ];
    public IReadOnlyList<ColorChoice> TextColors { get; } =
    [
        new("#1B1C20", "Dunkel"), new("#2B2622", "Mokka"), new("#FFFFFF", "Weiß"), new("#E3C08F", "Gold hell"),
        new("#8C6E45", "Gold"), new("#1F2A44", "Nachtblau"), new("#3E4A3A", "Salbei dunkel"), new("#5E3F3D", "Rosé dunkel"),
    ];
    public IReadOnlyList<ColorChoice> AccentColors { get; } =
    [
        new("#8C6E45", "Gold"), new("#C9A26A", "Champagner"), new("#E9DFCD", "Creme"),
        new("#6E6A64", "Grau"), new("#5F7059", "Salbei"), new("#8E655D", "Rosé"),
    ];

    /// <summary>
    /// Rebuilt whenever EventDate changes, so each format label shows the chosen date.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Choice<string>>? dateFormatOptions;
    /// <summary>
    /// First entry always carries a null value, meaning automatic choice of the strip queue.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Choice<string>> stripPrinters = Array.Empty<Choice<string>>();
    /// <summary>
    /// Changing it invalidates the large and the design preview and raises the texts that depend on
    /// the selected template.
    /// </summary>
    [ObservableProperty] private LayoutItem? selected;
    [ObservableProperty] private string line1 = "";
    [ObservableProperty] private string line2 = "";
    [ObservableProperty] private bool showDate;
    /// <summary>
    /// HasEventDate is recomputed from this property, so the view can show or hide the clear
    /// button.
    /// </summary>
    [NotifyPropertyChangedFor("HasEventDate")]
    [ObservableProperty] private DateTime? eventDate;
    public bool HasEventDate => EventDate is not null;
    [ObservableProperty] private Choice<string>? selectedDateFormat;
    [ObservableProperty] private FontChoice? selectedFont;
    [ObservableProperty] private Choice<string>? selectedOrnament;
    [ObservableProperty] private string backgroundColor = "#FFFFFF";
    [ObservableProperty] private string textColor = "#1B1C20";
    /// <summary>
    /// An empty accent stands for automatic; SaveDesign stores it as null.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsAccentAutomatic))]
    [ObservableProperty] private string accentColor = "";
    public bool IsAccentAutomatic => string.IsNullOrWhiteSpace(AccentColor);
    [ObservableProperty] private bool showColorCodes;
    [NotifyPropertyChangedFor(nameof(HasBackgroundImage))]
    [ObservableProperty] private string? backgroundImage;
    public bool HasBackgroundImage => BackgroundImage is not null;
    [NotifyPropertyChangedFor(nameof(HasLogo))]
    [ObservableProperty] private string? logoImage;
    public bool HasLogo => LogoImage is not null;

    [ObservableProperty] private Choice<string>? selectedStripPrinter;
    [ObservableProperty] private bool usesStrips;
    [ObservableProperty] private string? stripAdvice;
    [ObservableProperty] private string? message;
    [ObservableProperty] private bool isError;

    /// <summary>
    /// Chooses its text from the photo list read at construction and on OnShown, which raises the
    /// change.
    /// </summary>
    public string PhotoHint => _photos.Count > 0
        ? "Die Vorschau zeigt die letzten Fotos von heute."
        : "Sobald heute fotografiert wurde, zeigt die Vorschau die letzten Fotos.";

    /// <summary>
    /// Completes when the background queue load has ended, whether it succeeded or only logged an
    /// error; OnShown replaces it with a new load.
    /// </summary>
    public Task PrintersLoaded { get; private set; }

    /// <summary>
    /// Requires LayoutPresets.All to be non-empty, since Items[0] is the fallback when no built-in
    /// layout is enabled.
    /// </summary>
    public LayoutsViewModel(AppServices services)
    {
        _services = services;
        var settings = services.Settings.Load();
        // Each built-in template becomes an item whose enabled flag comes from the saved
        // EnabledLayouts ids.
        Items = Fotobox.Core.Layouts.LayoutPresets.All
            .Select(t => new LayoutItem(this, t, settings.EnabledLayouts.Contains(t.Id))).ToList();
        // Assigning Selected already runs OnSelectedChanged; InvalidateDesign skips its work there
        // because Presets is still null at this point.
        Selected = Items.FirstOrDefault(i => i.Enabled) ?? Items[0];
        // The first preset item carries a null preset and stands for the design without any text.
        var presets = new List<PresetItem> { new(this, null) };
        presets.AddRange(DesignPresets.All.Select(p => new PresetItem(this, p)));
        Presets = presets;
        _photos = RecentPhotos();
        var design = settings.Design;
        Line1 = design.Line1;
        Line2 = design.Line2;
        ShowDate = design.ShowDate;
        _noText = design.NoText;
        // Setting EventDate here does not rebuild the format list, because DateFormatOptions is
        // still null; the next line builds it.
        EventDate = design.EventDate?.ToDateTime(TimeOnly.MinValue);
        DateFormatOptions = DateFormatChoices(design.EventDate);
        // Falls back to the first format when the saved one is not among the three offered.
        SelectedDateFormat = DateFormatOptions.FirstOrDefault(f => f.Value == design.DateFormat) ?? DateFormatOptions[0];
        SelectedFont = Fonts.FirstOrDefault(f => f.Value == design.Font) ?? Fonts[0];
        SelectedOrnament = Ornaments.FirstOrDefault(o => o.Value == design.Ornament) ?? Ornaments[1];
        BackgroundColor = design.BackgroundColor;
        TextColor = design.TextColor;
        AccentColor = design.AccentColor ?? "";
        BackgroundImage = design.BackgroundImage;
        LogoImage = design.LogoImage;
        // Marks swatches and presets from the saved design directly, since SaveDesign is still
        // disabled by _loaded being false.
        UpdateMarks(design);
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stops itself on the first tick, so one burst of changes leads to one Refresh.
        _refreshTimer.Tick += (_, _) => { _refreshTimer.Stop(); Refresh(); };

        // Fills the printer list with only the automatic entry and the saved name until the real
        // queues arrive.
        LoadStripPrinters(settings, null);
        LoadCustomLayouts(settings);
        UpdateFits(settings);
        // From here on, property changes are saved and enable toggles are checked.
        _loaded = true;
        PrintersLoaded = RefreshPrintersAsync();
    }

    /// <summary>
    /// Loads the printer queues off the UI thread and rebuilds the strip printer list with them;
    /// any failure is logged and the list keeps its previous entries.
    /// </summary>
    private async Task RefreshPrintersAsync()
    {
        try
        {
            // Queues runs on the thread pool because it may block; the continuation resumes on the
            // captured context to update bound properties.
            var queues = await Task.Run(_services.Printing.Queues);
            _queues = queues;
            LoadStripPrinters(_services.Settings.Load(), queues);
        }
        catch (Exception e) { App.LogError(e); }
    }

    public IReadOnlyList<LayoutItem> Items { get; }
    public IReadOnlyList<PresetItem> Presets { get; }

    /// <summary>
    /// Renders the selected template at most 900 pixels on its longer side and caches the bitmap
    /// until InvalidateLarge.
    /// </summary>
    public Bitmap LargePreview => _largePreview ??= new Bitmap(new MemoryStream(
        RenderPreview(Selected!.Template, 900)));

    /// <summary>
    /// Canvas size comes from the saved print format; for a full-bleed single template both
    /// orientations are listed by swapping width and height.
    /// </summary>
    public string SelectedSizeText
    {
        get
        {
            var (width, height) = LayoutRenderer.CanvasSize(
                Selected!.Template, PrintFormats.ById(_services.Settings.Load().PrintFormat), false);
            var size = Selected.Template.FullBleedSingle
                ? $"{width} × {height} (quer) oder {height} × {width} Pixel (hoch) bei 300 dpi"
                : $"{width} × {height} Pixel bei 300 dpi";
            return Selected.Template.Name + ": " + size + (Selected.HasOverlay ? " · eigene Rahmen-Grafik aktiv" : "");
        }
    }

    public bool IsFullBleedSelected => Selected?.Template.FullBleedSingle ?? false;

    /// <summary>
    /// Prefers the selected template when it has a text area, else the first enabled, paper-fitting
    /// item with a text area, else the three-photo preset, so the design preview always shows where
    /// the text goes.
    /// </summary>
    public LayoutTemplate DesignTemplate => Selected?.Template.TextArea is { } ? Selected.Template
        : Items.FirstOrDefault(i => i.Enabled && i.Fits && i.Template.TextArea is not null)?.Template
          ?? LayoutPresets.Three;

    public string DesignPreviewCaption => "Vorschau: " + DesignTemplate.Name;

    public Bitmap DesignPreview => _designPreview ??= new Bitmap(new MemoryStream(
        RenderPreview(DesignTemplate, 720)));

    /// <summary>
    /// Renders a template with the recent photos, the saved settings and today's date, scaled so
    /// its longer side is at most maxSide.
    /// </summary>
    public byte[] RenderPreview(LayoutTemplate template, int maxSide) =>
        LayoutRenderer.RenderPreview(_services.Layouts.Input(template, _photos,
            _services.Settings.Load(), DateTime.Today), maxSide);

    private const string SampleNames = "Anna & Max";
    private const string SampleSubtitle = "Unsere Hochzeit";

    /// <summary>
    /// Renders how the current design would look with the given preset applied, without saving
    /// anything; a null preset renders the text-free design.
    /// </summary>
    public byte[] RenderPresetPreview(DesignPreset preset, int maxSide)
    {
        var settings = _services.Settings.Load();
        // ApplyTo or Copy yields a design separate from the loaded one, so the sample text below
        // does not alter the saved design object.
        var design = preset?.ApplyTo(settings.Design) ?? settings.Design.Copy();
        design.NoText = preset is null;
        // When no names are set, sample names and, if needed, a sample subtitle are filled in so
        // the thumbnail shows the font and layout; a saved subtitle is kept.
        if (string.IsNullOrWhiteSpace(design.Line1))
        {
            design.Line1 = SampleNames;
            design.Line2 = string.IsNullOrWhiteSpace(design.Line2) ? SampleSubtitle : design.Line2;
        }
        settings.Design = design;
        return LayoutRenderer.RenderPreview(
            _services.Layouts.Input(DesignTemplate, _photos, settings, DateTime.Today), maxSide);
    }

    /// <summary>
    /// Sets all palette and typography properties from the preset and saves once; the null preset
    /// only switches text off and keeps the colours.
    /// </summary>
    [RelayCommand]
    private void ApplyPreset(PresetItem item)
    {
        var preset = item.Preset;
        // The text-free choice changes only _noText, so SaveDesign compares designs and restarts
        // the timer only if NoText really changed.
        if (preset is null) { _noText = true; SaveDesign(); return; }
        _noText = false;
        _applyingPreset = true;
        BackgroundColor = preset.BackgroundColor;
        TextColor = preset.TextColor;
        AccentColor = preset.AccentColor;
        // First throws if the preset names a font or ornament that is not in the lists.
        SelectedFont = Fonts.First(f => f.Value == preset.Font);
        SelectedOrnament = Ornaments.First(o => o.Value == preset.Ornament);
        // Reset before saving so that the single SaveDesign call below is not suppressed.
        _applyingPreset = false;
        SaveDesign();
    }

    /// <summary>
    /// Each picker only sets the property; its change handler saves the design.
    /// </summary>
    [RelayCommand]
    private void PickBackgroundColor(ColorChoice color) => BackgroundColor = color.Hex;
    [RelayCommand]
    private void PickTextColor(ColorChoice color) => TextColor = color.Hex;
    [RelayCommand]
    private void PickAccentColor(ColorChoice color) => AccentColor = color.Hex;
    [RelayCommand]
    private void UseAutomaticAccent() => AccentColor = "";

    [RelayCommand]
    private void ClearEventDate() => EventDate = null;

    [RelayCommand]
    private void RemoveBackgroundImage() => BackgroundImage = null;
    [RelayCommand]
    private void RemoveLogo() => LogoImage = null;

    /// <summary>Imports a replacement for the selected layout's frame graphic or one of the design images:
    /// Browse/Drop with <paramref name="kind"/> unset, <c>hintergrund</c> or <c>logo</c>.</summary>
    public void ImportImage(string path, string kind)
    {
        // Nothing is imported without a selected layout, not even a background or logo.
        if (Selected is null) return;
        try
        {
            // Copies the file into the layout assets and returns the stored name; IO, access and
            // invalid data errors are shown as an error message, any other exception propagates.
            var name = _services.Layouts.Import(path, kind);
            switch (kind)
            {
                // Setting these properties saves the design through their change handlers.
                case "hintergrund": BackgroundImage = name; break;
                case "logo": LogoImage = name; break;
                // Any other kind replaces the frame graphic of the selected template, stored in
                // settings under its template id.
                default:
                    var id = Selected.Template.Id;
                    _services.Settings.Update(s => s.LayoutOverlays[id] = name);
                    Selected.HasOverlay = true;
                    // The hint compares the file's aspect ratio with the canvas, see OverlayHint.
                    Show(OverlayHint(path), false);
                    Refresh();
                    break;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Show(e.Message, true);
        }
    }

    [RelayCommand]
    private void RemoveOverlay()
    {
        // Removing the key makes the template render with its built-in frame again; HasOverlay is
        // updated here because UpdateFits is not called.
        _services.Settings.Update(s => s.LayoutOverlays.Remove(Selected!.Template.Id));
        Selected!.HasOverlay = false;
        Refresh();
    }

    /// <summary>
    /// Writes a PNG guide for the selected template at the saved print format; write errors are
    /// shown instead of thrown.
    /// </summary>
    public void WriteGuide(string path)
    {
        if (Selected is null) return;
        try
        {
            var settings = _services.Settings.Load();
            File.WriteAllBytes(path,
                LayoutRenderer.RenderGuide(Selected.Template, PrintFormats.ById(settings.PrintFormat)));
            Show($"Vorlage gespeichert: {path}", false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Show($"Speichern ging nicht: {e.Message}", true);
        }
    }

    public string GuideFileName => $"Vorlage-{Selected?.Template.Id ?? "layout"}.png";

    /// <summary>
    /// Called when a layout's enabled flag has already flipped; it either reverts the flip or saves
    /// the new enabled list.
    /// </summary>
    internal void OnEnabledChanged(LayoutItem? item, CustomLayoutItem? custom = null)
    {
        // During construction, items are created with their saved state and must not trigger this
        // check.
        if (!_loaded) return;
        // Guests must always have at least one enabled layout that fits the paper; custom layouts
        // also count only when their file exists.
        if (!Items.Any(i => i.Enabled && i.Fits) && !CustomLayouts.Any(c => c.Enabled && c.Fits && c.Available))
        {
            // Re-enables the item whose change left no usable layout, and reports the reason in
            // the section it came from.
            if (item is not null) item.Enabled = true;
            else if (custom is not null) custom.Enabled = true;
            const string text = "Mindestens eine Vorlage, die zum Papier passt, muss für die Gäste freigegeben sein.";
            if (custom is not null) ShowCustom(text, true);
            else Show(text, true);
            return;
        }
        // Custom ids come first, then built-in ids, each group in list order.
        var enabled = CustomLayouts.Where(c => c.Enabled).Select(c => c.Id)
            .Concat(Items.Where(i => i.Enabled).Select(i => i.Template.Id)).ToList();
        var settings = _services.Settings.Update(s => s.EnabledLayouts = enabled);
        // Enabled changes can switch UsesStrips, so the fit flags and the strip state are
        // recomputed from the saved settings.
        UpdateFits(settings);
        Message = null;
        InvalidateDesign();
    }

    /// <summary>
    /// Re-reads everything that may have changed while the page was hidden: printer queues, custom
    /// layouts, paper fit and today's photos.
    /// </summary>
    public override void OnShown()
    {
        var settings = _services.Settings.Load();
        PrintersLoaded = RefreshPrintersAsync();
        LoadCustomLayouts(settings);
        UpdateFits(settings);
        _photos = RecentPhotos();
        OnPropertyChanged(nameof(PhotoHint));
        Refresh();
    }

    partial void OnSelectedChanged(LayoutItem? value)
    {
        // Null only occurs on clearing the selection; the previews then keep their last bitmaps.
        if (value is null) return;
        InvalidateLarge();
        OnPropertyChanged(nameof(SelectedSizeText));
        OnPropertyChanged(nameof(GuideFileName));
        OnPropertyChanged(nameof(IsFullBleedSelected));
        InvalidateDesign();
    }

    partial void OnLine1Changed(string value) => SaveDesign();
    partial void OnLine2Changed(string value) => SaveDesign();
    partial void OnShowDateChanged(bool value) => SaveDesign();
    /// <summary>
    /// Keeps the chosen format but rebuilds the examples with the new date, or with today when the
    /// date is cleared.
    /// </summary>
    partial void OnEventDateChanged(DateTime? value)
    {
        // The format examples follow the date itself.
        if (DateFormatOptions is not null && SelectedDateFormat is not null)
        {
            var format = SelectedDateFormat.Value;
            var options = DateFormatChoices(value is { } date ? DateOnly.FromDateTime(date) : null);
            DateFormatOptions = options;
            // First always finds a match, since DateFormatChoices always returns the same three
            // format ids.
            SelectedDateFormat = options.First(o => o.Value == format);
        }
        SaveDesign();
    }
    partial void OnSelectedDateFormatChanged(Choice<string>? value) => SaveDesign();
    partial void OnSelectedFontChanged(FontChoice? value) => SaveDesign();
    partial void OnSelectedOrnamentChanged(Choice<string>? value) => SaveDesign();
    partial void OnBackgroundColorChanged(string value) => SaveDesign();
    partial void OnTextColorChanged(string value) => SaveDesign();
    partial void OnAccentColorChanged(string value) => SaveDesign();
    partial void OnBackgroundImageChanged(string? value) => SaveDesign();
    partial void OnLogoImageChanged(string? value) => SaveDesign();

    /// <summary>The date formats, each shown with the event's date (or today) as example.</summary>
    private static IReadOnlyList<Choice<string>> DateFormatChoices(DateOnly? date)
    {
        DateOnly example = date ?? DateOnly.FromDateTime(DateTime.Today);
        var list = new List<Choice<string>>();
        list.AddRange(new[] { "lang", "punkte", "kurz" }.Select(f => new Choice<string>(f, DateFormats.Format(example, f))));
        return list;
    }

    /// <summary>
    /// Saves a printer choice made by the user; changes made while the list is loading or before
    /// construction ends are ignored.
    /// </summary>
    partial void OnSelectedStripPrinterChanged(Choice<string>? value)
    {
        if (!_loaded || _loadingPrinters || value is null) return;
        // No live re-aim here: that could silently cancel a busy strip. The next print uses it; the admin's
        // test prints apply immediately.
        var settings = _services.Settings.Update(s => s.StripPrinterName = value.Value);
        // Advice is refreshed only once the queues are known.
        if (_queues is { } queues) StripAdvice = PrintService.StripAdvice(settings, queues);
    }

    /// <summary>
    /// Rebuilds the printer list from the queues, or from the saved settings alone when queues is
    /// null, and reselects the saved printer.
    /// </summary>
    private void LoadStripPrinters(AppSettings settings, IReadOnlyList<PrinterQueue>? queues)
    {
        _loadingPrinters = true;
        var list = new List<Choice<string>> { new(null, "Automatisch: Warteschlange mit „2x6“, „Streifen“ oder „cut“ im Namen") };
        list.AddRange((queues ?? Array.Empty<PrinterQueue>()).Select(q =>
            new Choice<string>(q.Name, q.Offline ? $"{q.Name} (offline)" : q.Name)));
        var saved = settings.StripPrinterName;
        // A saved printer that is not among the queues is still listed so the choice is not lost;
        // it is marked as not found only once the queues are known.
        if (saved is not null && (queues ?? Array.Empty<PrinterQueue>()).All(q => q.Name != saved))
            list.Add(new Choice<string>(saved, queues is null ? saved : $"{saved} (nicht gefunden)"));
        StripPrinters = list;
        // Falls back to the automatic entry when nothing was saved.
        SelectedStripPrinter = list.FirstOrDefault(p => p.Value == saved) ?? list[0];
        // No advice while queues are unknown, and none on other systems when no queue was found at
        // all.
        StripAdvice = queues is null ? null
            : (!OperatingSystem.IsWindows() && queues.Count == 0) ? null
            : PrintService.StripAdvice(settings, queues);
        _loadingPrinters = false;
    }

    /// <summary>
    /// Writes the current property values as a new EventDesign and restarts the refresh timer when
    /// the stored design changed.
    /// </summary>
    private void SaveDesign()
    {
        // The selection properties are null only until the constructor sets them; saving before
        // that would write an incomplete design.
        if (!_loaded || _applyingPreset || SelectedFont is null || SelectedOrnament is null
            || SelectedDateFormat is null) return;
        EventDesign? before = null;
        var saved = _services.Settings.Update(s =>
        {
            // Captures the previous design inside the update so the comparison below uses the
            // stored state, not the bound properties.
            before = s.Design;
            s.Design = new EventDesign
            {
                Line1 = Line1 ?? "", Line2 = Line2 ?? "", ShowDate = ShowDate, NoText = _noText,
                EventDate = EventDate is { } d ? DateOnly.FromDateTime(d) : null,
                DateFormat = SelectedDateFormat.Value,
                Font = SelectedFont.Value, Ornament = SelectedOrnament.Value,
                BackgroundColor = ValidColor(BackgroundColor, s.Design.BackgroundColor),
                TextColor = ValidColor(TextColor, s.Design.TextColor),
                AccentColor = string.IsNullOrWhiteSpace(AccentColor) ? null : ValidAccent(AccentColor, s.Design.AccentColor),
                BackgroundImage = BackgroundImage, LogoImage = LogoImage,
            };
        }).Design;
        // Marks are updated on every save, even when nothing changed, so swatches follow the
        // stored, validated values.
        UpdateMarks(saved);
        // Only real changes rebuild the big previews.
        if (before is null || JsonSerializer.Serialize(before) != JsonSerializer.Serialize(saved))
        { _refreshTimer.Stop(); _refreshTimer.Start(); }
    }

    /// <summary>
    /// Returns the trimmed value when it is a hex colour, otherwise the fallback.
    /// </summary>
    private static string ValidColor(string value, string fallback) =>
        LayoutRenderer.IsHexColor(value) ? value.Trim() : fallback;

    /// <summary>An empty accent means "automatic" (null) and is fine; anything else must be a colour.</summary>
    private static string? ValidAccent(string value, string? fallback) =>
        LayoutRenderer.IsHexColor(value) ? value.Trim() : fallback;

    /// <summary>
    /// Marks the swatch matching each stored colour and the preset matching the whole design; the
    /// text-free preset is active exactly when NoText is set.
    /// </summary>
    private void UpdateMarks(EventDesign design)
    {
        foreach (var c in BackgroundColors) c.IsSelected = c.Is(design.BackgroundColor);
        foreach (var c in TextColors) c.IsSelected = c.Is(design.TextColor);
        foreach (var c in AccentColors) c.IsSelected = c.Is(design.AccentColor);
        foreach (var p in Presets) p.IsActive = p.Preset?.Matches(design) ?? design.NoText;
        OnPropertyChanged(nameof(NoTextActive));
    }

    private IReadOnlyList<string> RecentPhotos() => LayoutService.RecentPhotos(_services.SessionFolder.Path);

    /// <summary>
    /// Flags each layout that fits the saved paper format and whether it has a frame overlay, then
    /// derives UsesStrips from the enabled, fitting layouts.
    /// </summary>
    private void UpdateFits(AppSettings settings)
    {
        var format = PrintFormats.ById(settings.PrintFormat);
        var overlays = settings.LayoutOverlays;
        foreach (var item in Items)
        {
            item.Fits = LayoutPresets.FitsFormat(item.Template, format);
            item.HasOverlay = overlays.ContainsKey(item.Template.Id);
        }
        foreach (var custom in CustomLayouts)
        {
            // A custom layout fits only when it was made for exactly the saved print format id.
            custom.Fits = custom.Layout.Format == format.Id;
            custom.Refresh();
        }
        UsesStrips = Items.Any(i => i.Enabled && i.Fits && i.Template.Strip)
                     || CustomLayouts.Any(c => c.Enabled && c.Fits && c.Layout.UsesStrip);
    }

    /// <summary>
    /// Drops every cached preview: built-in thumbnails, custom items, the large preview and the
    /// design previews.
    /// </summary>
    private void Refresh()
    {
        foreach (var item in Items) item.Invalidate();
        foreach (var custom in CustomLayouts) custom.Refresh();
        InvalidateLarge();
        InvalidateDesign();
        OnPropertyChanged(nameof(SelectedSizeText));
    }

    /// <summary>Every colour sits on one design, so a palette change changes all preset thumbnails.</summary>
    private void InvalidateDesign()
    {
        // Presets is null only during construction, when Selected is first set.
        if (Presets is null) return;
        foreach (var p in Presets) p.Invalidate();
        // The field is cleared and the change raised before the old bitmap is disposed, so the
        // next read renders a new one instead of reusing the disposed bitmap.
        var old = _designPreview; _designPreview = null;
        OnPropertyChanged(nameof(DesignPreview));
        OnPropertyChanged(nameof(DesignPreviewCaption));
        old?.Dispose();
    }

    private void InvalidateLarge()
    {
        // Without a selection, LargePreview cannot render, so nothing is invalidated.
        if (Selected is null) return;
        var old = _largePreview; _largePreview = null;
        OnPropertyChanged(nameof(LargePreview));
        old?.Dispose();
    }

    /// <summary>
    /// Builds the message after a frame graphic import, warning when its shape differs from the
    /// canvas by more than 2 percent.
    /// </summary>
    private string OverlayHint(string path)
    {
        // Decode yields null for files it cannot read; the canvas is then computed in landscape
        // and only a plain confirmation is shown.
        using var bitmap = SKBitmap.Decode(path);
        var portrait = bitmap is not null && bitmap.Height > bitmap.Width;
        var (wantW, wantH) = LayoutRenderer.CanvasSize(
            Selected!.Template, PrintFormats.ById(_services.Settings.Load().PrintFormat), portrait);
        if (bitmap is null) return "Rahmen-Grafik übernommen.";
        // A full-bleed template follows the graphic's orientation, so the hint names that
        // orientation and compares with the canvas in that orientation.
        if (Selected.Template.FullBleedSingle)
        {
            return "Rahmen-Grafik übernommen. Sie ist im " + (portrait ? "Hochformat" : "Querformat")
                   + ": Jedes Foto wird so zugeschnitten, dass es dazu passt."
                   + (Math.Abs((double)bitmap.Width / bitmap.Height / ((double)wantW / wantH) - 1) > 0.02
                       ? $" Achtung, {bitmap.Width} × {bitmap.Height} Pixel statt {wantW} × {wantH}; sie wird gestreckt." : "");
        }
        // Compares aspect ratios, not sizes: 1800 × 1200 against 1844 × 1240 gives 1.5 / 1.487 ≈
        // 1.009, within 2 percent; 1800 × 1350 gives about 0.90 and triggers the stretching
        // warning.
        return Math.Abs((double)bitmap.Width / bitmap.Height / ((double)wantW / wantH) - 1) > 0.02
            ? $"Rahmen-Grafik übernommen, aber sie hat {bitmap.Width} × {bitmap.Height} Pixel statt {wantW} × {wantH}; sie wird gestreckt. Am besten die Vorlage für Grafiker verwenden."
            : "Rahmen-Grafik übernommen.";
    }

    private void Show(string message, bool isError)
    {
        Message = message;
        IsError = isError;
    }

    // --- Fully custom layouts -----------------------------------------------------------
    //
    // Photographers can bring their own layouts: a PNG with transparent photo areas, or a sheet
    // with the photos already placed. They are imported, previewed with the real photos, and
    // enabled here just like the built-in templates.

    public ObservableCollection<CustomLayoutItem> CustomLayouts { get; } = new();
    /// <summary>
    /// CanAddCustomLayout gates import, replacement into the editor and new layouts against
    /// CustomLayout.MaxCount.
    /// </summary>
    public bool HasCustomLayouts => CustomLayouts.Count > 0;
    public bool CanAddCustomLayout => CustomLayouts.Count < CustomLayout.MaxCount;

    [ObservableProperty] private string? customMessage;
    [ObservableProperty] private bool customIsError;

    /// <summary>
    /// Rebuilds every custom item from the settings, disposing the old ones first; each item knows
    /// whether its file exists on this box.
    /// </summary>
    private void LoadCustomLayouts(AppSettings settings)
    {
        foreach (var item in CustomLayouts) item.Dispose();
        CustomLayouts.Clear();
        foreach (var layout in settings.CustomLayouts)
            CustomLayouts.Add(new CustomLayoutItem(this, layout, settings.EnabledLayouts.Contains(layout.Id),
                _services.Layouts.CustomFileExists(layout)));
        OnPropertyChanged(nameof(HasCustomLayouts));
        OnPropertyChanged(nameof(CanAddCustomLayout));
    }

    /// <summary>Imports a photographer's layout: a PNG with a transparent photo area, or a PNG/JPEG that
    /// already shows the photos placed by hand.</summary>
    public void ImportCustomLayout(string path)
    {
        if (!CanAddCustomLayout)
        {
            ShowCustom("Höchstens 12 eigene Layouts. Entferne erst eines, das du nicht mehr brauchst.", true);
            return;
        }
        try
        {
            var settings = _services.Settings.Load();
            var result = _services.Layouts.ImportCustomLayout(path, settings.PrintFormat);
            var layout = result.Layout;
            // A placed sheet is not saved yet; its file is passed as created so that discarding
            // the editor deletes it again.
            if (result.Placed)
            {
                CustomMessage = null;
                OpenEditor(layout, true, PlacedHint(layout), result.Warnings, [layout.File]);
                return;
            }
            var settingsFits = layout.Format == settings.PrintFormat;
            settings = _services.Settings.Update(s =>
            {
                s.CustomLayouts.Add(layout);
                // A layout made for the current paper is enabled and put first in the guests'
                // list; others are stored but stay disabled.
                if (settingsFits && !s.EnabledLayouts.Contains(layout.Id)) s.EnabledLayouts.Insert(0, layout.Id);
            });
            AddItem(layout, settings);
            var message = $"„{layout.Label}“ hochgeladen: {layout.Summary}."
                          + (settingsFits ? " Gäste können es jetzt wählen." : " " + PaperHint(layout, settings))
                          + " Felder verschieben oder Grafiken dazulegen: „Bearbeiten …“.";
            // Import warnings are appended to the success message.
            ShowCustom(string.Join(" ", new[] { message }.Concat(result.Warnings)), false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowCustom(e.Message, true);
        }
    }

    /// <summary>Replaces the file (and derived settings) of an existing custom layout: imports a placed
    /// sheet into the opened editor, or updates the template in place. Its name and enabled state stay.</summary>
    public void ReplaceCustomLayout(CustomLayoutItem item, string path)
    {
        try
        {
            var settings = _services.Settings.Load();
            var result = _services.Layouts.ImportCustomLayout(path, settings.PrintFormat);
            if (result.Placed)
            {
                // When the layout is no longer in the settings, the placed result falls through to
                // the in-place path, which then finds nothing and returns.
                var open = settings.CustomLayouts.FirstOrDefault(c => c.Id == item.Id);
                if (open is not null)
                {
                    // Only the layout derived from the new file; margins and photo count stay editable.
                    var layout = result.Layout;
                    var copy = open.Copy();
                    copy.File = layout.File;
                    copy.Width = layout.Width;
                    copy.Height = layout.Height;
                    copy.Format = layout.Format;
                    copy.SheetPortrait = layout.SheetPortrait;
                    copy.DesignArea = layout.DesignArea;
                    copy.DesignBelowPhotos = layout.DesignBelowPhotos;
                    copy.Strip = layout.Strip;
                    copy.Fields = layout.Fields;
                    // Strip copies are dropped from the old graphics because the new layout's
                    // graphics supply them; the photographer's own graphics stay.
                    copy.Graphics = [.. open.Graphics.Where(g => !g.StripCopy), .. layout.Graphics];
                    CustomMessage = null;
                    OpenEditor(copy, false, PlacedHint(copy), result.Warnings, [layout.File]);
                    return;
                }
            }
            CustomLayout? updated = null;
            settings = _services.Settings.Update(s =>
            {
                var current = s.CustomLayouts.FirstOrDefault(c => c.Id == item.Id);
                if (current is null) return;
                current.File = result.Layout.File;
                current.Width = result.Layout.Width;
                current.Height = result.Layout.Height;
                current.Format = result.Layout.Format;
                current.Strip = result.Layout.Strip;
                current.Fields = result.Layout.Fields;
                // An imported sheet comes with its own photo holes and any graphics they have baked in;
                // the old layout's margins and corner ornaments would not fit it anymore.
                current.SheetPortrait = null;
                current.DesignArea = null;
                current.DesignBelowPhotos = false;
                current.Graphics.RemoveAll(g => g.StripCopy);
                // A strip layout gets its strip copies regenerated from the remaining graphics at
                // the new strip offset.
                if (current.UsesStrip) CustomLayoutPlacement.AddStripCopies(current, CustomLayoutPlacement.StripOffset(current));
                updated = current;
            });
            // Null when the layout was removed meanwhile; nothing is replaced then.
            if (updated is null) return;
            var index = CustomLayouts.IndexOf(item);
            item.Dispose();
            var replaced = new CustomLayoutItem(this, updated, settings.EnabledLayouts.Contains(updated.Id),
                _services.Layouts.CustomFileExists(updated));
            // The new item takes the old position so the list order stays the same; an item no
            // longer in the list is only disposed.
            if (index >= 0) CustomLayouts[index] = replaced;
            UpdateFits(settings);
            var message = $"„{updated.Label}“ ersetzt: {updated.Summary}." +
                          (updated.Format == settings.PrintFormat ? "" : " " + PaperHint(updated, settings));
            ShowCustom(string.Join(" ", new[] { message }.Concat(result.Warnings)), false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowCustom(e.Message, true);
        }
    }

    /// <summary>
    /// Removes the layout from the settings and the list; the image file stays on disk.
    /// </summary>
    internal void RemoveCustomLayout(CustomLayoutItem item)
    {
        var settings = _services.Settings.Update(s =>
        {
            s.CustomLayouts.RemoveAll(c => c.Id == item.Id);
            s.EnabledLayouts.Remove(item.Id);
            // Guests must always have a layout that fits the paper to pick.
            var format = PrintFormats.ById(s.PrintFormat);
            // When no enabled layout fits the paper any more, the borderless single layout is
            // enabled so guests still have a choice.
            if (!s.EnabledLayouts.Select(id => _services.Layouts.Find(s, id))
                    .Any(l => l is not null && LayoutPresets.FitsFormat(l, format)))
                s.EnabledLayouts.Add(LayoutPresets.SingleBorderlessId);
        });
        CustomLayouts.Remove(item);
        item.Dispose();
        // Built-in items are updated silently, since the enabled list was already saved and must
        // not run the check in OnEnabledChanged again.
        foreach (var builtIn in Items) builtIn.SetEnabledSilently(settings.EnabledLayouts.Contains(builtIn.Template.Id));
        OnPropertyChanged(nameof(HasCustomLayouts));
        OnPropertyChanged(nameof(CanAddCustomLayout));
        UpdateFits(settings);
        ShowCustom("„" + item.Layout.Label + "“ entfernt. Die Datei bleibt im Ordner der Feier.", false);
    }

    /// <summary>Applies a change to a saved custom layout and refreshes its item.</summary>
    internal void OnCustomEdited(CustomLayoutItem item, Action<CustomLayout> change)
    {
        CustomLayout? updated = null;
        var settings = _services.Settings.Update(s =>
        {
            var layout = s.CustomLayouts.FirstOrDefault(c => c.Id == item.Id);
            if (layout is null) return;
            change(layout);
            updated = layout;
        });
        if (updated is null) return;
        item.Update(updated);
        UpdateFits(settings);
    }

    internal void OnCustomEnabledChanged(CustomLayoutItem item) => OnEnabledChanged(null, item);

    /// <summary>
    /// Collects notes for a custom layout: missing file, different paper, low design resolution and
    /// missing graphics; returns null when there is nothing to say.
    /// </summary>
    internal string? CustomWarning(CustomLayoutItem item)
    {
        // A missing file outweighs every other note, so only that one is shown.
        if (!item.Available) return "Die Datei fehlt auf dieser Box. Bitte mit „Ersetzen …“ neu wählen.";
        var layout = item.Layout;
        var settings = _services.Settings.Load();
        var notes = new List<string>();
        if (layout.Format != settings.PrintFormat) notes.Add(PaperHint(layout, settings));
        var dpi = layout.DesignDpi;
        // Below 200 dpi the design prints soft; classic layouts also get the pixel size that would
        // be ideal for their print format.
        if (layout.HasDesign && dpi < 200)
        {
            var (wideMm, tallMm) = CustomLayoutAnalyzer.Size(layout.PrintFormat, layout.Portrait);
            notes.Add(layout.IsClassic
                ? $"Nur {dpi:0} dpi ({layout.Width} × {layout.Height} Pixel): im Druck etwas weich, ideal sind {wideMm} × {tallMm}."
                : $"Das Design hat auf dem Druck nur {dpi:0} dpi ({layout.Width} × {layout.Height} Pixel) und wird etwas weich.");
        }
        var missing = _services.Layouts.MissingGraphics(layout);
        if (missing > 0) notes.Add(missing == 1
            ? "Eine Grafik fehlt auf dieser Box. Mit „Bearbeiten …“ neu dazulegen."
            : $"{missing} Grafiken fehlen auf dieser Box. Mit „Bearbeiten …“ neu dazulegen.");
        return notes.Count > 0 ? string.Join(" ", notes) : null;
    }

    private static string PaperHint(CustomLayout layout, AppSettings settings) =>
        $"Gestaltet für {layout.PrintFormat.ShortLabel}, der Drucker steht auf "
        + $"{PrintFormats.ById(settings.PrintFormat).ShortLabel}: Gäste sehen es erst mit Papier {layout.PrintFormat.ShortLabel} (Admin › Drucker).";

    /// <summary>
    /// Writes the photographer templates and a readme into the chosen folder and reports the folder
    /// returned by Write.
    /// </summary>
    public void WriteTemplates(string folder)
    {
        try
        {
            var written = PhotographerTemplates.Write(folder);
            ShowCustom($"{PhotographerTemplates.Sheets.Count} Vorlagen und „LIES MICH.txt“ gespeichert in: {written}", false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowCustom($"Speichern ging nicht: {e.Message}", true);
        }
    }

    /// <summary>
    /// Lists a freshly saved layout and recomputes the fit flags and the strip state.
    /// </summary>
    private void AddItem(CustomLayout layout, AppSettings settings)
    {
        CustomLayouts.Add(new CustomLayoutItem(this, layout, settings.EnabledLayouts.Contains(layout.Id),
            _services.Layouts.CustomFileExists(layout)));
        OnPropertyChanged(nameof(HasCustomLayouts));
        OnPropertyChanged(nameof(CanAddCustomLayout));
        UpdateFits(settings);
    }

    private void ShowCustom(string message, bool isError)
    {
        CustomMessage = message;
        CustomIsError = isError;
    }

    // --- Editing a layout ---------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditorOpen), nameof(IsPageVisible))]
    public partial LayoutEditorViewModel? Editor { get; private set; }

    public bool IsEditorOpen => Editor is not null;
    public bool IsPageVisible => Editor is null;

    internal void EditCustomLayout(CustomLayoutItem item)
    {
        // Editing needs the image file, so a missing one has to be replaced first.
        if (!item.Available)
        {
            ShowCustom("Die Datei fehlt auf dieser Box. Bitte erst mit „Ersetzen …“ neu wählen.", true);
            return;
        }
        // Opens the stored layout rather than the item's copy, so the editor starts from the saved
        // state.
        var layout = _services.Settings.Load().CustomLayouts.FirstOrDefault(c => c.Id == item.Id);
        if (layout is not null) OpenEditor(layout, false, null, [], []);
    }

    [RelayCommand]
    private void NewCustomLayout()
    {
        if (!CanAddCustomLayout) return;
        var format = PrintFormats.ById(_services.Settings.Load().PrintFormat);
        // Start from whatever built-in layout is selected below, so the new layout brings its
        // own photo positions and the user only has to decide where to put text and graphics.
        // Falls back to the three-photo layout if the selected template is full-bleed or does
        // not fit the paper.
        var selected = Selected?.Template;
        // A new layout takes over the photo positions of the selected built-in template when that
        // template is not full-bleed and fits the paper, else of the three-photo layout.
        var template = selected is { FullBleedSingle: false } t && LayoutPresets.FitsFormat(t, format)
            ? t
            : LayoutPresets.Three;
        // First requires an arrangement with the template's id for this format and orientation.
        var imported = CustomLayoutPlacement.Arrangements(format, template.Portrait)
            .First(a => a.Id == template.Id);
        var layout = LayoutService.NewBlankLayout(format, imported, template.Portrait);
        CustomMessage = null;
        OpenEditor(layout, true,
            $"Weißes Blatt mit den Feldern von „{template.Name}“. Lege Logo, Blumen oder Schriftzug als Grafik dazu und schiebe alles an seinen Platz.",
            [], []);
    }

    /// <summary>
    /// Replaces any open editor, discarding its unsaved files, then remembers the files this
    /// session has created.
    /// </summary>
    private void OpenEditor(CustomLayout layout, bool isNew, string? hint,
        IReadOnlyList<string> warnings, IReadOnlyList<string> created)
    {
        CloseEditor(discard: true);
        _editorFiles = created.ToList();
        Editor = new LayoutEditorViewModel(_services, layout, isNew, _photos,
            SaveFromEditor, () => CloseEditor(true), hint, warnings);
    }

    /// <summary>For a placed sheet: how it was read and where the design sits.</summary>
    private static string PlacedHint(CustomLayout layout)
    {
        var format = CustomLayout.FormatLabel(layout.PrintFormat, layout.Portrait);
        var design = layout.DesignBelowPhotos ? "unter den Fotos" : "über den Fotos (die durchsichtigen Stellen sind die Fotofelder)";
        return layout.UsesStrip
            ? $"Als Fotostreifen auf {format} eingepasst, das Design liegt {design}. Prüfe die Fotofelder und tippe auf „Fertig“."
            : $"Passend für {format} eingepasst, das Design liegt {design}. Verschiebe oder vergrößere es nach Bedarf, setze die Fotofelder und tippe auf „Fertig“.";
    }

    /// <summary>
    /// Receives the finished layout from the editor, stores a copy in the settings and reloads the
    /// custom list.
    /// </summary>
    private void SaveFromEditor(CustomLayout layout)
    {
        var wasNew = Editor?.IsNew == true;
        // The limit is checked again on save, since layouts may have been added while the editor
        // was open.
        if (wasNew && !CanAddCustomLayout)
        {
            ShowCustom("Höchstens 12 eigene Layouts. Entferne erst eines, das du nicht mehr brauchst.", true);
            CloseEditor(true);
            return;
        }
        var fits = false;
        var settings = _services.Settings.Update(s =>
        {
            if (wasNew)
            {
                // Makes a new id unique by suffixing: with foo taken, it becomes foo-2, with foo-2
                // taken too, foo-3; the id is changed on the passed layout itself.
                var id = layout.Id;
                var number = 2;
                while (s.CustomLayouts.Any(c => c.Id == layout.Id)) layout.Id = $"{id}-{number++}";
            }
            fits = layout.Format == s.PrintFormat;
            var index = s.CustomLayouts.FindIndex(c => c.Id == layout.Id);
            if (index >= 0) s.CustomLayouts[index] = layout.Copy();
            else s.CustomLayouts.Add(layout.Copy());
            // As on import, only a new layout made for the current paper is enabled, at the front
            // of the list.
            if (wasNew && fits && !s.EnabledLayouts.Contains(layout.Id)) s.EnabledLayouts.Insert(0, layout.Id);
        });
        // The session files now belong to a saved layout, so they are forgotten before closing.
        _editorFiles.Clear();
        CloseEditor(discard: false);
        LoadCustomLayouts(settings);
        foreach (var builtIn in Items) builtIn.SetEnabledSilently(settings.EnabledLayouts.Contains(builtIn.Template.Id));
        UpdateFits(settings);
        var message = $"„{layout.Label}“ {(wasNew ? "angelegt" : "gespeichert")}: {layout.Summary}.";
        message += wasNew
            ? (fits ? " Gäste können es jetzt wählen." : " " + PaperHint(layout, settings))
            : fits ? "" : " " + PaperHint(layout, settings);
        ShowCustom(message, false);
    }

    private List<string> _editorFiles = new();

    /// <summary>
    /// Removes the editor; on discard, deletes the image files this session created that no saved
    /// settings refer to, then tells the editor it was closed.
    /// </summary>
    private void CloseEditor(bool discard)
    {
        var editor = Editor;
        if (editor is null) return;
        // Cleared first so the page is visible again even if a deletion below fails.
        Editor = null;
        if (discard)
        {
            // A layout saved before must lose none of its backgrounds or logos just because a
            // later edit was abandoned, so only undo files nothing refers to anymore.
            var referenced = EventSettings.Images(EventSettings.Capture(_services.Settings.Load())).Select(i => i.File)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in _editorFiles.Concat(editor.CreatedFiles).Distinct())
            {
                // Only image file names are deleted, so other files passed in are never removed.
                if (referenced.Contains(file) || !EventSettings.IsImageFileName(file)) continue;
                try { File.Delete(Path.Combine(_services.Layouts.AssetsFolder, file)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { App.LogError(e); }
            }
        }
        // A new list is started, as the old one may still be referenced elsewhere.
        _editorFiles = new List<string>();
        editor.OnClosed();
    }

    /// <summary>
    /// Escape and closing the page are forwarded to the editor; leaving the page discards an
    /// unsaved edit.
    /// </summary>
    public override void OnEscape() => Editor?.OnEscape();
    public override void OnClosed() => CloseEditor(true);
}
