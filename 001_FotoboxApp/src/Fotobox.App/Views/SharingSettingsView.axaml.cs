/*
 * Avalonia user control built entirely from its markup.
 */
using Avalonia.Controls;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class SharingSettingsView : UserControl
{
    public SharingSettingsView()
    {
        // Creates the children declared in markup; run it before using them.
        InitializeComponent();
    }
}
