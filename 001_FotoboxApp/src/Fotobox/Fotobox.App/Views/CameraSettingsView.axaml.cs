using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Fotobox.App.Views;

public partial class CameraSettingsView : UserControl
{
    public CameraSettingsView() => InitializeComponent();
}
