/*
 * View models for decorating a finished photo with props. PropChoice holds a prop image and its
 * aspect ratio. PlacedPropItem keeps a placed prop's center and width as fractions of the canvas
 * and derives its pixel box from them. PropEditorViewModel manages the placed list, the selection,
 * a countdown and the finish callback. The view calls Select, Move and Scale directly, buttons use
 * the generated commands, and Result turns the placed items into Media.PlacedProp values. The
 * editor disposes the photo and all choice bitmaps together.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Fotobox.App.ViewModels;

/// <summary>Ein wählbares Requisit in Anzeige-Darstellung.</summary>
public sealed class PropChoice
{
    public PropChoice(string id, string name, float aspect, Bitmap image)
    {
        Id = id;
        Name = name;
        Aspect = aspect;
        Image = image;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>Breite/Höhe.</summary>
    public float Aspect { get; }

    public Bitmap Image { get; }
}

/// <summary>
/// Ein im Editor platziertes Requisit, in Bildschirmmaßen.
/// </summary>
public sealed partial class PlacedPropItem : ObservableObject
{
    private readonly double _canvasWidth;
    private readonly double _canvasHeight;

    public PlacedPropItem(PropChoice prop, double canvasWidth, double canvasHeight,
                          double centerX, double centerY, double width)
    {
        Prop = prop;
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
        CenterX = centerX;
        CenterY = centerY;
        Width = width;
    }

    public PropChoice Prop { get; }

    /// <summary>Mittelpunkt in Canvas-Anteilen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Left))]
    private double _centerX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Top))]
    private double _centerY;

    /// <summary>Breite in Canvas-Anteilen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PixelWidth), nameof(PixelHeight), nameof(Left), nameof(Top))]
    private double _width;

    [ObservableProperty]
    private double _rotation;

    [ObservableProperty]
    private bool _isSelected;

    public double PixelWidth => Width * _canvasWidth;

    /// <summary>
    /// Height follows from the aspect ratio: on a 1000x800 canvas, Width 0.2 and Aspect 2 give 200
    /// by 100 pixels.
    /// </summary>
    public double PixelHeight => PixelWidth / Prop.Aspect;

    /// <summary>
    /// Left and Top move from the center to the top-left corner: that same box at center 0.5, 0.5
    /// gives 400 and 350.
    /// </summary>
    public double Left => CenterX * _canvasWidth - PixelWidth / 2d;

    public double Top => CenterY * _canvasHeight - PixelHeight / 2d;

    /// <summary>
    /// Rotation is passed on in degrees as the editor set it, without wrapping.
    /// </summary>
    public Media.PlacedProp ToPlaced() => new(Prop.Id, CenterX, CenterY, Width, Rotation);
}

/// <summary>
/// Requisiten-Editor in der Kabine: das fertige Foto ist der Hintergrund.
/// </summary>
public sealed partial class PropEditorViewModel : ViewModelBase, IDisposable
{
    public ObservableCollection<PlacedPropItem> Placed { get; } = [];

    public PropEditorViewModel(Bitmap photo, IReadOnlyList<PropChoice> choices, Action<bool> done,
                               TimeSpan? timeLimit = null)
    {
        Photo = photo;
        Choices = choices;
        _done = done;
        // The deadline is fixed at construction; the timer only reads it.
        _deadline = DateTime.UtcNow + (timeLimit ?? UserViewModel.DecorateTimeout);
        // Ticks every 100 ms on the UI dispatcher, so the bound countdown properties change on the
        // UI thread.
        _clock = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            (_, _) => UpdateRemaining());
        _clock.Start();
    }

    /// <summary>Ab dieser Restzeit erscheint der Countdown-Kranz.</summary>
    public static readonly TimeSpan WarningTime = TimeSpan.FromSeconds(15);

    [ObservableProperty]
    public partial double RemainingFraction { get; private set; } = 1;

    [ObservableProperty]
    public partial bool IsRunningOut { get; private set; }

    private void UpdateRemaining()
    {
        var left = _deadline - DateTime.UtcNow;
        IsRunningOut = left <= WarningTime;
        // Share of the warning window left: 7.5 s left gives 0.5, and anything above 15 s stays at
        // 1.
        RemainingFraction = Math.Clamp(left / WarningTime, 0, 1);
        if (left <= TimeSpan.Zero)
        {
            // At zero the timer only stops; the done callback is not called here.
            _clock.Stop();
        }
    }

    public Bitmap Photo { get; }

    public double CanvasWidth => Photo.PixelSize.Width;

    public double CanvasHeight => Photo.PixelSize.Height;

    public IReadOnlyList<PropChoice> Choices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private PlacedPropItem? _selected;

    partial void OnSelectedChanged(PlacedPropItem? oldValue, PlacedPropItem? newValue)
    {
        if (oldValue is not null)
        {
            // Moves the highlight flag from the old item to the new one, so the view can mark the
            // current prop.
            oldValue.IsSelected = false;
        }
        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }

    public bool HasSelection => Selected is not null;

    private readonly Action<bool> _done;

    private readonly DateTime _deadline;

    private readonly DispatcherTimer _clock;

    /// <summary>
    /// Builds a new list on each read, in the order the props were placed.
    /// </summary>
    public IReadOnlyList<Media.PlacedProp> Result => Placed.Select(p => p.ToPlaced()).ToList();

    [RelayCommand]
    private void Add(PropChoice prop)
    {
        // Gestapelt um die Mitte, jedes weitere etwas versetzt — nach 5 zurück auf den Anfang,
        // sonst wandern sie aus dem Bild.
        var offset = Placed.Count % 5 * 0.04;
        // Wide props (aspect 1.4 or more) start at 26 % of the canvas width, others at 18 %.
        var width = prop.Aspect >= 1.4d ? 0.26d : 0.18d;
        // With two props already placed the offset is 0.08, so the new one is centered at 0.58,
        // 0.46; the sixth starts again at 0.5, 0.38.
        var item = new PlacedPropItem(prop, CanvasWidth, CanvasHeight,
            0.5d + offset, 0.38d + offset, width);
        Placed.Add(item);
        Selected = item;
    }

    [RelayCommand]
    private void Remove()
    {
        if (Selected is null)
        {
            return;
        }
        Placed.Remove(Selected);
        // Falls back to the prop added most recently, or null once the list is empty.
        Selected = Placed.LastOrDefault();
    }

    [RelayCommand]
    private void Bigger() => Scale(Selected, 1.15d);

    [RelayCommand]
    private void Smaller() => Scale(Selected, 1 / 1.15d);

    [RelayCommand]
    private void RotateLeft()
    {
        if (Selected is not null)
        {
            Selected.Rotation -= 15d;
        }
    }

    [RelayCommand]
    private void RotateRight()
    {
        if (Selected is not null)
        {
            Selected.Rotation += 15d;
        }
    }

    [RelayCommand]
    private void Done() => _done(true);

    [RelayCommand]
    private void Skip() => _done(false);

    public void Select(PlacedPropItem item) => Selected = item;

    /// <summary>Verschiebt ein Requisit um Pixel, geklemmt auf den Bildrand.</summary>
    public void Move(PlacedPropItem item, double dx, double dy)
    {
        // dx and dy are divided by the photo's pixel size, so they must be in photo pixels. Only
        // the center is clamped, so a prop can hang half over the edge.
        item.CenterX = Math.Clamp(item.CenterX + dx / CanvasWidth, 0, 1);
        item.CenterY = Math.Clamp(item.CenterY + dy / CanvasHeight, 0, 1);
    }

    public void Scale(PlacedPropItem? item, double factor)
    {
        if (item is not null)
        {
            // Kept between 5 % and 120 % of the canvas width: 1.0 grows to 1.15, then stops at
            // 1.2.
            item.Width = Math.Clamp(item.Width * factor, MinWidth, MaxWidth);
        }
    }

    private const double MinWidth = 0.05d;

    private const double MaxWidth = 1.2d;

    public void Dispose()
    {
        // The photo and every choice bitmap are disposed, so none of them may be shown after this.
        _clock.Stop();
        Photo.Dispose();
        foreach (var choice in Choices)
        {
            choice.Image.Dispose();
        }
    }
}
