/*
 * Keeps named snapshots of the event settings in the SQLite table veranstaltungen, and tracks
 * which one is loaded through a single row in the einstellungen table. SaveCurrent, SaveChanges,
 * Load and Import take snapshots through EventSettings and store them with Insert or UPDATE.
 * Before Load writes a snapshot back to the device settings, it stores an automatic backup if the
 * current settings match no saved snapshot. SetActive records the loaded id together with the
 * settings it was applied with, so Active can later tell whether the device has moved away from
 * them. Export and Import carry a snapshot and its image files, Base64-encoded, in one JSON
 * document, and imported images land in AssetsFolder. Each public method opens its own connection.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core.Events;

/// <summary>
/// Die Veranstaltungen eines Geräts und die <see cref="ActiveEvent">geladene</see>.
/// </summary>
/// <remarks>
/// Was in einer Veranstaltung steckt, entscheidet
/// <see cref="EventSettings.EventKeys"/>. Das Laden überschreibt diese Schlüssel
/// und nur sie, das Gerät bleibt derselbe.
/// </remarks>
public sealed class EventStore
{
    /// <summary>Die Dateiendung exportierter Veranstaltungen.</summary>
    public const string FileExtension = ".fotobox-event";

    /// <summary>Längster Name einer Veranstaltung.</summary>
    public const int MaxNameLength = 80;

    /// <summary>Wie viele automatische Sicherungen behalten werden.</summary>
    public const int MaxBackups = 5;

    /// <summary>
    /// Written into every export, and Import requires it exactly: a file whose Format is any other
    /// string is rejected. FileVersion below is only written, and Import never reads it.
    /// </summary>
    private const string FileFormat = "fotobox-veranstaltung";
    private const int FileVersion = 1;

    /// <summary>
    /// Key of the one row in the einstellungen table that holds the loaded event as serialized
    /// ActiveState. SetActive upserts it and Delete removes it.
    /// </summary>
    private const string ActiveKey = "veranstaltung";
    /// <summary>
    /// Fixed-width, zero-padded timestamps compare as text in chronological order, and the ORDER BY
    /// geaendert clauses in GetAll and PruneBackups rely on this. For example, 09 sorts before 10
    /// because the hour always has two digits.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

    // Genug für eine voll belegte Veranstaltung samt ihrer Bilder als Base64.
    private const long MaxImportBytes = 300 << 20;

    private readonly FotoboxDatabase _database;
    private readonly SettingsStore _settings;

    /// <summary>Taktgeber für die Zeitstempel; in Tests ersetzbar.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public EventStore(FotoboxDatabase database, SettingsStore settings, string assetsFolder)
    {
        _database = database;
        _settings = settings;
        AssetsFolder = assetsFolder;

        // Creates the table if it is missing, so the store also works on a fresh database. Column
        // sicherung is 1 for automatic backups made by Load and 0 for events the user keeps, and
        // einstellungen holds the serialized snapshot.
        using var connection = database.Open();
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS veranstaltungen (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                name          TEXT    NOT NULL,
                datum         TEXT,
                geaendert     TEXT    NOT NULL,
                sicherung     INTEGER NOT NULL DEFAULT 0,
                einstellungen TEXT    NOT NULL
            );
            """);
    }

    /// <summary>Wo eine geladene Veranstaltung ihre eigenen Bilder ablegt.</summary>
    public string AssetsFolder { get; }

    // ---- was gespeichert ist ------------------------------------------------

    public IReadOnlyList<SavedEvent> GetAll()
    {
        using var connection = _database.Open();
        // Regular events (sicherung 0) come before automatic backups. Within each group the most
        // recently changed comes first, and id breaks ties between identical timestamps.
        using var command = FotoboxDatabase.Command(connection,
            "SELECT id, name, datum, geaendert, sicherung FROM veranstaltungen " +
            "ORDER BY sicherung, geaendert DESC, id DESC");
        using var reader = command.ExecuteReader();
        var events = new List<SavedEvent>();
        while (reader.Read())
        {
            events.Add(Read(reader));
        }
        return events;
    }

    public SavedEvent? Get(long id)
    {
        using var connection = _database.Open();
        return Get(connection, id);
    }

    /// <summary>Legt die aktuellen Einstellungen als neue, gemerkte Veranstaltung an und lädt sie.</summary>
    public SavedEvent SaveCurrent(string name)
    {
        // The same snapshot becomes both the stored content and the baseline passed to SetActive,
        // so right after saving, Active reports the event as unmodified.
        var snapshot = EventSettings.Capture(_settings.Load());

        using var connection = _database.Open();
        var saved = Insert(connection, CleanName(name), snapshot, backup: false);
        SetActive(connection, saved.Id, snapshot);
        return saved;
    }

    /// <summary>
    /// Überschreibt die geladene Veranstaltung mit den aktuellen Einstellungen.
    /// </summary>
    public SavedEvent SaveChanges()
    {
        using var connection = _database.Open();
        var active = ReadActive(connection);
        // An active marker whose event has since been deleted is treated the same as having no
        // marker.
        var current = active is null ? null : Get(connection, active.Id);
        if (current is null)
        {
            throw new InvalidOperationException("Es ist keine Veranstaltung geladen.");
        }

        var snapshot = EventSettings.Capture(_settings.Load());
        // Resetting sicherung to 0 turns a loaded automatic backup into a regular event once it is
        // saved, which also takes it out of PruneBackups' reach.
        FotoboxDatabase.Execute(connection, """
            UPDATE veranstaltungen
               SET einstellungen = $wert, datum = $datum, geaendert = $zeit, sicherung = 0
             WHERE id = $id
            """,
            ("$wert", EventSettings.Serialize(snapshot)),
            ("$datum", FormatDate(EventSettings.EventDate(snapshot))),
            ("$zeit", Now().ToString(TimeFormat, CultureInfo.InvariantCulture)),
            ("$id", current.Id));
        SetActive(connection, current.Id, snapshot);

        return Get(connection, current.Id)!;
    }

    /// <summary>
    /// Lädt eine Veranstaltung: ihre Einstellungen am Gerät, und sind die
    /// aktuellen Einstellungen nirgends gespeichert, werden sie vorher gesichert.
    /// </summary>
    public EventLoadResult Load(long id)
    {
        JsonObject snapshot;
        long? previous;
        string? backup = null;
        SavedEvent saved;
        AppSettings applied;

        // This first scope only reads and backs up. The settings update runs after the connection
        // is closed, and a second connection then records the active event.
        using (var connection = _database.Open())
        {
            saved = Get(connection, id)
                ?? throw new InvalidOperationException("Diese Veranstaltung gibt es nicht mehr.");
            snapshot = ReadSnapshot(connection, id);
            previous = ReadActive(connection)?.Id;

            // Seit der letzten Sicherung können am Gerät neue Einstellungen liegen.
            // Die würde das Laden ohne Spur überschreiben.
            var current = EventSettings.Capture(_settings.Load());
            // The comparison covers every stored snapshot, backups included. Loading twice in a
            // row without changes therefore creates only one backup, and if the device settings
            // already equal any saved event, no backup is written.
            if (!AllSnapshots(connection).Any(s => EventSettings.Same(s, current)))
            {
                backup = "Vor dem Laden gesichert (" + Now().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")) + ")";
                Insert(connection, backup, current, backup: true);
                // Runs after the insert, so the new backup counts among the MaxBackups kept; with
                // a sixth backup, the oldest one is removed.
                PruneBackups(connection);
            }
        }

        applied = _settings.Update(s =>
        {
            EventSettings.Apply(s, snapshot);
            // previous is null when nothing was loaded, so loading the first event also resets the
            // print quota, while reloading the same event keeps it.
            if (previous != id)
            {
                PrintQuota.Reset(s);
            }
        });

        using (var connection = _database.Open())
        {
            // The baseline is captured from the settings as Update actually left them, not from
            // the stored snapshot, so Active compares against what was really applied.
            SetActive(connection, id, EventSettings.Capture(applied));
        }

        // The missing-image list comes from the snapshot and AssetsFolder as they are at this
        // moment.
        return new EventLoadResult(saved, applied, backup, MissingImages(snapshot));
    }

    public void Rename(long id, string name)
    {
        using var connection = _database.Open();
        // Clearing sicherung here means renaming an automatic backup turns it into a regular event
        // that pruning no longer deletes.
        FotoboxDatabase.Execute(connection,
            "UPDATE veranstaltungen SET name = $name, sicherung = 0 WHERE id = $id",
            ("$name", CleanName(name)),
            ("$id", id));
    }

    /// <summary>Legt eine zweite Fassung an, etwa nach der Änderung der Anwesenden.</summary>
    public SavedEvent Duplicate(long id)
    {
        using var connection = _database.Open();
        var saved = Get(connection, id)
            ?? throw new InvalidOperationException("Diese Veranstaltung gibt es nicht mehr.");
        // The original name is cut so that it plus the 8-character suffix fits MaxNameLength: an
        // 80-character name keeps its first 72 characters. The copy gets a new id and a fresh
        // timestamp and is not loaded.
        var copyName = saved.Name.Length + " (Kopie)".Length > MaxNameLength
            ? saved.Name[..(MaxNameLength - " (Kopie)".Length)]
            : saved.Name;
        return Insert(connection, copyName + " (Kopie)", ReadSnapshot(connection, id), backup: false);
    }

    /// <summary>
    /// Entfernt eine Veranstaltung. Ihre Bilder bleiben liegen: ein anderer
    /// Stand kann dieselben verwenden, und sie sind klein genug.
    /// </summary>
    public void Delete(long id)
    {
        using var connection = _database.Open();
        FotoboxDatabase.Execute(connection, "DELETE FROM veranstaltungen WHERE id = $id", ("$id", id));

        // Clears the marker so that no later call treats the removed id as the loaded event.
        if (ReadActive(connection)?.Id == id)
        {
            FotoboxDatabase.Execute(connection,
                "DELETE FROM einstellungen WHERE schluessel = $key", ("$key", ActiveKey));
        }
    }

    // ---- die geladene Veranstaltung -----------------------------------------

    /// <summary>Die geladene Veranstaltung und ob die Einstellungen seitdem geändert wurden.</summary>
    public ActiveEvent? Active()
    {
        using var connection = _database.Open();
        var active = ReadActive(connection);
        if (active is null)
        {
            return null;
        }
        var saved = Get(connection, active.Id);
        if (saved is null)
        {
            return null;
        }

        // Modified means the device settings differ from the baseline stored at the last
        // SetActive, not from the snapshot row, which SaveChanges may have rewritten since.
        var baseline = EventSettings.Parse(active.Baseline);
        var modified = !EventSettings.Same(EventSettings.Capture(_settings.Load()), baseline);
        return new ActiveEvent(saved, modified);
    }

    // ---- austauschen --------------------------------------------------------

    public IReadOnlyList<EventImage> MissingImages(long id)
    {
        using var connection = _database.Open();
        return MissingImages(ReadSnapshot(connection, id));
    }

    /// <summary>Schreibt eine Veranstaltung in eine Datei. Die Stecknadel liegt am Gerät und geht nicht mit.</summary>
    public void Export(long id, string path)
    {
        JsonObject snapshot;
        SavedEvent saved;
        using (var connection = _database.Open())
        {
            saved = Get(connection, id)
                ?? throw new InvalidOperationException("Diese Veranstaltung gibt es nicht mehr.");
            snapshot = ReadSnapshot(connection, id);
        }

        var images = new JsonObject();
        // Only images the snapshot references are exported. Those missing from AssetsFolder are
        // skipped, so Import of this file will report them as missing.
        foreach (var image in EventSettings.Images(snapshot))
        {
            var file = Path.Combine(AssetsFolder, image.File);
            if (File.Exists(file))
            {
                images[image.File] = Convert.ToBase64String(File.ReadAllBytes(file));
            }
        }

        // Import reads Format, Einstellungen, Bilder and Name by these exact keys. Version, App
        // and Exportiert are only informational there.
        var document = new JsonObject
        {
            ["Format"] = FileFormat,
            ["Version"] = FileVersion,
            ["App"] = Branding.Version,
            ["Name"] = saved.Name,
            ["Exportiert"] = Now().ToString(TimeFormat, CultureInfo.InvariantCulture),
            ["Einstellungen"] = snapshot,
            ["Bilder"] = images,
        };

        // Writing to a sibling .tmp file and then moving it over path means a failed write leaves
        // any existing file at path as it was.
        var temp = path + ".tmp";
        File.WriteAllText(temp, document.ToJsonString());
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Liest eine Veranstaltungsdatei ein: die Einstellungen werden eine neue,
    /// noch nicht geladene Veranstaltung, Bilder an dieser Stelle kommen dazu.
    /// Das Gerät wird dabei nicht verändert, erst <see cref="Load"/> tut das.
    /// </summary>
    public EventImportResult Import(string path)
    {
        // 300 << 20 is 314,572,800 bytes, checked from the file length before any content is read.
        if (new FileInfo(path).Length > MaxImportBytes)
        {
            // Vor dem Lesen: File.ReadAllText auf einer willkürlichen 2-GB-Datei
            // holte die mehrere GB in die App.
            throw new InvalidDataException("Die Datei ist zu groß für eine Veranstaltung.");
        }

        JsonObject document;
        try
        {
            // Valid JSON that is not an object, such as an array or a number, becomes null here
            // and gets the same rejection.
            document = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new InvalidDataException("Die Datei ist keine Veranstaltung der Fotobox.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Die Datei ist keine Veranstaltung der Fotobox oder beschädigt.");
        }

        if (document["Format"] is not { } format || format.GetValueKind() != JsonValueKind.String
            || (string?)format != FileFormat
            || document["Einstellungen"] is not JsonObject settings)
        {
            throw new InvalidDataException("Die Datei ist keine Veranstaltung der Fotobox.");
        }

        // Die Geräteeinstellungen gehören nicht in die Datei. Ein Import deckt
        // auch alte Stände ab, die sie noch mitbrachten.
        var snapshot = EventSettings.WithoutDeviceSettings(settings);

        // Bilder, deren Name in der Datei steht, die aber die Einstellungen
        // nicht verwenden, bleiben außen vor.
        var declared = EventSettings.Images(snapshot).Select(i => i.File)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // An entry is skipped if its name is not a valid image file name, if the snapshot does not
        // use it, or if its content fails ImageBytes. That image then shows up in the missing list
        // returned below.
        var provided = document["Bilder"] as JsonObject;
        if (provided is not null)
        {
            foreach (var (imageName, node) in provided)
            {
                if (!EventSettings.IsImageFileName(imageName) || !declared.Contains(imageName))
                {
                    continue;
                }
                var bytes = ImageBytes(imageName, node);
                if (bytes is null)
                {
                    continue;
                }
                // declared is passed as the reserved names, so a renamed image cannot take a name
                // another image of the snapshot still uses. Adding stored afterwards extends that
                // protection to later entries.
                var stored = StoreImage(imageName, bytes, declared);
                if (stored != imageName)
                {
                    EventSettings.RenameImage(snapshot, imageName, stored);
                    declared.Add(stored);
                }
            }
        }

        // A Name that is absent or not a string falls back to the file name without extension; for
        // example, summer.fotobox-event gives "summer".
        var storedName = document["Name"] is { } nameNode && nameNode.GetValueKind() == JsonValueKind.String
            ? (string?)nameNode
            : null;
        var name = !string.IsNullOrWhiteSpace(storedName)
            ? storedName
            : Path.GetFileNameWithoutExtension(path);
        name = CleanName(name);

        using var connection = _database.Open();
        // Names compare case-insensitively in the current culture, and on a clash the suffix is
        // added once. The name is cut first so the result stays within 80 characters: 80 minus the
        // 13 suffix characters leaves 67.
        if (AllNames(connection).Contains(name, StringComparer.CurrentCultureIgnoreCase))
        {
            name = CleanName(name.Length + " (importiert)".Length > MaxNameLength
                ? name[..(MaxNameLength - " (importiert)".Length)]
                : name) + " (importiert)";
        }
        // The imported event is inserted but not made active; only Load changes the device.
        return new EventImportResult(Insert(connection, name, snapshot, backup: false), MissingImages(snapshot));
    }

    /// <summary>
    /// Die Bytes eines mitgelieferten Bildes, wenn sie dahin gehören. Angenommen
    /// werden nur Looks, die sich lesen lassen, sowie PNG- und JPEG-Bilder.
    /// </summary>
    private static byte[]? ImageBytes(string name, JsonNode? node)
    {
        // A null or non-string value, or Base64 that fails to decode, gives null, and the caller
        // then skips that image.
        if (node is null || node.GetValueKind() != JsonValueKind.String)
        {
            return null;
        }
        try
        {
            var bytes = Convert.FromBase64String((string)node!);
            // Look files must parse as a cube LUT. Any other file must start with the PNG
            // signature, which also needs at least nine bytes, or the JPEG start bytes, which need
            // at least four.
            return CustomLook.IsLookFile(name)
                ? (Media.CubeLut.TryParse(bytes, out _) is null ? null : bytes)
                : bytes is [137, 80, 78, 71, _, _, _, _, _, ..] or [255, 216, 255, _, ..] ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Legt das Bild an einen frei gerechneten Namen, ohne vorhandene Dateien zu überschreiben.</summary>
    private string StoreImage(string name, byte[] bytes, IReadOnlySet<string> reserved)
    {
        Directory.CreateDirectory(AssetsFolder);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var candidate = name;
        var counter = 2;
        while (true)
        {
            // The declared name itself is always tried first, even though it is in reserved; only
            // generated alternatives are checked against reserved, so they cannot collide with
            // another image of the snapshot.
            if (candidate != name && reserved.Contains(candidate))
            {
                candidate = $"{stem}-{counter}{extension}";
                counter++;
                continue;
            }
            var target = Path.Combine(AssetsFolder, candidate);
            if (!File.Exists(target))
            {
                File.WriteAllBytes(target, bytes);
                return candidate;
            }
            // Identical bytes reuse the existing file, so importing the same logo.png twice writes
            // it once. If the bytes differ, logo-2.png is tried next, then logo-3.png, and so on.
            if (File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
            {
                return candidate;
            }
            candidate = $"{stem}-{counter}{extension}";
            counter++;
        }
    }

    /// <summary>
    /// Compares against AssetsFolder only, so an image counts as missing whenever no file of that
    /// name lies there.
    /// </summary>
    private IReadOnlyList<EventImage> MissingImages(JsonObject snapshot) =>
        EventSettings.Images(snapshot)
            .Where(i => !File.Exists(Path.Combine(AssetsFolder, i.File)))
            .ToList();

    // ---- Daten --------------------------------------------------------------

    private static string CleanName(string name)
    {
        // Splitting on null separators splits at any whitespace, so runs of spaces, tabs or line
        // breaks collapse to one space and the ends are trimmed; for example, "  Summer   Party "
        // becomes "Summer Party". Null or all-whitespace input throws.
        var cleaned = string.Join(' ',
            (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length == 0)
        {
            throw new ArgumentException("Bitte gib der Veranstaltung einen Namen.");
        }
        // If the cut at 80 characters ends in a space, TrimEnd removes it, giving 79 characters.
        return cleaned.Length <= MaxNameLength ? cleaned : cleaned[..MaxNameLength].TrimEnd();
    }

    private SavedEvent Insert(SqliteConnection connection, string name, JsonObject snapshot, bool backup)
    {
        // The INSERT and the SELECT run as one command, and ExecuteScalar returns the new row id
        // from the SELECT.
        using var command = FotoboxDatabase.Command(connection, """
            INSERT INTO veranstaltungen (name, datum, geaendert, sicherung, einstellungen)
            VALUES ($name, $datum, $zeit, $sicherung, $wert);
            SELECT last_insert_rowid();
            """,
            ("$name", name),
            ("$datum", FormatDate(EventSettings.EventDate(snapshot))),
            ("$zeit", Now().ToString(TimeFormat, CultureInfo.InvariantCulture)),
            ("$sicherung", backup ? 1 : 0),
            ("$wert", EventSettings.Serialize(snapshot)));
        // The row is read back through Get, so the returned SavedEvent carries exactly the stored
        // name, date and timestamp.
        return Get(connection, (long)command.ExecuteScalar()!)!;
    }

    private static SavedEvent? Get(SqliteConnection connection, long id)
    {
        using var command = FotoboxDatabase.Command(connection,
            "SELECT id, name, datum, geaendert, sicherung FROM veranstaltungen WHERE id = $id",
            ("$id", id));
        using var reader = command.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// Column positions must match both SELECT lists (id, name, datum, geaendert, sicherung) in
    /// GetAll and Get.
    /// </summary>
    private static SavedEvent Read(SqliteDataReader reader)
    {
        var id = reader.GetInt64(0);
        var name = reader.GetString(1);
        // datum is NULL when the snapshot has no event date, because FormatDate then returns null.
        DateOnly? date = reader.IsDBNull(2)
            ? null
            : DateOnly.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var saved = DateTime.ParseExact(reader.GetString(3), TimeFormat, CultureInfo.InvariantCulture);
        return new SavedEvent(id, name, date, saved, reader.GetInt64(4) != 0);
    }

    private static string? FormatDate(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static JsonObject ReadSnapshot(SqliteConnection connection, long id)
    {
        using var command = FotoboxDatabase.Command(connection,
            "SELECT einstellungen FROM veranstaltungen WHERE id = $id", ("$id", id));
        // A missing row yields no string and throws, so callers need no separate existence check.
        return command.ExecuteScalar() is string text
            ? EventSettings.Parse(text)
            : throw new InvalidOperationException("Diese Veranstaltung gibt es nicht mehr.");
    }

    /// <summary>
    /// Parses every stored row, backups included. Load uses the result to decide whether the
    /// current settings are already saved somewhere.
    /// </summary>
    private static List<JsonObject> AllSnapshots(SqliteConnection connection)
    {
        using var command = FotoboxDatabase.Command(connection,
            "SELECT einstellungen FROM veranstaltungen");
        using var reader = command.ExecuteReader();
        var result = new List<JsonObject>();
        while (reader.Read())
        {
            result.Add(EventSettings.Parse(reader.GetString(0)));
        }
        return result;
    }

    private static List<string> AllNames(SqliteConnection connection)
    {
        using var command = FotoboxDatabase.Command(connection, "SELECT name FROM veranstaltungen");
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }
        return result;
    }

    private static void PruneBackups(SqliteConnection connection)
    {
        // Regular events are never touched. Of the backups, the MaxBackups newest by geaendert
        // (then id) stay and all older ones are deleted.
        FotoboxDatabase.Execute(connection, """
            DELETE FROM veranstaltungen WHERE sicherung = 1 AND id NOT IN
                (SELECT id FROM veranstaltungen WHERE sicherung = 1 ORDER BY geaendert DESC, id DESC LIMIT $behalten)
            """, ("$behalten", MaxBackups));
    }

    // ---- die geladene Veranstaltung -----------------------------------------

    private static void SetActive(SqliteConnection connection, long id, JsonObject baseline)
    {
        // The baseline is stored as a JSON string inside the ActiveState JSON, and Active parses
        // it again with EventSettings.Parse.
        var value = JsonSerializer.Serialize(new ActiveState(id, EventSettings.Serialize(baseline)));
        // The upsert keeps at most one row for ActiveKey, replacing the previous loaded event.
        FotoboxDatabase.Execute(connection, """
            INSERT INTO einstellungen (schluessel, wert) VALUES ($key, $wert)
            ON CONFLICT (schluessel) DO UPDATE SET wert = excluded.wert
            """,
            ("$key", ActiveKey),
            ("$wert", value));
    }

    private static ActiveState? ReadActive(SqliteConnection connection)
    {
        using var command = FotoboxDatabase.Command(connection,
            "SELECT wert FROM einstellungen WHERE schluessel = $key", ("$key", ActiveKey));
        try
        {
            // An unreadable value counts as no loaded event, so Active, SaveChanges and Load
            // continue as if nothing were loaded.
            return command.ExecuteScalar() is string text
                ? JsonSerializer.Deserialize<ActiveState>(text)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <param name="Baseline">Die Einstellungen, auf denen die Veranstaltung zuletzt stand.</param>
    private sealed record ActiveState(long Id, string Baseline);
}
