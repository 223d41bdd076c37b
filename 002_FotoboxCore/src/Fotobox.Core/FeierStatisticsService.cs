/*
 * Builds the statistics for one folder from four sources: logged results in the database, the
 * media files in the folder, the print log and the share-view log. If the database has entries for
 * the folder, the subtypes are counted from those entries. Otherwise they are counted from
 * file-name prefixes, and FromFileNames marks the round count as unknown. Shot times come from the
 * camera photos and from the entries' creation times.
 */
namespace Fotobox.Core;

/// <summary>
/// Zahlen zu einem Feier-Ordner. Die Quelle ist die Datenbank (Verlauf); wenn ein Ordner
/// keinen Eintrag hat (von vor Version 0.9.8), stehen die Aufnahmen nur in den Dateinamen.
/// </summary>
public sealed class FeierStatisticsService(FotoboxDatabase database, PrintLog prints, ShareViewLog views)
{
    public FeierStatistics Compute(string folder)
    {
        var entries = FeierFiles.LoggedResults(database, folder);
        var media = FeierFiles.MediaFiles(folder);

        var cameraPhotos = media.Where(FeierFiles.IsCameraPhoto).ToList();

        // With no logged entries, every subtype count falls back to file names, and Lines and
        // CsvRow then hide the round count.
        bool fromFileNames = entries.Count == 0;
        int singles, rahmen, collages, strips, gifs, boomerangs;
        if (!fromFileNames)
        {
            var results = entries.Where(e => e.Kind == ResultKind.Photo).ToList();
            strips = results.Count(e => e.Strip);
            rahmen = results.Count(e => e.Composed && !e.Strip
                && Path.GetFileName(e.PrintPath).StartsWith("Rahmen_", StringComparison.Ordinal));
            // Framed results are counted first and then subtracted, so 5 composed non-strip
            // results of which 2 start with "Rahmen_" give 3 collages.
            collages = results.Count(e => e.Composed && !e.Strip) - rahmen;
            singles = results.Count(e => !e.Composed);
            gifs = entries.Count(e => e.Kind == ResultKind.Gif);
            boomerangs = entries.Count(e => e.Kind == ResultKind.Boomerang);
        }
        else
        {
            // Ältester Ordner: die Untertypen stehen nur im Dateinamen. Streifen und
            // Requisiten-Fotos zählen nicht als eigenes Foto.
            var prefixes = media
                .Select(Path.GetFileNameWithoutExtension).OfType<string>()
                .Where(n => !n.EndsWith("_Streifen", StringComparison.Ordinal)
                         && !n.EndsWith("_Requisiten", StringComparison.Ordinal))
                .ToList();
            collages = prefixes.Count(n => n.StartsWith("Collage_", StringComparison.Ordinal));
            rahmen = prefixes.Count(n => n.StartsWith("Rahmen_", StringComparison.Ordinal));
            gifs = prefixes.Count(n => n.StartsWith("GIF_", StringComparison.Ordinal));
            boomerangs = prefixes.Count(n => n.StartsWith("Boomerang_", StringComparison.Ordinal));
            // Names alone cannot tell single photos from strips here, so both stay zero.
            strips = singles = 0;
        }

        // A photo's time comes from its name, else from its write time; photos with neither drop
        // out. Entries whose Created is DateTime.MinValue are skipped so they cannot become the
        // first shot.
        var times = cameraPhotos
            .Select(p => FeierFiles.TimeFromName(p) ?? SafeWriteTime(p))
            .OfType<DateTime>()
            .Concat(entries.Where(e => e.Created > DateTime.MinValue).Select(e => e.Created))
            .ToList();

        // Rounds counts every logged entry, GIFs and Boomerangs included, and Retakes counts only
        // the camera photos among the discarded files.
        return new FeierStatistics(
            Folder: PrintLog.Normalize(folder),
            Date: FeierFiles.DateOf(folder),
            Rounds: entries.Count,
            Photos: cameraPhotos.Count,
            SinglePhotos: singles,
            FramedPhotos: rahmen,
            Collages: collages,
            Strips: strips,
            Gifs: gifs,
            Boomerangs: boomerangs,
            Prints: prints.ForFolder(folder),
            ShareViews: views.ForFolder(folder),
            FirstShot: times.Count > 0 ? times.Min() : null,
            LastShot: times.Count > 0 ? times.Max() : null,
            FromFileNames: fromFileNames,
            Retakes: FeierFiles.DiscardedFiles(folder).Count(FeierFiles.IsCameraPhoto));
    }

    /// <summary>
    /// Returns null on IO or access errors, so one unreadable file loses only its own timestamp.
    /// </summary>
    private static DateTime? SafeWriteTime(string path)
    {
        try { return File.GetLastWriteTime(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
