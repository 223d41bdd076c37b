using Avalonia.Controls;
using Avalonia.Input.Platform;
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

        string? text = null;
        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            try
            {
                text = await clipboard.TryGetTextAsync();
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException
                || ex is System.Runtime.InteropServices.COMException)
            {
                // Zwischenablage nicht verfügbar.
            }
        }
        viewModel.PasteKey(text);
    }
}
