/*
 * Code-behind for a green screen view that lets the user pick one PNG or JPEG image in the
 * platform file dialog and hands its local path to the Effects object of the bound view model for
 * import.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class GreenScreenView : UserControl
{
    private static readonly FilePickerFileType Images = new("Bilder")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg" }
    };

    public GreenScreenView()
    {
        InitializeComponent();
    }

    private async void OnAddBackground(object? sender, RoutedEventArgs e)
    {
        // Returns without effect unless the DataContext is a GreenScreenViewModel; its Effects
        // value is captured for later.
        if (DataContext is not GreenScreenViewModel { Effects: var viewModel }) return;
        // A control not yet attached to a window has no top level, so no dialog can open.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;

        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Hintergrund für den Green Screen wählen",
            AllowMultiple = false,
            FileTypeFilter = new[] { Images }
        });
        // Null for a cancelled dialog, which returns an empty list, or for a file without a local
        // path; either way nothing is imported.
        var path = picked.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
        {
            viewModel.ImportBackground(path);
        }
    }
}
