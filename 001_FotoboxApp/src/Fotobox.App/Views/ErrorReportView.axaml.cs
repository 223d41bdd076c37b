/*
 * Asks the user where to save the support error report through the platform save dialog, then
 * hands the chosen local path to the view model, which writes the report.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// Fehlerbericht. Die eigentliche Logik steckt im <see cref="ErrorReportViewModel"/>;
/// hier geht es nur um den ZIP-Dateidialog, der UI-Technik-bezogen ist.
/// </summary>
public partial class ErrorReportView : UserControl
{
    /// <summary>
    /// Offered as the only file type choice, so the dialog filters to .zip files.
    /// </summary>
    private static readonly FilePickerFileType ZipFiles = new("ZIP-Datei")
    {
        Patterns = ["*.zip"],
    };

    public ErrorReportView()
    {
        InitializeComponent();
    }

    private async void OnSaveReport(object? sender, RoutedEventArgs e)
    {
        // Returns silently when the view model is missing or the control has no top level with a
        // storage provider.
        if (DataContext is not ErrorReportViewModel viewModel ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var picked = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Fehlerbericht für den Support speichern",
            SuggestedFileName = ErrorReportViewModel.SuggestedFileName,
            DefaultExtension = "zip",
            FileTypeChoices = [ZipFiles],
        });

        // Cancelling yields null, and a picked item without a local path also yields null; either
        // way nothing is saved.
        var path = picked?.TryGetLocalPath();
        if (path is not null)
        {
            await viewModel.SaveReportToAsync(path);
        }
    }
}
