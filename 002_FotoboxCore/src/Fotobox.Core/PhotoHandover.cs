/*
 * Copies the recordings of one celebration into a folder of their own on a target such as a USB
 * stick, leaving the source files untouched. Plan turns the celebration's contents into items with
 * a '/'-separated relative target path and a size. RunAsync first checks that the target's parent
 * exists and that there is enough free space. It then copies each item through CopyVerified and
 * writes the text files under a name chosen by FreeName. Every copy goes to a temporary name, is
 * checked by size and SHA-256 against the source, and only then gets its final name. OverviewHtml
 * builds an HTML page from the same plan, linking the result files relative to the target folder.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fotobox.Core;

/// <summary>
/// Success is true only when Failed is empty. Copied counts new files, and AlreadyThere counts
/// items whose identical content was already on the target.
/// </summary>
public sealed record HandoverResult(
    bool Success,
    string TargetFolder,
    int Copied,
    int AlreadyThere,
    IReadOnlyList<string> Failed,
    string Message);

/// <summary>
/// RunAsync throws this before creating anything when the free-space check fails, so callers can
/// tell it apart from other IOExceptions.
/// </summary>
public sealed class HandoverSpaceException : IOException
{
    public HandoverSpaceException(string message) : base(message) { }
}

/// Legt die Aufnahmen einer Feier in einem eigenen Ordner auf dem Ziel ab, etwa einem
/// USB-Stick. Jede Kopie wird geprüft; an den Dateien der Fotobox ändert sich nichts.
public sealed class PhotoHandover
{
    /// <summary>
    /// These are the subfolder names below the target folder. Plan joins them with '/', and
    /// OverviewHtml recognises results by the ResultsFolder prefix.
    /// </summary>
    public const string ResultsFolder = "Ergebnisse";
    public const string SinglesFolder = "Einzelfotos";
    public const string DiscardedFolder = "Verworfen";
    public const string SummaryFile = "Zusammenfassung.txt";
    public const string OverviewFile = "Übersicht.html";
    /// Unterwegs liegt der Name plus diese Endung im Ziel.
    public const string TemporaryExtension = ".fotobox-kopie";
    /// <summary>
    /// This is a 2 MiB margin added to the byte count RunAsync requires.
    /// </summary>
    private const long SpaceReserve = 2L * 1024 * 1024;

    /// <summary>
    /// Returns the free bytes for a folder, or null when that is unknown; null skips the space
    /// check in RunAsync. It can be replaced by any function, and by default it asks the drive.
    /// </summary>
    public Func<string, long?> FreeSpace { get; set; } = DefaultFreeSpace;

    /// Ordnername aus Feier und Datum, höchstens 80 Zeichen.
    /// Zeichen, die kein Laufwerk akzeptiert, werden ersetzt.
    public static string FolderName(string feier, DateOnly? date)
    {
        // Example: "Hochzeit A/B" without a date becomes "Hochzeit A-B", because '/' is in the
        // invalid set.
        var name = string.IsNullOrWhiteSpace(feier) ? "Fotobox" : feier.Trim();
        if (date is { } d) name += " " + d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

        // The fixed list is added because the platform list may not contain all of these
        // characters, for example on Linux, so the name also stays valid on Windows-formatted
        // drives.
        var invalid = Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").ToHashSet();
        // Control characters are replaced as well. Leading and trailing spaces and dots are
        // removed, and a name left empty falls back to "Fotobox".
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim(' ', '.');
        // The name is trimmed again because the cut at 80 characters may end on a space or dot.
        if (safe.Length > 80) safe = safe[..80].Trim(' ', '.');
        return safe.Length == 0 ? "Fotobox" : safe;
    }

    /// Die Ergebnisse kommen immer mit; Einzelfotos und verworfene Aufnahmen nur auf Wunsch.
    /// Dateien, die sich nicht lesen lassen, fehlen im Plan.
    public static HandoverPlan Plan(FeierContents contents, string targetRoot, string folderName,
        bool includeSingles, bool includeDiscarded = false)
    {
        var items = new List<HandoverItem>();
        // The size is read while planning. Files that are missing or unreadable throw here and are
        // silently left out of the plan.
        void add(string source, string folder)
        {
            // RelativeTarget always uses '/'; CopyVerified converts it to the platform separator.
            try { items.Add(new HandoverItem(source, folder + "/" + Path.GetFileName(source), new FileInfo(source).Length)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        foreach (var s in contents.Results) add(s, ResultsFolder);
        if (includeSingles) foreach (var s in contents.Singles) add(s, SinglesFolder);
        // Mit eigenem Ordner, damit sie nicht zwischen den Ergebnissen liegen.
        if (includeDiscarded) foreach (var s in contents.Discarded) add(s, DiscardedFolder);

        // Nothing is created here; RunAsync creates the folder later.
        return new HandoverPlan(Path.Combine(targetRoot, folderName), items);
    }

    /// Kopiert die Dateien des Plans; was mit gleichem Inhalt schon im Ziel liegt, wird
    /// nicht noch einmal kopiert. Erhalt der Änderungszeit, damit die Bilder im
    /// Explorer nach Aufnahmezeit sortieren.
    /// <param name="textFiles">Zusammenfassung.txt und Übersicht.html für den Ziel-Ordner,
    /// Dateiname → Inhalt.</param>
    public async Task<HandoverResult> RunAsync(HandoverPlan plan,
        IReadOnlyList<(string Name, string Content)> textFiles,
        IProgress<HandoverProgress>? progress = null, CancellationToken token = default)
    {
        var target = plan.TargetFolder;
        // root is the parent of the target folder, for example "E:\Sommerfest" gives "E:\".
        // Checking it keeps a missing stick from causing a folder on another drive.
        var root = Path.GetDirectoryName(Path.GetFullPath(target))!;
        // Steckt der Stick? Kein Anlegen eines Ordners auf dem falschen Laufwerk.
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Das Ziel „{root}“ ist nicht erreichbar. Steckt der USB-Stick?");

        // Only items whose target file is missing or differs in size are counted, so repeating a
        // handover needs little space. Example: two 5 MB items, one already there with equal size,
        // need 5 MB plus the text sizes plus the reserve.
        var needed = plan.Items.Where(i => !File.Exists(Path.Combine(target, i.RelativeTarget))
            || new FileInfo(Path.Combine(target, i.RelativeTarget)).Length != i.Size).Sum(i => i.Size)
            + textFiles.Sum(f => (long)Encoding.UTF8.GetByteCount(f.Content)) + SpaceReserve;
        // The check runs before CreateDirectory, so a failed check leaves the target unchanged.
        if (FreeSpace(root) is { } free && free < needed)
            throw new HandoverSpaceException(
                $"Auf dem Ziel ist zu wenig Platz: Gebraucht werden {Size(needed)}, frei sind {Size(free)}. Es wurde nichts kopiert.");

        Directory.CreateDirectory(target);
        var failed = new List<string>();
        var copied = 0;
        var already = 0;
        var done = 0;
        var doneBytes = 0L;
        progress?.Report(new HandoverProgress(0, plan.Items.Count, 0, plan.TotalBytes));

        foreach (var item in plan.Items)
        {
            // Cancellation is checked between items. OperationCanceledException is rethrown below,
            // so it is never recorded as a failed file.
            token.ThrowIfCancellationRequested();
            progress?.Report(new HandoverProgress(done, plan.Items.Count, doneBytes, plan.TotalBytes, Path.GetFileName(item.Source)));
            try
            {
                // CopyVerified does synchronous copying and hashing, so it runs on the thread pool
                // to keep the caller responsive.
                var outcome = await Task.Run(() => CopyVerified(item, target, token), token).ConfigureAwait(false);
                if (outcome == CopyOutcome.AlreadyThere) already++; else copied++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // On a full disk, this item and every later item are listed as failed and the loop
                // stops. Other errors record only this item and the loop continues.
                failed.Add($"{item.RelativeTarget}: {(IsDiskFull(e) ? "Das Ziel ist voll." : e.Message)}");
                if (IsDiskFull(e))
                {
                    failed.AddRange(plan.Items.SkipWhile(i => i != item).Skip(1)
                        .Select(i => $"{i.RelativeTarget}: nicht kopiert, das Ziel ist voll."));
                    break;
                }
            }
            // Failed items that did not stop the loop still advance done and doneBytes, so the
            // progress reaches the total.
            done++;
            doneBytes += item.Size;
        }

        progress?.Report(new HandoverProgress(done, plan.Items.Count, doneBytes, plan.TotalBytes));

        // The text files are written even after a disk-full stop, and their errors join the same
        // failure list.
        foreach (var (name, content) in textFiles)
        {
            try
            {
                // FreeName returns null when a file with identical text already exists, and then
                // nothing is written. new UTF8Encoding(true) writes a byte order mark.
                var path = FreeName(Path.Combine(target, name), content);
                if (path is not null)
                    await File.WriteAllTextAsync(path, content, new UTF8Encoding(true), token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed.Add($"{name}: {(IsDiskFull(e) ? "Das Ziel ist voll." : e.Message)}");
            }
        }

        // The file count in the message adds copied and already-present files, because both count
        // as verified on the target.
        var ok = failed.Count == 0;
        var files = copied + already;
        return new HandoverResult(ok, target, copied, already, failed,
            ok
                ? $"Fertig: {files} {(files == 1 ? "Datei" : "Dateien")} in „{target}“, jede geprüft."
                  + (already > 0 ? $" {already} lagen schon von einer früheren Übergabe dort." : "")
                : $"{failed.Count} {(failed.Count == 1 ? "Datei ist" : "Dateien sind")} nicht fehlerfrei angekommen. {files} sind geprüft in „{target}“. "
                  + "An der Fotobox ist nichts verändert.");
    }

    /// Legt die Datei am Ziel an und prüft sie, ehe sie als fertig gilt.
    ///
    /// Kopiert wird in eine Datei mit Endung .fotobox-kopie; erst wenn Größe und
    /// Prüfsumme stimmen, bekommt sie ihren Namen. Schlägt etwas fehl, wird die
    /// begonnene Kopie gelöscht.
    ///
    /// Hat das Ziel bereits eine Datei mit diesem Namen und demselben Inhalt, ist die
    /// Aufnahme schon da. Bei anderem Inhalt bleibt die vorhandene Datei stehen, und
    /// die neue bekommt einen eigenen Namen.
    private static CopyOutcome CopyVerified(HandoverItem item, string targetFolder, CancellationToken token)
    {
        // Converts the relative '/' path to the platform separator and creates its subfolder, for
        // example Ergebnisse.
        var path = Path.Combine(targetFolder, item.RelativeTarget.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The source is hashed once; that hash is compared with existing files and with the
        // finished copy.
        var sourceHash = Hash(item.Source, token);

        var candidate = path;
        // Example: if "IMG.jpg" exists with other content, the next candidates are "IMG (2).jpg",
        // then "IMG (3).jpg". The size is compared first, so only files of equal size are hashed.
        for (var n = 2; File.Exists(candidate); n++)
        {
            if (new FileInfo(candidate).Length == item.Size
                && Hash(candidate, token).AsSpan().SequenceEqual(sourceHash))
                return CopyOutcome.AlreadyThere;
            candidate = Path.Combine(Path.GetDirectoryName(path)!,
                $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        }

        // Writing under the temporary name means a partial file never carries the final name.
        var temporary = candidate + TemporaryExtension;
        try
        {
            // The sharing flags let other processes keep writing or deleting the source while it
            // is being read.
            using (var from = new FileStream(item.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1048576))
            using (var to = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                from.CopyTo(to, 1048576);
                // Flush(true) asks the OS to write the data to the device before the size and hash
                // are checked.
                to.Flush(true);
            }
            // The timestamp is set on the temporary file, and the rename keeps it.
            File.SetLastWriteTime(temporary, File.GetLastWriteTime(item.Source));

            var copy = new FileInfo(temporary);
            if (copy.Length != item.Size)
                throw new IOException($"Größe stimmt nicht ({copy.Length} statt {item.Size} Bytes).");
            if (!Hash(temporary, token).AsSpan().SequenceEqual(sourceHash))
                throw new IOException("Prüfsumme stimmt nicht; die Kopie ist beschädigt.");

            // File.Move without overwrite throws if the name appeared in the meantime. The catch
            // then removes the temporary file.
            File.Move(temporary, candidate);
            return CopyOutcome.Copied;
        }
        catch
        {
            // Any exception, including cancellation, removes the partial copy and is rethrown, so
            // RunAsync records or propagates it.
            TryDelete(temporary);
            throw;
        }
    }

    private enum CopyOutcome { Copied, AlreadyThere }

    /// Der Name, unter dem eine Datei mit diesem Inhalt im Ziel abzulegen ist, falls
    /// schon eine da liegt: null nur dann, wenn der Inhalt derselbe ist.
    private static string? FreeName(string path, string content)
    {
        // Uses the same " (n)" naming as CopyVerified, but compares whole texts read from disk.
        var candidate = path;
        for (var n = 2; File.Exists(candidate); n++)
        {
            if (File.ReadAllText(candidate) == content) return null;
            candidate = Path.Combine(Path.GetDirectoryName(path)!,
                $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        }
        return candidate;
    }

    private static byte[] Hash(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Hashes the whole file with SHA-256. Cancellation is only checked before the file is
        // opened.
        using var from = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1048576);
        return SHA256.HashData(from);
    }

    /// <summary>
    /// Deletion errors are ignored so that the original exception reaches the caller.
    /// </summary>
    private static void TryDelete(string path)
    { try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

    /// Windows: 112 = ERROR_DISK_FULL, 39 = ERROR_HANDLE_DISK_FULL; 28 = ENOSPC unter Linux.
    public static bool IsDiskFull(Exception e)
        => e is IOException io && ((io.HResult & 0xFFFF) is 0x27 or 0x70 || io.HResult == 28);

    /// <summary>
    /// Uses the drive of the full path and returns null when the drive cannot be queried; RunAsync
    /// then copies without a space check.
    /// </summary>
    private static long? DefaultFreeSpace(string folder)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Examples: 1,610,612,736 bytes gives "1,5 GB", 5,242,880 gives "5 MB", and anything under 1
    /// KB shows as "1 KB".
    /// </summary>
    public static string Size(long bytes)
        => bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024.0 / 1024 / 1024:0.0} GB".Replace('.', ',')
         : bytes >= 1024L * 1024 ? $"{bytes / 1024.0 / 1024:0} MB"
         : $"{Math.Max(1, bytes / 1024)} KB";

    /// Die Übersichtsseite für den Ziel-Ordner: Titel und Datum im Design der Feier,
    /// darunter alle Ergebnisse als Raster.
    public static string OverviewHtml(Fotobox.Core.Layouts.EventDesign design, string title, DateOnly? date,
        HandoverPlan plan, FeierStatistics? statistics)
    {
        // E HTML-encodes every text taken from the design or the title.
        string E(string text) => System.Net.WebUtility.HtmlEncode(text);
        // Each colour goes through Hex, and the accent colour falls back to the text colour.
        var page = Hex(design.BackgroundColor, "#FFFFFF");
        var ink = Hex(design.TextColor, "#1B1C20");
        var sub = Hex(design.AccentColor, ink);
        // Only the keys "klassisch" and "handschrift" are recognised; every other value gives the
        // sans-serif stack.
        var font = design.Font switch
        {
            "klassisch" => "\"Cormorant Garamond\",Garamond,Georgia,serif",
            "handschrift" => "\"Pinyon Script\",\"Snell Roundhand\",\"Segoe Script\",cursive",
            _ => "-apple-system,\"Segoe UI\",Roboto,Arial,sans-serif",
        };
        var line1 = string.IsNullOrWhiteSpace(design.Line1) ? title : design.Line1.Trim();
        var line2 = string.IsNullOrWhiteSpace(design.Line2)
            ? "" : "<p class=\"sub\">" + E(design.Line2.Trim()) + "</p>";
        var eventDate = design.EventDate ?? date;
        // The design's date wins over the date parameter. It is always formatted with German month
        // names, whatever the system culture.
        var when = eventDate is { } day ? "<p class=\"date\">" + E(day.ToString("d. MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))) + "</p>" : "";

        var grid = new System.Text.StringBuilder();
        // Only items under the results folder appear in the grid; single and discarded recordings
        // are left out.
        foreach (var item in plan.Items.Where(i => i.RelativeTarget.StartsWith(ResultsFolder + "/", StringComparison.Ordinal)))
        {
            // Each path segment is escaped on its own, so '/' stays a separator. Example:
            // "Ergebnisse/Foto 1.jpg" becomes "Ergebnisse/Foto%201.jpg".
            var path = string.Join('/', item.RelativeTarget.Split('/').Select(Uri.EscapeDataString));
            var ext = Path.GetExtension(item.RelativeTarget).ToLowerInvariant();
            // The extension is lower-cased first, so ".MP4" is also shown as a video.
            var media = ext is ".mp4" or ".mov"
                ? $"<video src=\"{path}\" muted loop playsinline preload=\"metadata\"></video>"
                : $"<img src=\"{path}\" loading=\"lazy\" alt=\"\">";
            grid.Append($"<a href=\"{path}\">{media}</a>\n");
        }

        var singles = plan.SingleCount > 0
            ? "<p class=\"note\">Alle einzelnen Aufnahmen liegen im Ordner „Einzelfotos“.</p>" : "";

        var stats = (statistics is null) ? ""
            : $"<p class=\"note\">{statistics.Rounds} Runden · {statistics.Photos} Fotos · {statistics.Prints.Copies} Abzüge</p>";

        // With $$, single braces in the CSS stay literal and only double braces are holes. line2,
        // when and grid already hold markup and are inserted as they are; their text parts were
        // encoded above.
        return $$"""
<!doctype html>
<html lang="de">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<title>{{E(line1)}}</title>
<style>
body{margin:0;padding:48px 20px 64px;background:{{page}};color:{{ink}};font-family:-apple-system,"Segoe UI",Roboto,Arial,sans-serif;text-align:center}
h1{margin:0;font-family:{{font}};font-weight:400;font-size:clamp(40px,8vw,72px);line-height:1.1}
.sub,.date{margin:10px 0 0;color:{{sub}};letter-spacing:.06em}
.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(220px,1fr));gap:14px;max-width:1200px;margin:40px auto 0}
.grid a{display:block;border-radius:10px;overflow:hidden;box-shadow:0 6px 20px rgba(0,0,0,.18)}
.grid img,.grid video{display:block;width:100%;height:220px;object-fit:cover}
.note{margin:28px 0 0;color:{{sub}};font-size:14px}
</style>
</head>
<body>
<h1>{{E(line1)}}</h1>
{{line2}}
{{when}}
<div class="grid">
{{grid}}</div>
{{singles}}
{{stats}}
</body>
</html>
""";
    }

    /// <summary>
    /// Only "#RRGGBB" with six hex digits passes, for example "#1b1c20". "red" or "#FFF" give the
    /// fallback.
    /// </summary>
    internal static string Hex(string value, string fallback)
        => value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit) ? value : fallback;
}
