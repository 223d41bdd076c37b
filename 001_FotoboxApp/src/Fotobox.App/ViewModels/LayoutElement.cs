using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;
using Fotobox.Core.Layouts;

namespace Fotobox.App.ViewModels;

/// <summary>One thing you can grab on the sheet: a photo field, a design, or a graphic.</summary>
/// <remarks>
/// Everything is held in 0 to 1 coordinates of the whole sheet, so moving or resizing one never touches pixels
/// or needs to be told the board's size. The owner refreshes the pixel values through <see cref="RefreshBoard"/>.
/// </remarks>
public sealed partial class LayoutElement : ObservableObject
{
    /// <summary>
    /// Kept only to read Padding, BoardWidth and BoardHeight for the pixel values; the element
    /// itself stores no pixels.
    /// </summary>
    private readonly LayoutEditorViewModel _owner;

    /// <summary>
    /// An empty file and an aspect of 0 mean the element has no image and no known shape.
    /// </summary>
    public LayoutElement(LayoutEditorViewModel owner, LayoutElementKind kind, RelRect rect, string file = "", double aspect = 0)
    {
        _owner = owner;
        Kind = kind;
        File = file;
        Aspect = aspect;
        // The rectangle is taken as given; nothing here clamps it to the 0 to 1 range.
        X = rect.X;
        Y = rect.Y;
        Width = rect.Width;
        Height = rect.Height;
    }

    /// <summary>A second stored geometry, set when the element is created.</summary>
    internal RelRect OriginalTwin { get; init; }

    /// <summary>The Original geometry.</summary>
    internal RelRect Original { get; init; }

    /// <summary>What kind of element this is.</summary>
    public LayoutElementKind Kind { get; }

    /// <summary>A photo field.</summary>
    public bool IsField => Kind == LayoutElementKind.Field;

    /// <summary>A design.</summary>
    public bool IsDesign => Kind == LayoutElementKind.Design;

    /// <summary>A graphic.</summary>
    public bool IsGraphic => Kind == LayoutElementKind.Graphic;

    /// <summary>Whether the sizing grips keep the picture's own shape rather than stretching it; true for everything but fields.</summary>
    public bool Proportional => !IsField;

    /// <summary>The image file behind the element; empty when there is none.</summary>
    public string File { get; }

    /// <summary>Width over height; 0 when unknown.</summary>
    public double Aspect { get; }

    /// <summary>Left edge, 0 to 1 of the sheet's width.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Left))]
    public partial double X { get; set; }

    /// <summary>
    /// Top edge, 0 to 1 of the sheet's height.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Top))]
    public partial double Y { get; set; }

    /// <summary>
    /// Width, 0 to 1 of the sheet's width.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PixelWidth))]
    public partial double Width { get; set; }

    /// <summary>Height, 0 to 1 of the sheet's height.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PixelHeight))]
    public partial double Height { get; set; }

    /// <summary>Whether the element is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFrame))]
    public partial bool IsSelected { get; set; }

    /// <summary>Whether the element is drawn below the photos.</summary>
    [ObservableProperty]
    public partial bool BelowPhotos { get; set; }

    /// <summary>The label of the element.</summary>
    [ObservableProperty]
    public partial string Label { get; set; } = "";

    /// <summary>The element's place in the hit order.</summary>
    [ObservableProperty]
    public partial int HitOrder { get; set; }

    /// <summary>The frame shows on every element except a design that is not selected.</summary>
    public bool ShowFrame => !IsDesign || IsSelected;

    /// <summary>
    /// Position on the board, in pixels from its own top left.
    /// </summary>
    public double Left => _owner.Padding + (X * _owner.BoardWidth);

    /// <summary>Top edge on the board, in pixels from its own top left.</summary>
    public double Top => _owner.Padding + (Y * _owner.BoardHeight);

    /// <summary>The width on the board in pixels, at least 1.</summary>
    public double PixelWidth => Math.Max(1, Width * _owner.BoardWidth);

    /// <summary>The height on the board in pixels, at least 1.</summary>
    public double PixelHeight => Math.Max(1, Height * _owner.BoardHeight);

    /// <summary>The element as the rectangle it is stored as.</summary>
    public RelRect Rect => new(X, Y, Width, Height);

    /// <summary>Sets position and size from the given rectangle.</summary>
    internal void Set(RelRect rect)
    {
        // Each assignment raises its own change notice, so a listener may briefly see the new
        // position paired with the old size.
        X = rect.X;
        Y = rect.Y;
        Width = rect.Width;
        Height = rect.Height;
    }

    /// <summary>
    /// Recalculate the displayed place and size from the element once again. Called by the owner alone, when the board itself has changed.
    /// </summary>
    internal void RefreshBoard()
    {
        // Left, Top and the pixel sizes are worked out from the owner's padding and board size on
        // every read, so a change to the board alone raises no notice; these four make the view
        // read them again. For example, padding 10 and a board 800 wide turn an X of 0.25 into a
        // Left of 10 + 200 = 210.
        OnPropertyChanged(nameof(Left));
        OnPropertyChanged(nameof(Top));
        OnPropertyChanged(nameof(PixelWidth));
        OnPropertyChanged(nameof(PixelHeight));
    }
}
