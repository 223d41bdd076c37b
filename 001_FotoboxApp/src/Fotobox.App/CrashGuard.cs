using System.Diagnostics;
using System.Globalization;
using Avalonia.Threading;
using Fotobox.App.ViewModels;
using Fotobox.Core;

namespace Fotobox.App;

/// <summary>
/// Die Seite der Anwendung gegenüber dem Wächter: schreibt regelmäßig den Status in die
/// Statusdatei, startet und stoppt den Wächterprozess und holt seine Mitteilungen ab.
/// </summary>
public sealed class CrashGuard : IDisposable
{
    /// <summary>Startargument des Wächterprozesses, gefolgt von der Prozessnummer, die er beobachtet.</summary>
    public const string WatchdogArgument = "--waechter";

    /// <summary>Startargument nach einem Neustart durch den Wächter, gefolgt von der alten Prozessnummer.</summary>
    public const string RestartedArgument = "--nach-absturz";

    /// <summary>Nach dem Neustart auf der Benutzerseite weitermachen, statt an den Anfang zu springen.</summary>
    public const string GuestPageArgument = "--benutzerseite";

    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);

    private readonly int _pid = Environment.ProcessId;
    private readonly WatchdogFiles _files;
    private string _page = "start";
    private DispatcherTimer? _heartbeat;
    private int? _watchdogPid;
    private bool _active;
    private bool _clean;

    public CrashGuard(string dataFolder) => _files = new WatchdogFiles(dataFolder);

    public WatchdogFiles Files => _files;

    /// <summary>
    /// Die Wache läuft unter Windows; anderswo nur mit der Umgebungsvariablen FOTOBOX_WAECHTER=1.
    /// </summary>
    public static bool Supported =>
        OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("FOTOBOX_WAECHTER") == "1";

    /// <summary>Läuft der Wächter noch.</summary>
    public bool IsWatchdogRunning => _watchdogPid is { } pid && IsAlive(pid);

    /// <summary>
    /// Without support, _active stays false and every other member returns early. The heartbeat
    /// then never runs.
    /// </summary>
    public void Activate(bool enabled, int? watchdogPid)
    {
        if (!Supported)
        {
            return;
        }
        _active = true;
        _watchdogPid = watchdogPid;
        // Write the first status right away, without waiting one interval for the timer, so the
        // status file reflects this process as soon as the guard is active.
        Beat();
        _heartbeat = new DispatcherTimer(HeartbeatInterval, DispatcherPriority.Background, (_, _) => Beat());
        _heartbeat.Start();
        if (enabled)
        {
            EnsureWatchdog();
        }
    }

    /// <summary>
    /// Startet oder stoppt den Wächter, sobald die Wache aktiv ist.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (!_active)
        {
            return;
        }
        if (enabled)
        {
            EnsureWatchdog();
        }
        else
        {
            StopWatchdog(false);
        }
    }

    public void ReportPage(ViewModelBase page)
    {
        // Page types without their own name are reported as "start".
        _page = page switch
        {
            UserViewModel => "benutzerseite",
            AdminViewModel => "admin",
            SetupViewModel => "einrichtung",
            _ => "start",
        };
        Beat();
    }

    public void MarkCleanExit()
    {
        if (!_active || _clean)
        {
            return;
        }
        // Set the flag before the final beat so the last status written carries the clean-exit
        // mark. Stopping the timer prevents any further beats after that one.
        _clean = true;
        _heartbeat?.Stop();
        Beat();
    }

    public void StopForUpdate()
    {
        if (!_active)
        {
            return;
        }
        // Mark the exit clean first so EnsureWatchdog cannot start a new watchdog while this one
        // is stopping.
        MarkCleanExit();
        StopWatchdog(wait: true);
    }

    public IReadOnlyList<string> RecentRestarts(int count = 5) => _files.RecentLog(count);

    /// <summary>
    /// Die Mitteilung vom Wächter – einmal abholen, dann ist sie weg.
    /// </summary>
    public string? TakeGaveUpNotice()
    {
        try
        {
            if (!File.Exists(_files.GaveUpPath))
            {
                return null;
            }
            var text = File.ReadAllText(_files.GaveUpPath).Trim();
            // Renamed instead of deleted, so a second call finds nothing and returns null. An
            // older ".gelesen" file is replaced.
            File.Move(_files.GaveUpPath, _files.GaveUpPath + ".gelesen", overwrite: true);
            // A file that is empty or holds only whitespace counts as no notice.
            return text.Length > 0 ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the timer stops here. The watchdog keeps running and no clean exit is recorded.
    /// </summary>
    public void Dispose()
    {
        _heartbeat?.Stop();
        _heartbeat = null;
    }

    private void Beat()
    {
        if (!_active)
        {
            return;
        }
        try
        {
            _files.WriteStatus(new WatchdogStatus(_pid, DateTime.UtcNow, _page, _clean));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ein Hinweis des Wächters, kein Grund zum Steckenbleiben.
        }
    }

    private void EnsureWatchdog()
    {
        // After a clean exit no new watchdog is started, even if SetEnabled(true) arrives later.
        if (IsWatchdogRunning || _clean)
        {
            return;
        }
        try
        {
            // Der Wächter ist dieselbe EXE, aus der diese Instanz läuft.
            var exe = Environment.ProcessPath;
            if (exe is null || !File.Exists(exe))
            {
                return;
            }
            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            startInfo.ArgumentList.Add(WatchdogArgument);
            startInfo.ArgumentList.Add(_pid.ToString(CultureInfo.InvariantCulture));
            // Disposing only releases the Process handle. The started watchdog keeps running, and
            // its id is kept for later checks.
            using var watchdog = Process.Start(startInfo);
            _watchdogPid = watchdog?.Id;
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    private void StopWatchdog(bool wait)
    {
        try
        {
            _files.RequestStop(DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.LogError(ex);
        }
        if (wait && _watchdogPid is { } pid)
        {
            try
            {
                using var watchdog = Process.GetProcessById(pid);
                // Allow the watchdog three seconds to honour the stop request, then kill it.
                if (!watchdog.WaitForExit(3000))
                {
                    watchdog.Kill();
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Schon beendet.
            }
        }
        // Cleared even without waiting, so IsWatchdogRunning reports false from here on.
        _watchdogPid = null;
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Läuft diese Instanz als Wächter, bewacht sie den angegebenen Prozess bis zum Ende und
    /// liefert <c>true</c>; ohne Wächterargument <c>false</c>.
    /// </summary>
    public static bool TryRunWatchdog(string[] args)
    {
        var marker = Array.FindIndex(args, a => string.Equals(a, WatchdogArgument, StringComparison.OrdinalIgnoreCase));
        if (marker < 0)
        {
            return false;
        }
        // An invalid or missing process number still returns true, so an instance started with the
        // watchdog argument never opens the interface. NumberStyles.None accepts digits only, with
        // no sign or whitespace.
        if (marker + 1 >= args.Length || !int.TryParse(args[marker + 1], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var child))
        {
            return true;
        }
        try
        {
            // The watchdog files sit in the folder of the default database path, the same folder
            // Program.RequestWatchdogStop uses.
            var host = new WatchdogProcessHost(new WatchdogFiles(Path.GetDirectoryName(AppServices.DefaultDatabasePath)), child);
            var exit = new WatchdogSupervisor(host).RunAsync(child).GetAwaiter().GetResult();
            host.Log($"Wächter beendet ({exit}).");
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
        return true;
    }

    /// <summary>Liest die Angaben eines Neustarts aus den Startargumenten.</summary>
    public static (int? Child, bool GuestPage) RestartInfo(string[] args)
    {
        var marker = Array.FindIndex(args, a => string.Equals(a, RestartedArgument, StringComparison.OrdinalIgnoreCase));
        if (marker < 0)
        {
            return (null, false);
        }
        int? child = marker + 1 < args.Length
            && int.TryParse(args[marker + 1], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                ? number
                : null;
        return (child, args.Any(a => string.Equals(a, GuestPageArgument, StringComparison.OrdinalIgnoreCase)));
    }
}
