/*
 * Avalonia control for laying out start-screen elements on a board: items are dragged, resized by
 * handles, scaled by wheel or pinch and nudged by keys, and each gesture is passed as offsets or
 * factors to the StartScreenEditorViewModel taken from DataContext. The view keeps only gesture
 * state: the pointer that owns a drag, its press position and the last pinch scale. Redraw events
 * from the view model go to Surface, either refreshing one element or showing the whole design
 * again. Frame and handle sizes are recomputed when the stage or editor changes, and file pickers
 * supply image paths.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Fotobox.App.ViewModels;
using Fotobox.Core.StartScreen;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Fotobox.App.Views;

public partial class StartScreenEditorView : UserControl
{
    private StartScreenEditorViewModel? _editor;
    /// <summary>
    /// Pointer that owns the current drag, or null when nothing is dragged; events from every other
    /// pointer are ignored until it is cleared.
    /// </summary>
    private IPointer? _dragPointer;
    /// <summary>
    /// Board position at press time; moves send the total offset from this point, not per-event
    /// deltas.
    /// </summary>
    private Point _pressed;
    /// <summary>
    /// Pinch scale is cumulative over a gesture, so the previous value is kept to turn it into a
    /// step ratio; it is reset to 1 when the pinch ends.
    /// </summary>
    private double _lastPinch = 1;

    public StartScreenEditorView()
    {
        InitializeComponent();
        ElementList.ItemsPanel = CanvasItemsPanel;
        ElementList.ItemTemplate = CreateCanvasItemTemplate();
        OptionList.ItemsPanel = CreateWrapItemsPanel();
        OptionList.ItemTemplate = CreateButtonEntryTemplate();
        PresetList.ItemsPanel = CreateWrapItemsPanel();
        ArrangementList.ItemsPanel = CreateWrapItemsPanel();
        Board.Pinch += OnPinch;
        Board.PinchEnded += (_, _) =>
        {
            _lastPinch = 1;
            // Commit is called only here, once the whole pinch is over, after all its incremental
            // Scale calls.
            _editor?.Commit();
        };
        Stage.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty) UpdateFrameSize();
        };
        // Alle Kartenbilder des Designers freigeben, sobald der Editor verlassen wird.
        DetachedFromVisualTree += (_, _) => Surface.Show(null, null);
        AttachedToVisualTree += (_, _) => OnRedraw(null, true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor != null)
        {
            // Unhook the previous editor so it can no longer redraw this view.
            _editor.Redraw -= OnRedraw;
            _editor.BackgroundChanged -= Surface.UpdateBackground;
            
        }

        _editor = DataContext as StartScreenEditorViewModel;

        if (_editor != null)
        {
            _editor.Redraw += OnRedraw;
            _editor.BackgroundChanged += Surface.UpdateBackground;
           
        }

        // Den bisher eingeblendeten wieder entfernen. Wird der gleiche Editor wiederverwendet,
        // darf am Ende nur das erscheinen, was die neue Sitzung gezeichnet hat.
        OnRedraw(null, true);
        UpdateFrameSize();
    }

    /// <summary>Eine Detailänderung zeichnet nur das betroffene Kartenelement neu.</summary>
    private void OnRedraw(StartElement? element, bool contentChanged)
    {
        if (element is not null)
        {
            Surface.Refresh(element, contentChanged);
            return;
        }

        // The start screen is previewed only when both flags are true.
        Surface.ShowStartInsteadOfCards = _editor is { PreviewStart: true, CanSwitchStart: true };
        Surface.Show(_editor?.Design, _editor?.Data);
        UpdateFrameSize();
    }

    private void UpdateFrameSize()
    {
        // Zero bounds occur before layout and would divide by zero.
        if (_editor is null || Stage.Bounds.Width <= 0 || Stage.Bounds.Height <= 0) return;
        // Example: stage 800x600, outer 1600x900 gives ratios 0.5 and 0.667, so uniform = 2,
        // FrameThickness 3, HandleSize 32 and HandleOffset -16, which is half the handle size.
        var uniform = 1 / Math.Min(Stage.Bounds.Width / _editor.OuterWidth, Stage.Bounds.Height / _editor.OuterHeight);
        Board.Resources["FrameThickness"] = 1.5 * uniform;
        Board.Resources["HandleSize"] = 16.0 * uniform;
        Board.Resources["HandleOffset"] = new Thickness(-8.0 * uniform);
        Board.Resources["GuideThickness"] = 1.5 * uniform;
    }

    /// <summary>Element anfassen: gleich mitverziehen.</summary>
    private void OnItemPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps OnBoardPressed from clearing the selection.
        e.Handled = true;
        if (sender is Control { DataContext: StartEditorItem item })
            Begin(item, LayoutHandle.Move, sender as IInputElement, e);
    }

    private void OnHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        // The handle's Tag must name a LayoutHandle member; any other tag starts no drag.
        if (sender is Control { DataContext: StartEditorItem item, Tag: string tag }
            && Enum.TryParse(tag, out LayoutHandle handle))
            Begin(item, handle, sender as IInputElement, e);
    }

    private void Begin(StartEditorItem item, LayoutHandle handle, IInputElement? target, PointerPressedEventArgs e)
    {
        // A second pointer cannot take over a running drag; the same pointer may start again.
        if (_editor is null || (_dragPointer != null && _dragPointer != e.Pointer)) return;
        Focus(); // Tastenkombis auch hier wirken lassen.
        _editor.BeginDrag(item, handle);
        _dragPointer = e.Pointer;
        _pressed = e.GetPosition(Board);
        // Capture keeps move and release events coming when the pointer leaves the element.
        e.Pointer.Capture(target);
    }

    private void OnItemMoved(object? sender, PointerEventArgs e)
    {
        if (e.Pointer != _dragPointer) return;
        var position = e.GetPosition(Board);
        _editor?.DragTo(position.X - _pressed.X, position.Y - _pressed.Y);
    }

    private void OnItemReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.Pointer != _dragPointer) return;
        e.Pointer.Capture(null);
        // Releasing capture may also raise capture-lost; the null check in EndDrag makes the
        // second call do nothing.
        EndDrag();
    }
    private void OnItemCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture lost without a release, for example taken by another control, still ends the
        // drag.
        if (e.Pointer == _dragPointer) EndDrag();
    }

    private void EndDrag()
    {
        if (_dragPointer is null) return;
        _dragPointer = null;
        _editor?.EndDrag();
    }

    /// <summary>Ins Leere getippt: Auswahl aufheben.</summary>
    private void OnBoardPressed(object? sender, PointerPressedEventArgs e)
    {
        Focus();
        // Only a primary press that no item handled, outside a drag, clears the selection.
        if (!e.Handled && e.Pointer.IsPrimary && _dragPointer is null && _editor != null)
            _editor.Selected = null;
    }

    /// <summary>Mausrad groß/klein.</summary>
    private void OnBoardWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_editor is not { HasSelection: true }) return;
        // Each wheel step scales by 4 percent; 1/1.04 is the exact inverse, so up then down
        // returns to the same size.
        _editor.Scale(e.Delta.Y > 0 ? 1.04 : 1 / 1.04);
        e.Handled = true;
    }

    /// <summary>Aufziehen mit zwei Fingern.</summary>
    private void OnPinch(object? sender, PinchEventArgs e)
    {
        // Zero or negative scales would flip or collapse the element, so they are skipped.
        if (e.Scale <= 0) return;
        // Example: scales 1.1 then 1.21 pass factors 1.1 and 1.1.
        _editor?.Scale(e.Scale / _lastPinch);
        _lastPinch = e.Scale;
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox stay with the text box.
        if (_editor is null || e.Source is TextBox) return;

        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Ctrl or Cmd with Y, or with Shift+Z, redoes; plain Z undoes. This works without a
        // selection.
        if (control && (e.Key == Key.Z || e.Key == Key.Y))
        {
            (e.Key == Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                ? _editor.RedoCommand : _editor.UndoCommand).Execute(null);
            e.Handled = true;
            return;
        }
        if (!_editor.HasSelection) return;

        // Shift makes nudges ten times larger, 20 instead of 2.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 20 : 2;
        switch (e.Key)
        {
            case Key.Left: _editor.Nudge(-step, 0); break;
            case Key.Right: _editor.Nudge(step, 0); break;
            case Key.Up: _editor.Nudge(0, -step); break;
            case Key.Down: _editor.Nudge(0, step); break;
            case Key.Delete:
            case Key.Back: _editor.RemoveCommand.Execute(null); break;
            case Key.Escape: _editor.OnEscape(); break;
            // Other keys are left unhandled so they still reach other handlers.
            default: return;
        }
        e.Handled = true;
    }

    private static readonly FilePickerFileType Images = new("Bild (PNG oder JPG)")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg" },
    };

    private async void OnAddImage(object? sender, RoutedEventArgs e)
    {
        if (await PickAsync("Bild oder Logo wählen (PNG mit Transparenz am schönsten)") is { } file)
            _editor?.AddImage(file);
    }

    private async void OnChooseBackground(object? sender, RoutedEventArgs e)
    {
        if (await PickAsync("Hintergrundbild wählen") is { } file)
            _editor?.SetBackgroundImage(file);
    }

    private async void OnChooseSelectedImage(object? sender, RoutedEventArgs e)
    {
        if (await PickAsync("Bild wählen (PNG mit Transparenz am schönsten)") is { } file)
            _editor?.SetSelectedImage(file);
    }

    private async Task<string?> PickAsync(string title)
    {
        var top = TopLevel.GetTopLevel(this);
        // Without a storage provider nothing opens and callers do nothing.
        if (top?.StorageProvider is not { } provider) return null;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { Images },
        });
        // A cancelled dialog gives an empty list, and a file with no local path gives null, so
        // both end as null.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }
}
