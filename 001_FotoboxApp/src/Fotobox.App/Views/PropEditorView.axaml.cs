using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// das Requisiten-Reich: oben der Titel, mittig die Bühne (die Vorlage mit den
/// Requisiten), darunter das Band zum Wählen und die Werkzeuge — hier alles Zeigen
/// und Greifen, die Zahlen gehören dem ViewModel.
/// </summary>
public partial class PropEditorView : UserControl
{
    private PlacedPropItem? _dragging;    // die Requisite, die der Finger gerade schiebt
    private IPointer? _dragPointer;       // welcher Finger (am Handy können es viele sein)
    private Point _last;
    private double _lastPinch = 1;

    public PropEditorView()
    {
        InitializeComponent();
        Board.Pinch += OnPinch;
        // Reset to 1 so the next pinch starts from a neutral ratio.
        Board.PinchEnded += (_, _) => { _lastPinch = 1; EndDrag(); };
        Stage.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) UpdateFrameSize(); };
        DataContextChanged += (_, _) => UpdateFrameSize();
        Strip.ScrollChanged += (_, _) => UpdateFades();
        Strip.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) UpdateFades(); };
    }

    private PropEditorViewModel? Editor => DataContext as PropEditorViewModel;

    /// <summary>
    /// Der Rahmen soll auf dem Schirm immer gleich dick aussehen, egal wie stark die
    /// Bühne die Vorlage verkleinert — darum werden seine Maße hier in Vorlagen-Pixel
    /// umgerechnet.
    /// </summary>
    private void UpdateFrameSize()
    {
        // Skip this before layout or without a canvas, where the division would break.
        if (Editor is not { CanvasWidth: > 0, CanvasHeight: > 0 } || Stage.Bounds.Width <= 0 || Stage.Bounds.Height <= 0)
            return;
        // Template pixels per screen pixel, taken from the smaller fit ratio. For example, a
        // 3000-wide template shown 600 wide gives a ratio of 0.2 and a scale of 5, so a thickness
        // of 10 template pixels appears as 2 on screen.
        var scale = 1 / Math.Min(Stage.Bounds.Width / Editor.CanvasWidth, Stage.Bounds.Height / Editor.CanvasHeight);
        var resources = Board.Resources;
        resources["FrameThickness"] = new Thickness(2 * scale);
        resources["FrameGap"] = new Thickness(-8 * scale);
        resources["FrameRadius"] = new CornerRadius(6 * scale);
        resources["FrameDot"] = 12 * scale;
        resources["FrameDotStroke"] = 1.5 * scale;
        resources["FrameDotOffset"] = new Thickness(-6 * scale);
    }

    /// <summary>
    /// Die Blenden am Band zeigen nur, wo es weitergeht.
    /// </summary>
    private void UpdateFades()
    {
        FadeLeft.Opacity = Strip.Offset.X > 1 ? 1 : 0;
        // The 1-pixel slack keeps rounding from leaving a fade visible at either end.
        FadeRight.Opacity = Strip.Offset.X + Strip.Viewport.Width < Strip.Extent.Width - 1 ? 1 : 0;
    }

    private void OnPropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Set before any early return, so the board never treats this press as a tap beside the
        // props and clears the selection.
        e.Handled = true;
        if (Editor is not { } editor || sender is not Control { DataContext: PlacedPropItem prop })
            return;
        // ein Zweiter Finger zwischendurch ändert vielleicht die Größe — er zieht die Requisite
        // nicht eine Zick-zack-Linie lang, er wird einfach ignoriert, bis der Erste frei ist
        if (_dragPointer is { } busy && busy != e.Pointer)
            return;
        editor.Select(prop);
        _dragging = prop;
        _dragPointer = e.Pointer;
        // Measured against Board, the same reference that moves use, so the deltas match.
        _last = e.GetPosition(Board);
        e.Pointer.Capture(sender as IInputElement);
    }

    private void OnPropMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging == null || e.Pointer != _dragPointer || Editor is not { } editor)
            return;
        var p = e.GetPosition(Board);
        editor.Move(_dragging, p.X - _last.X, p.Y - _last.Y);
        // Each move passes only the step since the last event.
        _last = p;
    }

    private void OnPropReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.Pointer != _dragPointer)
            return;
        e.Pointer.Capture(null);
        EndDrag();
    }

    private void OnPropCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // geht die Erfassung ohne Loslassen verloren, endet das Ziehen trotzdem —
        // sonst gehörte jeder weitere Druck noch dem alten Finger
        if (e.Pointer == _dragPointer)
            EndDrag();
    }

    private void EndDrag()
    {
        _dragging = null;
        _dragPointer = null;
    }

    private void OnBoardPressed(object? sender, PointerPressedEventArgs e)
    {
        // ein Druck auf die Requisite darf den Rahmen nicht wegschnappen, nur einer
        // daneben (oder auf den Hintergrund)
        if (!e.Handled && e.Pointer.IsPrimary && _dragPointer == null && Editor is { } editor)
            editor.Selected = null;
    }

    private void OnBoardWheel(object? sender, PointerWheelEventArgs e)
    {
        if (Editor is { } editor)
            editor.Scale(editor.Selected, e.Delta.Y > 0 ? 1.08 : 1 / 1.08);
    }

    private void OnPinch(object? sender, PinchEventArgs e)
    {
        if (Editor is not { } editor || e.Scale <= 0)
            return;
        // das Verhältnis zum letzten Moment, nicht zum Anfang: die Geste meldet den
        // Maßstab seit ihrem Beginn. Die Größe ändert sich am gerade gezogenen Stück,
        // und nur ohne ein solches am ausgewählten
        editor.Scale(_dragging ?? editor.Selected, e.Scale / _lastPinch);
        // The gesture reports the scale since it began, so this step needs the last value: 1.2
        // followed by 1.5 applies a factor of 1.25.
        _lastPinch = e.Scale;
        e.Handled = true;
    }
}
