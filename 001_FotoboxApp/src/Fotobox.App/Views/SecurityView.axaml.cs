/*
 * Routes the PIN screen's keyboard input to the view model's commands: each typed digit goes to
 * DigitCommand, Backspace to BackspaceCommand, and Enter to ConfirmEntryCommand only when that
 * command can execute.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// PIN-Eingabe: Ziffern, Backspace und Enter von der Tastatur landen in denselben Commands
/// wie die Tasten des Zahlenfelds. Die View holt sich beim Laden den Fokus.
/// </summary>
public partial class SecurityView : UserControl
{
    public SecurityView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Without keyboard focus, this control would receive no text or key events, so the
        // handlers below would never run.
        Focus();
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || DataContext is not SecurityViewModel vm || e.Text is null)
        {
            return;
        }
        // Multi-character text such as "1a2" runs DigitCommand with "1" and then "2", and other
        // characters are dropped.
        foreach (var ch in e.Text)
        {
            if (char.IsAsciiDigit(ch))
            {
                vm.DigitCommand.Execute(ch.ToString());
            }
        }
        // This is set even when the text held no digit, so the input is consumed here.
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || DataContext is not SecurityViewModel vm)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Back:
                vm.BackspaceCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Enter:
                // When the command cannot execute, Enter stays unhandled and can reach other
                // handlers.
                if (vm.ConfirmEntryCommand.CanExecute(null))
                {
                    vm.ConfirmEntryCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }
}
