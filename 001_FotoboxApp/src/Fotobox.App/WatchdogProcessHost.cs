/*
 * Runs the watchdog's process work on the real operating system, backed by WatchdogFiles for
 * status, stop requests, the log and the give-up note. Process objects are kept by pid, so later
 * liveness checks and kills reuse the handle obtained first. StartMain starts the running
 * executable again with the restart marker and the current pid, and records the new process.
 * Forget deletes a pid's status file and releases its handle. GiveUp writes a timestamped note
 * and, on Windows, shows a message box above other windows.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Fotobox.Core;

namespace Fotobox.App;

/// <summary>
/// Leben und Sterben der übrigen Fotobox-Prozesse – fester Bestandteil des bestehenden Prozesses,
/// keine dauerhaft laufende zweite Fotobox auf dem Rechner einer Feier.
/// </summary>
internal sealed class WatchdogProcessHost : IWatchdogHost
{
    private readonly WatchdogFiles _files;
    private readonly int _firstPid;
    /// <summary>
    /// Filled by Get and StartMain and emptied only by Forget, so later calls for a pid reuse the
    /// handle obtained first instead of looking the number up again.
    /// </summary>
    private readonly Dictionary<int, Process> _processes = new();

    public WatchdogProcessHost(WatchdogFiles files, int firstPid)
    {
        _files = files;
        _firstPid = firstPid;
    }

    public DateTime UtcNow => DateTime.UtcNow;

    public Task Delay(TimeSpan time, CancellationToken token) => Task.Delay(time, token);

    private Process? Get(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that pid; that case returns
        // null and caches nothing.
        if (_processes.TryGetValue(pid, out var bekannt)) return bekannt;
        try
        {
            var process = Process.GetProcessById(pid);
            _processes[pid] = process;
            return process;
        }
        catch (ArgumentException)
        {
            // Den Prozess gibt es nicht mehr.
            return null;
        }
    }

    public bool IsAlive(int pid)
    {
        try
        {
            // A null result or an exited process counts as dead, and so does a HasExited call that
            // throws one of the two caught exceptions.
            return Get(pid) is { HasExited: false };
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    public void Kill(int pid)
    {
        try
        {
            var process = Get(pid);
            if (process is { HasExited: false })
            {
                process.Kill();
                // Waits at most 10 seconds; a process still running after that is neither reported
                // nor killed again here.
                process.WaitForExit(10_000);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            Log($"Prozess {pid} ließ sich nicht beenden: {ex.Message}");
        }
    }

    public int? StartMain(bool guestPage)
    {
        try
        {
            // Den eigenen Programmpfad benutzen, nicht den Namen der "DLL": Die .NET-Laufzeit ist
            // keine zweite Datei, sondern in den Programmstart gelegt.
            var path = Environment.ProcessPath;
            if (path is null || !File.Exists(path)) return null;

            var start = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // Each ArgumentList entry is quoted separately: the restart marker, this process's id
            // and, when requested, the guest page marker.
            start.ArgumentList.Add(CrashGuard.RestartedArgument);
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            if (guestPage) start.ArgumentList.Add(CrashGuard.GuestPageArgument);
            var process = Process.Start(start);
            if (process is null) return null;
            // Recording the new process lets IsAlive and Kill use this handle rather than a fresh
            // lookup by number.
            _processes[process.Id] = process;
            return process.Id;
        }
        catch (Exception ex)
        {
            Log("Neustart nicht möglich: " + ex.Message);
            return null;
        }
    }

    public WatchdogStatus ReadStatus(int pid) => _files.ReadStatus(pid);

    public bool StopRequested(DateTime sinceUtc) => _files.StopRequested(sinceUtc);

    /// <summary>
    /// Off Windows this is always false, because the system metric is only queried there.
    /// </summary>
    public bool ShuttingDown => OperatingSystem.IsWindows() && WindowsShuttingDown();

    public void Forget(int pid)
    {
        _files.DeleteStatus(pid);
        // Den eigenen Prozess nicht "loslassen" und auch nicht blind eine andere mit derselben
        // Nummer wiederverwenden – Prozessnummern werden zügig neu vergeben.
        if (pid == _firstPid) return;
        // Disposing releases the handle, so a later Get for the same number looks the process up
        // anew.
        if (_processes.Remove(pid, out var process)) process.Dispose();
    }

    public void Log(string message) => Log(message, fehlerLog: true);

    public void Log(string message, bool fehlerLog)
    {
        _files.AppendLog(message, DateTime.Now);
        if (fehlerLog) App.LogNote("Wächter: " + message);
    }

    public void GiveUp(string message)
    {
        try
        {
            Directory.CreateDirectory(_files.Folder);
            // Write failures are ignored so that the message box below still appears.
            File.WriteAllText(_files.GaveUpPath, $"{DateTime.Now:dd.MM.yyyy HH:mm} Uhr: {message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        if (OperatingSystem.IsWindows()) ShowMessage(message);
    }

    [SupportedOSPlatform("windows")]
    private static bool WindowsShuttingDown()
    {
        const int SM_SHUTTINGDOWN = 0x2000;
        // GetSystemMetrics returns nonzero for this index while the session is ending.
        return GetSystemMetrics(SM_SHUTTINGDOWN) != 0;
    }

    [SupportedOSPlatform("windows")]
    private static void ShowMessage(string message)
    {
        // The flags combine a warning icon, foreground activation and topmost placement so the
        // dialog is not hidden behind other windows.
        const uint IconWarning = 0x00000030, SetForeground = 0x00010000, OnTop = 0x00040000;
        MessageBox(nint.Zero, message +
            "\n\nBitte die Fotobox von Hand neu starten. Hilft das nicht: fehler.log ansehen.",
            "Fotobox: Absturzschutz", IconWarning | SetForeground | OnTop);
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint type);
}
