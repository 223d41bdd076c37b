using Avalonia.Controls;

namespace Fotobox.App.Views;

public partial class PrinterSettingsView : UserControl
{
    public PrinterSettingsView()
    {
        InitializeComponent();
    }
}
