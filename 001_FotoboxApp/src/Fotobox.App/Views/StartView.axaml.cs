using Avalonia.Controls;
using Avalonia.Input.Platform;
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

        string? text = null;
        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
        {
            try
            {
                text = await clipboard.TryGetTextAsync();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // Zwischenablage nicht verfügbar.
            }
        }

        viewModel.PasteKey(text);
    }
}
