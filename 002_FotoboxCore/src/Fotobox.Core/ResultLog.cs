/*
 * Stores photo, GIF and boomerang results in the SQLite table "ergebnisse", keyed by the folder
 * that holds the print file. The constructor creates the table and index, and adds the hidden
 * column to tables that lack it. Add and SetHidden write rows and then raise Changed. ForFolder
 * reads a folder's rows newest first and drops entries whose files are missing or were moved into
 * a discarded folder.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

public enum ResultKind { Photo, Gif, Boomerang }

public sealed record ResultEntry(long Id, string PrintPath, string ShownPath, ResultKind Kind, bool Composed, bool Strip, DateTime Created, bool Hidden = false);

public sealed class ResultLog
{
    /// <summary>
    /// Stores timestamps at whole-second precision, so fractional seconds are lost on the round
    /// trip.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
    private readonly FotoboxDatabase _database;

    public ResultLog(FotoboxDatabase database)
    {
        _database = database;
        using var connection = database.Open();
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS ergebnisse (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                ordner          TEXT    NOT NULL,
                druck           TEXT    NOT NULL,
                anzeige         TEXT    NOT NULL,
                art             TEXT    NOT NULL,
                zusammengesetzt INTEGER NOT NULL DEFAULT 0,
                streifen        INTEGER NOT NULL DEFAULT 0,
                zeit            TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ergebnisse_ordner ON ergebnisse (ordner);
            """);
        // Tables created without the "ausgeblendet" column report a count of 0 here. The column is
        // then added with default 0, so existing rows stay visible.
        using var columns = FotoboxDatabase.Command(connection,
            "SELECT COUNT(*) FROM pragma_table_info('ergebnisse') WHERE name = 'ausgeblendet'");
        if ((long)columns.ExecuteScalar()! == 0)
            FotoboxDatabase.Execute(connection,
                "ALTER TABLE ergebnisse ADD COLUMN ausgeblendet INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Raised after every Add and every SetHidden, even when no row matched the id.
    /// </summary>
    public event Action? Changed;

    /// <param name="entry">Die <see cref="ResultEntry.Id"/> wird von der Datenbank vergeben.</param>
    public ResultEntry Add(ResultEntry entry)
    {
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, """
            INSERT INTO ergebnisse (ordner, druck, anzeige, art, zusammengesetzt, streifen, zeit)
            VALUES ($ordner, $druck, $anzeige, $art, $zusammengesetzt, $streifen, $zeit);
            SELECT last_insert_rowid();
            """, ("$ordner", Folder(entry.PrintPath)),
            ("$druck", Path.GetFullPath(entry.PrintPath)), ("$anzeige", Path.GetFullPath(entry.ShownPath)),
            ("$art", entry.Kind.ToString()), ("$zusammengesetzt", entry.Composed ? 1 : 0),
            ("$streifen", entry.Strip ? 1 : 0), ("$zeit", entry.Created.ToString(TimeFormat, CultureInfo.InvariantCulture)));
        var stored = entry with { Id = (long)command.ExecuteScalar()!, Hidden = false };
        Changed?.Invoke();
        return stored;
    }

    public void SetHidden(long id, bool hidden)
    {
        // The connection is closed before Changed is raised.
        using (var connection = _database.Open())
        {
            FotoboxDatabase.Execute(connection,
                "UPDATE ergebnisse SET ausgeblendet = $aus WHERE id = $id", ("$aus", hidden ? 1 : 0), ("$id", id));
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// $alle = 1 includes hidden rows. ORDER BY id DESC returns the most recently added entries
    /// first.
    /// </summary>
    public IReadOnlyList<ResultEntry> ForFolder(string folder, bool includeHidden = false)
    {
        using var connection = _database.Open();
        // The folder is normalized like Folder() does, with a full path and no trailing separator,
        // so a path with or without a trailing slash finds the same rows.
        using var command = FotoboxDatabase.Command(connection,
            """
            SELECT id, druck, anzeige, art, zusammengesetzt, streifen, zeit, ausgeblendet FROM ergebnisse
            WHERE ordner = $ordner AND ($alle = 1 OR ausgeblendet = 0) ORDER BY id DESC
            """,
            ("$ordner", Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            ("$alle", includeHidden ? 1 : 0));
        using var reader = command.ExecuteReader();
        var entries = new List<ResultEntry>();
        while (reader.Read())
        {
            // Reader indices follow the SELECT column order. An unrecognized kind text reads as
            // Photo.
            var entry = new ResultEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                Enum.TryParse<ResultKind>(reader.GetString(3), out var kind) ? kind : ResultKind.Photo,
                reader.GetInt64(4) != 0, reader.GetInt64(5) != 0,
                DateTime.ParseExact(reader.GetString(6), TimeFormat, CultureInfo.InvariantCulture),
                reader.GetInt64(7) != 0);
            // Fehlende und verworfene Dateien werden nicht wiedergegeben.
            if (File.Exists(entry.ShownPath) && File.Exists(entry.PrintPath)
                && !IsDiscarded(entry.ShownPath) && !IsDiscarded(entry.PrintPath))
                entries.Add(entry);
        }
        return entries;
    }

    /// <summary>
    /// True when the file's immediate parent directory is named "verworfen", compared
    /// case-insensitively.
    /// </summary>
    private static bool IsDiscarded(string path) =>
        string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))), DiscardedPhotos.FolderName,
            StringComparison.OrdinalIgnoreCase);

    private static string Folder(string path) =>
        Path.GetDirectoryName(Path.GetFullPath(path))!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
