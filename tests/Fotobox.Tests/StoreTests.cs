/*
 * Tests persistence in the SQLite database behind FotoboxDatabase: settings with defaults for
 * missing keys, EventStore saving, loading, backing up, exporting and importing events, ResultLog
 * listing, PhotoStorage fallback, PrintLog and the pending print queue, PrintQuota, share tokens
 * and view counts. CoreTestFolder gives each test a fresh database in its own folder; day is the
 * dated photo folder PhotoStorage prepares for Party, and most files are written there.
 */
using System.Text.Json.Nodes;
using Fotobox.Core;
using Fotobox.Core.Events;
using Fotobox.Core.Media;
using Fotobox.Core.Sharing;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Einstellungen, Veranstaltungen, Ergebnisse, Drucke und Freigaben in der SQLite-Datei.</summary>
public sealed class StoreTests : CoreTestFolder
{
    /// <summary>
    /// Fixed local time passed as now to the stores, so folders, timestamps and quota windows are
    /// predictable.
    /// </summary>
    private static readonly DateTime Party = new(2025, 6, 14, 18, 0, 0);

    private readonly SettingsStore settings;
    private readonly string assets;
    private readonly string day;

    public StoreTests()
    {
        settings = new SettingsStore(Database);
        assets = Path.Combine(Folder, "Assets");
        // The day folder follows from default settings and the party time; tests compare against
        // this path.
        day = new PhotoStorage(Path.Combine(Folder, "Fotos")).Prepare(new AppSettings(), Party).Path;
    }

    // ---- Einstellungen ----

    [Fact]
    public void MissingKeysOfOlderSettingsGetTheirLegacyValues()
    {
        // Raw JSON without most keys stands for settings saved by an older build.
        StoreRaw("""{"BrandName":"Alt"}""");
        var old = settings.Load();
        Assert.Equal("Alt", old.BrandName);
        // A missing hidden-filter list gets the classic default list.
        Assert.Equal(GradingPresets.HiddenForGuestsClassic, old.GuestHiddenFilters);

        // Die alte Werksliste verliert die eingestellten Filter, und „matt“ wird wieder gezeigt.
        StoreRaw("""{"GuestHiddenFilters":["film","sommer","kuehl","weich","sepia","matt","glow"]}""");
        // Without EightFiltersKnown, a stored list of seven filters is rewritten on load to glow
        // alone.
        Assert.Equal(["glow"], settings.Load().GuestHiddenFilters);

        // Was gespeichert ist, bleibt.
        StoreRaw("""{"GuestHiddenFilters":[],"EightFiltersKnown":true}""");
        // With EightFiltersKnown set, even an empty list is kept as stored.
        Assert.Empty(settings.Load().GuestHiddenFilters);
    }

    // ---- Veranstaltungen ----

    [Fact]
    public void LoadAppliesEventBacksUpUnsavedSettingsAndResetsQuotaForAnotherEvent()
    {
        var events = new EventStore(Database, settings, assets);
        settings.Update(s => s.UserTitle = "Hochzeit");
        var wedding = events.SaveCurrent("  Hochzeit   Anna ");
        settings.Update(s => s.UserTitle = "Firma");
        events.SaveCurrent("Firma");
        // Three prints are taken while the other event is active.
        PrintQuota.Take(settings, 3, DateTime.Now);
        // The admin hash is changed after saving, so it is not part of any saved event.
        settings.Update(s => s.AdminPasswordHash = "pin-hash");

        var loaded = events.Load(wedding.Id);

        Assert.Equal("Hochzeit Anna", loaded.Event.Name);
        Assert.Null(loaded.BackupName); // „Firma“ ist gespeichert, nichts zu sichern
        var now = settings.Load();
        // Loading restores the event's title, resets the quota because a different event was
        // active, and keeps the admin hash as a device setting.
        Assert.Equal(("Hochzeit", 0, "pin-hash"), (now.UserTitle, now.PrintQuotaUsed, now.AdminPasswordHash));
        Assert.False(events.Active()!.Modified);

        // Changing a setting after loading marks the active event as modified.
        settings.Update(s => s.UserTitle = "Ungespeichert");
        Assert.True(events.Active()!.Modified);
        PrintQuota.Take(settings, 2, DateTime.Now);

        // Unsaved changes are saved as a backup before the same event loads again.
        Assert.StartsWith("Vor dem Laden gesichert", events.Load(wedding.Id).BackupName);
        Assert.Equal(2, settings.Load().PrintQuotaUsed); // dieselbe Veranstaltung: das Kontingent läuft weiter

        // Loading the backup brings the unsaved title back.
        events.Load(events.GetAll().Single(e => e.IsBackup).Id);
        Assert.Equal("Ungespeichert", settings.Load().UserTitle);
    }

