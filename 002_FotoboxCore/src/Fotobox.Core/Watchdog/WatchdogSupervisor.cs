/*
 * Polls the main process at a fixed interval through the host and decides on each tick whether to
 * end the watch or restart the process. A restart follows when the process vanished without
 * marking a clean exit, or when it is alive but shows no sign of life within HangAfter. Each
 * restart is first recorded in the limiter. If the limiter refuses or the new process cannot
 * start, the supervisor logs, gives up and returns. Otherwise the loop guards the new process id.
 */
namespace Fotobox.Core;

/// <summary>
/// Wacht über den Hauptprozess der Fotobox und startet ihn nach einem Absturz oder
/// wenn er hängt neu, bis die Grenze an Neustarts erreicht ist.
/// </summary>
public sealed class WatchdogSupervisor
{
    private readonly IWatchdogHost _host;
    private readonly WatchdogOptions _options;

    public WatchdogSupervisor(IWatchdogHost host, WatchdogOptions? options = null)
    {
        _host = host;
        _options = options ?? new WatchdogOptions();
        // The limiter is built once per supervisor, so its restart count spans every process it
        // guards in turn.
        Limiter = new RestartLimiter(_options.MaxRestarts, _options.Window);
    }

    public RestartLimiter Limiter { get; }

    /// <summary>Der gerade bewachte Prozess.</summary>
    public int Pid { get; private set; }

    public async Task<WatchdogExit> RunAsync(int pid, CancellationToken token = default)
    {
        Pid = pid;
        var startedUtc = _host.UtcNow;
        var lastTickUtc = startedUtc;
        var awakeSinceUtc = startedUtc;
        // The last known page survives ticks where no status is readable. Starting with "start"
        // means a crash before the first status restarts on the normal page.
        string? page = "start";
        string? reason = null;

        while (true)
        {
            await _host.Delay(_options.Poll, token).ConfigureAwait(false);

            var nowUtc = _host.UtcNow;
            // Nach Ruhezustand zählt die Zeit für "hängt" neu.
            if (nowUtc - lastTickUtc > _options.SleepGap)
                awakeSinceUtc = nowUtc;
            lastTickUtc = nowUtc;

            // Checking for stop before looking at the process lets a requested stop or update end
            // the watch even if the process has just died. Only stop files written since this run
            // began count.
            if (_host.StopRequested(startedUtc))
            {
                _host.Log("Wächter beendet: ausgeschaltet oder Update.");
                return WatchdogExit.Stopped;
            }

            var status = _host.ReadStatus(Pid);
            if (status != null)
                page = status.Page;

            if (!_host.IsAlive(Pid))
            {
                // A dead process that marked CleanExit ended in order, so the watch ends without a
                // restart.
                if (status?.CleanExit == true)
                {
                    _host.Forget(Pid);
                    return WatchdogExit.CleanExit;
                }
                // While the system itself is shutting down, a vanished process is not treated as a
                // crash.
                if (_host.ShuttingDown)
                    return WatchdogExit.Shutdown;
                reason = "beendet, ohne sich abzumelden (Absturz)";
            }
            else
            {
                // An alive process that already marked a clean exit is left alone until it
                // disappears.
                if (status?.CleanExit == true)
                    continue;
                var heartbeatUtc = status?.HeartbeatUtc ?? DateTime.MinValue;
                // The hang clock runs from the later of the heartbeat and the wake-up or restart
                // time, so a missing heartbeat right after start or sleep is not a hang. With a
                // heartbeat at 10:00:00, awake since 10:00:20 and now 10:01:00, 40 seconds are
                // measured against HangAfter.
                var lastSignUtc = heartbeatUtc > awakeSinceUtc ? heartbeatUtc : awakeSinceUtc;
                if (nowUtc - lastSignUtc < _options.HangAfter)
                    continue;
                reason = $"reagiert seit {(int)(nowUtc - lastSignUtc).TotalSeconds} Sekunden nicht (hängt)";
                _host.Kill(Pid);
            }

            bool onUserPage = page == "benutzerseite";

            // The restart is counted before the delay and the start. The refusal message reports
            // MaxRestarts + 1 failures within the window.
            if (!Limiter.TryRecord(nowUtc))
            {
                string message = $"Die Fotobox ist in {(int)_options.Window.TotalMinutes} Minuten {_options.MaxRestarts + 1}-mal ausgefallen "
                    + $"und wird nicht mehr automatisch neu gestartet. Letzte Ursache: Prozess {Pid} {reason}. Details in fehler.log.";
                _host.Log(message);
                _host.Forget(Pid);
                _host.GiveUp(message);
                return WatchdogExit.GaveUp;
            }

            await _host.Delay(_options.RestartDelay, token).ConfigureAwait(false);

            int oldPid = Pid;
            int? newPid = _host.StartMain(onUserPage);
            // The old process id is forgotten whether or not the new start succeeds.
            _host.Forget(oldPid);
            if (newPid is not int startedPid)
            {
                string message = $"Die Fotobox ist ausgefallen (Prozess {oldPid} {reason}) und ließ sich nicht neu starten.";
                _host.Log(message);
                _host.GiveUp(message);
                return WatchdogExit.GaveUp;
            }

            _host.Log($"Fotobox neu gestartet{(onUserPage ? " auf der Benutzerseite" : "")}: Prozess {oldPid} {reason}. "
                + $"Neustart {Limiter.InWindow(nowUtc)} von höchstens {_options.MaxRestarts} in {(int)_options.Window.TotalMinutes} Minuten.");

            Pid = startedPid;
            // Resetting both times gives the new process a full HangAfter period and keeps the
            // restart delay from counting as a sleep gap.
            awakeSinceUtc = _host.UtcNow;
            lastTickUtc = awakeSinceUtc;
            reason = null;
        }
    }
}
