/*
 * Loads the GIF and Boomerang settings once in the constructor, then writes each later change of
 * the three bound properties straight back through the settings store. The _loaded flag keeps the
 * constructor's own assignments from saving. SharingOff has no field of its own; it is read from
 * the store each time it is asked for and is announced again whenever the page is shown.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Settings → Ablauf: GIF and Boomerang capture. Auto-save: nothing to press.
/// </summary>
public partial class CaptureModesViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly bool _loaded;

    public IReadOnlyList<Choice<int>> FrameOptions { get; } =
        [new(3, "3 Fotos"), new(4, "4 Fotos"), new(6, "6 Fotos")];

    public CaptureModesViewModel(AppServices services)
    {
        _services = services;
        var settings = services.Settings.Load();
        GifEnabled = settings.GifEnabled;
        BoomerangEnabled = settings.BoomerangEnabled;
        // A stored frame count that matches none of the options, e.g. 5, falls back to index 1,
        // the 4-photo choice.
        SelectedFrames = FrameOptions.FirstOrDefault(f => f.Value == settings.GifFrames) ?? FrameOptions[1];
        _loaded = true;
    }

    [ObservableProperty] private bool _gifEnabled;
    [ObservableProperty] private bool _boomerangEnabled;
    [ObservableProperty] private Choice<int>? _selectedFrames;

    /// <summary>True while photo sharing is off.</summary>
    public bool SharingOff => !_services.Settings.Load().SharingEnabled;

    public override void OnShown()
    {
        // Raised here so the view re-reads the sharing flag, which another settings page may have
        // changed.
        OnPropertyChanged(nameof(SharingOff));
    }

    partial void OnGifEnabledChanged(bool value) => Save();
    partial void OnBoomerangEnabledChanged(bool value) => Save();
    partial void OnSelectedFramesChanged(Choice<int>? value) => Save();

    private void Save()
    {
        // Returns during construction, when the property assignments also fire these handlers, and
        // when no frame choice exists to store.
        if (!_loaded || SelectedFrames is null) return;
        _services.Settings.Update(s =>
        {
            s.GifEnabled = GifEnabled;
            s.BoomerangEnabled = BoomerangEnabled;
            s.GifFrames = SelectedFrames.Value;
        });
    }
}
