using Fotobox.Core;

namespace Fotobox.App.Printing;

/// <summary>Pending checks send print jobs every ~15 s, so a full tray never swallows a print.</summary>
public sealed class PrintQueueService : IDisposable
{
    /// <summary>
    /// The timer's regular period; CheckSoon only pulls the next tick forward and then falls back
    /// to this.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RetryAfterSendFailure = TimeSpan.FromSeconds(3);

    /// <summary>After this many attempts the automatic retry stops and the notice says that something needs doing.</summary>
    public const int MaxAutoAttempts = 6;

    private readonly PrintService _printing;
    private readonly SettingsStore _settings;
    private readonly Func<string> _photoFolder;
    /// <summary>For telling Admin &gt; Print queue, so printing reports itself instead of leaving it to the staff.</summary>
    private readonly Fehlerspeicher? _fehler;

    private Timer? _timer;
    /// <summary>
    /// 1 while a timer check runs and 0 otherwise, switched with Interlocked so an overlapping tick
    /// returns at once instead of starting a second check.
    /// </summary>
    private int _checking;
    /// <summary>
    /// Serialises PrintAsync and SendPendingAsync so quota take and return and queue changes never
    /// interleave. SemaphoreSlim is not reentrant, so neither method may call the other while
    /// holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Last state seen by Observe, under _stateLock because the timer thread and PrintAsync can
    /// read the status at the same time.
    /// </summary>
    private PrinterState? _lastState;
    private readonly object _stateLock = new();

    public PrintQueueService(FotoboxDatabase database, PrintService printing, SettingsStore settings,
        Func<string> photoFolder, IPrinterStatusSource? status = null, Fehlerspeicher? fehler = null)
    {
        _fehler = fehler;
        Store = new PendingPrintStore(database);
        Log = new PrintLog(database);
        _printing = printing;
        _settings = settings;
        _photoFolder = photoFolder;
        // Without Windows there is no printer to ask, so a demo source stands in.
        Status = status ?? (OperatingSystem.IsWindows() ? new WindowsPrinterStatusSource() : new DemoPrinterStatusSource());
    }

    public PendingPrintStore Store { get; }
    public PrintLog Log { get; }

    /// <summary>The source the printer status is read from. Settable, so another source can take over.</summary>
    public IPrinterStatusSource Status { get; set; }

    /// <summary>Raised when the queue has changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Start the background check of the queue.</summary>
    public void StartWorker()
    {
        if (_timer is not null) return;

        // The first check 5 s in gives the window time to come up before a status read goes out.
        _timer = new Timer(_ => _ = ResendDueQuietlyAsync(), null, TimeSpan.FromSeconds(5), CheckInterval);
    }