    [Fact]
    public void OnlyTheNewestFiveBackupsAreKept()
    {
        var events = new EventStore(Database, settings, assets);
        var wedding = events.SaveCurrent("Hochzeit");

        // Each pass changes settings and then loads, so every load writes a backup stamped with
        // minute i.
        for (var i = 1; i <= 7; i++)
        {
            var minute = i;
            events.Now = () => Party.AddMinutes(minute);
            settings.Update(s => s.UserTitle = "Stand " + minute);
            events.Load(wedding.Id);
        }

        // Seven backups are made and the five newest remain, newest first: minutes 7 down to 3.
        Assert.Equal(Enumerable.Range(3, 5).Reverse().Select(m => Party.AddMinutes(m)),
            events.GetAll().Where(e => e.IsBackup).Select(e => e.Changed));
    }

    [Fact]
    public void ExportImportCarriesImagesButNoDeviceSettings()
    {
        Directory.CreateDirectory(assets);
        // The last byte marks which stern.png is which.
        File.WriteAllBytes(Path.Combine(assets, "stern.png"), Png(1));
        settings.Update(s => { s.UserTitle = "Gala"; s.PropImages = ["stern.png"]; });
        var events = new EventStore(Database, settings, assets);
        var gala = events.SaveCurrent("Gala");
        var file = Path.Combine(Folder, "Gala" + EventStore.FileExtension);
        events.Export(gala.Id, file);
        var document = JsonNode.Parse(File.ReadAllText(file))!;
        document["Einstellungen"]!["AdminPasswordHash"] = "fremd";
        File.WriteAllText(file, document.ToJsonString());

        // Ein anderes Gerät, das schon ein anderes stern.png hat.
        var otherAssets = Directory.CreateDirectory(Path.Combine(Folder, "anderes", "Assets")).FullName;
        File.WriteAllBytes(Path.Combine(otherAssets, "stern.png"), Png(2));
        var otherSettings = new SettingsStore(new FotoboxDatabase(Path.Combine(Folder, "anderes", "fotobox.db")));
        // Settings and events open the other device's database through two separate
        // FotoboxDatabase instances on the same file.
        var other = new EventStore(new FotoboxDatabase(Path.Combine(Folder, "anderes", "fotobox.db")), otherSettings, otherAssets);

        var imported = other.Import(file);
        other.Load(imported.Event.Id);

        Assert.Equal("Gala", imported.Event.Name);
        // The image travels inside the export, so nothing is missing on the other device.
        Assert.Empty(imported.MissingImages);
        var loaded = otherSettings.Load();
        Assert.Equal("Gala", loaded.UserTitle);
        Assert.Null(loaded.AdminPasswordHash);
        // The name clash with the other device's image gets the imported file renamed to
        // stern-2.png, while the existing stern.png keeps its bytes.
        Assert.Equal(["stern-2.png"], loaded.PropImages);
        Assert.Equal(Png(1), File.ReadAllBytes(Path.Combine(otherAssets, "stern-2.png")));
        Assert.Equal(Png(2), File.ReadAllBytes(Path.Combine(otherAssets, "stern.png")));

        // Importing where an event of that name exists appends (importiert).
        Assert.Equal("Gala (importiert)", events.Import(file).Event.Name);
        // An unknown Format value makes the import fail.
        File.WriteAllText(file, """{"Format":"etwas anderes","Einstellungen":{}}""");
        Assert.Throws<InvalidDataException>(() => events.Import(file));
    }

    // ---- Ergebnisse, Drucke, Freigaben ----

