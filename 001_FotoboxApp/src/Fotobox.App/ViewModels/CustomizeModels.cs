/*
 * View-model items for a customising screen: colour swatches, font choices, theme chips and layout
 * entries. ColorChoice and FontChoice hold only values fixed at construction, plus the swatch's
 * selected flag. PresetItem and LayoutItem render their preview bitmaps through the owning
 * LayoutsViewModel on first read and cache them until Invalidate drops them. A user change to
 * LayoutItem.Enabled is reported back to that owner, while SetEnabledSilently changes it without
 * that report.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;
using Fotobox.Core.Layouts;

namespace Fotobox.App.ViewModels;

public sealed partial class ColorChoice : ObservableObject
{
    public ColorChoice(string hex, string label)
    {
        Hex = hex;
        Label = label;
        var color = Color.Parse(hex);
        Brush = new SolidColorBrush(color);
        // Weighted channel sum on a 0–255 scale picks a dark check on bright swatches and a white
        // one on dark swatches: white gives 255 > 150 (dark check), pure red gives 0.299 × 255 ≈
        // 76 (white check).
        var bright = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B > 150;
        CheckBrush = new SolidColorBrush(
            bright ? Color.Parse("#1B1C20") : Colors.White);
    }

    public string Hex { get; }
    public string Label { get; }
    public IBrush Brush { get; }
    public IBrush CheckBrush { get; }
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Ignores surrounding whitespace in the argument, a leading '#' on either side and letter
    /// case, so " #ff00aa" matches "#FF00AA". A null argument never matches.
    /// </summary>
    public bool Is(string? hex) =>
        string.Equals(
            hex?.Trim().TrimStart('#'), Hex.TrimStart('#'),
            StringComparison.OrdinalIgnoreCase);
}

public sealed record FontChoice(
    string Value, string Label, FontFamily Family, FontWeight Weight = FontWeight.Normal,
    double SampleSize = 24)
{
    /// <summary>
    /// Shared family for the classic ampersand, with Georgia listed as a fallback.
    /// </summary>
    private static readonly FontFamily Cormorant = new(
        "avares://Fotobox/Assets/Fonts#Cormorant Garamond, Georgia");

    /// The `&` travels with the names: classic or modern, never a mix.
    public FontFamily AmpersandFamily =>
        Value == "modern" ? Family : Cormorant;

    /// <summary>
    /// Only the "modern" value keeps the upright ampersand in the names' own family. Every other
    /// value gets italic Cormorant.
    /// </summary>
    public FontStyle AmpersandStyle =>
        Value == "modern" ? FontStyle.Normal : FontStyle.Italic;
}

/// One colour theme, shown as a chip with its preview.
public sealed partial class PresetItem : ObservableObject
{
    private readonly LayoutsViewModel _owner;
    private Bitmap? _preview;

    public PresetItem(LayoutsViewModel owner, DesignPreset? preset)
    {
        _owner = owner;
        Preset = preset;
        // One chip serves both "Ohne" and presets, so the three
        // brushes are always set, with Transparent for Ohne.
        Background = preset is null
            ? Brushes.Transparent
            : SolidColorBrush.Parse(preset.BackgroundColor);
        Ink = preset is null
            ? Brushes.Transparent
            : SolidColorBrush.Parse(preset.TextColor);
        Accent = preset is null
            ? Brushes.Transparent
            : SolidColorBrush.Parse(preset.AccentColor);
    }

    /// Null for the ohne entry.
    public DesignPreset? Preset { get; }
    public bool IsNone => Preset is null;
    /// "Ohne" fills no colours.
    public bool HasColors => Preset is not null;
    public string Name => Preset?.Name ?? "Ohne";
    public string Tip => Preset is null
        ? "Ohne Namen, Zeile und Datum drucken"
        : "Farben, Schrift und Schmuck übernehmen";
    public IBrush Background { get; }
    public IBrush Ink { get; }
    public IBrush Accent { get; }
    [ObservableProperty] private bool _isActive;

    // Rendered on first access only.
    public Bitmap Preview => _preview ??=
        new Bitmap(new MemoryStream(_owner.RenderPresetPreview(Preset, 360)));

    /// <summary>
    /// Clears the cache before notifying, so a binding that re-reads Preview gets a fresh render.
    /// The old bitmap is disposed only after the notification.
    /// </summary>
    public void Invalidate()
    {
        var old = _preview;
        _preview = null;
        OnPropertyChanged(nameof(Preview));
        old?.Dispose();
    }
}

/// One layout, its picture and its checkbox, bound separately.
public sealed partial class LayoutItem : ObservableObject
{
    private readonly LayoutsViewModel _owner;
    private Bitmap? _preview;
    private bool _enabled;

    public LayoutItem(LayoutsViewModel owner, LayoutTemplate template, bool enabled)
    {
        _owner = owner;
        Template = template;
        _enabled = enabled;
    }

    public LayoutTemplate Template { get; }
    public string Name => Template.Name;
    /// For the tips where Name is not enough.
    public string Detail =>
        Template.PhotoCount == 1
            ? "1 Foto"
            : $"{Template.PhotoCount} Fotos" +
              (Template.Strip ? ", zwei Streifen pro Blatt" : "");

    public bool Enabled
    {
        get => _enabled;
        // Does nothing when the value is unchanged. Otherwise it raises both notifications, then
        // calls the owner with this item.
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanToggle));
            _owner.OnEnabledChanged(this, null);
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _fits = true;

    /// A layout that does not fit can still be unticked, but not ticked.
    public bool CanToggle => Fits || Enabled;

    /// <summary>
    /// Same update and notifications as the Enabled setter, but without calling the owner's
    /// OnEnabledChanged.
    /// </summary>
    internal void SetEnabledSilently(bool value)
    {
        if (_enabled == value) return;
        _enabled = value;
        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(CanToggle));
    }

    [ObservableProperty] private bool _hasOverlay;

    /// Rendered on first access and dropped again by Invalidate.
    public Bitmap Preview =>
        _preview ??= new Bitmap(new MemoryStream(_owner.RenderPreview(Template, 320)));

    /// <summary>
    /// Same order as PresetItem.Invalidate. The next read of Preview renders again at size 320.
    /// </summary>
    public void Invalidate()
    {
        var old = _preview;
        _preview = null;
        OnPropertyChanged(nameof(Preview));
        old?.Dispose();
    }
}
