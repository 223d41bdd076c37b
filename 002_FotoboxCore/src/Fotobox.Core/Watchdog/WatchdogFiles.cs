/*
 * Keeps the file exchange between the main process and the watchdog in one subfolder of the data
 * folder. Each main process writes a JSON status file named by its process id. A stop request is a
 * file holding UTC ticks, and restarts go to a capped text log. Writers create the folder on
 * demand. Readers and the deleter swallow IO and access errors (and JSON errors when reading
 * status) and return null, false or an empty list, so a missing or unreadable file does not throw
 * to the caller.
 */
using System.Globalization;
using System.Text.Json;

namespace Fotobox.Core;

/// <summary>
/// Die Dateien, über die Hauptprozess und Wächter sich verständigen: Status je Prozess,
/// Stoppwunsch, Neustartprotokoll und die Meldung, dass der Wächter aufgegeben hat.
/// </summary>
public sealed class WatchdogFiles
{
    public WatchdogFiles(string dataFolder)
    {
        Folder = Path.Combine(dataFolder, "Waechter");
    }

    public string Folder { get; }

    public string StatusPath(int pid) => Path.Combine(Folder, $"haupt-{pid}.json");

    public string StopPath => Path.Combine(Folder, "stopp.txt");

    public string LogPath => Path.Combine(Folder, "neustarts.log");

    public string GaveUpPath => Path.Combine(Folder, "aufgegeben.txt");

    public void WriteStatus(WatchdogStatus status)
    {
        Directory.CreateDirectory(Folder);
        string path = StatusPath(status.Pid);
        // Writing to a .tmp sibling and then moving it over the target with overwrite keeps a
        // reader from seeing a half-written status file.
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(status));
        File.Move(tempPath, path, true);
    }

    public WatchdogStatus? ReadStatus(int pid)
    {
        try
        {
            // Gives null when the file is missing, locked or not valid JSON, so the caller cannot
            // tell these cases apart.
            return JsonSerializer.Deserialize<WatchdogStatus>(File.ReadAllText(StatusPath(pid)));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return null;
        }
    }

    public void DeleteStatus(int pid)
    {
        try
        {
            File.Delete(StatusPath(pid));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    public void RequestStop(DateTime nowUtc)
    {
        Directory.CreateDirectory(Folder);
        // The request time is stored as an invariant-culture tick count so StopRequested can parse
        // it back whatever the machine's culture is.
        File.WriteAllText(StopPath, nowUtc.Ticks.ToString(CultureInfo.InvariantCulture));
    }

    public bool StopRequested(DateTime sinceUtc)
    {
        try
        {
            // A stop file counts only if it was written at or after sinceUtc; a file from an
            // earlier run gives false, as do an unparsable or missing one.
            return long.TryParse(File.ReadAllText(StopPath), out long ticks)
                && new DateTime(ticks, DateTimeKind.Utc) >= sinceUtc;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void AppendLog(string message, DateTime now)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(LogPath, $"{now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            string[] lines = File.ReadAllLines(LogPath);
            if (lines.Length > 400)
                File.WriteAllLines(LogPath, lines[^200..]);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    public IReadOnlyList<string> RecentLog(int count)
    {
        try
        {
            // Appends go to the end, so reversing gives up to count non-empty lines, newest first.
            return File.Exists(LogPath)
                ? File.ReadAllLines(LogPath).Where(l => l.Length > 0).Reverse().Take(count).ToList()
                : new List<string>();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
