/*
 * Builds the layout editor's horizontal wrap panels and name-bound item text, and holds its view
 * model and point-drag state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class LayoutEditorView : UserControl
{
    private LayoutEditorViewModel? _viewModel;
    private bool _isDraggingPoint;
    /// <summary>
    /// Both indices start at -1, which no list position can take.
    /// </summary>
    private int _activeGroupIndex = -1;
    private int _activePointIndex = -1;

    private static WrapPanel BuildHorizontalWrapPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private static WrapPanel BuildSecondHorizontalWrapPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private static TextBlock BuildItemText()
    {
        var text = new TextBlock();
        // The path is relative, so each block shows Name from its own data context.
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
