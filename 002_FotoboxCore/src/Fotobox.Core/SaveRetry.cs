namespace Fotobox.Core;

/// <summary>
/// Schreibvorgänge, die sich von selbst erholen: ist eine Datei nur kurz gesperrt (z. B. durch den
/// Virenscanner), klappt derselbe Vorgang nach einer kurzen Pause. Also: kurz warten und neu versuchen.
/// Dauerhafte Fehler (voller Datenträger, rausgezogener Stick, fehlender Ordner) werden nach wie vor
/// nach dem ersten Versuch weitergereicht — die Pausen würden sie nur verzögern.
/// </summary>
public static class SaveRetry
{
    /// <summary>
    /// Pausen zwischen zwei Versuchen; es gibt einen Versuch mehr als Pausen.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Pausen = new[]
    {
        TimeSpan.FromMilliseconds(150),
        TimeSpan.FromMilliseconds(500)
    };

    /// <summary>
    /// Kennzeichnet eine bereits im Fehlerspeicher gemeldete Ausnahme, damit sie weiter oben nicht
    /// ein zweites Mal gemeldet wird.
    /// </summary>
    public const string ReportedKey = "fotobox.fehlerspeicher";

    /// <summary>
    /// Two pauses give three attempts.
    /// </summary>
    public static int MaxVersuche => Pausen.Count + 1;

    /// <summary>
    /// Wraps the action as a function returning null, so one retry loop serves both overloads.
    /// </summary>
    public static void Run(string was, string? datei, Action action)
        => Run<object?>(was, datei, () => { action(); return null; });

    public static T Run<T>(string was, string? datei, Func<T> action)
    {
        // The loop ends only by return or throw. Attempt n waits Pausen[n-1], and the last attempt
        // throws before indexing past the list.
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                var ergebnis = action();
                if (versuch > 1)
                    ReportRecovered(was, datei, versuch);
                return ergebnis;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Permanent errors and the last attempt are reported once. The bare throw then
                // rethrows the original exception with its stack.
                if (!Transient(e) || versuch >= MaxVersuche)
                {
                    ReportFailure(was, datei, versuch, e);
                    throw;
                }
                Thread.Sleep(Pausen[versuch - 1]);
            }
        }
    }

    public static async Task RunAsync(string was, string? datei, Func<Task> action)
    {
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                // The action is invoked anew on each attempt, so every retry gets a fresh task.
                await action().ConfigureAwait(false);
                if (versuch > 1)
                    ReportRecovered(was, datei, versuch);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (!Transient(e) || versuch >= MaxVersuche)
                {
                    ReportFailure(was, datei, versuch, e);
                    throw;
                }
                await Task.Delay(Pausen[versuch - 1]).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Datei in einem Rutsch schreiben, über eine .tmp-Datei damit kein Halbfoto liegenbleibt.</summary>
    public static void WriteAtomic(string was, string target, byte[] bytes) => Run(was, target, () =>
    {
        // On retry the whole write-and-move repeats, and a leftover .tmp file is simply
        // overwritten.
        var tmp = target + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, target, true);
    });

    public static void WriteAtomic(string was, string target, Action<Stream> write) => Run(was, target, () =>
    {
        var tmp = target + ".tmp";
        // The stream is closed before the move, because an open handle on the .tmp file would
        // block the rename.
        using (var stream = File.Create(tmp))
            write(stream);
        File.Move(tmp, target, true);
    });

    /// <summary>
    /// These types derive from IOException and must be matched before the IOException arm. Access
    /// denied counts as transient because a short lock can surface that way.
    /// </summary>
    public static bool Transient(Exception e) => e switch
    {
        DirectoryNotFoundException or FileNotFoundException or PathTooLongException or DriveNotFoundException => false,
        IOException io => !IsDiskFull(io),
        UnauthorizedAccessException => true,
        _ => false
    };

    /// <summary>
    /// Voller Datenträger: ERROR_DISK_FULL/ERROR_HANDLE_DISK_FULL (Windows) und ENOSPC (Unix).
    /// </summary>
    public static bool IsDiskFull(Exception e)
        => e is IOException && (e.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) or 28
            || e.Message.Contains("No space left", StringComparison.OrdinalIgnoreCase)
            || e.Message.Contains("nicht genügend Speicherplatz", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Disk full is tested first. It is a plain IOException and would otherwise get the default
    /// text.
    /// </summary>
    public static string Reason(Exception e) => e switch
    {
        _ when IsDiskFull(e) => "Der Datenträger ist voll",
        UnauthorizedAccessException => "Der Ordner ist nicht beschreibbar (Rechte oder „Überwachter Ordnerzugriff“ von Windows Defender)",
        DirectoryNotFoundException or DriveNotFoundException => "Der Ordner ist nicht mehr da (z. B. USB-Stick abgezogen)",
        _ => "Die Datei war gesperrt oder nicht beschreibbar"
    };

    public static bool IsReported(Exception e) => e.Data.Contains(ReportedKey);

    public static void MarkReported(Exception e)
    {
        // Exceptions that refuse Data entries are left unmarked, so the caller's rethrow is never
        // replaced by a new exception.
        try { e.Data[ReportedKey] = true; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { /* Ausnahme ohne Datensatz-Unterstützung */ }
    }

    // Hinweis statt Fehler: der Schreibvorgang gelang nach einer kurzen Sperre doch noch.
    private static void ReportRecovered(string was, string? datei, int versuch)
    {
        // When no Fehlerspeicher is set, nothing is reported.
        Fehlerspeicher.Current?.Report(new FehlerMeldung(
            FehlerBereich.Speichern,
            FehlerSchwere.Hinweis,
            $"{was}: klappte beim {versuch}. Versuch (Datei war kurz gesperrt, z. B. durch den Virenscanner)")
        {
            Details = datei is null ? null : "Datei: " + Path.GetFileName(datei),
            Versuche = versuch,
            Behoben = true
        });
    }

    // Fehler: der Schreibvorgang ist endgültig gescheitert
    private static void ReportFailure(string was, string? datei, int versuch, Exception e)
    {
        Fehlerspeicher.Current?.Report(new FehlerMeldung(
            FehlerBereich.Speichern,
            FehlerSchwere.Fehler,
            was + " fehlgeschlagen: " + Reason(e) + (versuch > 1 ? $" ({versuch} Versuche)" : ""))
        {
            Details = (datei is null ? "" : "Datei: " + datei + Environment.NewLine) + Fehlerspeicher.Kurzfassung(e, 12),
            Versuche = versuch
        });
        // Marked after reporting so that higher layers skip a second report of the exception
        // thrown next.
        MarkReported(e);
    }
}
