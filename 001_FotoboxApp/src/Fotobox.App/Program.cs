using Avalonia;
using Fotobox.Core;

namespace Fotobox.App;

internal sealed class Program
{
    /// <summary>
    /// Startargument, mit dem der PIN auf den Auslieferungsstand zurückgesetzt wird.
    /// </summary>
    public const string ResetPinArgument = "--pin-zuruecksetzen";

    public static bool ResetPinRequested { get; private set; }

    /// <summary>
    /// Nach einem Neustart durch den Wächter: die Prozessnummer des Vorgängers und ob auf der
    /// Benutzerseite weitergemacht wird.
    /// </summary>
    public static (int? Child, bool GuestPage) Restart { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Read before the watchdog check, so the flag is set in every instance.
        ResetPinRequested = args.Any(a => string.Equals(a, ResetPinArgument, StringComparison.OrdinalIgnoreCase));
        try
        {
            // Velopack muss als Erstes laufen; Updates werden beim Start nicht automatisch angewendet.
            Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

            // Läuft diese Instanz als Wächter, startet keine Oberfläche.
            if (CrashGuard.TryRunWatchdog(args))
            {
                return;
            }
            // Only the interface instance reads the restart details. A watchdog instance has
            // already returned.
            Restart = CrashGuard.RestartInfo(args);

            if (ResetPinRequested)
            {
                // Den Wächter anhalten, damit er das Zurücksetzen nicht stört.
                RequestWatchdogStop();
            }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            // Rethrown after logging so the process still ends with the original failure.
            throw;
        }
    }

    /// <summary>
    /// Bittet einen laufenden Wächter, sich zu beenden. Ist der Wächter schon ganz weg,
    /// stört nichts.
    /// </summary>
    public static void RequestWatchdogStop()
    {
        try
        {
            // Uses the same folder as CrashGuard.TryRunWatchdog so the stop request reaches the
            // watchdog's files.
            new WatchdogFiles(Path.GetDirectoryName(AppServices.DefaultDatabasePath))
                .RequestStop(DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nur die Abkürzung der Wartezeit bleibt aus – der Notausgang selbst muss ziehen.
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
