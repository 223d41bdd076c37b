namespace Fotobox.Core;

using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>A folder's photos, sorted into the arrangements, the remaining single files and the discarded ones.</summary>
public sealed record FeierContents(IReadOnlyList<string> Results, IReadOnlyList<string> Singles)
{
    public IReadOnlyList<string> Discarded { get; init; } = [];
}

/// The photos a celebration left behind, told apart: the arrangements that were printed or shown, and the shots that were thrown away or kept only as originals.
public static class FeierFiles
{
    public static readonly IReadOnlySet<string> MediaExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".mp4", ".mov",
        ".cr2", ".cr3", ".crw", ".nef", ".arw", ".dng",
    };
    const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
    static readonly string[] ResultPrefixes = ["Collage_", "Rahmen_", "GIF_", "Boomerang_"];
    static readonly string[] DerivedSuffixes = ["_Effekt", "_Requisiten", "_Streifen"];

    /// Whether the file is an unfinished copy or a file the machine keeps for itself rather than a result.
    public static bool IsTemporary(string path)
    {
        var name = Path.GetFileName(path);
        var extension = Path.GetExtension(name);
        return name.StartsWith('~')
            || name.StartsWith('.')
            || extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".part", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".fotobox-kopie", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
    }

    /// Whether the file is an unedited camera photo, told apart by the name the camera gives it rather than by how it sits in the folder, since the photos of every kind lie in it together.
    public static bool IsCameraPhoto(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        return stem.StartsWith("Foto_", StringComparison.Ordinal)
            && (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            && !DerivedSuffixes.Any(s => stem.EndsWith(s, StringComparison.Ordinal));
    }

    /// The moment the name itself says, since a copied photo's file time is when it was copied, which is not when it was taken.
    public static DateTime? TimeFromName(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var index = stem.IndexOf('_');
        // The stamp is the 19 characters after the first underscore, in the form
        // yyyy-MM-dd_HH-mm-ss; with that underscore at index 4 they run from index 5 through 23,
        // so shorter stems give null instead of a Substring exception.
        if (index < 0 || stem.Length < index + 1 + 19)
        {
            return null;
        }
        return DateTime.TryParseExact(stem.Substring(index + 1, 19), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : null;
    }

    /// Everything a sitting put on paper or on a screen, read from the database's `ergebnisse` table and in the order the arrangements were made.
    public static IReadOnlyList<ResultEntry> LoggedResults(FotoboxDatabase database, string folder)
    {
        using var connection = database.Open();
        using (var exists = FotoboxDatabase.Command(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'ergebnisse'"))
        {
            // A database without the `ergebnisse` table gives no entries rather than a query
            // error; SQLite returns COUNT(*) as a long.
            if ((long)exists.ExecuteScalar()! == 0)
            {
                return [];
            }
        }
        // The folder is normalized here as well, so its lookup can match the stored `ordner`
        // value.
        using var command = FotoboxDatabase.Command(connection, "SELECT id, druck, anzeige, art, zusammengesetzt, streifen, zeit FROM ergebnisse WHERE ordner = $ordner ORDER BY id", ("$ordner", PrintLog.Normalize(folder)));
        using var reader = command.ExecuteReader();
        var entries = new List<ResultEntry>();
        while (reader.Read())
        {
            entries.Add(new ResultEntry(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                Enum.TryParse<ResultKind>(reader.GetString(3), out var kind) ? kind : ResultKind.Photo,
                reader.GetInt64(4) != 0,
                reader.GetInt64(5) != 0,
                DateTime.TryParseExact(reader.GetString(6), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : DateTime.MinValue,
                false));
        }
        return entries;
    }

    /// Every photo and film a folder holds besides the machine's own files, in name order.
    public static IReadOnlyList<string> MediaFiles(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }
        return new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => !IsTemporary(f.Name) && MediaExtensions.Contains(f.Extension))
            .Where(f => f.Length > 0)
            .Select(f => f.FullName)
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    /// The sitting's photos, with the arrangements first and every other file it left behind kept too, for the ones a sitting wrote down and for the ones it did not, as they are in the folder.
    public static FeierContents Classify(string folder, IReadOnlyList<ResultEntry> logged)
    {
        var files = MediaFiles(folder);
        // Full paths, so that logged paths and enumerated paths compare alike.
        var inFolder = new HashSet<string>(files.Select(Path.GetFullPath), PathComparer);
        var results = new List<string>();

        void add(string path)
        {
            var full = Path.GetFullPath(path);
            // Logged paths that are gone from the folder, or are empty or temporary files, are
            // dropped, and a path logged as both print and shown is kept once.
            if (inFolder.Contains(full) && !results.Contains(full, PathComparer))
            {
                results.Add(full);
            }
        }

        foreach (var entry in logged)
        {
            add(entry.PrintPath);
            add(entry.ShownPath);
        }

        var loggedStems = logged.SelectMany(e => new[] { e.PrintPath, e.ShownPath })
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .ToList();
        foreach (var file in files)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // A prefixed file counts as an arrangement here only when no logged stem starts with
            // it or is started by it, so the variants of a logged arrangement stay among the
            // singles.
            if (ResultPrefixes.Any(p => stem.StartsWith(p, StringComparison.Ordinal))
                && !loggedStems.Any(l => l.StartsWith(stem, StringComparison.Ordinal) || stem.StartsWith(l, StringComparison.Ordinal)))
            {
                add(file);
            }
        }

        // Every media file not taken as an arrangement ends up here, camera photos and unknown
        // names alike, so no file is lost from the split.
        var singles = files.Select(Path.GetFullPath).Where(f => !results.Contains(f, PathComparer)).ToList();
        return new FeierContents(results, singles) { Discarded = DiscardedFiles(folder) };
    }

    /// The photos a sitting threw away, which the `verworfen` folder keeps, in name order; empty when nothing was thrown away.
    public static IReadOnlyList<string> DiscardedFiles(string folder) => MediaFiles(Path.Combine(folder, DiscardedPhotos.FolderName));

    /// <summary>
    /// Paths compare without case only on Windows.
    /// </summary>
    internal static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// The day folders a photo directory holds, newest first.
    public static IReadOnlyList<string> DayFolders(string root)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }
        return Directory.EnumerateDirectories(root)
            .Where(d => DateOnly.TryParseExact(Path.GetFileName(d), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();
    }

    /// The day a day folder is named for.
    public static DateOnly? DateOf(string folder) =>
        DateOnly.TryParseExact(Path.GetFileName(PrintLog.Normalize(folder)), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
