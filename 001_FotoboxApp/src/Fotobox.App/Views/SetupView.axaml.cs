using Avalonia.Controls;
using Avalonia.Interactivity;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class SetupView : UserControl
{
    public SetupView() => InitializeComponent();

    /// <summary>Holt den Text aus der Zwischenablage; den Schlüssel darin sucht <see cref="SetupViewModel.PasteKey"/>.</summary>
    private async void OnPasteKey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SetupViewModel viewModel)
        {
            return;
        }

        viewModel.PasteKey(await LicenseView.ReadClipboardTextAsync(this));
    }
}
