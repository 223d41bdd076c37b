/*
 * Lets the user import and export events through the platform file pickers, and builds a panel and
 * icon geometries for the view. Both handlers return quietly when the view's data context is not
 * an EventsViewModel or the top level has no storage provider. The view model does the actual
 * reading or writing, using the local path of the chosen file. Both pickers filter on one shared
 * file type built from the event store's extension.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class EventsView : UserControl
{
    /// <summary>
    /// The pattern is "*" joined directly to the extension, so the extension must carry its leading
    /// dot; the export options strip that dot.
    /// </summary>
    private static readonly FilePickerFileType EventFiles = new("Veranstaltung der Fotobox")
    {
        Patterns = ["*" + Fotobox.Core.Events.EventStore.FileExtension],
    };

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EventsViewModel viewModel) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage) return;

        var options = new FilePickerOpenOptions
        {
            Title = "Veranstaltung importieren",
            AllowMultiple = false,
            FileTypeFilter = [EventFiles],
        };

        // A cancelled picker yields an empty list, so FirstOrDefault returns null and nothing is
        // imported.
        var file = (await storage.OpenFilePickerAsync(options)).FirstOrDefault();
        // Files that have no local filesystem path are ignored, because the view model works with
        // paths.
        if (file?.TryGetLocalPath() is { } path)
        {
            viewModel.Import(path);
        }
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EventsViewModel viewModel) return;
        // The event to export comes from the sender's own data context, so the export button must
        // be bound to an EventItemViewModel, otherwise nothing happens.
        if ((sender as Control)?.DataContext is not EventItemViewModel item) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage) return;

        var options = new FilePickerSaveOptions
        {
            Title = "Veranstaltung exportieren",
            SuggestedFileName = EventsViewModel.ExportFileName(item),
            DefaultExtension = Fotobox.Core.Events.EventStore.FileExtension.TrimStart('.'),
            FileTypeChoices = [EventFiles],
        };

        var file = await storage.SaveFilePickerAsync(options);
        // A cancelled save dialog returns null, which skips the export.
        if (file?.TryGetLocalPath() is { } path)
        {
            viewModel.Export(item, path);
        }
    }

    private static Panel? CreateEventsPanel() => new StackPanel { Spacing = 10 };

    /// <summary>
    /// Each call parses the path data again, so every caller gets a new Geometry instance.
    /// </summary>
    private static Geometry CreateCalendarIcon() =>
        StreamGeometry.Parse("M19 4h-1V2h-2v2H8V2H6v2H5c-1.11 0-1.99.9-1.99 2L3 20c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 16H5V10h14v10zM9 14H7v-2h2v2zm4 0h-2v-2h2v2zm4 0h-2v-2h2v2zm-8 4H7v-2h2v2zm4 0h-2v-2h2v2zm4 0h-2v-2h2v2z");

    private static Geometry CreateEditIcon() =>
        StreamGeometry.Parse("M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z");

    private static Geometry CreateCopyIcon() =>
        StreamGeometry.Parse("M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z");

    private static Geometry CreateExportIcon() =>
        StreamGeometry.Parse("M9 16h6v-6h4l-7-7-7 7h4zm-4 2h14v2H5z");

    private static Geometry CreateImportIcon() =>
        StreamGeometry.Parse("M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z");

    private static Geometry CreateSaveIcon() =>
        StreamGeometry.Parse("M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z");
}
