/*
 * Code-behind whose two button handlers open platform pickers and hand the chosen local paths to
 * the HandoverViewModel found in the DataContext. One handler asks for a single target folder and
 * calls ChooseTarget. The other opens a save dialog limited to CSV and awaits ExportCsvToAsync.
 * Both return without action when the view model, the top level or its storage provider is
 * missing.
 */
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// Statistik (mehr als nur eine Feier) und Übergabe der Ergebnisse: USB-Sticks
/// anbieten, Ordner wählen, Kopieren mit frischer Prüfung.
/// </summary>
public partial class HandoverView : UserControl
{
    /// <summary>
    /// This is the only file type offered in the save dialog, so the dialog lists just *.csv files.
    /// </summary>
    static readonly FilePickerFileType CsvFiles = new("CSV-Datei (Excel)")
    {
        Patterns = ["*.csv"],
    };

    public HandoverView()
    {
        InitializeComponent();
    }

    private async void OnChooseTarget(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HandoverViewModel viewModel) return;
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is not { } storage) return;

        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Wohin sollen die Fotos? (USB-Stick oder Ordner)",
            AllowMultiple = false,
        });
        // Only the first picked folder is used; a cancelled picker or a folder without a local
        // file system path leaves the target unchanged.
        if (picked.FirstOrDefault()?.TryGetLocalPath() is { } path) viewModel.ChooseTarget(path);
    }

    private async void OnExportCsv(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HandoverViewModel viewModel) return;
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is not { } storage) return;

        var picked = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Statistik als CSV speichern",
            SuggestedFileName = HandoverViewModel.CsvFileName,
            DefaultExtension = "csv",
            FileTypeChoices = [CsvFiles],
        });
        // A cancelled dialog returns null, and then nothing is exported.
        if (picked?.TryGetLocalPath() is { } path) await viewModel.ExportCsvToAsync(path);
    }
}
