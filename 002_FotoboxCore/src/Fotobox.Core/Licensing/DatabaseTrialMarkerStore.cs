/*
 * Keeps a trial-period marker string as one row of the einstellungen key/value table under the
 * fixed key testzeit, opening a new connection for each read and each write.
 */
using Microsoft.Data.Sqlite;

namespace Fotobox.Core.Licensing;

/// <summary>Sicherheitskopie der Testzeit in der Datenbank, als einfacher Schlüssel/Wert-Eintrag.</summary>
public sealed class DatabaseTrialMarkerStore : ITrialMarkerStore
{
    private const string Key = "testzeit";
    private readonly FotoboxDatabase database;

    public DatabaseTrialMarkerStore(FotoboxDatabase database) => this.database = database;

    public string? Read()
    {
        using var connection = database.Open();
        using var command = FotoboxDatabase.Command(connection,
            "SELECT wert FROM einstellungen WHERE schluessel = $key", ("$key", Key));
        // Returns null when no row exists or when the stored value is not a string.
        return command.ExecuteScalar() as string;
    }

    public void Write(string marker)
    {
        using var connection = database.Open();
        // The upsert needs a unique constraint on schluessel, so repeated writes replace the one
        // row instead of adding more.
        FotoboxDatabase.Execute(connection,
            """
            INSERT INTO einstellungen (schluessel, wert) VALUES ($key, $wert)
            ON CONFLICT (schluessel) DO UPDATE SET wert = excluded.wert
            """,
            ("$key", Key), ("$wert", marker));
    }
}
