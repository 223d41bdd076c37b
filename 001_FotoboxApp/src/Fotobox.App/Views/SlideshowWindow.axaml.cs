/*
 * Avalonia window code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Fotobox.App.Views;

public partial class SlideshowWindow : Window
{
    public SlideshowWindow()
    {
        InitializeComponent();
    }
}
