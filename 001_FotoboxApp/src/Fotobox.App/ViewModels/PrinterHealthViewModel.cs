using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Die Druckzentrale: "Steht der Drucker?" und "Wartet ein Auftrag?".
///
/// Ein Foto darf nicht verloren gehen, nur weil das Netzwerk oder der Drucker gerade
/// nicht da ist. Hier sieht man jeden offenen Auftrag, kann ihn sofort senden oder gezielt
/// verwerfen.
/// </summary>
public partial class PrinterHealthViewModel : ViewModelBase
{
    private readonly AppServices _services;

    private DispatcherTimer? _timer;
    private int _run;

    public PrinterHealthViewModel(AppServices services)
    {
        _services = services;
        services.PrintQueue.Changed += OnQueueChanged;
        ReloadQueue();
        _ = RefreshAsync();
    }

    // ---------------------------------------------------------------- Zustand

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Headline), nameof(Advice), nameof(IsProblem), nameof(IsReady), nameof(JobsText), nameof(HasAdvice))]
    private PrinterStatus? status;

    public string Headline => Status == null
        ? "Zustand wird gelesen …"
        : $"{(Status.Name != null ? Status.Name + ": " : "")}{Status.Headline}{(Status.IsProblem && Status.Detail != null ? $" ({Status.Detail})" : "")}";

    public string Advice => Status?.Advice ?? "";
    public bool HasAdvice => Advice.Length > 0;
    public bool IsProblem => Status?.IsProblem ?? false;
    public bool IsReady => Status?.State == PrinterState.Ready;

    /// <summary>
    /// This stays empty before the first read and in demo state.
    /// </summary>
    public string JobsText =>
        Status == null || Status.State == PrinterState.Demo ? ""
        : Status.Jobs == 0 ? "Keine Aufträge in der Windows-Warteschlange."
        : $"{Status.Jobs} {(Status.Jobs == 1 ? "Auftrag" : "Aufträge")} in der Windows-Warteschlange.";

    // ------------------------------------------------------------- offene Aufträge

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPending), nameof(PendingHeadline))]
    private IReadOnlyList<PendingPrintItemViewModel> pending = Array.Empty<PendingPrintItemViewModel>();

    public bool HasPending => Pending.Count > 0;
    public string PendingHeadline => Pending.Count == 1 ? "1 Druck wartet" : $"{Pending.Count} Drucke warten";

    /// <summary>Die Wiederhol-Regel -- den Gästen auf dem Bildschirm.</summary>
    public static string RetryRule =>
        $"Sie kommen von selbst, sobald der Drucker bereit ist: Die Fotobox prüft alle {PrintQueueService.CheckInterval.TotalSeconds:0} Sekunden "
        + $"und versucht jeden Auftrag bis zu {PrintQueueService.MaxAutoAttempts}-mal. Jeder Versuch steht im Fehlerbericht. Verwerfen löscht nur den Auftrag, nie das Bild.";

    [ObservableProperty]
    private string message = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintAllCommand))]
    private bool isBusy;

    public override void OnShown()
    {
        // Erst abmelden, dann anmelden: sonst hinge der Handler nach erneutem Öffnen doppelt.
        _services.PrintQueue.Changed -= OnQueueChanged;
        _services.PrintQueue.Changed += OnQueueChanged;
        ReloadQueue();
        _ = RefreshAsync();
        // The timer is created only once and restarted on each OnShown. The tick discards the
        // task, and overlapping reads are resolved by the run counter.
        _timer ??= new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background, (_, _) => RefreshAsync());
        _timer.Start();
    }

    public override void OnClosed()
    {
        _timer?.Stop();
        _services.PrintQueue.Changed -= OnQueueChanged;
    }

    /// <summary>Liest den Zustand neu -- von selbst (alle 10 Sek.) und auf Knopfdruck.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Aeltere Antworten duerfen eine neuere nicht ueberschreiben.
        var run = ++_run;
        // The status is read off the UI thread. The counter lets only the newest call set Status,
        // so a slow older read can never overwrite a newer one. The queue is reloaded either way.
        var s = await Task.Run(() => _services.PrintQueue.ReadStatus());
        if (run == _run) Status = s;
        ReloadQueue();
    }

    /// <summary>"Alle jetzt drucken": schickt jeden offenen Auftrag genau einmal an den Drucker.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintAll))]
    private async Task PrintAllAsync()
    {
        IsBusy = true;
        try
        {
            var before = Pending.Count;
            string last = "";
            // Iterate over a copy. ReloadQueue, also posted by OnQueueChanged, replaces Pending
            // while the sends are awaited.
            foreach (var item in Pending.ToList())
            {
                last = await _services.PrintQueue.SendNowAsync(item.Pending.Id);
                // If the job is still in the store after the send, it did not go out. The
                // remaining jobs are not tried.
                if (_services.PrintQueue.Store.All().Any(p => p.Id == item.Pending.Id)) break; // der Drucker antwortet nicht -> der Rest waere umsonst
            }
            ReloadQueue();
            // This counts the jobs that left the queue. Example: before = 3 and one job still
            // pending gives "2 von 3 gesendet" plus the last send message.
            var left = before - Pending.Count;
            Message = left == before ? $"Alle {before} Aufträge sind an den Drucker gegangen." : $"{left} von {before} gesendet. {last}";
        }
        finally
        {
            IsBusy = false;
        }
        // This runs after IsBusy is reset, so the button is usable again while the status is read.
        await RefreshAsync();
    }

    private bool CanPrintAll() => !IsBusy;

    /// <summary>Einen einzelnen Auftrag SOFORT senden.</summary>
    public async Task PrintNowAsync(PendingPrintItemViewModel item)
    {
        // IsBusy also disables "Alle jetzt drucken" while a single job is being sent.
        IsBusy = true;
        try
        {
            Message = await _services.PrintQueue.SendNowAsync(item.Pending.Id);
            ReloadQueue();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Einen Auftrag verwerfen. Das Bild bleibt im Fotoordner.</summary>
    public void Discard(PendingPrintItemViewModel item)
    {
        _services.PrintQueue.Discard(item.Pending.Id);
        ReloadQueue();
        Message = "Auftrag verworfen. Das Bild bleibt im Fotoordner: " + item.Pending.Result.PrintPath;
    }

    /// <summary>
    /// Der Dienst meldet sich aus einem Hintergrund-Thread. Die Liste gehört dem UI-Thread.
    /// </summary>
    private void OnQueueChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(ReloadQueue);

    private void ReloadQueue()
    {
        // It is called from the constructor, the timer, the queue event and the commands. On
        // failure the error is logged and Pending keeps its previous list.
        try
        {
            Pending = _services.PrintQueue.Store.All().Select(p => new PendingPrintItemViewModel(this, p)).ToList();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }
}
