/*
 * Code-behind for a user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;

namespace Fotobox.App.Views;

public partial class LicenseSuccessView : UserControl
{
    public LicenseSuccessView()
    {
        // Builds the control tree, so it must run before named children are accessed.
        InitializeComponent();
    }
}
