using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace Fotobox.Tests;

/// <summary>Die Tests schreiben fehler.log und Co. in einen eigenen Datenordner, nie in den echten.</summary>
internal static class TestDataFolder
{
    /// <summary>
    /// Runs before any test, so everything the app stores under XDG_CONFIG_HOME goes to a temporary
    /// folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Use() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("fotobox-daten-").FullName);

    /// <summary>Räumt einen Testordner weg. Der Fehlerspeicher schreibt im Hintergrund; ein letzter Schreibvorgang darf noch auslaufen.</summary>
    internal static void Remove(string folder)
    {
        for (var attempt = 0; ; attempt++)
        {
            // Pooled SQLite connections keep the database file open; they are cleared before every
            // attempt to delete.
            SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(folder, true);
                return;
            }
            catch (IOException) when (attempt < 20)
            {
                // Up to 20 retries, 50 ms apart, about one second; after that the IOException is
                // passed on.
                Thread.Sleep(50);
            }
        }
    }
}

/// <summary>Ein eigener Ordner für jeden Test; danach wird er weggeräumt.</summary>
public abstract class TestFolder : IDisposable
{
    protected string Folder { get; } = Directory.CreateTempSubdirectory("fotobox-").FullName;

    public void Dispose() => TestDataFolder.Remove(Folder);
}
