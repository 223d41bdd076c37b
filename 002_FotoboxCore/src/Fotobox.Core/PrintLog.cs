/*
 * Records every print of a result file in the SQLite table "drucke" and adds up prints and copies
 * per folder. The constructor creates the table and its folder index if they are missing. Record
 * stores one row per call. A row is flagged as a reprint when the same full path already has a
 * row. ForFolder sums these rows for one folder. Both sides pass folder paths through Normalize,
 * so stored folders and queried folders compare as equal strings.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// Drucklog in der Datenbank, Tabelle "drucke".
/// Zählt Drucke und Abzüge je Ordner; wird dieselbe Vorlage ein weiteres Mal gedruckt,
/// zählt der Eintrag als Nachdruck.
/// </summary>
public sealed class PrintLog
{
    private readonly FotoboxDatabase _database;

    public PrintLog(FotoboxDatabase database)
    {
        _database = database;
        using var connection = database.Open();
        // IF NOT EXISTS lets this run on every construction. The index on ordner serves the WHERE
        // clause in ForFolder.
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS drucke (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                ordner    TEXT    NOT NULL,
                druck     TEXT    NOT NULL,
                abzuege   INTEGER NOT NULL,
                nachdruck INTEGER NOT NULL DEFAULT 0,
                zeit      TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS drucke_ordner ON drucke (ordner);
            """);
    }

    /// <summary>Protokolliert einen Druck, liefert true wenn die Vorlage schon einmal gedruckt wurde.</summary>
    public bool Record(string resultPath, int copies, DateTime now)
    {
        // Resolving to a full path makes relative and absolute spellings of the same file count as
        // the same template.
        var druck = Path.GetFullPath(resultPath);
        using var connection = _database.Open();
        // The existence check and the insert run in one transaction and are committed together.
        using var transaction = connection.BeginTransaction();
        using var probe = FotoboxDatabase.Command(connection, "SELECT COUNT(*) FROM drucke WHERE druck = $druck", ("$druck", druck));
        probe.Transaction = transaction;
        var bereitsGedruckt = (long)probe.ExecuteScalar()! > 0;
        // Copies below 1 are stored as 1, so copies 0 gives abzuege 1. The time is written with
        // second precision in invariant culture and no zone suffix.
        using var insert = FotoboxDatabase.Command(connection,
            "INSERT INTO drucke (ordner, druck, abzuege, nachdruck, zeit) VALUES ($ordner, $druck, $abzuege, $nachdruck, $zeit)",
            ("$ordner", FolderOf(druck)), ("$druck", druck), ("$abzuege", Math.Max(1, copies)), ("$nachdruck", bereitsGedruckt ? 1 : 0),
            ("$zeit", now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
        insert.Transaction = transaction;
        insert.ExecuteNonQuery();
        transaction.Commit();
        return bereitsGedruckt;
    }

    public PrintCounts ForFolder(string folder)
    {
        using var connection = _database.Open();
        // Example: rows (3 copies, first print) and (2 copies, reprint) give PrintCounts(2, 5, 1,
        // 2). For a folder with no rows, SUM yields NULL and COALESCE turns that into 0.
        using var query = FotoboxDatabase.Command(connection, """
            SELECT COUNT(*), COALESCE(SUM(abzuege), 0), COALESCE(SUM(nachdruck), 0),
                   COALESCE(SUM(CASE WHEN nachdruck = 1 THEN abzuege ELSE 0 END), 0)
            FROM drucke WHERE ordner = $ordner
            """, ("$ordner", Normalize(folder)));
        using var reader = query.ExecuteReader();
        // An aggregate query without GROUP BY always returns exactly one row, so the result of
        // Read is not checked.
        reader.Read();
        return new PrintCounts((int)reader.GetInt64(0), (int)reader.GetInt64(1), (int)reader.GetInt64(2), (int)reader.GetInt64(3));
    }

    /// <summary>
    /// Trailing separators are trimmed, so "C:\Fotos\" and "C:\Fotos" become the same key.
    /// </summary>
    internal static string Normalize(string folder) => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static string FolderOf(string path) => Normalize(Path.GetDirectoryName(path)!);
}
