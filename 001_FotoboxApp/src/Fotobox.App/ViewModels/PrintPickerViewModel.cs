/*
 * Lets the user pick a print count from 1 up to Max, then calls the print callback once with that
 * count and locks the picker. Every command reports a touch first, even when it then does nothing.
 * The commands check CanLess, CanMore and CanPrint again themselves, and all three turn false once
 * _printed is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Fotobox.App.ViewModels;

/// <summary>Mengen-Picker nach der Kollage in der Kabine.</summary>
public sealed partial class PrintPickerViewModel : ViewModelBase
{
    public int Max { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    [NotifyCanExecuteChangedFor(nameof(LessCommand), nameof(MoreCommand), nameof(PrintCommand))]
    public partial int Count { get; private set; }

    public string CountLabel => Count == 1 ? "Abzug" : "Abzüge";

    private readonly Action<int> _print;

    private readonly Action _touched;

    private bool _printed;

    public PrintPickerViewModel(int max, Action<int> print, Action touched)
    {
        // A max of 0 or less still allows one print.
        Max = Math.Max(1, max);
        _print = print;
        _touched = touched;
        Count = 1;
    }

    [RelayCommand(CanExecute = nameof(CanLess))]
    private void Less()
    {
        _touched();
        if (CanLess())
        {
            // Less may go down to 0; at 0 CanPrint is false and CountLabel reads plural.
            Count--;
        }
    }

    [RelayCommand(CanExecute = nameof(CanMore))]
    private void More()
    {
        _touched();
        if (CanMore())
        {
            Count++;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        _touched();
        if (!CanPrint())
        {
            return;
        }
        // Set before the callback, so a second tap during or after printing is refused by
        // CanPrint.
        _printed = true;
        PrintCommand.NotifyCanExecuteChanged();
        _print(Count);
    }

    // Nach dem Drucken ist der Picker gesperrt.
    private bool CanLess() => Count > 0 && !_printed;
    private bool CanMore() => Count < Max && !_printed;
    private bool CanPrint() => Count > 0 && !_printed;
}