    [Fact]
    public void ResultLogListsTheDayFolderNewestFirstWithoutHiddenDiscardedOrMissingFiles()
    {
        var log = new ResultLog(Database);
        // Four results go into the day folder and one into the next day's folder, which must not
        // be listed.
        var photo = log.Add(Result(Write(day, "Foto_2025-06-14_18-00-00.jpg"), ResultKind.Photo));
        var gif = log.Add(Result(Write(day, "GIF_2025-06-14_18-01-00.gif"), ResultKind.Gif));
        var collage = log.Add(Result(Write(day, "Collage_2025-06-14_18-02-00.jpg"), ResultKind.Photo) with
        {
            ShownPath = Write(day, "Collage_2025-06-14_18-02-00_Anzeige.jpg"),
            Composed = true,
        });
        var boomerang = log.Add(Result(Write(day, "Boomerang_2025-06-14_18-03-00.mp4"), ResultKind.Boomerang));
        var nextDay = new PhotoStorage(Path.Combine(Folder, "Fotos")).Prepare(new AppSettings(), Party.AddDays(1)).Path;
        log.Add(Result(Write(nextDay, "Foto_2025-06-15_10-00-00.jpg"), ResultKind.Photo));

        // Listed newest first, and a trailing separator on the folder gives the same result.
        Assert.Equal([boomerang, collage, gif, photo], log.ForFolder(day + Path.DirectorySeparatorChar));

        log.SetHidden(gif.Id, true);
        DiscardedPhotos.Discard(photo.PrintPath);

        // Hidden and discarded results both drop out of the default list.
        Assert.Equal([boomerang, collage], log.ForFolder(day));
        // includeHidden brings back the hidden result with its flag set, but not the discarded
        // one.
        Assert.Equal([boomerang, collage, gif with { Hidden = true }], log.ForFolder(day, includeHidden: true));
    }

    [Fact]
    public void UnreachablePhotoFolderFallsBackToTheDefaultWithWarning()
    {
        var storage = new PhotoStorage(Path.Combine(Folder, "Fotos"));
        // A file occupies the path, so it cannot be used as a folder.
        var blocked = Write(Folder, "keinOrdner");

        var session = storage.Prepare(new AppSettings { PhotoFolder = blocked }, Party);

        // Preparing falls back to the default day folder, and the warning names that folder.
        Assert.Equal(day, session.Path);
        Assert.Contains(day, session.Warning);
    }

    [Fact]
    public void PrintLogCountsReprintsAndTheQueueKeepsFailedJobs()
    {
        var print = Write(day, "Collage_2025-06-14_18-02-00.jpg");
        var other = Write(day, "Foto_2025-06-14_18-00-00.jpg");
        var prints = new PrintLog(Database);

        // Record returns whether the file was printed before: false the first time, true on the
        // reprint, and false for a file seen first with zero copies.
        Assert.False(prints.Record(print, 2, Party));
        Assert.True(prints.Record(print, 1, Party));
        Assert.False(prints.Record(other, 0, Party));
        Assert.Equal(new PrintCounts(3, 4, 1, 1), prints.ForFolder(day));
        // Counts cover only files in the given folder; the photo root gets PrintCounts.None.
        Assert.Equal(PrintCounts.None, prints.ForFolder(Path.Combine(Folder, "Fotos")));

        var queue = new PendingPrintStore(Database);
        var entry = Result(print, ResultKind.Photo) with { Composed = true, Strip = true };
        var first = queue.Add(entry, 2, "Papier leer", Party);
        var second = queue.Add(Result(other, ResultKind.Photo), 25, null, Party);
        // A further failure raises Attempts to 2 and replaces the last error.
        queue.RecordFailure(first.Id, "Drucker aus");

        // 25 copies are stored as 10, so pending copies are 2 + 10 = 12.
        Assert.Equal(12, queue.PendingCopies());
        var waiting = queue.All();
        // Waiting jobs come back in the order they were added.
        Assert.Equal([first.Id, second.Id], waiting.Select(p => p.Id));
        Assert.Equal(first with { Attempts = 2, LastError = "Drucker aus" }, waiting[0]);
        Assert.Equal(10, waiting[1].Copies);

        // Remove reports true once, then false for the same id.
        Assert.True(queue.Remove(first.Id));
        Assert.False(queue.Remove(first.Id));
        Assert.Equal(1, queue.Count());
    }

