namespace Fotobox.Core;

/// <summary>Was der Wächter von der Außenwelt braucht: Zeit, Prozesse und seine Dateien.</summary>
public interface IWatchdogHost
{
    DateTime UtcNow { get; }

    Task Delay(TimeSpan time, CancellationToken token);

    bool IsAlive(int pid);

    void Kill(int pid);

    /// <summary>Startet die Fotobox neu, auf Wunsch gleich auf der Benutzerseite; liefert die neue Prozessnummer.</summary>
    int? StartMain(bool guestPage);

    WatchdogStatus? ReadStatus(int pid);

    /// <summary>Ob seit diesem Zeitpunkt das Beenden des Wächters verlangt wurde.</summary>
    bool StopRequested(DateTime sinceUtc);

    /// <summary>Windows fährt herunter: ein verschwundener Prozess ist dann kein Absturz.</summary>
    bool ShuttingDown { get; }

    void Forget(int pid);

    void Log(string text);

    void GiveUp(string reason);
}

/// <summary>Wie der Wächter endete.</summary>
public enum WatchdogExit
{
    Stopped,
    CleanExit,
    Shutdown,
    GaveUp,
}
