using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Eine Zeile für einen wartenden Druck im Bedienfeld. Die Aktionen erledigt das Drucker-ViewModel
/// (<see cref="PrinterHealthViewModel.PrintNowAsync"/> / <see cref="PrinterHealthViewModel.Discard"/>); dieses ViewModel ist die Zeilen-Hülle drumherum.</summary>
public sealed partial class PendingPrintItemViewModel(PrinterHealthViewModel owner, PendingPrint pending) : ObservableObject
{
    /// <summary>
    /// A fixed culture keeps the ":" time separator in the older-date format regardless of the
    /// system culture.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public PendingPrint Pending { get; } = pending;

    /// <summary>Dateiname, Zahl der Abzüge und ggf. der Hinweis auf den Fotostreifen.</summary>
    public string Title => Path.GetFileName(Pending.Result.PrintPath) + " · " +
        (Pending.Copies == 1 ? "1 Abzug" : $"{Pending.Copies} Abzüge") + (Pending.Result.Strip ? " · Fotostreifen" : "");

    public string Detail
    {
        get
        {
            // Jobs from today show only the time. Older jobs also show day and month.
            string queued = Pending.Queued.Date == DateTime.Today ? $"seit {Pending.Queued:HH:mm} Uhr" : "seit " + Pending.Queued.ToString("dd.MM. HH:mm", German) + " Uhr";
            string attempts = $"Versuch {Pending.Attempts} von höchstens {Printing.PrintQueueService.MaxAutoAttempts}";
            // Once Attempts reaches MaxAutoAttempts, the row says that only "Jetzt drucken" will
            // try again.
            string done = Pending.Attempts >= Printing.PrintQueueService.MaxAutoAttempts ? " · wird nicht mehr von selbst versucht, „Jetzt drucken“ geht weiter" : "";
            string detail = $"Wartet {queued} · {attempts}{done}";
            // LastError is appended only when it is not null or empty.
            return detail + (string.IsNullOrEmpty(Pending.LastError) ? "" : " · " + Pending.LastError);
        }
    }

    /// <summary>
    /// The row passes itself so the owner knows which pending print to act on.
    /// </summary>
    [RelayCommand]
    private Task PrintNowAsync() => owner.PrintNowAsync(this);

    [RelayCommand]
    private void Discard() => owner.Discard(this);
}