    /// <summary>Check the queue again soon after a failed send.</summary>
    private void CheckSoon()
    {
        // Change resets both the due time and the period, so the next check comes 3 s from now and
        // every 15 s after that. A tick racing Dispose lands in the catch.
        try { _timer?.Change(RetryAfterSendFailure, CheckInterval); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>the problem that this one queue entry reports under, so one entry never hides another's behind it.</summary>
    private static string Key(long id) => $"druck:{id}";

    private void Report(FehlerSchwere schwere, string text, string? details = null, string? key = null, int? attempts = null)
        => _fehler?.Report(new FehlerMeldung(FehlerBereich.Drucker, schwere, text)
        {
            Details = details,
            Schluessel = key,
            Versuche = attempts,
        });

    /// <summary>
    /// Put a lasting printer problem on the list and take it off again when it is ready. Reading the printer is separate,
    /// because the printer button re-reads it every second and that must never become a log entry.
    /// </summary>
    private void Observe(PrinterStatus status, AppSettings settings)
    {
        // Demo readings and readings while printing is off leave _lastState alone, so they never
        // count as a change.
        if (_fehler is null || !settings.PrintEnabled || status.State == PrinterState.Demo) return;

        PrinterState? previous;
        lock (_stateLock)
        {
            previous = _lastState;
            _lastState = status.State;
        }

        // Same state again: nothing has happened, so nothing is said.
        if (previous == status.State) return;

        var name = status.Name is null ? "Drucker" : $"Drucker „{status.Name}“";

        if (status.IsProblem)
        {
            // Switched from one problem to another without being ready in between: close the old one first.
            if (previous is not null and not PrinterState.Ready)
                _fehler.Resolve(
                    "druckerzustand",
                    $"Zustand gewechselt um {Now():HH:mm:ss} Uhr: {status.Headline}");

            Report(
                FehlerSchwere.Warnung,
                name + ": " + status.Headline + (status.Detail is null ? "" : " (" + status.Detail + ")"),
                $"{status.Advice}{Environment.NewLine}{status.Jobs} Aufträge in der Windows-Warteschlange.",
                $"druckerzustand:{status.State}");
            return;
        }

        // Any change into a non-problem state after a known state closes the printer-state
        // problem.
        if (previous is not null)
            _fehler.Resolve("druckerzustand", $"Wieder bereit um {Now():HH:mm:ss} Uhr");
    }

    /// <summary>Clock time, for the progress log and the test runs. Tests put something fixed in here.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Read the printer status and report lasting problems. Watching the printer never prints anything.
    /// </summary>
    public PrinterStatus ReadStatus(AppSettings? settings = null)
    {
        try
        {
            settings ??= _settings.Load();
            var status = Status.Read(PrintService.ResolvePrinter(settings, _printing.Queues()));
            Observe(status, settings);
            return status;
        }
        catch (Exception ex)
        {
            // Observe is skipped here, so a failed read leaves _lastState unchanged and is never
            // reported as a state change.
            App.LogError(ex);

            // The printer power button polls this; an exception is answered as an error state.
            return new PrinterStatus(null, PrinterState.Error, 0, ex.Message);
        }
    }

    /// <summary>
    /// Take copies from the quota, check the printer and send the print. What cannot be sent right now is
    /// queued (printer not ready, or a failed send that may be retried).
    /// </summary>
    public async Task<PrintResult> PrintAsync(ResultEntry result, int copies, AppSettings settings)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Copies already waiting in the queue count as taken from the quota.
            var granted = Take(Math.Clamp(copies, 1, PrintRun.MaxCopies), PendingCopies());
            if (granted <= 0)
            {
                Report(
                    FehlerSchwere.Hinweis,
                    "Druck-Kontingent der Feier aufgebraucht: Gäste bekommen ihr Foto nur noch per QR-Code");
                return new PrintResult(Printed: false,
                    Message: "Das Druck-Kontingent dieser Feier ist aufgebraucht.")
                {
                    GuestMessage = AppServices.QuotaUsedUp(settings),
                };
            }

            // Look at the printer first: if it is not ready, the picture waits in the queue.
            // Only a missing printer still goes on to the send.
            var status = await Task.Run(() => ReadStatus(settings)).ConfigureAwait(false);
            // NotFound goes on to the send, which answers with NoPrinter and drops the print
            // rather than queueing it.
            if (!status.AcceptsJobs && status.State is not PrinterState.NotFound)
            {
                // The queue takes its copies from the quota again when it sends. Keeping them
                // taken here would count them twice, since they also show up in PendingCopies.
                Return(granted);
                var reason = status.Headline + (status.Detail is null ? "" : " (" + status.Detail + ")");
                var waiting = Enqueue(result, granted, reason);
                // null means the store failed; Enqueue has already logged that as an error.
                if (waiting is not null)
                    Report(
                        FehlerSchwere.Warnung,
                        $"Druck wartet: Drucker nicht bereit ({reason})",
                        $"{Path.GetFileName(result.PrintPath)} · {Copies(granted)} · wird von selbst gedruckt, sobald der Drucker bereit ist.",
                        Key(waiting.Id),
                        waiting.Attempts);
                return Waiting(status.Name, status.Headline);
            }

            var send = await SendAsync(result, granted, settings, _photoFolder).ConfigureAwait(false);

            if (send.Sent)
            {
                Record(result, granted);
                return send;
            }

            // Every unsent outcome gives the copies back, whether it is queued, dropped or a
            // failed send.
            Return(granted);
            if (send.Retry)
            {
                var waiting = Enqueue(result, granted, send.Message);
                if (waiting is not null)
                    // Report the failed send, so the waiting entry is visible to the staff.
                    Report(
                        FehlerSchwere.Warnung,
                        "Senden an den Drucker fehlgeschlagen, der Auftrag wartet",
                        $"{Path.GetFileName(result.PrintPath)} · {Copies(granted)}{Environment.NewLine}{send.Message}",
                        Key(waiting.Id),
                        waiting.Attempts);
                // Retries in 3 s instead of waiting up to 15 s for the next tick.
                CheckSoon();
                // The message already says what it means for the photo ("Euer Foto ist sicher gespeichert ...");
                // only the later automatic retry is appended here.
                return send with
                    { Message = send.Message + " Der Auftrag wartet und wird von selbst erneut gesendet." };
            }

            // Without any printer the print is dropped; report it so the staff notice.
            if (send.NoPrinter)
                Report(
                    FehlerSchwere.Warnung,
                    "Kein Drucker gefunden, der Druck entfällt (das Foto ist gespeichert)",
                    send.Message);
            return send;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Send queued jobs. When the printer is not ready, nothing is sent at all. Entries that reached the
    /// attempt limit are skipped; the first failed send ends the run.
    /// </summary>
    public async Task<int> ResendDueAsync()
    {
        var settings = _settings.Load();
        if (Store.Count() == 0)
        {
            // Nothing queued: still watch the printer while the worker runs, so lasting problems are reported.
            if (settings.PrintEnabled && _timer is not null)
                await Task.Run(() => ReadStatus(settings)).ConfigureAwait(false);
            return 0;
        }

        // With printing switched off every attempt would fail anyway.
        if (!settings.PrintEnabled) return 0;

        // A printer that is not ready gets nothing, and no entry's attempt count rises.
        if (!(await Task.Run(() => ReadStatus(settings)).ConfigureAwait(false)).AcceptsJobs) return 0;

        var done = 0;
        foreach (var entry in Store.All())
        {
            // Entries at the limit stay in the store for "Jetzt drucken" or "Verwerfen", but the
            // timer no longer sends them.
            if (entry.Attempts >= MaxAutoAttempts) continue;

            var (sent, _) = await SendPendingAsync(entry, settings, automatic: true).ConfigureAwait(false);
            // Stops at the first failure; later entries wait for the next tick with their attempt
            // counts untouched.
            if (!sent) break;
            done++;
        }

        return done;
    }

    /// <summary>Send one queued job right away, on request.</summary>
    public async Task<string> SendNowAsync(long id)
    {
        var entry = Store.All().FirstOrDefault(x => x.Id == id);
        if (entry is null) return "Dieser Auftrag ist schon erledigt.";

        // A manual send skips the attempt limit, the PrintEnabled check and the printer-state
        // check.
        var (_, message) = await SendPendingAsync(entry, _settings.Load(), automatic: false).ConfigureAwait(false);
        return message;
    }

    public bool Discard(long id)
    {
        // Only the queue entry goes; the picture file stays.
        var removed = Store.Remove(id);
        if (removed)
        {
            _fehler?.Resolve(Key(id), "Auftrag im Admin verworfen (das Bild bleibt im Fotoordner)");
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return removed;
    }

    /// <summary>Copies in waiting jobs. On error, zero.</summary>
    public int PendingCopies()
    {
        try { return Store.PendingCopies(); }
        catch (Exception ex)
        {
            App.LogError(ex);
            // Zero means queued copies are not reserved against the quota while the store cannot
            // be read.
            return 0;
        }
    }

    /// <summary>Send one queued job under the gate and record the outcome.</summary>
    private async Task<(bool Sent, string Message)> SendPendingAsync(PendingPrint pending, AppSettings settings, bool automatic)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The entry may have been discarded or sent while this call waited for the gate. That
            // counts as sent, so the automatic run goes on.
            if (!Store.All().Any(x => x.Id == pending.Id)) return (true, "Dieser Auftrag ist schon erledigt.");

            // Taken from the snapshot passed in. For example, Attempts 5 gives attempt 6, which
            // reaches MaxAutoAttempts and triggers the gives-up report.
            var attempt = pending.Attempts + 1;

            // A missing file counts as a failed attempt and takes no quota, so it ends an
            // automatic run like any failed send.
            if (!File.Exists(pending.Result.PrintPath))
            {
                Store.RecordFailure(pending.Id, $"Das Bild ist nicht mehr da: {pending.Result.PrintPath}");
                Report(
                    FehlerSchwere.Fehler,
                    "Druck nicht möglich: Das Bild ist nicht mehr im Fotoordner",
                    pending.Result.PrintPath,
                    Key(pending.Id),
                    attempt);
                Changed?.Invoke(this, EventArgs.Empty);
                return (false, "Das Bild ist nicht mehr im Fotoordner. Den Auftrag kannst du verwerfen.");
            }

            // No reserved count here, because this entry's own copies are part of PendingCopies.
            var granted = Take(pending.Copies);
            // An exhausted quota records no failure and sends no report, so the attempt count
            // stays the same.
            if (granted <= 0)
                return (false, "Das Druck-Kontingent dieser Feier ist aufgebraucht. Zähler zurücksetzen oder den Auftrag verwerfen.");

            var folder = Path.GetDirectoryName(pending.Result.PrintPath);
            // If the original folder is gone, the fallback copy is written under the current photo
            // folder.
            var target = folder is not null && Directory.Exists(folder) ? folder : _photoFolder();
            var send = await SendAsync(
                pending.Result,
                granted,
                settings,
                () => target).ConfigureAwait(false);

            if (send.Sent)
            {
                Store.Remove(pending.Id);
                Record(pending.Result, granted);
                // Close the entry's problem, noting when and how it was printed.
                _fehler?.Resolve(
                    Key(pending.Id),
                    automatic
                        ? $"Später doch gedruckt, um {Now():HH:mm} Uhr beim {attempt}. Versuch"
                        : $"Über „Jetzt drucken“ gedruckt, um {Now():HH:mm} Uhr beim {attempt}. Versuch",
                    attempt);
                Changed?.Invoke(this, EventArgs.Empty);
                // Sent but not Printed means a spooled job, for example on an offline queue.
                return (true, send.Printed ? send.Message : "An Windows übergeben: " + send.Message);
            }

            Return(granted);
            Store.RecordFailure(pending.Id, send.Message);
            if (attempt >= MaxAutoAttempts)
                Report(
                    FehlerSchwere.Fehler,
                    $"Druck nach {attempt} Versuchen aufgegeben: Admin › Drucker „Jetzt drucken“ oder „Verwerfen“",
                    Path.GetFileName(pending.Result.PrintPath) + Environment.NewLine + send.Message,
                    Key(pending.Id),
                    attempt);
            else
            {
                Report(
                    FehlerSchwere.Warnung,
                    $"{(automatic ? "Automatischer" : "Manueller")} Druckversuch {attempt} von höchstens {MaxAutoAttempts} fehlgeschlagen",
                    send.Message,
                    Key(pending.Id),
                    attempt);
            }

            Changed?.Invoke(this, EventArgs.Empty);
            return (false, send.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Composed strips go through <see cref="PrintService.PrintComposedAsync"/>, single photos through
    /// <see cref="PrintService.PrintPhotoAsync"/> with the given folder.
    /// </summary>
    private Task<PrintResult> SendAsync(ResultEntry result, int copies, AppSettings settings, Func<string> folder)
        => result.Composed
            ? _printing.PrintComposedAsync(result.PrintPath, result.Strip, settings, copies)
            : _printing.PrintPhotoAsync(result.PrintPath, settings, folder(), copies);

    /// <summary>
    /// Timer entry: runs one check at a time and logs errors instead of letting them escape.
    /// </summary>
    private async Task ResendDueQuietlyAsync()
    {
        // Exchange returns the old value, so a tick that finds 1 leaves at once.
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;

        try { await ResendDueAsync().ConfigureAwait(false); }
        catch (Exception ex) { App.LogError(ex); }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    private PendingPrint? Enqueue(ResultEntry result, int copies, string reason)
    {
        try
        {
            var added = Store.Add(result, copies, reason, Now());
            Changed?.Invoke(this, EventArgs.Empty);
            return added;
        }
        catch (Exception ex)
        {
            // A picture that did not reach the printer and that nobody can send, because it is not queued.
            App.LogError(ex, FehlerBereich.Drucker, FehlerSchwere.Fehler,
                "Druckauftrag ließ sich nicht merken (" + reason + "); bitte über die Galerie nachdrucken");
            return null;
        }
    }

    private static string Copies(int copies) => copies == 1 ? "1 Abzug" : $"{copies} Abzüge";

    private static PrintResult Waiting(string? printer, string headline) => new(
            Printed: false,
            Message: $"Drucker {(printer is null ? "" : $"„{printer}“ ")}nicht bereit ({headline}). " +
                "Der Auftrag wartet und wird von selbst gedruckt, sobald er bereit ist.")
        { GuestMessage = "Euer Foto ist sicher gespeichert. Der Druck kommt etwas später." };

    private int Take(int copies, int reserved = 0)
    {
        // If the quota cannot be read, the full request is granted, so a quota failure never
        // blocks printing.
        try { return PrintQuota.Take(_settings, copies, Now(), reserved); }
        catch (Exception ex) { App.LogError(ex); return copies; }
    }

    private void Return(int copies)
    {
        try { PrintQuota.Return(_settings, copies, Now()); }
        catch (Exception ex) { App.LogError(ex); }
    }

    private void Record(ResultEntry result, int copies)
    {
        try { Log.Record(result.PrintPath, copies, Now()); }
        catch (Exception ex) { App.LogError(ex); }
    }
}
