/*
 * Main window code-behind that follows the bound `MainViewModel`. It switches to full screen and
 * topmost whenever `IsKiosk` is true, and forwards unhandled Escape key presses to the view model.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// Das Hauptfenster: zeigt die aktuelle Seite, wechselt für die Gäste in den Kioskmodus
/// (Vollbild, immer oben) und reicht Escape an die Seite weiter.
/// </summary>
public partial class MainWindow : Window
{
    private MainViewModel? _viewModel;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribes from the previous view model so a replaced DataContext no longer toggles
        // this window.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelChanged;
        }
        _viewModel = DataContext as MainViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelChanged;
            ApplyKiosk();
        }
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsKiosk))
        {
            ApplyKiosk();
        }
    }

    private void ApplyKiosk()
    {
        var kiosk = _viewModel?.IsKiosk == true;
        WindowState = kiosk ? WindowState.FullScreen : WindowState.Normal;
        Topmost = kiosk;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only Escape presses that no inner control has handled reach the view model. They are
        // then marked handled.
        if (e.Key == Key.Escape && !e.Handled)
        {
            _viewModel?.OnEscape();
            e.Handled = true;
        }
    }
}
