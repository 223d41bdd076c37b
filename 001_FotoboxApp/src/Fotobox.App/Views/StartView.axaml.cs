/*
 * Start page code-behind. Its paste button reads clipboard text through `LicenseView`'s helper and
 * hands it to `StartViewModel.PasteKey`, doing nothing under any other DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }

    /// <summary>Holt den Schlüssel aus der Zwischenablage und schaltet gleich frei.</summary>
    private async void OnPasteKey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StartViewModel viewModel)
        {
            return;
        }

        viewModel.PasteKey(await LicenseView.ReadClipboardTextAsync(this));
    }
}
