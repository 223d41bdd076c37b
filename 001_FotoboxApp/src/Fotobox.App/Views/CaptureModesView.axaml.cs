/*
 * Code-behind for a view that does nothing beyond loading its markup.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Fotobox.App.Views;

public partial class CaptureModesView : UserControl
{
    public CaptureModesView()
    {
        InitializeComponent();
    }
}
