/*
 * Passes the license screen's user actions to the LicenseViewModel in DataContext: pasted
 * clipboard text, the path of a chosen key file, and the result of copying the stored key. Each
 * handler returns without effect when DataContext is not that view model. The clipboard read
 * helper is internal static so other views can reuse it. It yields null when there is no clipboard
 * or when reading throws InvalidOperationException or COMException. Copying reports its result
 * through KeyCopied: null on success, otherwise a message.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class LicenseView : UserControl
{
    /// <summary>
    /// The picker lists this filter first and the all-files filter after it, so a key saved with
    /// another extension can still be chosen.
    /// </summary>
    private static readonly FilePickerFileType KeyFiles = new("Lizenzschlüssel (Textdatei)")
    {
        Patterns = new[] { "*.txt", "*.key", "*.lic" }
    };

    public LicenseView()
    {
        InitializeComponent();
    }

    private async void OnPasteKey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseViewModel viewModel)
        {
            return;
        }

        // PasteKey receives null when the clipboard is missing or unreadable, so the view model
        // must handle null.
        viewModel.PasteKey(await ReadClipboardTextAsync(this));
    }

    /// <summary>Der Text der Zwischenablage; null, wenn keine verfügbar ist. Auch für Einrichtung und Startseite.</summary>
    internal static async Task<string?> ReadClipboardTextAsync(Control control)
    {
        string? text = null;
        if (TopLevel.GetTopLevel(control)?.Clipboard is IClipboard clipboard)
        {
            try
            {
                text = await clipboard.TryGetTextAsync();
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException
                || ex is System.Runtime.InteropServices.COMException)
            {
                // Zwischenablage nicht verfügbar.
            }
        }
        return text;
    }

    private async void OnLoadKeyFile(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider)
        {
            return;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Textdatei mit dem Lizenzschlüssel wählen",
            AllowMultiple = false,
            FileTypeFilter = new[] { KeyFiles, FilePickerFileTypes.All }
        });

        // Only the first file counts. Cancelling the picker gives an empty list, and a file
        // without a local path gives null, so both cases skip loading.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
        {
            viewModel.LoadKeyFile(path);
        }
    }

    private async void OnCopyKey(object? sender, RoutedEventArgs e)
    {
        // Nothing is copied when StoredKey is null.
        if (DataContext is not LicenseViewModel viewModel
            || viewModel.StoredKey is not { } key)
        {
            return;
        }

        if (TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard)
        {
            viewModel.KeyCopied("keine Zwischenablage");
            return;
        }

        try
        {
            await clipboard.SetTextAsync(key);
            viewModel.KeyCopied(null);
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException
            || ex is System.Runtime.InteropServices.COMException)
        {
            viewModel.KeyCopied(ex.Message);
        }
    }
}
