/*
 * Code-behind for a layouts view whose button handlers open Avalonia file and folder pickers
 * through the window's storage provider, turn the chosen item into a local path, and pass it to
 * the LayoutsViewModel held in DataContext. A handler does nothing when DataContext is not that
 * view model, no storage provider is available, the picker is cancelled, or the chosen item has no
 * local path. Each picker allows one selection, so only the first result is used.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class LayoutsView : UserControl
{
    /// <summary>
    /// Filter shared by the background and logo pickers.
    /// </summary>
    private static readonly FilePickerFileType Images = new("Bilder")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
    };

    /// <summary>
    /// Filter used both for the frame overlay picker and for the guide save dialog.
    /// </summary>
    private static readonly FilePickerFileType Png = new("PNG mit Transparenz")
    {
        Patterns = ["*.png"],
    };

    /// <summary>
    /// Filter used only by PickLayoutFile; unlike the image filters, it also accepts .psd files.
    /// </summary>
    private static readonly FilePickerFileType LayoutFiles = new("Layout (PNG, JPG oder Photoshop)")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.psd"],
    };

    public LayoutsView()
    {
        InitializeComponent();
    }

    private void OnChooseBackground(object? sender, RoutedEventArgs e)
        => Choose("Hintergrundbild wählen", Images, "hintergrund");

    private void OnChooseLogo(object? sender, RoutedEventArgs e)
        => Choose("Logo wählen (PNG mit Transparenz am schönsten)", Images, "logo");

    private void OnChooseOverlay(object? sender, RoutedEventArgs e)
        => Choose("Rahmen-Grafik wählen", Png, "rahmen");

    /// <summary>
    /// The kind string is passed unchanged to ImportImage, which is how the view model tells
    /// background, logo and frame imports apart.
    /// </summary>
    private async void Choose(string title, FilePickerFileType type, string kind)
    {
        if (DataContext is not LayoutsViewModel viewModel)
        {
            return;
        }

        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [type],
        });

        // FirstOrDefault yields null when the picker is cancelled and returns an empty list, and
        // TryGetLocalPath yields null for items without a file-system path, so both cases skip the
        // import.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
        {
            viewModel.ImportImage(path, kind);
        }
    }

    private async void OnUploadCustomLayout(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LayoutsViewModel viewModel)
        {
            var path = await PickLayoutFile("Eigenes Layout hochladen (am besten PNG mit durchsichtigen Fotofeldern)");
            if (path is not null)
            {
                viewModel.ImportCustomLayout(path);
            }
        }
    }

    private async void OnReplaceCustomLayout(object? sender, RoutedEventArgs e)
    {
        // The item comes from the clicked control's own DataContext, so the handler only acts when
        // the button sits in a row bound to a CustomLayoutItem.
        if (DataContext is not LayoutsViewModel viewModel || (sender as Control)?.DataContext is not CustomLayoutItem item)
        {
            return;
        }

        var path = await PickLayoutFile("Neue Datei für „" + item.Name + "“ wählen");
        if (path is not null)
        {
            viewModel.ReplaceCustomLayout(item, path);
        }
    }

    /// <summary>
    /// Returns null when there is no provider, the dialog is cancelled, or the file has no local
    /// path, and both callers treat null as "do nothing".
    /// </summary>
    private async System.Threading.Tasks.Task<string?> PickLayoutFile(string title)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [LayoutFiles],
        });

        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private async void OnSaveTemplates(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LayoutsViewModel viewModel)
        {
            return;
        }

        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return;
        }

        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Ordner für die Layout-Vorlagen wählen",
            AllowMultiple = false,
        });

        var folder = folders.FirstOrDefault()?.TryGetLocalPath();
        if (folder is not null)
        {
            viewModel.WriteTemplates(folder);
        }
    }

    private async void OnSaveGuide(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LayoutsViewModel viewModel)
        {
            return;
        }

        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return;
        }

        // SaveFilePickerAsync returns null on cancel, which the null-conditional on the next line
        // handles.
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Vorlage für Grafiker speichern",
            SuggestedFileName = viewModel.GuideFileName,
            DefaultExtension = "png",
            FileTypeChoices = [Png],
        });

        var path = file?.TryGetLocalPath();
        if (path is not null)
        {
            viewModel.WriteGuide(path);
        }
    }
}
