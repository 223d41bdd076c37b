using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Layouts;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Ein wählbarer Stil für den Schriftzug. Die Vorschau nutzt die gebündelten
/// Familien, damit nichts von einer Schrift des Laptops abhängt.
/// </summary>
public sealed partial class FontTile : ObservableObject
{
    public FontTile(string key, string label, FontFamily family, FontWeight weight)
    {
        Key = key;
        Label = label;
        Family = family;
        Weight = weight;
    }

    public string Key { get; }
    public string Label { get; }
    public FontFamily Family { get; }
    public FontWeight Weight { get; }

    [ObservableProperty] private bool _isSelected;
}

/// <summary>Eine wählbare Vorlage mit Miniatur der echten Ausgabe.</summary>
public sealed partial class LayoutTile : ObservableObject
{
    private readonly SetupAppearanceViewModel _owner;
    private Bitmap? _preview;

    public LayoutTile(SetupAppearanceViewModel owner, LayoutTemplate template, string label)
    {
        _owner = owner;
        Template = template;
        Label = label;
        // Set through the field, so no change notification fires during construction.
        // UpdateLayouts sets the real value right after.
        _fits = true;
    }

    public LayoutTemplate Template { get; }
    public string Label { get; }

    /// <summary>Ob die Vorlage angeboten wird.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _isEnabled;

    /// <summary>Ob sie im gewählten Format gedruckt werden kann.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Detail), nameof(CanToggle))]
    private bool _fits;

    /// <summary>
    /// Einschalten geht nur, wenn die Vorlage ins Format passt; eine
    /// eingeschaltete lässt sich immer ausschalten.
    /// </summary>
    public bool CanToggle => Fits || IsEnabled;

    public string Detail => Fits
        ? Template.PhotoCount == 1 ? "1 Foto" : $"{Template.PhotoCount} Fotos"
        : "nur auf 10 × 15";

    /// <summary>
    /// Vorschau, beim ersten Abruf erzeugt. Sie kommt aus dem Druck-Renderer
    /// selbst und folgt der gewählten Schrift.
    /// </summary>
    public Bitmap Preview => _preview ??= new Bitmap(
        new MemoryStream(_owner.RenderPreview(Template)));

    /// <summary>Baut die Vorschau beim nächsten Einblenden neu auf.</summary>
    public void Invalidate()
    {
        // The field is cleared and the change announced before the old bitmap is disposed. A
        // binding that reads Preview again gets a fresh render.
        var old = _preview;
        _preview = null;
        OnPropertyChanged(nameof(Preview));
        old?.Dispose();
    }
}

/// <summary>
/// Der Brand und die Vorlagen einer Veranstaltung: Name, Text, Schrift,
/// Datum und die angebotenen Vorlagen.
/// </summary>
public partial class SetupAppearanceViewModel : ViewModelBase
{
    public const string SampleNames = "Anna & Max";
    public const string SampleLine = "Unsere Hochzeit";

    private static readonly FontFamily ClassicFamily =
        new("avares://Fotobox/Assets/Fonts#Cormorant Garamond, Georgia, Times New Roman");
    private static readonly FontFamily ScriptFamily =
        new("avares://Fotobox/Assets/Fonts#Pinyon Script, Segoe Script, Snell Roundhand");

    private readonly AppServices _services;
    /// <summary>
    /// False while the constructor assigns the loaded values. Without it, each OnXChanged would
    /// write those same values straight back.
    /// </summary>
    private readonly bool _loaded;

    private DispatcherTimer? _refreshTimer;

    public SetupAppearanceViewModel(AppServices services)
    {
        _services = services;
        var settings = services.Settings.Load();

        BrandName = settings.BrandName;
        Line1 = settings.Design.Line1;
        Line2 = settings.Design.Line2;
        ShowDate = settings.Design.ShowDate;

        Fonts =
        [
            new FontTile("modern", "Modern", FontFamily.Default, FontWeight.Light),
            new FontTile("klassisch", "Klassisch", ClassicFamily, FontWeight.Normal),
            new FontTile("handschrift", "Handschrift", ScriptFamily, FontWeight.Normal),
        ];
        foreach (var font in Fonts)
        {
            // If the saved key matches no tile, the first tile is marked. This choice exists only
            // in memory and is not saved.
            font.IsSelected = font.Key == settings.Design.Font;
        }
        if (!Fonts.Any(f => f.IsSelected))
        {
            Fonts[0].IsSelected = true;
        }

        Layouts =
        [
            new LayoutTile(this, LayoutPresets.SingleWithText, "Foto mit Text"),
            new LayoutTile(this, LayoutPresets.Four, "4 Fotos"),
            new LayoutTile(this, LayoutPresets.StripThree, "Fotostreifen"),
        ];
        UpdateLayouts(settings);

        _loaded = true;
    }

    public IReadOnlyList<FontTile> Fonts { get; }
    public IReadOnlyList<LayoutTile> Layouts { get; }

    [ObservableProperty] private string _brandName = "";

    /// <summary>Der Name zeilenweise.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewNames), nameof(IsSample))]
    private string _line1 = "";