    [Fact]
    public void PrintQuotaGrantsWhatIsLeftAndStartsOverAfterTwelveIdleHours()
    {
        // Quota on with five copies.
        settings.Update(s => { s.PrintQuotaEnabled = true; s.PrintQuotaLimit = 5; });

        // Three of five are granted; then one of five requested, since one more copy is reserved:
        // 5 − 3 − 1 = 1.
        Assert.Equal(3, PrintQuota.Take(settings, 3, Party));
        Assert.Equal(1, PrintQuota.Take(settings, 5, Party.AddHours(1), reserved: 1));
        // The reservation is not stored, so one copy is left for this request, and then none.
        Assert.Equal(1, PrintQuota.Take(settings, 2, Party.AddHours(2)));
        Assert.Equal(0, PrintQuota.Take(settings, 1, Party.AddHours(3)));
        PrintQuota.Return(settings, 2, Party.AddHours(3));
        // Returned copies count again; hour 3 granted nothing, so the last print is at hour 2 and
        // hour 14 is twelve hours later.
        Assert.Equal(2, PrintQuota.Remaining(settings.Load(), Party.AddHours(3)));

        // Zwölf Stunden nach dem letzten Druck, nicht nach dem letzten Versuch, beginnt eine neue Feier.
        Assert.Equal(5, PrintQuota.Remaining(settings.Load(), Party.AddHours(14)));
    }

    [Fact]
    public void ShareTokensNameOneFileAndViewsCountPerFolder()
    {
        var photo = Write(day, "Foto_2025-06-14_18-00-00.jpg");
        var shares = new ShareStore(Database);
        var views = new ShareViewLog(Database);

        var token = shares.Create(photo);

        // Twelve characters from lower-case letters and digits without i, l, o, 0 and 1.
        Assert.Matches("^[a-hjkmnp-z2-9]{12}$", token);
        // A different spelling of the same path gives the same token.
        Assert.Equal(token, shares.Create(Path.Combine(day, ".", Path.GetFileName(photo))));
        Assert.Equal(photo, shares.Find(token));
        // Lookup is case-sensitive, and a path or an unknown token of the right form finds
        // nothing.
        Assert.Null(shares.Find(token.ToUpperInvariant()));
        Assert.Null(shares.Find("../../fotobox.db"));
        Assert.Null(shares.Find("abcdefghjkmn"));

        views.Count(token, Party);
        views.Count(token, Party.AddMinutes(5));
        views.Count("unbekannt", Party);
        // Both views of the known token count for its folder; the unknown token counts for none.
        Assert.Equal(2, views.ForFolder(day));
        Assert.Equal(0, views.ForFolder(day[..^1])); // „…/2025-06-1“ ist ein anderer Ordner
    }

    /// <summary>
    /// A result with the same shown and print path, not composed and not a strip.
    /// </summary>
    private static ResultEntry Result(string path, ResultKind kind) =>
        new(0, path, path, kind, false, false, Party);

    /// <summary>
    /// The PNG signature plus one marker byte, so two images can be told apart by content.
    /// </summary>
    private static byte[] Png(byte marker) => [137, 80, 78, 71, 13, 10, 26, 10, marker];

    /// <summary>
    /// Writes settings JSON straight into the app row, bypassing SettingsStore, to simulate older
    /// stored data.
    /// </summary>
    private void StoreRaw(string json)
    {
        using var connection = Database.Open();
        FotoboxDatabase.Execute(connection,
            "INSERT INTO einstellungen (schluessel, wert) VALUES ('app', $wert) ON CONFLICT (schluessel) DO UPDATE SET wert = excluded.wert",
            ("$wert", json));
    }
}

/// <summary>Ein eigener Ordner mit frischer Datenbank für jeden Test.</summary>
public abstract class CoreTestFolder : TestFolder
{
    protected CoreTestFolder()
    {
        // Each test gets a database file in its own folder.
        Database = new FotoboxDatabase(Path.Combine(Folder, "fotobox.db"));
    }

    protected FotoboxDatabase Database { get; }

    /// <summary>Legt eine kleine Datei an und liefert ihren vollen Pfad.</summary>
    protected static string Write(string folder, string name, string content = "bild")
    {
        // Creates the folder first, so it works for day folders not yet created.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, content);
        return path;
    }
}
