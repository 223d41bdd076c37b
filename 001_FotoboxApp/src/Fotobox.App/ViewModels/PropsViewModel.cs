/*
 * Keeps the list of props for the settings screen: built-in props first, then imported files, each
 * with an enabled flag that is saved as the settings' list of disabled ids. Each PropItem holds a
 * reference back to PropsViewModel, and changing Enabled calls OnToggled, which saves the setting
 * and refreshes every item's CanToggle. Load rebuilds Items from settings while _updating stops
 * saves. Import and Remove change the settings first and then reload.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Eine Requisite: mitgeliefert oder eine importierte Datei. Das Bild wird
/// beim ersten Anzeigen geholt, nicht beim Laden der Liste.
/// </summary>
public partial class PropItem : ObservableObject, IDisposable
{
    private readonly PropsViewModel _owner;
    /// <summary>
    /// Produces the image bytes. It is only called the first time Image is read, and the resulting
    /// Bitmap is kept in _image until Dispose.
    /// </summary>
    private readonly Func<byte[]> _render;
    private Bitmap? _image;

    public PropItem(PropsViewModel owner, string id, string name, Func<byte[]> image)
    {
        _owner = owner;
        _render = image;
        Id = id;
        Name = name;
        // Only props that are not built in count as own, and Remove ignores any item that is not
        // own.
        IsOwn = !Props.IsBuiltIn(id);
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsOwn { get; }

    /// <summary>Beim ersten Zugriff gemalt und danach gehalten.</summary>
    public Bitmap Image => _image ??= new Bitmap(new MemoryStream(_render()));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _enabled;

    /// <summary>
    /// Runs on every set, including the object initializer in Load, where the owner's _updating
    /// flag makes OnToggled return at once.
    /// </summary>
    partial void OnEnabledChanged(bool value) => _owner.OnToggled(this, value);

    /// <summary>Die letzte freigegebene Requisite lässt sich nicht abschalten.</summary>
    public bool CanToggle => !Enabled || _owner.EnabledCount > 1;

    [RelayCommand]
    private void Remove() => _owner.Remove(this);

    /// <summary>
    /// CanToggle depends on how many items are enabled across the whole list, which one item cannot
    /// observe, so the owner calls this after each change.
    /// </summary>
    internal void RefreshCanToggle() => OnPropertyChanged(nameof(CanToggle));

    public void Dispose() => _image?.Dispose();
}

public partial class PropsViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly bool _loaded;
    /// <summary>
    /// Set while Load builds items or OnToggled reverts a change, so those writes to Enabled are
    /// not saved.
    /// </summary>
    private bool _updating;

    /// <summary>Mitgelieferte zuerst, importierte danach.</summary>
    public ObservableCollection<PropItem> Items { get; } = [];

    public PropsViewModel(AppServices services)
    {
        _services = services;
        var settings = services.Settings.Load();
        PropsEnabled = settings.PropsEnabled;    // vor _loaded, sonst speichert OnPropsEnabledChanged den Wert zurück
        Load(settings);
        _loaded = true;
    }

    /// <summary>
    /// Counts the list again on each call. CanToggle calls it once per item.
    /// </summary>
    public int EnabledCount => Items.Count(i => i.Enabled);

    [ObservableProperty] private bool _propsEnabled;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isError;

    private void Load(AppSettings settings)
    {
        _updating = true;

        // Copies the old items first so their bitmaps are disposed only after they have left the
        // collection.
        var old = Items.ToList();
        Items.Clear();
        foreach (var item in old)
            item.Dispose();

        var disabled = settings.DisabledProps.ToHashSet();
        foreach (var p in Props.All)
        {
            var id = p.Id;
            Items.Add(new PropItem(this, id, p.Name, () => _services.Effects.PropPng(id, 220)) { Enabled = !disabled.Contains(id) });
        }
        // Duplicate file names are dropped, and files without a definition are skipped. The
        // enabled state is looked up by the definition's id.
        foreach (var file in settings.PropImages.Distinct())
        {
            var def = _services.Effects.OwnPropDefinition(file);
            if (def is not null)
                Items.Add(new PropItem(this, def.Id, def.Name, () => _services.Effects.PropPng(file, 220)) { Enabled = !disabled.Contains(def.Id) });
        }
        _updating = false;
        RefreshCanToggle();
    }

    public void OnToggled(PropItem item, bool enabled)
    {
        if (_updating)
            return;
        // Enabled has already changed when this runs. With two items enabled, turning one off
        // leaves a count of 1 and is saved. Turning off the other leaves 0, so it is switched back
        // on without saving and an error is shown.
        if (!enabled && EnabledCount == 0)
        {
            // Zurücksetzen, ohne erneut zu speichern.
            _updating = true;
            item.Enabled = true;
            _updating = false;
            Show("Mindestens eine Requisite muss freigegeben sein.", true);
            return;
        }
        Message = null;
        // Saves the complete list of disabled ids, replacing the stored list.
        var disabled = Items.Where(i => !i.Enabled).Select(i => i.Id).ToList();
        _services.Settings.Update(s => s.DisabledProps = disabled);
        RefreshCanToggle();
    }

    private void RefreshCanToggle()
    {
        foreach (var item in Items)
            item.RefreshCanToggle();
    }

    public void Import(string path)
    {
        try
        {
            // The returned name becomes the key stored in the settings' list of prop images.
            var name = _services.Layouts.Import(path, "requisite");
            // Frisch freigegeben, sonst liegt eine neue Datei im Ordner und nichts nutzt sie.
            var settings = _services.Settings.Update(s => { s.PropImages.Add(name); s.DisabledProps.Remove(name); });
            Load(settings);
            Show(Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? "Requisite hinzugefügt und freigegeben."
                : "Requisite hinzugefügt. Ein JPG hat keinen durchsichtigen Hintergrund; schöner wird es mit einem PNG.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Show(ex.Message, true);
        }
    }

    public void Remove(PropItem item)
    {
        if (!item.IsOwn)
            return;
        // Applies the same rule as OnToggled: the last enabled item is kept.
        if (item.Enabled && EnabledCount == 1)
        {
            Show("Das ist die einzige freigegebene Requisite. Erst eine andere freigeben.", true);
            return;
        }
        var settings = _services.Settings.Update(s => { s.PropImages.Remove(item.Id); s.DisabledProps.Remove(item.Id); });
        Load(settings);
        Message = null;
    }

    public override void OnShown()
    {
        // Nur neu laden, wenn sich die Liste oder die Freigaben geändert haben.
        var settings = _services.Settings.Load();
        var disabled = settings.DisabledProps.ToHashSet();
        var desired = Props.All.Select(p => p.Id).Concat(
            settings.PropImages.Distinct().Where(f => _services.Effects.OwnPropDefinition(f) is not null)).ToList();
        var shown = Items.Select(i => i.Id).ToList();
        // Reloads when the id sequence differs or when an item's state contradicts the disabled
        // set (enabled although listed, or disabled although not listed). Otherwise the existing
        // items and their bitmaps stay.
        if (!desired.SequenceEqual(shown) || Items.Any(i => i.Enabled == disabled.Contains(i.Id)))
            Load(settings);
    }

    public override void OnClosed()
    {
        foreach (var item in Items)
            item.Dispose();
    }

    private void Show(string message, bool isError)
    {
        Message = message;
        IsError = isError;
    }

    partial void OnPropsEnabledChanged(bool value)
    {
        // While the constructor sets the initial value, _loaded is still false, so nothing is
        // saved.
        if (_loaded)
            _services.Settings.Update(s => s.PropsEnabled = value);
    }
}
