using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Fotobox.App.ViewModels;
using Fotobox.App.Views;
using Fotobox.Core;

namespace Fotobox.App;

/// <summary>
/// Die Anwendung: baut beim Start die Dienste und das Hauptfenster auf und führt das Protokoll.
/// Die Protokoll-Methoden gehen auch ohne laufende Oberfläche (Wächterprozess, Absturz beim Start)
/// und von jedem Thread aus.
/// </summary>
public partial class App : Application
{
    private static readonly object LogLock = new();

    /// <summary>Das ausführliche Protokoll liegt neben der Datenbank.</summary>
    public static string LogPath =>
        Path.Combine(Path.GetDirectoryName(AppServices.DefaultDatabasePath)!, "fehler.log");

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = new AppServices(AppServices.DefaultDatabasePath, trial: AppServices.TrialForThisComputer);
            // Auch Hintergrund-Threads, die nicht aus dem Start hervorgehen, melden an diesen Speicher.
            Fehlerspeicher.Global = services.Fehler;
            if (Program.ResetPinRequested)
            {
                services.ResetPin();
            }
            services.Watchdog.Activate(services.Settings.Load().AutoRestartAfterCrash, Program.Restart.Child);
            if (OperatingSystem.IsWindows())
            {
                services.Sounds.Output = new WindowsSoundOutput();
            }
            else
            {
                // Ohne Windows-Spooler „druckt“ der Stellvertreter aus stubs/ in den Ordner „Drucker“.
                services.Printing.TestPrinter = SpoolerStandIn.Print(Path.Combine(Path.GetDirectoryName(AppServices.DefaultDatabasePath)!, "Drucker"));
            }
            services.PrintQueue.StartWorker();

            var main = new MainViewModel(services, services.Watchdog.TakeGaveUpNotice());
            if (Program.Restart.GuestPage && main.Current is StartViewModel)
            {
                // Nach einem Absturz auf der Benutzerseite geht es dort weiter – nur, wenn die Einrichtung fertig ist.
                main.ShowUser();
            }

            var window = new MainWindow { DataContext = main };
            services.SecondScreen.Attach(window);
            desktop.MainWindow = window;
            desktop.Exit += (_, _) =>
            {
                // Jedes andere Ende gilt dem Wächter als Absturz.
                services.Watchdog.MarkCleanExit();
                services.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Schreibt eine Ausnahme in fehler.log und meldet sie dem Fehlerspeicher (im Wächter gibt es keinen).
    /// </summary>
    public static void LogError(Exception ex, FehlerBereich area = FehlerBereich.Sonstiges,
        FehlerSchwere severity = FehlerSchwere.Fehler, string? detail = null)
    {
        LogToFile(detail is null ? ex.ToString() : detail + Environment.NewLine + ex);
        Fehlerspeicher.Current?.Report(area, severity, detail ?? ex.Message, Fehlerspeicher.Kurzfassung(ex));
    }

    /// <summary>Eine Notiz nur für fehler.log; auch der Rückfall des Fehlerspeichers.</summary>
    public static void LogNote(string text) => LogToFile(text);

    /// <summary>Schreibt eine Ausnahme nur in fehler.log.</summary>
    public static void LogToFile(Exception ex) => LogToFile(ex.ToString());

    /// <summary>Hängt eine Zeile mit Zeitstempel an fehler.log an. Scheitert das, bleibt es still.</summary>
    public static void LogToFile(string text)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Reicht eine fertige Meldung an den Fehlerspeicher weiter.</summary>
    public static void Report(FehlerMeldung meldung) => Fehlerspeicher.Current?.Report(meldung);
}
