using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.App.Printing;
using Fotobox.App.Sharing;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;
/// die galerie: ein blatt, aus dem man sich bedient — wie am buffet, nicht an der kasse.
/// alle fotos des besuchs als zellen; tippt man eins an, schiebt es sich nach vorn,
/// größer, mit seiner wanne darunter. andere wege: QR, Wi-Fi, erneut drucken.
/// kein modus, kein neuer bildschirm; weg ist weg.
/// eine instanz pro besuch.
public sealed partial class GalleryViewModel : ViewModelBase, IDisposable
{
    // was einer zelle an bitmap gehört
    public const int ThumbnailSide = 400;
    /// <summary>
    /// The open image is loaded at 1800 px, the grid cells at ThumbnailSide (400 px).
    /// </summary>
    private const int DetailSide = 1800;
    // zwei, nicht mehr: läuft je einer auf jedem kern, ruckelt die von eben.
    private const int ParallelThumbnails = 2;
    private readonly AppServices _services;
    private readonly AppSettings _settings;
    private readonly Action _touched;
    private readonly Action _close;
    private readonly CancellationTokenSource _closed = new();

    private int _detail;
    private bool _disposed;

    public GalleryViewModel(AppServices services, AppSettings settings,
        Action touched, Action close)
    {
        _services = services;
        _settings = settings;
        _touched = touched;
        _close = close;
        Items = [];
        IsLoading = true;
        // The list loads from the constructor. Dispose cancels it through _closed.
        Loaded = LoadAsync(_closed.Token);
    }

