/*
 * Avalonia user control whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Fotobox.App.Views;

public partial class SlideshowSettingsView : UserControl
{
    public SlideshowSettingsView()
    {
        // Builds the child controls declared in the paired markup file.
        InitializeComponent();
    }
}
