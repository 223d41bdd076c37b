/*
 * Code-behind for an Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace Fotobox.App.Views;

public partial class PrintPickerView : UserControl
{
    public PrintPickerView()
    {
        // Loads the markup-defined content; this must run before named controls are used.
        InitializeComponent();
    }
}
