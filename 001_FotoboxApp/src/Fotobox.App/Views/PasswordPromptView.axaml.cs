/*
 * Password entry control that keeps the caret at the end of the text and takes keyboard focus once
 * shown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Fotobox.App.Views;

public partial class PasswordPromptView : UserControl {
    public PasswordPromptView() {
        InitializeComponent();
        // After every text change the caret moves to the end, so typing appends; null text puts it
        // at 0.
        PasswordBox.TextChanged += (_, _) => PasswordBox.CaretIndex = PasswordBox.Text?.Length ?? 0;
    }

    protected override void OnLoaded(RoutedEventArgs e) {
        base.OnLoaded(e);
        // Focusing here gives the box focus as soon as the view has loaded.
        PasswordBox.Focus();
    }
}