    /// wird die liste fertig, werden die vorschauen geholt.
    public Task Loaded { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountText))]
    public partial IReadOnlyList<GalleryItem> Items { get; private set; }

    /// solange geladen wird, zeigt das büffet nichts leeres.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsLoading { get; private set; }

    public bool IsEmpty => !IsLoading && Items.Count == 0;
    public string CountText => Items.Count == 1 ? "1 Bild" : $"{Items.Count} Bilder";
    public string Eyebrow => string.IsNullOrWhiteSpace(_settings.Design.Line1)
        ? "GALERIE" : _settings.Design.Line1.Trim().ToUpper(CultureInfo.GetCultureInfo("de-DE"));
    public string Hint => _settings.SharingEnabled
        ? (_settings.GalleryReprintsAllowed
            ? "Tippt auf ein Bild, um es aufs Handy zu holen oder nachzudrucken."
            : "Tippt auf ein Bild, um es aufs Handy zu holen.")
        : (_settings.GalleryReprintsAllowed
            ? "Tippt auf ein Bild, um es groß zu sehen und nachzudrucken."
            : "Tippt auf ein Bild, um es groß zu sehen.");

    // — was offen ist, liegt im Feld selbst: liegt eins, ist es offen —
    //   kein Schalter, der aus der Sicht fiele
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsDetail), nameof(IsGrid),
        nameof(DetailIsBare), nameof(DetailSource), nameof(DetailTime))]
    public partial GalleryItem? Selected { get; private set; }
    public bool IsDetail => Selected is not null;
    public bool IsGrid => Selected is null;
    /// animationen und nicht gestaltete bilder stehen ohne wanne.
    public bool DetailIsBare => Selected is { } i && (i.IsAnimation || !i.Entry.Composed);
    public string DetailTime => Selected?.Time.ToUpper(CultureInfo.GetCultureInfo("de-DE")) ?? "";

    /// im kasten liegt das in voller fassung geholte, solange es noch nicht draußen
    /// ist — steht er leer, ist es die schon fertige zelle, kein ruckler.
    public Bitmap? DetailSource => DetailImage ?? Selected?.Thumbnail;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailSource))]
    public partial Bitmap? DetailImage { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetailAnimation))]
    public partial AnimationPlayer? DetailAnimation { get; private set; }

    public bool HasDetailAnimation => DetailAnimation is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShareQr))]
    public partial Bitmap? ShareQr { get; private set; }
    public bool HasShareQr => ShareQr is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWifiQr))]
    public partial Bitmap? WifiQr { get; private set; }
    public bool HasWifiQr => WifiQr is not null;

    public string WifiName => _settings.ShareWifiName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicker))]
    public partial PrintPickerViewModel? Picker { get; private set; }
    public bool HasPicker => Picker is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPrintStatus))]
    public partial string? PrintStatus { get; private set; }
    public bool HasPrintStatus => !string.IsNullOrEmpty(PrintStatus);

    /// der zuletzt angestoßene nachdruck.
    public Task Printing { get; private set; } = Task.CompletedTask;

    /// wer an der galerie rührt, hält den aufnehmer auf — ein kind, das hier noch sucht,
    /// bekommt zeit.
    public void Touch() => _touched();

    // — die liste: einmal, von der platte, ohne bild
    private async Task LoadAsync(CancellationToken token)
    {
        try
        {
            var entries = await Task.Run(() => _services.Results
                .ForFolder(_services.SessionFolder.Path), token);
            // If disposed while listing, no GalleryItem is created, so Dispose has nothing left
            // over to free.
            if (_disposed) return;
            Items = entries.Select(e => new GalleryItem(e)).ToList();
        }
        catch (OperationCanceledException) { return; } // weg ist weg
        catch (Exception e) { App.LogError(e); }
        finally { IsLoading = false; }
        // die liste ist da, ehe das erste bild gelesen ist; die zellen ziehen nach.

        // — die vorschauen: zwei auf einmal, nicht alle
        var gate = new SemaphoreSlim(ParallelThumbnails);
        try
        {
            // This also runs after a failed listing; Items is then empty. A cancelled WaitAsync
            // returns before the try, so Release only follows a slot that was actually taken.
            await Task.WhenAll(Items.Select(async item =>
            {
                try { await gate.WaitAsync(token); }
                catch (OperationCanceledException) { return; }
                try
                {
                    var thumbnail = await Task.Run(
                        () => new Bitmap(new MemoryStream(
                            ImageTools.LoadForDisplay(item.Entry.ShownPath, ThumbnailSide))), token);
                    // If the item was already disposed, SetThumbnail frees the bitmap itself.
                    item.SetThumbnail(thumbnail);
                    // While the open item has no full image yet, DetailSource falls back to this
                    // thumbnail, so it is re-announced.
                    if (Selected == item) OnPropertyChanged(nameof(DetailSource));
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { App.LogError(e); }
                finally { gate.Release(); }
            }));
        }
        finally { gate.Dispose(); }
    }

    // — antippen
    [RelayCommand]
    private async Task OpenAsync(GalleryItem item)
    {
        _touched();
        // Each tap gets a number. After every await, a mismatch means another tap or Back came in
        // between, and the result is disposed instead of shown.
        var detail = ++_detail;
        // Clear before selecting, so no image, QR code or picker of the previous item shows with
        // the new one.
        ClearDetail();
        Selected = item;
        OfferReprint(item);
        var token = _closed.Token;
        try
        {
            if (item.IsAnimation)
            {
                var player = await Task.Run(
                    () => new AnimationPlayer(item.Entry.ShownPath), token);
                if (detail != _detail || _disposed) { player.Dispose(); return; }
                ReplaceDetailAnimation(player);
                player.Start();
            }
            else
            {
                var image = await Task.Run(
                    () => new Bitmap(new MemoryStream(
                        ImageTools.LoadForDisplay(item.Entry.ShownPath, DetailSide))), token);
                if (detail != _detail || _disposed) { image.Dispose(); return; }
                ReplaceDetailImage(image);
            }

            // die freigabe gehört zum bild, das draußen liegt — nicht zu einer kachel, die
            // hier nie sichtbar war. siehe UserViewModel.ShareCodes.
            if (_settings.SharingEnabled)
            {
                // The codes are built only after the web version for this path exists.
                await Task.Run(() => ShareService.WebVersion(
                    item.Entry.ShownPath, _settings.Sharpening), token);
                if (detail != _detail || _disposed) return;
                var (qr, wifi) = UserViewModel.ShareCodes(_services, _settings, item.Entry.ShownPath);
                ReplaceShareQr(qr);
                ReplaceWifiQr(wifi);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { App.LogError(e); }
    }

    // — zurück: der zweite tipp, der schriftzug oben, die pille, die escape-taste
    [RelayCommand]
    private void Back()
    {
        _touched();
        if (Selected is null) { _close(); return; }
        _detail++; // was noch auf einem offenen 4K-bild rechnet, findet nichts mehr
        ClearDetail();
        Selected = null;
    }

    // — nachdrucken: nur wo der besitzer es erlaubt hat und das bild ein *foto* ist.
    //   GIF/Video druckt die fotobox ohnehin nicht: "drucken" wäre dort eine lüge
    //   und setzte den daily-limit-stempel auf nichts.
    private void OfferReprint(GalleryItem item)
    {
        if (!_settings.GalleryReprintsAllowed || item.Entry.Kind != ResultKind.Photo) return;
        // kein knopf, den das limit gleich wieder ausgraut
        var remaining = _services.RemainingPrints();
        // null means no limit and 0 means used up. With 0, the quota text replaces the picker.
        if (remaining == 0) { PrintStatus = AppServices.QuotaUsedUp(_settings); return; }
        // The setting is clamped to 1..PrintRun.MaxCopies, then capped by what remains. A setting
        // of 0 offers 1; a setting of 4 with 2 remaining offers 2.
        var max = Math.Min(Math.Clamp(_settings.PrintMaxCopies, 1, PrintRun.MaxCopies), remaining ?? int.MaxValue);
        // hier widerfährt niemandem etwas gerade; der bildschirm antwortet sofort und wartet danach
        Picker = new PrintPickerViewModel(max, copies => Printing = ReprintAsync(item, copies), _touched);
    }

    private async Task ReprintAsync(GalleryItem item, int copies)
    {
        // Captured before the await, to tell afterwards whether this image is still open.
        var detail = _detail; // das bild, dem der knopf gehörte
        // The picker is closed at once, so the same choice cannot be tapped twice while printing.
        Picker = null;
        PrintStatus = "Wird gedruckt …";
        var result = await _services.PrintResultAsync(item.Entry, copies, _settings);
        if (detail != _detail || _disposed) return; // wer in der zwischenzeit zurück ist, bekommt
        PrintStatus = result.ForGuests;           // keinen satz über ein blatt eingeblendet.
    }

    // — der rest der oberfläche zu, die wannen frei.
    private void ClearDetail()
    {
        ReplaceDetailImage(null);
        ReplaceDetailAnimation(null);
        ReplaceShareQr(null);
        ReplaceWifiQr(null);
        Picker = null;
        PrintStatus = null;
    }

    public override void OnEscape() => Back();

    public void Dispose()
    {
        // Dispose can be called repeatedly. Cancel stops the listing, the thumbnails and a pending
        // open.
        if (_disposed) return;
        _disposed = true;
        _closed.Cancel();
        ClearDetail();
        // Thumbnails still loading are freed in SetThumbnail once they arrive.
        foreach (var item in Items) item.Dispose();
    }

    // — speicher, den niemand anders hält: anderes bild her, altes weg
    private void ReplaceDetailImage(Bitmap? image)
    {
        // The new value is published before the old bitmap is freed, so the view never holds a
        // disposed bitmap. The same order holds for the three methods below.
        var old = DetailImage;
        DetailImage = image;
        old?.Dispose();
    }

    private void ReplaceDetailAnimation(AnimationPlayer? player)
    {
        var old = DetailAnimation;
        DetailAnimation = player;
        old?.Dispose();
    }

    private void ReplaceShareQr(Bitmap? image)
    {
        var old = ShareQr;
        ShareQr = image;
        old?.Dispose();
    }

    private void ReplaceWifiQr(Bitmap? image)
    {
        var old = WifiQr;
        WifiQr = image;
        old?.Dispose();
    }
}

public static class GradingConverters
{
    /// <summary>
    /// Thresholds of 0.5 and 99.5 make values that round to 0 or 100 count as at the end.
    /// </summary>
    public static readonly FuncValueConverter<double, bool> IsAboveZero =
        new(v => v > 0.5);
    public static readonly FuncValueConverter<double, bool> IsBelowHundred =
        new(v => v < 99.5);
}
