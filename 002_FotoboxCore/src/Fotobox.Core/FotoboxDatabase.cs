using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// Die SQLite-Datei der Fotobox. Jede Klasse legt ihre eigenen Tabellen an;
/// hier entstehen nur die, die sonst niemand anlegt (Einstellungen und Freigaben).
/// </summary>
public sealed class FotoboxDatabase
{
    public FotoboxDatabase(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        var folder = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        using var connection = Open();
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS einstellungen (
                schluessel TEXT NOT NULL PRIMARY KEY,
                wert       TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS freigaben (
                token    TEXT NOT NULL PRIMARY KEY,
                datei    TEXT NOT NULL UNIQUE,
                erstellt TEXT NOT NULL
            );
            """);
    }

    public string Path { get; }

    /// <summary>Öffnet eine neue Verbindung. Mehrere Threads schreiben gleichzeitig, daher wartet SQLite bis zu 5 s auf die Sperre.</summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 5,
        }.ToString());
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA busy_timeout = 5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Baut einen Befehl über die Verbindung, damit er in eine dort begonnene Transaktion fällt.
    /// null wird als DBNull gebunden.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>Führt einen Befehl oder ein Skript aus mehreren Anweisungen aus.</summary>
    public static void Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }
}
