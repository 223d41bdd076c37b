using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Ein austauschbarer Fotohintergrund.</summary>
public partial class BackgroundItem : ObservableObject, IDisposable
{
    private readonly EffectsViewModel _owner;
    private readonly Func<byte[]> _thumbnail;
    private Bitmap? _thumbnailImage;

    public BackgroundItem(EffectsViewModel owner, string id, string name, Func<byte[]> thumbnail)
    {
        _owner = owner;
        _thumbnail = thumbnail;

        Id = id;
        Name = name;
        IsOwn = !BuiltInBackgrounds.IsBuiltIn(id);
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>Eigener Hintergrund des Chefs – den gibt es auch als Datei zum Ersetzen.</summary>
    public bool IsOwn { get; }

    /// <summary>
    /// Decoded on first read and then cached until Dispose. The render delegate is not called again
    /// while the cache holds.
    /// </summary>
    public Bitmap Thumbnail => _thumbnailImage ??= new Bitmap(new MemoryStream(_thumbnail()));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    public partial bool Enabled { get; set; }

    /// <summary>
    /// A background that is on can only be switched off while at least one other stays on. One that
    /// is off can always be switched on.
    /// </summary>
    public bool CanToggle => !Enabled || _owner.EnabledBackgroundCount > 1;

    [RelayCommand]
    private void Remove() => _owner.RemoveBackground(this);

    partial void OnEnabledChanged(bool oldValue, bool newValue) => _owner.OnBackgroundToggled(this, newValue);

    /// <summary>
    /// Called by the owner when the number of enabled backgrounds changes, since that count lives
    /// outside this item.
    /// </summary>
    internal void RefreshCanToggle() => OnPropertyChanged(nameof(CanToggle));

    public void Dispose() => _thumbnailImage?.Dispose();
}

/// <summary>Ein Filter aus der Auswahl.</summary>
public sealed partial class FilterItem : ObservableObject, IDisposable
{
    private readonly Func<byte[]> _preview;
    private readonly Action<FilterItem>? _guestToggled;
    private Bitmap? _previewImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggleGuests))]
    private bool _forGuests;

    [ObservableProperty]
    private string _label;

    public FilterItem(string id, string label, Func<byte[]> preview, string description = "", bool forGuests = true,
        Action<FilterItem>? guestToggled = null)
    {
        _preview = preview;
        _guestToggled = guestToggled;

        Id = id;
        Description = description;
        _forGuests = forGuests;
        _label = label;
    }

    public string Id { get; }

    public string Description { get; }

    [ObservableProperty]
    public partial bool IsLastForGuests { get; set; }

    /// <summary>Der letzte Filter kann nicht aus dem Mitmach-Menü fliegen.</summary>
    public bool CanToggleGuests => !ForGuests || !IsLastForGuests;

    public Bitmap Preview => _previewImage ??= new Bitmap(new MemoryStream(_preview()));

    /// <summary>Beim nächsten Öffnen aus dem bekannten Foto neu berechnen (die Vorschau wirkt über Helligkeit und Kontrast).</summary>
    public void RefreshPreview()
    {
        Bitmap? old = _previewImage;
        _previewImage = null;
        // Listeners are told before the old bitmap is disposed, so the view drops it first. The
        // next read of Preview renders it anew.
        OnPropertyChanged(nameof(Preview));
        old?.Dispose();
    }

    /// <summary>
    /// Without a callback, the change stays local to this item.
    /// </summary>
    partial void OnForGuestsChanged(bool value) => _guestToggled?.Invoke(this);

    /// <summary>
    /// CanToggleGuests depends on both flags, so it is re-announced from either side.
    /// </summary>
    partial void OnIsLastForGuestsChanged(bool value) => OnPropertyChanged(nameof(CanToggleGuests));

    public void Dispose() => _previewImage?.Dispose();
}

/// <summary>Eine Farbstimmung <c>.cube</c> aus den eigenen.</summary>
public sealed partial class CustomLookItem : ObservableObject, IDisposable
{
    private readonly EffectsViewModel _owner;
    private readonly bool _loaded;
    private readonly Func<byte[]> _preview;
    private Bitmap? _previewImage;

    public CustomLookItem(EffectsViewModel owner, CustomLook look, bool available, Func<byte[]> preview)
    {
        _owner = owner;
        _preview = preview;

        File = look.File;
        Available = available;
        Name = look.Name;
        // Kept within 0 to 100, for example a stored 140 becomes 100 and -5 becomes 0.
        Strength = Math.Clamp(look.Strength, 0, 100);
        // Set last on purpose. Assigning Name and Strength above already raises the change
        // handlers, and they stay silent until here, so building the item is not reported as an
        // edit.
        _loaded = true;
    }

    public string File { get; }

    /// <summary>Die Datei ist da – ein fehlendes <c>.cube</c> listet der Chef weiter auf, damit er erfährt, dass es fehlt, und es wiederfindet.</summary>
    public bool Available { get; }

    /// <summary>Ein Grading, nicht ein LUT – eine andere Datei, dieselben Werte im Bearbeiten.</summary>
    public bool IsGrading { get; init; }

    /// <summary>Was am Eintrag als Art der Stimmung steht.</summary>
    public string Kind => IsGrading ? "Eigenes Grading" : ".cube-Datei";

    public bool Missing => !Available;

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial double Strength { get; set; }

    /// <summary>Die Vorschau mit dieser Stimmung – beim Nachregeln lädt der Balken sie neu.</summary>
    public Bitmap? Preview => Available
        ? _previewImage ??= new Bitmap(new MemoryStream(_preview()))
        : null;

    /// <summary>Beim nächsten Öffnen aus dem bekannten Foto neu berechnen.</summary>
    internal void RefreshPreview()
    {
        Bitmap? old = _previewImage;
        _previewImage = null;
        OnPropertyChanged(nameof(Preview));
        old?.Dispose();
    }

    partial void OnNameChanged(string value)
    {
        if (_loaded)
        {
            _owner.OnLookEdited(this, strengthChanged: false);
        }
    }

    partial void OnStrengthChanged(double value)
    {
        if (_loaded)
        {
            _owner.OnLookEdited(this, strengthChanged: true);
        }
    }

    [RelayCommand]
    private void Remove() => _owner.RemoveLook(this);

    [RelayCommand]
    private void Edit() => _owner.EditLook(this);

    public void Dispose() => _previewImage?.Dispose();
}