    [ObservableProperty] private string _line2 = "";

    [ObservableProperty] private bool _showDate;

    /// <summary>
    /// Der Name für die Vorschau. Ohne eingegebenen Namen zeigt sie das feste
    /// Muster.
    /// </summary>
    public string PreviewNames =>
        string.IsNullOrWhiteSpace(Line1) ? SampleNames : Line1.Trim();

    public bool IsSample => string.IsNullOrWhiteSpace(Line1);

    [RelayCommand]
    private void SelectFont(FontTile font)
    {
        foreach (var f in Fonts)
        {
            f.IsSelected = f == font;
        }
        SaveDesign(d => d.Font = font.Key);
    }

    [RelayCommand]
    private void ToggleLayout(LayoutTile tile)
    {
        // Eine ausgeschaltete Vorlage, die nicht ins Format passt, bleibt aus.
        if (!tile.Fits && !tile.IsEnabled)
        {
            return;
        }

        var id = tile.Template.Id;
        var settings = _services.Settings.Update(s =>
        {
            // The layout's id is toggled in a set.
            var enabled = s.EnabledLayouts.ToHashSet();
            if (!enabled.Remove(id))
            {
                enabled.Add(id);
            }
            // The list is rebuilt: enabled custom layouts keep their stored order, followed by
            // enabled presets in LayoutPresets.All order. Ids that are neither custom nor preset
            // drop out.
            var stored = s.EnabledLayouts.Where(e =>
                    enabled.Contains(e) && s.CustomLayouts.Any(c => c.Id == e))
                .Concat(LayoutPresets.All.Select(l => l.Id).Where(enabled.Contains))
                .ToList();

            // At least one layout always stays on. An empty result falls back to the borderless
            // single layout.
            s.EnabledLayouts = stored.Count > 0 ? stored : [LayoutPresets.SingleBorderlessId];
        });
        UpdateLayouts(settings);
    }

    /// <summary>
    /// Die Vorschau rechnet denselben Weg wie der Druck; ohne eingegebenen
    /// Namen mit dem Muster.
    /// </summary>
    public byte[] RenderPreview(LayoutTemplate template)
    {
        var settings = _services.Settings.Load();
        // The sample names only fill an empty Line1, and the sample line is used only in that case
        // too. A Line2 without a Line1 is replaced by nothing.
        if (string.IsNullOrWhiteSpace(settings.Design.Line1))
        {
            settings.Design.Line1 = SampleNames;
            if (string.IsNullOrWhiteSpace(settings.Design.Line2))
            {
                settings.Design.Line2 = SampleLine;
            }
        }

        // No photo paths are passed, so the preview shows the layout without pictures.
        var input = _services.Layouts.Input(template, Array.Empty<string>(), settings, DateTime.Today);
        return LayoutRenderer.RenderPreview(input, 360);
    }

    public override void OnShown()
    {
        // The print format may have changed elsewhere, which changes Fits. Previews are rebuilt
        // for the current font and text.
        UpdateLayouts(_services.Settings.Load());
        foreach (var tile in Layouts)
        {
            tile.Invalidate();
        }
    }

    public override void OnClosed() => _refreshTimer?.Stop();

    /// <summary>
    /// Speichert die Gestaltung; die Vorschau liegt ein kurzes Stück zurück,
    /// damit man beim Tippen nicht dauernd neu rechnet.
    /// </summary>
    private void SaveDesign(Action<EventDesign> change)
    {
        // Skips writing while the constructor assigns the loaded values.
        if (!_loaded)
        {
            return;
        }
        _services.Settings.Update(s => change(s.Design));

        // Created on the first save. Each save restarts it, so previews rebuild 300 ms after the
        // last keystroke, not on every one.
        if (_refreshTimer is null)
        {
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _refreshTimer.Tick += (_, _) =>
            {
                // Stopped in its own tick, so it fires once per burst of changes.
                _refreshTimer.Stop();
                foreach (var tile in Layouts)
                {
                    tile.Invalidate();
                }
            };
        }
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    private void UpdateLayouts(AppSettings settings)
    {
        var format = PrintFormats.ById(settings.PrintFormat);
        foreach (var tile in Layouts)
        {
            tile.IsEnabled = settings.EnabledLayouts.Contains(tile.Template.Id);
            tile.Fits = LayoutPresets.FitsFormat(tile.Template, format);
        }
    }

    // Während des Ladens wird nichts zurückgeschrieben.
    partial void OnBrandNameChanged(string value)
    {
        if (!_loaded)
        {
            return;
        }
        // Trimmed before storing, and null becomes empty text.
        _services.Settings.Update(s => s.BrandName = value?.Trim() ?? "");
    }

    partial void OnLine1Changed(string value) =>
        SaveDesign(d => d.Line1 = value?.Trim() ?? "");

    partial void OnLine2Changed(string value) =>
        SaveDesign(d => d.Line2 = value?.Trim() ?? "");

    partial void OnShowDateChanged(bool value) =>
        SaveDesign(d => d.ShowDate = value);
}
