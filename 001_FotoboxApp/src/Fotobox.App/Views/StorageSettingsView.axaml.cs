/*
 * Lets the user pick a folder through the platform folder picker and passes its local path to the
 * view model's ChangeFolder.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class StorageSettingsView : UserControl
{
    public StorageSettingsView() => InitializeComponent();

    private async void OnChooseFolder(object? sender, RoutedEventArgs e)
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Returns silently when there is no top-level window or matching view model.
        if (storage is null || DataContext is not StorageSettingsViewModel vm)
            return;

        var result = await storage.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Ordner für die Fotos wählen",
            AllowMultiple = false
        });

        // A cancelled picker or a folder without a local path yields null, which leaves the view
        // model unchanged.
        var path = result.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
            vm.ChangeFolder(path);
    }
}
