/*
 * Code-behind for the props view: a click handler opens a single-file image picker and passes the
 * chosen file's local path to the view model's Import.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// Requisiten: Auswahl für die Gäste und eigene Bilder aus dem Dateisystem.
/// </summary>
public partial class PropsView : UserControl
{
    public PropsView() => InitializeComponent();

    /// <summary>
    /// One static filter, reused by every picker call, limiting the choice to png, jpg and jpeg
    /// patterns.
    /// </summary>
    private static readonly FilePickerFileType Images = new("PNG mit Transparenz (oder JPG)")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg" },
    };

    /// <summary>
    /// Returns without effect if the DataContext is not a PropsViewModel or no storage provider is
    /// reachable.
    /// </summary>
    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PropsViewModel viewModel)
        {
            return;
        }
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Eigene Requisite wählen",
            AllowMultiple = false,
            FileTypeFilter = new[] { Images },
        });
        // A cancelled picker yields no files, and a file without a local path yields null, so
        // neither is imported.
        var source = files.FirstOrDefault()?.TryGetLocalPath();
        if (source is not null)
        {
            viewModel.Import(source);
        }
    }
}
