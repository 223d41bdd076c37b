/*
 * Code-behind for the layout editor. Pressing an element or one of its resize handles starts a
 * drag in the view model. Pointer moves then send the offset from the press point, and release or
 * lost capture ends the drag. The wheel, pinch gestures and arrow keys scale or nudge the selected
 * element. Frame decoration sizes are rewritten whenever the stage or layout size changes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class LayoutEditorView : UserControl
{
    private static readonly FilePickerFileType Images = new("Grafik (PNG oder JPG)")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
    };

    /// <summary>
    /// Only one pointer drives a drag at a time. Null means no drag is active, and other pointers
    /// are ignored until the drag ends.
    /// </summary>
    private IPointer? _dragPointer;
    private Point _pressed;
    /// <summary>
    /// Holds the pinch factor from the previous event. It is reset to 1 when a gesture ends so the
    /// next gesture starts fresh.
    /// </summary>
    private double _lastPinch = 1.0;

    public LayoutEditorView()
    {
        InitializeComponent();

        Board.Pinch += OnPinch;
        Board.PinchEnded += (_, _) => _lastPinch = 1.0;
        Stage.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty) UpdateFrameSize();
        };
        DataContextChanged += (_, _) => UpdateFrameSize();
    }

    private LayoutEditorViewModel? Editor => DataContext as LayoutEditorViewModel;

    private void UpdateFrameSize()
    {
        // Nothing is set until both the layout size and the stage size are known. The Bounds and
        // DataContext handlers run this again once they are.
        if (Editor is not { OuterWidth: > 0, OuterHeight: > 0 } editor
            || Stage.Bounds is not { Width: > 0, Height: > 0 } bounds)
        {
            return;
        }

        // The scale is the inverse of the smaller fit ratio. For a 600×400 stage and a 1200×1800
        // layout, the ratios are 0.5 and about 0.222, so the scale is 4.5 and FrameThickness
        // becomes 6.75.
        var scale = 1.0 / System.Math.Min(
            bounds.Width / editor.OuterWidth,
            bounds.Height / editor.OuterHeight);

        IDictionary<object, object?> resources = Board.Resources;
        resources["FrameThickness"] = 1.5 * scale;
        resources["HandleSize"] = 14.0 * scale;
        resources["HandleOffset"] = new Thickness(-7.0 * scale);
        resources["LabelSize"] = 12.0 * scale;
        resources["LabelPadding"] = new Thickness(7.0 * scale, 2.0 * scale);
        resources["LabelMargin"] = new Thickness(5.0 * scale);
        resources["LabelRadius"] = new CornerRadius(5.0 * scale);
        resources["GuideThickness"] = 1.5 * scale;
    }

    private void OnElementPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps OnBoardPressed from clearing the selection when the
        // event bubbles up to the board.
        e.Handled = true;
        if (sender is Control { DataContext: LayoutElement element })
        {
            Begin(element, LayoutHandle.Move, sender as IInputElement, e);
        }
    }

    private void OnHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        // Tag must name a LayoutHandle value. Presses on controls with unknown or missing tags
        // start nothing.
        if (sender is Control { DataContext: LayoutElement element, Tag: string tag }
            && System.Enum.TryParse(tag, out LayoutHandle handle))
        {
            Begin(element, handle, sender as IInputElement, e);
        }
    }

    private void Begin(LayoutElement element, LayoutHandle handle, IInputElement? target, PointerPressedEventArgs e)
    {
        // A press from a second pointer during a drag is ignored, but the dragging pointer itself
        // may start again.
        if (Editor is not { } editor || _dragPointer is not null && _dragPointer != e.Pointer)
        {
            return;
        }

        // Fokus auf die Ansicht: erst dann greifen die Pfeiltasten.
        Focus();
        editor.BeginDrag(element, handle);
        _dragPointer = e.Pointer;
        // Positions are taken relative to Board, so the offsets passed to DragTo share one
        // coordinate space.
        _pressed = e.GetPosition(Board);
        // Capture keeps move and release events coming to this control even after the pointer
        // leaves it.
        e.Pointer.Capture(target);
    }

    private void OnElementMoved(object? sender, PointerEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _dragPointer) || Editor is not { } editor)
        {
            return;
        }
        var point = e.GetPosition(Board);
        editor.DragTo(point.X - _pressed.X, point.Y - _pressed.Y);
    }

    private void OnElementReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _dragPointer))
        {
            return;
        }
        e.Pointer.Capture(null);
        EndDrag();
    }

    private void OnElementCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // This ends drags that stop without a release on the captured control.
        if (ReferenceEquals(e.Pointer, _dragPointer))
        {
            EndDrag();
        }
    }

    private void EndDrag()
    {
        _dragPointer = null;
        Editor?.EndDrag();
    }

    private void OnBoardPressed(object? sender, PointerPressedEventArgs e)
    {
        Focus();
        // Presses already handled by an element, presses from a non-primary pointer, and presses
        // during a drag leave the selection unchanged.
        if (e.Handled || !e.Pointer.IsPrimary || _dragPointer is not null)
        {
            return;
        }
        Editor?.Select(null);
    }

    private void OnBoardWheel(object? sender, PointerWheelEventArgs e)
    {
        if (Editor?.Selected is not { } element)
        {
            return;
        }
        // Ein Schritt ist ×/÷ 1,05.
        Editor.Scale(element, e.Delta.Y > 0 ? 1.05 : 1.0 / 1.05);
        e.Handled = true;
    }

    private void OnPinch(object? sender, PinchEventArgs e)
    {
        if (Editor is not { } editor || e.Scale <= 0)
        {
            return;
        }
        // Die Geste meldet ihren Faktor seit Beginn; eingesetzt wird der seit der
        // letzten Meldung.
        editor.Scale(editor.Selected, e.Scale / _lastPinch);
        _lastPinch = e.Scale;
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys do nothing without a selection, and a focused TextBox keeps its own arrow and
        // delete keys.
        if (Editor is not { Selected: { } element }
            || e.Source is TextBox)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            Editor.OnEscape();
            e.Handled = true;
            return;
        }

        // Holding Shift moves the element 10 units per press instead of 1.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
        var direction = e.Key switch
        {
            Key.Left => (-step, 0),
            Key.Right => (step, 0),
            Key.Up => (0, -step),
            Key.Down => (0, step),
            _ => ((int, int)?)null,
        };
        if (direction is (var dx, var dy))
        {
            Editor.Nudge(element, dx, dy);
            e.Handled = true;
            return;
        }

        // Backspace and Delete remove the element only when the command currently allows it.
        if (e.Key is Key.Back or Key.Delete && Editor.RemoveSelectedCommand.CanExecute(null))
        {
            Editor.RemoveSelectedCommand.Execute(null);
            e.Handled = true;
        }
    }

    private async void OnAddGraphic(object? sender, RoutedEventArgs e)
    {
        if (Editor is not { } editor
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Grafik für das Layout wählen (Logo, Blumen, Schriftzug)",
            AllowMultiple = false,
            FileTypeFilter = [Images],
        });
        // Only the first chosen file is used, and only if it has a local path. A cancelled picker
        // adds nothing.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            editor.AddGraphic(path);
        }
    }
}
