/*
 * Keeps photo tasks in the SQLite table "aufgaben", which the constructor creates if it is
 * missing, and picks random tasks that fit a filter. Every read goes through GetAll, which loads
 * the whole table. Matching, GetRandom, CountMatching, Add's duplicate check and ImportDefaults
 * then filter that list in memory. Both Add and ImportDefaults write through the private Insert,
 * which returns the task with its new row id. Each public method opens its own connection from the
 * shared FotoboxDatabase.
 */
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// Die Fotoaufgaben in der Datenbank, Tabelle "aufgaben": die mitgelieferten (StandardAufgaben.txt) und eigene.
/// Gezogen werden nur aktive Aufgaben, die zum Anlass passen.
/// </summary>
public sealed class TaskRepository
{
    /// <summary>Anlass "Alles gemischt": jede aktive Aufgabe passt.</summary>
    private const string MixedOccasion = "gemischt";
    private const string CustomCategory = "Eigene Aufgaben";
    private const int MaxTextLength = 120;
    /// <summary>
    /// Used after id in GetAll's SELECT and in Insert's INSERT, so this order must match reader
    /// indices 1 to 9 and the PhotoTask constructor arguments.
    /// </summary>
    private const string Columns = "text, kategorie, personen, anlaesse, requisite, frech, kinder, aktiv, eigene";
    private readonly FotoboxDatabase _database;

