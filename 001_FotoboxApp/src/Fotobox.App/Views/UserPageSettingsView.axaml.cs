/*
 * Keeps a start-screen preview in sync with its view model and passes two button actions on to it.
 * Connect holds one subscribed view model, swaps it when the data context changes or the view is
 * attached or detached, and redraws the preview on each swap and each StartScreenPreview change.
 * One handler gives the editor the current screen size; the other imports a picked image file.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class UserPageSettingsView : UserControl
{
    private static readonly FilePickerFileType Images = new("Bilder")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
    };

    /// <summary>
    /// This is the only view model whose PropertyChanged is subscribed. It is null while the view
    /// is detached.
    /// </summary>
    private UserPageSettingsViewModel? _connected;

    public UserPageSettingsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Connect(DataContext as UserPageSettingsViewModel);
        DetachedFromVisualTree += (_, _) => Connect(null);
        AttachedToVisualTree += (_, _) => Connect(DataContext as UserPageSettingsViewModel);
    }

    private void Connect(UserPageSettingsViewModel? viewModel)
    {
        // If the same view model arrives twice, for example from both the data-context and attach
        // events, this returns early so no second handler is added.
        if (ReferenceEquals(_connected, viewModel))
            return;
        if (_connected is not null)
            _connected.PropertyChanged -= OnViewModelChanged;
        _connected = viewModel;
        if (viewModel is not null)
            viewModel.PropertyChanged += OnViewModelChanged;
        ShowPreview();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UserPageSettingsViewModel.StartScreenPreview))
            ShowPreview();
    }

    private void ShowPreview()
    {
        var preview = _connected?.StartScreenPreview;
        // With no preview, the control falls back to 1920x1080 and Show receives nulls.
        StartScreenPreview.Width = preview?.Design.Width ?? 1920;
        StartScreenPreview.Height = preview?.Design.Height ?? 1080;
        StartScreenPreview.Show(preview?.Design, preview?.Data);
    }

    private void OnDesignStartScreen(object? sender, RoutedEventArgs e)
    {
        // The bounds are null when the view isn't in a Window or no screen is found. Zero-sized
        // bounds also become null, so the editor gets no size.
        var screen = TopLevel.GetTopLevel(this) is Window window ? window.Screens.ScreenFromWindow(window)?.Bounds : null;
        if (DataContext is not UserPageSettingsViewModel viewModel)
            return;
        (int Width, int Height)? size = screen is { Width: > 0, Height: > 0 }
            ? (screen.Value.Width, screen.Value.Height)
            : null;
        viewModel.OpenStartScreenEditor(size);
    }

    private async void OnChooseCompanyLogo(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not UserPageSettingsViewModel viewModel)
            return;
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
            return;
        var picked = (await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Firmenlogo wählen (PNG mit Transparenz am schönsten)",
            AllowMultiple = false,
            FileTypeFilter = [Images],
        })).FirstOrDefault();
        // A cancelled picker or a file with no local path gives null, and nothing is imported.
        var path = picked?.TryGetLocalPath();
        if (path is not null)
            viewModel.ImportCompanyLogo(path);
    }
}
