using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// Ein Ergebnis, das erneut ausgegeben werden soll und in der Warteschlange wartet.
/// </summary>
/// <param name="Id">Fortlaufende Nummer, unter der der Eintrag in der Warteschlange steht</param>
/// <param name="Result">Druckdatei, Anzeigedatei, Art, Zusammenbau, Streifen, Zeitpunkt des Ergebnisses</param>
/// <param name="Copies">gewünschte Anzahl Abzüge (1 bis 10)</param>
/// <param name="Queued">Zeitpunkt des Einreihens in die Warteschlange</param>
/// <param name="Attempts">Anzahl bisheriger Versuche, das Ergebnis auszugeben</param>
/// <param name="LastError">Grund des letzten Fehlschlags oder <c>null</c></param>
public sealed record PendingPrint(
    long Id,
    ResultEntry Result,
    int Copies,
    DateTime Queued,
    int Attempts,
    string? LastError
);

/// <summary>
/// Warteschlange der erneut auszugebenden Ergebnisse, als Tabelle der gemeinsamen SQLite-Datenbank.
/// </summary>
public sealed class PendingPrintStore
{
    /// <summary>Zeitformat der gespeicherten Zeitpunkte, ohne Sekundenbruchteile.</summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

    private readonly FotoboxDatabase _database;

    /// <summary>
    /// Arbeitet auf der gemeinsamen Datenbank und legt die Tabelle an, falls sie fehlt.
    /// </summary>
    /// <param name="database">die gemeinsame Datenbank</param>
    public PendingPrintStore(FotoboxDatabase database)
    {
        _database = database;
        using var connection = database.Open();
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS druckwarteschlange (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                druck           TEXT    NOT NULL,
                anzeige         TEXT    NOT NULL,
                art             TEXT    NOT NULL,
                zusammengesetzt INTEGER NOT NULL DEFAULT 0,
                streifen        INTEGER NOT NULL DEFAULT 0,
                ergebnis_zeit   TEXT    NOT NULL,
                abzuege         INTEGER NOT NULL,
                eingereiht      TEXT    NOT NULL,
                versuche        INTEGER NOT NULL DEFAULT 1,
                fehler          TEXT
            );
            """);
    }

    /// <summary>
    /// Reiht ein Ergebnis ein, das gerade nicht ausgegeben werden kann.
    /// </summary>
    /// <param name="result">das nachzuliefernde Ergebnis mit allen Angaben zur Datei</param>
    /// <param name="copies">gewünschte Anzahl Abzüge (1 bis 10)</param>
    /// <param name="error">Grund des Fehlschlags oder <c>null</c></param>
    /// <param name="now">Zeitpunkt des Einreihens</param>
    /// <returns>der neue Eintrag mit seiner Nummer</returns>
    public PendingPrint Add(ResultEntry result, int copies, string? error, DateTime now)
    {
        copies = Math.Clamp(copies, 1, PrintRun.MaxCopies);
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, """
            INSERT INTO druckwarteschlange (druck, anzeige, art, zusammengesetzt, streifen, ergebnis_zeit, abzuege, eingereiht, versuche, fehler)
            VALUES ($druck, $anzeige, $art, $zusammengesetzt, $streifen, $ergebnis_zeit, $abzuege, $eingereiht, 1, $fehler);
            SELECT last_insert_rowid();
            """,
            ("$druck", Path.GetFullPath(result.PrintPath)),
            ("$anzeige", Path.GetFullPath(result.ShownPath)),
            ("$art", result.Kind.ToString()),
            ("$zusammengesetzt", result.Composed ? 1 : 0),
            ("$streifen", result.Strip ? 1 : 0),
            ("$ergebnis_zeit", result.Created.ToString(TimeFormat, CultureInfo.InvariantCulture)),
            ("$abzuege", copies),
            ("$eingereiht", now.ToString(TimeFormat, CultureInfo.InvariantCulture)),
            ("$fehler", error));
        var id = (long)command.ExecuteScalar()!;
        return new PendingPrint(id, result, copies, Trim(now), 1, error);
    }

    /// <summary>Alle Einträge in Einreihungsordnung.</summary>
    /// <returns>alle Einträge der Warteschlange in Einreihungsordnung</returns>
    public IReadOnlyList<PendingPrint> All()
    {
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, """
            SELECT id, druck, anzeige, art, zusammengesetzt, streifen, ergebnis_zeit, abzuege, eingereiht, versuche, fehler
            FROM druckwarteschlange ORDER BY id
            """);
        using var reader = command.ExecuteReader();
        var pending = new List<PendingPrint>();
        while (reader.Read())
        {
            var result = new ResultEntry(
                0,
                reader.GetString(1),
                reader.GetString(2),
                Enum.TryParse<ResultKind>(reader.GetString(3), out var kind) ? kind : ResultKind.Photo,
                reader.GetInt64(4) != 0,
                reader.GetInt64(5) != 0,
                Parse(reader.GetString(6)),
                false);
            pending.Add(new PendingPrint(
                reader.GetInt64(0),
                result,
                (int)reader.GetInt64(7),
                Parse(reader.GetString(8)),
                (int)reader.GetInt64(9),
                reader.IsDBNull(10) ? null : reader.GetString(10)));
        }

        return pending;
    }

    /// <summary>Anzahl der wartenden Einträge in der Warteschlange.</summary>
    /// <returns>wie viele Einträge noch warten</returns>
    public int Count() => All().Count;

    /// <summary>
    /// Wie viele Abzüge insgesamt in der Warteschlange warten.
    /// </summary>
    /// <returns>die Summe der Abzüge aller wartenden Einträge</returns>
    public int PendingCopies()
    {
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, "SELECT COALESCE(SUM(abzuege), 0) FROM druckwarteschlange");
        return (int)(long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Entfernt einen Eintrag nach erfolgreicher Ausgabe.
    /// </summary>
    /// <param name="id">Nummer des erfolgreich ausgegebenen Eintrags</param>
    /// <returns><c>true</c>, wenn ein Eintrag entfernt wurde, sonst <c>false</c></returns>
    public bool Remove(long id)
    {
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection,
            "DELETE FROM druckwarteschlange WHERE id = $id",
            ("$id", id));
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Vermerkt einen Fehlschlagsversuch.
    /// </summary>
    /// <param name="id">Nummer des Eintrags, dessen Versuch gescheitert ist</param>
    /// <param name="error">Grund des Fehlschlags oder <c>null</c></param>
    public void RecordFailure(long id, string? error)
    {
        using var connection = _database.Open();
        FotoboxDatabase.Execute(connection,
            "UPDATE druckwarteschlange SET versuche = versuche + 1, fehler = $fehler WHERE id = $id",
            ("$id", id),
            ("$fehler", error));
    }

    private static DateTime Parse(string text) =>
        DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateTime.MinValue;

    /// <summary>
    /// Schneidet die Sekundenbruchteile ab, die beim Zurückholen aus SQLite ohnehin nicht mehr
    /// vorhanden wären, damit die im Gedächtnis gehaltene Zeit dieselbe ist wie die gespeicherte.
    /// </summary>
    private static DateTime Trim(DateTime time) => new(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Kind);
}