    public TaskRepository(FotoboxDatabase database)
    {
        _database = database;
        using var connection = database.Open();
        // IF NOT EXISTS lets the repository be constructed again and again without losing existing
        // rows.
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS aufgaben (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                text      TEXT    NOT NULL,
                kategorie TEXT    NOT NULL,
                personen  TEXT    NOT NULL,
                anlaesse  TEXT    NOT NULL,
                requisite INTEGER NOT NULL DEFAULT 0,
                frech     INTEGER NOT NULL DEFAULT 0,
                kinder    INTEGER NOT NULL DEFAULT 0,
                aktiv     INTEGER NOT NULL DEFAULT 1,
                eigene    INTEGER NOT NULL DEFAULT 0
            );
            """);
    }

    public IEnumerable<PhotoTask> GetAll()
    {
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, $"SELECT id, {Columns} FROM aufgaben ORDER BY id");
        using var reader = command.ExecuteReader();
        var tasks = new List<PhotoTask>();
        while (reader.Read())
            tasks.Add(new PhotoTask(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetBoolean(5), reader.GetBoolean(6), reader.GetBoolean(7), reader.GetBoolean(8),
                reader.GetBoolean(9)));
        return tasks;
    }

    /// <summary>Eine zufällige passende Aufgabe, möglichst nicht die gerade gezeigte; null, wenn keine passt.</summary>
    public PhotoTask? GetRandom(TaskFilter filter, long? exceptId = null)
    {
        var matching = Matching(filter);
        // With a null exceptId every task stays in the list. If the only match is the excluded
        // task, others is empty and the pool falls back to matching, so the same task comes back
        // rather than null.
        var others = matching.Where(t => t.Id != exceptId).ToList();
        var pool = others.Count > 0 ? others : matching;
        return pool.Count == 0 ? null : pool[Random.Shared.Next(pool.Count)];
    }

    public int CountMatching(TaskFilter filter) => Matching(filter).Count;

    /// <summary>Legt eine eigene Aufgabe an; sie passt zu jedem Anlass.</summary>
    /// <exception cref="ArgumentException">Der Text ist zu lang oder die Aufgabe gibt es schon.</exception>
    public PhotoTask Add(string text, string? category)
    {
        text = text.Trim();
        // The length is checked after trimming, so 120 characters pass and 121 throw. Surrounding
        // spaces do not count.
        if (text.Length > MaxTextLength)
            throw new ArgumentException($"Eine Aufgabe darf höchstens {MaxTextLength} Zeichen lang sein.", nameof(text));
        // The check ignores case and includes inactive tasks, so "Grimasse" blocks "grimasse".
        if (GetAll().Any(t => string.Equals(t.Text, text, StringComparison.CurrentCultureIgnoreCase)))
            throw new ArgumentException("Diese Aufgabe gibt es schon.", nameof(text));

        using var connection = _database.Open();
        // Id 0 is a placeholder that Insert replaces. GeneralOccasion is accepted by Matching for
        // every filter occasion.
        return Insert(connection, new PhotoTask(0, text, string.IsNullOrWhiteSpace(category) ? CustomCategory : category.Trim(),
            "alle", TaskFilter.GeneralOccasion, NeedsProp: false, Cheeky: false, KidFriendly: false, Active: true, Custom: true));
    }

    public void Delete(long id)
    {
        using var connection = _database.Open();
        // A deleted default task has its text missing again, so the next ImportDefaults adds it
        // back. Deactivating it with SetActive keeps it out.
        FotoboxDatabase.Execute(connection, "DELETE FROM aufgaben WHERE id = $id", ("$id", id));
    }

    public void SetActive(long id, bool active)
    {
        using var connection = _database.Open();
        FotoboxDatabase.Execute(connection, "UPDATE aufgaben SET aktiv = $aktiv WHERE id = $id", ("$aktiv", active ? 1 : 0), ("$id", id));
    }

    /// <summary>Ergänzt die mitgelieferten Aufgaben, deren Text noch fehlt.</summary>
    /// <returns>Wie viele hinzugekommen sind.</returns>
    public int ImportDefaults()
    {
        // The match is exact and case-sensitive, unlike Add's check, so a stored text that differs
        // only in case does not stop the default from being inserted.
        var known = GetAll().Select(t => t.Text).ToHashSet();
        var missing = Defaults().Where(t => !known.Contains(t.Text)).ToList();
        using var connection = _database.Open();
        // All inserts share one transaction and become visible together on Commit. The return
        // value counts the tasks that were missing.
        using var transaction = connection.BeginTransaction();
        foreach (var task in missing)
            Insert(connection, task);
        transaction.Commit();
        return missing.Count;
    }

    /// <summary>
    /// The occasions list is split on commas without trimming, so " hochzeit" would not equal
    /// "hochzeit". Example: filter occasion "hochzeit" and task occasions "geburtstag,hochzeit"
    /// match.
    /// </summary>
    private List<PhotoTask> Matching(TaskFilter filter) => GetAll().Where(t => t.Active
        && (filter.Occasion == MixedOccasion
            || t.Occasions.Split(',').Any(o => o == TaskFilter.GeneralOccasion || o == filter.Occasion))
        && !(filter.HideCheeky && t.Cheeky)
        && !(filter.HideProps && t.NeedsProp)).ToList();

    private static PhotoTask Insert(SqliteConnection connection, PhotoTask task)
    {
        using var command = FotoboxDatabase.Command(connection, $"""
            INSERT INTO aufgaben ({Columns})
            VALUES ($text, $kategorie, $personen, $anlaesse, $requisite, $frech, $kinder, $aktiv, $eigene);
            SELECT last_insert_rowid();
            """, ("$text", task.Text), ("$kategorie", task.Category), ("$personen", task.People),
            ("$anlaesse", task.Occasions), ("$requisite", task.NeedsProp ? 1 : 0), ("$frech", task.Cheeky ? 1 : 0),
            ("$kinder", task.KidFriendly ? 1 : 0), ("$aktiv", task.Active ? 1 : 0), ("$eigene", task.Custom ? 1 : 0));
        // The batch returns last_insert_rowid as a 64-bit integer, which becomes the Id of the
        // returned copy.
        return task with { Id = (long)command.ExecuteScalar()! };
    }

    /// <summary>Liest die mitgelieferte Liste: "Kategorie | Personen | Anlässe | Merkmale | Text" je Zeile, # leitet Kommentare ein.</summary>
    private static IEnumerable<PhotoTask> Defaults()
    {
        using var stream = typeof(TaskRepository).Assembly.GetManifestResourceStream("Fotobox.Core.StandardAufgaben.txt")!;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            // Only a '#' in the first column starts a comment. A line with leading spaces before
            // '#' is parsed as a task.
            if (line.Trim() is "" || line.StartsWith('#'))
                continue;
            // The limit of 5 keeps any further '|' inside the text field. "A | B | C | frech | x |
            // y" gives the text "x | y".
            var fields = line.Split('|', 5, StringSplitOptions.TrimEntries);
            // Marks are a comma list such as "frech,requisite". Marks that are not recognised are
            // ignored.
            var marks = fields[3].Split(',', StringSplitOptions.TrimEntries);
            yield return new PhotoTask(0, fields[4], fields[0], fields[1], fields[2], NeedsProp: marks.Contains("requisite"),
                Cheeky: marks.Contains("frech"), KidFriendly: marks.Contains("kinder"), Active: true, Custom: false);
        }
    }
}
