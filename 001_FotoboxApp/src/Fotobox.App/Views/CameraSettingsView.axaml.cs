/*
 * Code-behind for a settings view that lets the user pick Canon SDK DLL files and custom WAV
 * sounds with the platform file picker. The chosen local paths go to the view model set as
 * DataContext. Both import routines return silently when there is no such view model or storage
 * provider.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class CameraSettingsView : UserControl
{
    public CameraSettingsView() => InitializeComponent();

    private static readonly FilePickerFileType CanonFiles = new("Canon-SDK (EDSDK.dll, EdsImage.dll)")
    {
        Patterns = new[] { "*.dll" },
    };

    private static readonly FilePickerFileType SoundFiles = new("Ton (WAV)")
    {
        Patterns = new[] { "*.wav" },
    };

    /// <summary>
    /// Multiple selection is allowed because the picker title asks for two DLLs at once.
    /// </summary>
    private async void OnImportCanonSdk(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CameraSettingsViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "EDSDK.dll und EdsImage.dll aus EDSDK_64\\Dll wählen",
            AllowMultiple = true,
            FileTypeFilter = new[] { CanonFiles },
        });
        // Entries without a local filesystem path give null and are dropped by OfType, so only
        // real paths reach the view model.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0)
        {
            viewModel.ImportCanonSdk(paths);
        }
    }

    private void OnImportShutterSound(object? sender, RoutedEventArgs e) => ImportSound(CameraSettingsViewModel.ShutterKind);

    private void OnImportCountdownSound(object? sender, RoutedEventArgs e) => ImportSound(CameraSettingsViewModel.CountdownKind);

    /// <summary>
    /// Shared by both sound handlers; the kind tells the view model which sound the file is for.
    /// </summary>
    private async void ImportSound(string kind)
    {
        if (DataContext is not CameraSettingsViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Eigenen Ton wählen",
            AllowMultiple = false,
            FileTypeFilter = new[] { SoundFiles },
        });
        // An empty result or a file with no local path leaves path null, so nothing is imported.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
        {
            viewModel.ImportSound(kind, path);
        }
    }
}
