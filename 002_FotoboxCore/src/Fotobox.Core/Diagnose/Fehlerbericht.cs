/*
 * Builds a support error report as a ZIP. Text renders app and environment details plus the stored
 * messages. SafeSettings turns the settings into JSON with the secret fields replaced. WriteZip
 * packs both together with the two log files, and also replaces every given secret string in all
 * entry texts, the logs included. FileName gives the ZIP a time-stamped name.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fotobox.Core;

/// <summary>
/// Header values for Text, written one per line in this order.
/// </summary>
public sealed record FehlerberichtInfo(
    string AppVersion,
    string Betriebssystem,
    string Laufzeit,
    string Kamera,
    string Drucker,
    string Lizenz,
    string Fotoordner,
    string Datenbank,
    DateTime Erstellt);

/// <summary>
/// Der Fehlerbericht für den Support: ein ZIP mit Bericht, Einstellungen ohne Geheimnisse,
/// fehler.log und neustarts.log. PIN-Hashes, WLAN-Passwort und Lizenzschlüssel werden entfernt.
/// </summary>
public static class Fehlerbericht
{
    private const string Entfernt = "[entfernt]";

    public static string FileName(DateTime time) =>
        $"Fotobox-Fehlerbericht_{time.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture)}.zip";

    public static string Text(FehlerberichtInfo info, IReadOnlyList<FehlerEintrag> entries, int total)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Fotobox – Fehlerbericht");
        builder.AppendLine($"Erstellt:      {info.Erstellt:dd.MM.yyyy HH:mm:ss}");
        builder.AppendLine($"Version:       {info.AppVersion}");
        builder.AppendLine($"System:        {info.Betriebssystem}");
        builder.AppendLine($"Laufzeit:      {info.Laufzeit}");
        builder.AppendLine($"Kamera:        {info.Kamera}");
        builder.AppendLine($"Drucker:       {info.Drucker}");
        builder.AppendLine($"Lizenz:        {info.Lizenz}");
        builder.AppendLine($"Fotoordner:    {info.Fotoordner}");
        builder.AppendLine($"Datenbank:     {info.Datenbank}");
        builder.AppendLine();
        // When entries were cut, the line says they are the newest of the total, e.g. "Meldungen:
        // 50 von 120 (die neuesten)".
        builder.AppendLine(entries.Count < total
            ? $"Meldungen: {entries.Count} von {total} (die neuesten)"
            : $"Meldungen: {total}");
        foreach (var entry in entries)
        {
            builder.AppendLine();
            builder.Append($"[{entry.Zuletzt:dd.MM.yyyy HH:mm:ss}] {Fehlerspeicher.Label(entry.Schwere)} · {Fehlerspeicher.Label(entry.Bereich)}");
            // A repeated message shows its count and its first time (Zeit) next to the last time
            // (Zuletzt) already printed in the header.
            if (entry.Anzahl > 1) builder.Append($" · {entry.Anzahl}× seit {entry.Zeit:dd.MM.yyyy HH:mm}");
            if (entry.Behoben) builder.Append($" · behoben {entry.BehobenZeit:dd.MM.yyyy HH:mm}");
            builder.AppendLine();
            builder.AppendLine("  " + entry.Text);
            if (entry.Feier is { Length: > 0 } feier) builder.AppendLine("  Feier: " + feier);
            if (entry.Veranstaltung is { Length: > 0 } veranstaltung) builder.AppendLine("  Veranstaltung: " + veranstaltung);
            if (entry.Versuche > 0) builder.AppendLine($"  Versuche: {entry.Versuche}");
            if (entry.Details is { Length: > 0 } details)
            {
                // Details are split on LF with any trailing CR removed, so both CRLF and LF text
                // indent evenly by four spaces.
                foreach (var line in details.Split('\n')) builder.AppendLine("    " + line.TrimEnd('\r'));
            }
        }
        return builder.ToString();
    }

    /// <summary>Die Einstellungen als JSON, ohne PIN-Hashes, WLAN-Passwort und Lizenzschlüssel.</summary>
    public static string SafeSettings(AppSettings settings, int? licenseNumber)
    {
        // Round-tripping through JsonSerializer gives an editable JSON object holding the
        // serialized settings properties.
        var json = JsonNode.Parse(JsonSerializer.Serialize(settings))!.AsObject();
        foreach (var secret in new[] { nameof(AppSettings.AdminPasswordHash), nameof(AppSettings.ExitPasswordHash),
                     nameof(AppSettings.ShareWifiPassword), nameof(AppSettings.LicenseKey) })
        {
            // Only properties present with a non-null value are replaced; missing or null ones
            // stay as they are.
            if (json[secret] is not null) json[secret] = Entfernt;
        }
        // The license number is added in clear, and null becomes JSON null.
        json["Lizenznummer"] = licenseNumber;
        return json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Schreibt das ZIP. Fehlt ein Protokoll, fehlt es eben im ZIP; Geheimnisse werden auch dort ersetzt.</summary>
    public static void WriteZip(string path, string report, string settings, string errorLogPath, string watchdogLogPath,
        IEnumerable<string?> secrets)
    {
        // Blank secrets are dropped, because string.Replace throws on an empty search string and
        // replacing whitespace would mangle every text.
        var known = secrets.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList();
        string Clean(string text) => known.Aggregate(text, (current, secret) => current.Replace(secret, Entfernt));

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing to a side file and then moving it over the target means a failed run never
        // leaves a half-written ZIP under the final name. A leftover side file from an earlier run
        // is deleted first.
        var temp = path + ".neu";
        File.Delete(temp);
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            void Add(string name, string text)
            {
                // Writes UTF-8 without a byte order mark. Disposing the writer closes the entry
                // stream before the next entry is created, since a ZIP in create mode allows only
                // one open entry.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(Clean(text));
            }

            Add("Bericht.txt", report);
            Add("Einstellungen.json", settings);
            foreach (var log in new[] { errorLogPath, watchdogLogPath })
            {
                // A missing log is skipped rather than failing the whole report.
                if (!File.Exists(log)) continue;
                // Read-write-delete sharing lets a log be read while another writer still holds it
                // open.
                using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                Add(Path.GetFileName(log), reader.ReadToEnd());
            }
        }
        File.Move(temp, path, overwrite: true);
    }
}
