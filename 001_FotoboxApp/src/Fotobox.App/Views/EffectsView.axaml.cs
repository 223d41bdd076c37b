/*
 * Opens a multi-select picker for .cube look files and passes each chosen file's local path to the
 * bound view model's import.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class EffectsView : UserControl
{
    /// <summary>
    /// Both case variants are listed so that uppercase extensions still match.
    /// </summary>
    private static readonly FilePickerFileType Looks = new("Looks (3D-LUT, .cube)")
    {
        Patterns = new[] { "*.cube", "*.CUBE" },
    };

    public EffectsView()
    {
        InitializeComponent();
    }

    private async void OnAddLook(object? sender, RoutedEventArgs e)
    {
        // Without this view model the picker is never opened.
        if (DataContext is not EffectsViewModel viewModel) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Eigenen Look wählen (.cube)",
            AllowMultiple = true,
            FileTypeFilter = new[] { Looks },
        });
        foreach (var file in files)
        {
            // Files without a local path are skipped, and a cancelled picker yields no files.
            var path = file.TryGetLocalPath();
            if (path is not null) viewModel.ImportLook(path);
        }
    }
}
