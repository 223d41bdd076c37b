/*
 * Logs each view of a share token with a timestamp in the table "abrufe". Views are counted per
 * folder by joining on token with the "freigaben" table and matching that table's file path
 * against a folder prefix. Folder paths are normalized the same way as in PrintLog.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// Abrufe der Freigabeseite, Tabelle "abrufe" in der Datenbank neben den Freigaben.
/// Je Ordner gezählt werden die Abrufe aller Freigaben, deren Datei in diesem Ordner liegt.
/// </summary>
public sealed class ShareViewLog
{
    private readonly FotoboxDatabase _database;

    public ShareViewLog(FotoboxDatabase database)
    {
        _database = database;
        using var connection = database.Open();
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS abrufe (
                id    INTEGER PRIMARY KEY AUTOINCREMENT,
                token TEXT NOT NULL,
                zeit  TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS abrufe_token ON abrufe (token);
            """);
    }

    /// <summary>
    /// Every call inserts a row and nothing is deduplicated, so repeated views of one token all
    /// count.
    /// </summary>
    public void Count(string token, DateTime now)
    {
        using var connection = _database.Open();
        FotoboxDatabase.Execute(connection, "INSERT INTO abrufe (token, zeit) VALUES ($token, $zeit)",
            ("$token", token), ("$zeit", now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
    }

    public int ForFolder(string folder)
    {
        // Appending the separator stops "C:\Fotos" from matching files under "C:\Fotos2". Because
        // this is a prefix match, files in subfolders are counted too.
        var prefix = PrintLog.Normalize(folder) + Path.DirectorySeparatorChar;
        using var connection = _database.Open();
        using var query = FotoboxDatabase.Command(connection, """
            SELECT COUNT(*) FROM abrufe a JOIN freigaben f ON f.token = a.token
            WHERE substr(f.datei, 1, length($prefix)) = $prefix
            """, ("$prefix", prefix));
        // COUNT comes back as a long and is narrowed to int.
        return (int)(long)query.ExecuteScalar()!;
    }
}
