using System.Diagnostics;
using Fotobox.Core;

namespace Fotobox.App.Camera;

/// <summary>
/// Ein Auslöser, der hängen bleibt, sieht beim Gast aus wie eine eingefrorene Bude.
/// Also: bis zu drei Versuche innerhalb von 45 Sekunden, und jeder Verlauf landet im Fehlerspeicher.
/// </summary>
public static partial class CameraRetry
{
    public const int MaxCaptureAttempts = 3;
    public const int MaxConnectAttempts = 2;

    /// <summary>Schlüssel der Sammelmeldung "Kamera weg". Die Verbindungsaufnahme gehört dazu.</summary>
    public const string ConnectionKey = "kamera-verbindung";

    /// <param name="nextPath">
    /// Liefert für jeden Versuch einen frischen Dateinamen. Ein abgebrochener Versuch kann eine
    /// teilweise geschriebene Datei hinterlassen, die dürfen wir nicht einfach erneut öffnen.
    /// </param>
    public static async Task<string> CaptureAsync(ICamera camera, string path,
        Func<string> nextPath, CancellationToken token)
    {
        var events = new List<string>();
        var wallClock = Stopwatch.StartNew();

        for (var attempt = 1; ; attempt++)
        {
            var quick = Stopwatch.StartNew();
            try
            {
                // The shot gets no token, so ending the round never aborts an exposure already
                // running. Cancellation is only checked between attempts.
                await camera.TakePictureAsync(path, CancellationToken.None);
                if (attempt > 1)
                    Report(FehlerSchwere.Warnung, $"Auslösen klappte erst beim {attempt}. Versuch, die Gäste haben nichts gemerkt",
                        string.Join(Environment.NewLine, events), attempt, behoben: true);
                return path;
            }
            catch (CameraException ex)
            {
                // Each event gets a time stamp so the details show how far apart the attempts
                // were.
                events.Add($"{DateTime.Now:HH:mm:ss} Versuch {attempt}: {ex.Message}");

                // Die Kamera kann einen Fehler melden, nachdem das Bild schon vollständig auf der Platte liegt.
                // Wer jetzt weiter probiert, löst ein zweites Foto aus.
                if (IsCompleteJpeg(path))
                {
                    Report(FehlerSchwere.Hinweis, "Kamera meldete einen Fehler, das Foto kam trotzdem an",
                        string.Join(Environment.NewLine, events), attempt, behoben: true);
                    return path;
                }

                // Give up on the third attempt, after 45 s in total, or when this one attempt hung
                // over 8 s. Also give up if the round was ended. Example: attempts of 2 s, 2 s and
                // 2 s end on the third attempt.
                if (attempt >= MaxCaptureAttempts || wallClock.Elapsed > CaptureBudget
                    || quick.Elapsed > QuickFailure || token.IsCancellationRequested)
                {
                    Fehlerspeicher.Current?.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Fehler,
                        $"Auslösen fehlgeschlagen nach {attempt} {(attempt == 1 ? "Versuch" : "Versuchen")}: {ex.Message}")
                    {
                        Details = string.Join(Environment.NewLine, events) + Environment.NewLine + Fehlerspeicher.Kurzfassung(ex, 12),
                        Versuche = attempt
                    });
                    SaveRetry.MarkReported(ex);
                    throw;
                }
            }

            // The pause can't be cut short. A cancelled round is then reported below instead of
            // surfacing as a bare cancellation.
            await Task.Delay(CapturePause, CancellationToken.None);
            if (token.IsCancellationRequested)
            {
                Report(FehlerSchwere.Warnung, "Auslösen fehlgeschlagen, die Runde wurde währenddessen beendet",
                    string.Join(Environment.NewLine, events), attempt);
                token.ThrowIfCancellationRequested();
            }

            // A failed reconnect is only logged. The next attempt still runs, and its failure
            // decides.
            if (!camera.IsConnected)
            {
                try
                {
                    await camera.ConnectAsync(token);
                    events.Add($"{DateTime.Now:HH:mm:ss} neu verbunden");
                }
                catch (CameraException reconnect)
                {
                    events.Add($"{DateTime.Now:HH:mm:ss} neu verbinden fehlgeschlagen: {reconnect.Message}");
                }
            }

            // A leftover file from this attempt forces a new name. Callers must use the returned
            // path, not the one they passed in.
            if (File.Exists(path))
                path = nextPath();
        }
    }

    /// <summary>
    /// Empty details are stored as null, not as an empty text.
    /// </summary>
    private static void Report(FehlerSchwere schwere, string text, string details, int attempts, bool behoben = false)
    {
        Fehlerspeicher.Current?.Report(new FehlerMeldung(FehlerBereich.Kamera, schwere, text)
        {
            Details = details.Length > 0 ? details : null,
            Versuche = attempts,
            Behoben = behoben
        });
    }

    public static TimeSpan CapturePause { get; set; } = TimeSpan.FromMilliseconds(800);
    public static readonly TimeSpan CaptureBudget = TimeSpan.FromSeconds(45);
    public static TimeSpan ConnectPause { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Ein Versuch, der länger als acht Sekunden hing, wird nicht wiederholt, sonst wartet der Gast doppelt.
    /// </summary>
    private static readonly TimeSpan QuickFailure = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Die Aufnahmeseite nimmt beim Start Verbindung zu einer oft gerade erst angeschlossenen Kamera auf,
    /// und der erste Versuch scheitert dabei regelmäßig, weil die Kamera am USB-Kabel noch bootet.
    /// </summary>
    public static async Task EnsureConnectedAsync(ICamera camera, CancellationToken token)
    {
        // Already connected means nothing is resolved or reported.
        if (camera.IsConnected)
            return;
        var events = new List<string>();
        for (var attempt = 1; ; attempt++)
        {
            var quick = Stopwatch.StartNew();
            try
            {
                await camera.ConnectAsync(token);
                // This closes the open "camera gone" message under ConnectionKey. The attempt
                // count is only passed after a retry.
                Fehlerspeicher.Current?.Resolve(ConnectionKey,
                    $"Verbindung zur Kamera hergestellt um {DateTime.Now:HH:mm:ss} Uhr"
                    + (attempt > 1 ? $" (beim {attempt}. Versuch)" : ""), attempt > 1 ? attempt : null);
                if (attempt > 1)
                    Report(FehlerSchwere.Hinweis, $"Kamera verbunden beim {attempt}. Versuch",
                        string.Join(Environment.NewLine, events), attempt, behoben: true);
                return;
            }
            catch (CameraException ex)
            {
                events.Add($"Versuch {attempt}: {ex.Message}");
                if (attempt >= MaxConnectAttempts || quick.Elapsed > QuickFailure || token.IsCancellationRequested)
                {
                    // Only this failure carries ConnectionKey, so the Resolve above can close it.
                    // Capture failures stay separate entries.
                    Fehlerspeicher.Current?.Report(new FehlerMeldung(FehlerBereich.Kamera, FehlerSchwere.Fehler,
                        $"Keine Verbindung zur Kamera: {ex.Message}")
                    {
                        Details = string.Join(Environment.NewLine, events) + Environment.NewLine + Fehlerspeicher.Kurzfassung(ex, 12),
                        Schluessel = ConnectionKey,
                        Versuche = attempt
                    });
                    SaveRetry.MarkReported(ex);
                    throw;
                }
            }
            // Unlike the capture pause, this pause reacts to the token and throws without writing
            // a report.
            await Task.Delay(ConnectPause, token);
        }
    }
}
