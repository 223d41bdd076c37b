using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class EventsView : UserControl
{
    private static readonly FilePickerFileType EventFiles = new("Veranstaltung der Fotobox")
    {
        Patterns = ["*.fotobox-event"],
    };

    public EventsView()
    {
        InitializeComponent();
    }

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

        var file = (await storage.OpenFilePickerAsync(options)).FirstOrDefault();
        if (file?.TryGetLocalPath() is { } path)
        {
            viewModel.Import(path);
        }
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EventsViewModel viewModel) return;
        if ((sender as Control)?.DataContext is not EventItemViewModel item) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage) return;

        var options = new FilePickerSaveOptions
        {
            Title = "Veranstaltung exportieren",
            SuggestedFileName = EventsViewModel.ExportFileName(item),
            DefaultExtension = ".fotobox-event".TrimStart('.'),
            FileTypeChoices = [EventFiles],
        };

        var file = await storage.SaveFilePickerAsync(options);
        if (file?.TryGetLocalPath() is { } path)
        {
            viewModel.Export(item, path);
        }
    }
}
