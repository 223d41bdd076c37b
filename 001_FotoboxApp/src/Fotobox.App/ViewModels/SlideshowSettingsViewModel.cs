/*
 * Settings page for the slideshow on the start screen, on a second screen and in the browser, plus
 * a list of this session's results where each one can be hidden or shown again. The constructor
 * reads the stored settings into observable properties. After `_loaded` is set, each property
 * change goes through `Save`, which writes the settings, passes them to the sharing service and
 * refreshes the browser address and QR code. `OnShown` subscribes to second-screen changes and
 * starts loading results. `OnClosed` unsubscribes and disposes the loaded items.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.App.Sharing;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Einstellungen › Diashow: auf der Startseite, auf dem zweiten Bildschirm und im Browser, dazu wie lange
/// jedes Bild steht und welche Bilder der Feier ausgeblendet sind.
/// </summary>
public partial class SlideshowSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Edge length in pixels passed to `ImageTools.LoadForDisplay` for each result tile.
    /// </summary>
    private const int ThumbnailSide = 360;

    private readonly AppServices _services;
    /// <summary>
    /// Set as the constructor's last step. The property assignments before it still run the change
    /// handlers, but `Save` and `SecondScreen.Apply` skip while it is false, so loading writes
    /// nothing back.
    /// </summary>
    private readonly bool _loaded;
    /// <summary>
    /// True between `OnShown` and `OnClosed`. It keeps the second-screen handler to a single
    /// subscription and tells a running load whether its results are still wanted.
    /// </summary>
    private bool _shown;

    public SlideshowSettingsViewModel(AppServices services)
    {
        _services = services;
        var settings = services.Settings.Load();
        OnStartScreen = settings.SlideshowIdleEnabled;
        OnSecondScreen = settings.SlideshowSecondScreen;
        OnWeb = settings.SlideshowWebEnabled;
        // A stored value that is not one of the options falls back to the first one. For example,
        // 45 seconds becomes 30 seconds.
        IdleMinutesToStart = IdleMinuteOptions.FirstOrDefault(o => o.Value == settings.SlideshowIdleSeconds)
            ?? IdleMinuteOptions[0];
        // An unlisted stored value falls back to index 1, which is 6 seconds.
        SecondsPerPhoto = SecondOptions.FirstOrDefault(o => o.Value == settings.SlideshowSlideSeconds)
            ?? SecondOptions[1];
        _loaded = true;
        UpdateWeb();
    }

    /// <summary>Nach wie vielen Sekunden ohne Berührung die Startseite in die Diashow übergeht.</summary>
    public IReadOnlyList<Choice<int>> IdleMinuteOptions { get; } =
    [
        new(30, "30 Sekunden"),
        new(60, "1 Minute"),
        new(120, "2 Minuten"),
        new(300, "5 Minuten"),
    ];

    /// <summary>Wie viele Sekunden jedes Bild steht.</summary>
    public IReadOnlyList<Choice<int>> SecondOptions { get; } =
    [
        new(4, "4 Sekunden"),
        new(6, "6 Sekunden"),
        new(8, "8 Sekunden"),
        new(10, "10 Sekunden"),
        new(15, "15 Sekunden"),
    ];

    [ObservableProperty] public partial bool OnStartScreen { get; set; }
    [ObservableProperty] public partial Choice<int>? IdleMinutesToStart { get; set; }
    [ObservableProperty] public partial bool OnSecondScreen { get; set; }
    [ObservableProperty] public partial bool OnWeb { get; set; }
    [ObservableProperty] public partial Choice<int>? SecondsPerPhoto { get; set; }

    public bool SecondScreenAvailable => _services.SecondScreen.HasSecondScreen;
    public bool SecondScreenMissing => !_services.SecondScreen.HasSecondScreen;
    public string SecondScreenInfo => _services.SecondScreen.Status;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWebServerWarning))]
    public partial string? WebServerWarning { get; private set; }

    public bool ShowWebServerWarning => WebServerWarning is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWebAddress))]
    public partial string? WebDisplayUrl { get; private set; }

    public bool ShowWebAddress => WebDisplayUrl is not null;

    /// <summary>Der QR-Code zur Adresse der Diashow im Browser.</summary>
    [ObservableProperty] public partial Bitmap? QrCode { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResults), nameof(HasNoResults), nameof(ResultCountText))]
    public partial IReadOnlyList<SlideshowResultItem> Results { get; private set; } = [];

    public bool HasResults => Results.Count > 0;
    public bool HasNoResults => Results.Count == 0;

    public string ResultCountText
    {
        get
        {
            // With 3 results of which 1 is hidden, this gives "3 Bilder, 1 ausgeblendet". With
            // none hidden, only the count is shown.
            var hidden = Results.Count(r => r.Hidden);
            var count = Results.Count == 1 ? "1 Bild" : $"{Results.Count} Bilder";
            return hidden == 0 ? count : $"{count}, {hidden} ausgeblendet";
        }
    }

    partial void OnOnStartScreenChanged(bool value) => Save(s => s.SlideshowIdleEnabled = value);

    partial void OnIdleMinutesToStartChanged(Choice<int>? value)
    {
        if (value is not null) Save(s => s.SlideshowIdleSeconds = value.Value);
    }

    partial void OnOnSecondScreenChanged(bool value)
    {
        Save(s => s.SlideshowSecondScreen = value);
        // Outside the constructor the second-screen service also applies the change right away.
        if (_loaded) _services.SecondScreen.Apply();
    }

    partial void OnOnWebChanged(bool value) => Save(s => s.SlideshowWebEnabled = value);

    partial void OnSecondsPerPhotoChanged(Choice<int>? value)
    {
        if (value is not null) Save(s => s.SlideshowSlideSeconds = value.Value);
    }

    /// <summary>Blendet ein Bild in Diashow und Galerie aus oder wieder ein; die Datei bleibt.</summary>
    [RelayCommand]
    private void ToggleHideFromWeb(SlideshowResultItem item)
    {
        try
        {
            // The item's flag flips only after the service call succeeds. If it throws, the error
            // is logged and the tile keeps its old state.
            _services.Results.SetHidden(item.Entry.Id, !item.Hidden);
            item.Hidden = !item.Hidden;
            OnPropertyChanged(nameof(ResultCountText));
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    public override void OnShown()
    {
        // Repeated `OnShown` calls without a close in between do not add the handler twice.
        if (!_shown)
        {
            _shown = true;
            _services.SecondScreen.Changed += OnSecondScreenStatus;
        }
        // Called directly so the second-screen properties are current even when no change event
        // has fired.
        OnSecondScreenStatus(null, EventArgs.Empty);
        UpdateWeb();
        // Fire-and-forget load. The method catches its own errors and checks `_shown` before using
        // its results.
        _ = LoadResultsAsync();
    }

    public override void OnClosed()
    {
        _shown = false;
        _services.SecondScreen.Changed -= OnSecondScreenStatus;
        // Replacing with an empty list disposes the thumbnails of the closed page.
        ReplaceResults([]);
    }

    /// <summary>Speichert die Einstellung und gibt sie an den Webserver weiter.</summary>
    private void Save(Action<AppSettings> change)
    {
        if (!_loaded) return;
        var settings = _services.Settings.Update(change);
        _services.Sharing.Apply(settings);
        UpdateWeb();
    }

    private void OnSecondScreenStatus(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(SecondScreenAvailable));
        OnPropertyChanged(nameof(SecondScreenMissing));
        OnPropertyChanged(nameof(SecondScreenInfo));
    }

    /// <summary>Adresse, QR-Code und Warnung der Diashow im Browser.</summary>
    private void UpdateWeb()
    {
        var settings = _services.Settings.Load();
        string? url = null;
        // When several apply, only one warning is shown. Sharing being off wins over a server
        // error, which wins over a missing network address.
        WebServerWarning = null;
        if (OnWeb)
        {
            if (!settings.SharingEnabled)
                WebServerWarning = "Teilen ist aus. Die Diashow im Browser läuft über den Webserver von „Teilen“: dort einschalten.";
            else if (_services.Sharing.Error is { } error)
                WebServerWarning = error;
            else if (ShareService.Address(settings) is not { } address)
                WebServerWarning = "Kein Netzwerk gefunden. Windows-Hotspot einschalten oder den Reiserouter verbinden.";
            else
                url = $"http://{address}:{_services.Sharing.Server.Port}/diashow";
        }
        // An unchanged address keeps the current QR bitmap, so it is not rebuilt on every save.
        // The warning above is still refreshed.
        if (url == WebDisplayUrl) return;
        WebDisplayUrl = url;
        // The new QR code is bound before the old bitmap is disposed, so the view never holds a
        // disposed image.
        var old = QrCode;
        QrCode = url is null ? null : new Bitmap(new MemoryStream(ShareService.QrPng(url)));
        old?.Dispose();
    }

    /// <summary>Liest die Bilder dieser Feier, dann nach und nach ihre Vorschauen.</summary>
    private async Task LoadResultsAsync()
    {
        List<SlideshowResultItem> items;
        try
        {
            // Hidden results are included on purpose, so they can be shown again from this list.
            var entries = await Task.Run(() => _services.Results.ForFolder(_services.SessionFolder.Path, includeHidden: true));
            items = entries.Select(e => new SlideshowResultItem(e)).ToList();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return;
        }
        // The page was closed while the list was being read, so the new items are discarded.
        if (!_shown)
        {
            items.ForEach(i => i.Dispose());
            return;
        }
        ReplaceResults(items);

        foreach (var item in items)
        {
            try
            {
                // Thumbnails are decoded one at a time on the thread pool. A tile whose file
                // cannot be read stays without a preview.
                var bytes = await Task.Run(() => ImageTools.LoadForDisplay(item.Entry.ShownPath, ThumbnailSide));
                item.SetThumbnail(new Bitmap(new MemoryStream(bytes)));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Ohne lesbare Datei bleibt die Kachel ohne Vorschau.
            }
            // If `Results` has been replaced by a close or a newer load, these items are already
            // disposed and loading stops.
            if (!ReferenceEquals(Results, items)) return;
        }
    }

    private void ReplaceResults(IReadOnlyList<SlideshowResultItem> items)
    {
        // The old items are disposed only after the new list is assigned, so bindings move off
        // them first.
        var old = Results;
        Results = items;
        foreach (var item in old) item.Dispose();
    }
}
