/*
 * Code-behind whose confirm handler runs the view model's restore-defaults command, then closes
 * the restore button's flyout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Fotobox.App.Views;

public partial class TasksAdminView : UserControl
{
    public TasksAdminView()
    {
        InitializeComponent();
    }

    private void OnRestoreConfirmed(object? sender, RoutedEventArgs e)
    {
        (DataContext as ViewModels.TasksAdminViewModel)?.RestoreDefaultsCommand.Execute(null);
        // The flyout still closes when the DataContext is not a TasksAdminViewModel and the
        // command is skipped.
        RestoreButton.Flyout?.Hide();
    }
}
