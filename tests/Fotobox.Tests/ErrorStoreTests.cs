/*
 * Tests Fehlerspeicher, the error store kept in the test database, and the support zip that
 * Fehlerbericht writes. The store reads the time through a delegate that returns the mutable field
 * now, so each test advances the clock by assigning now between reports. Kontext gives every entry
 * a date and an event name. The tests cover merging of repeated reports, keyed entries that merge
 * until they are resolved, pruning by count and by age, and removal of secrets from every file in
 * the zip.
 */
using System.IO.Compression;
using Fotobox.Core;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Der Fehlerspeicher und der Fehlerbericht für den Support.</summary>
public sealed class ErrorStoreTests : CoreTestFolder
{
    /// <summary>
    /// A fake clock; the store's delegate reads this field on every call, so each assignment moves
    /// the store's time.
    /// </summary>
    private DateTime now = new(2025, 6, 14, 18, 0, 0);
    private readonly Fehlerspeicher store;

    public ErrorStoreTests()
    {
        // These values are asserted later as the entry's Feier and Veranstaltung.
        store = new Fehlerspeicher(Database, () => now) { Kontext = () => ("2025-06-14", "Hochzeit") };
    }

    [Fact]
    public void RepeatsWithinFifteenMinutesMergeAndComeBackUnread()
    {
        store.Report(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Papier leer");
        store.Report(FehlerBereich.Kamera, FehlerSchwere.Hinweis, "Kamera neu verbunden");
        // Marks both entries as read, so only a merged repeat can count as new.
        store.AlleGelesen();
        now = now.AddMinutes(10);
        // Ten minutes later, the same area, severity and text merge into the first entry; only the
        // details change to "Fach 2".
        store.Report(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Papier leer", "Fach 2");

        Assert.Equal(1, store.NeueAnzahl());
        var merged = store.Eintraege().Single(e => e.Bereich == FehlerBereich.Drucker);
        // Anzahl becomes 2, and Details takes the latest value. Zeit keeps the first report's time
        // while Zuletzt takes the latest one.
        Assert.Equal((2, "Fach 2", now.AddMinutes(-10), now, "2025-06-14", "Hochzeit"),
            (merged.Anzahl, merged.Details, merged.Zeit, merged.Zuletzt, merged.Feier, merged.Veranstaltung));

        // 16 Minuten nach der letzten Wiederholung ist es eine neue Meldung.
        now = now.AddMinutes(16);
        store.Report(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Papier leer");
        // The first printer entry, the camera entry and the new printer entry make 3.
        Assert.Equal(3, store.Anzahl());
    }

    [Fact]
    public void KeyedReportsMergeUntilResolvedWithTheirSubKeys()
    {
        store.Report(new FehlerMeldung(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Druckversuch 1 fehlgeschlagen") { Schluessel = "druck:7", Versuche = 1 });
        now = now.AddHours(1);
        // An hour after the first report, the same key still merges: Anzahl becomes 2, and
        // severity, text and Versuche take the newer values.
        store.Report(new FehlerMeldung(FehlerBereich.Drucker, FehlerSchwere.Fehler, "Druck aufgegeben") { Schluessel = "druck:7", Versuche = 3 });
        store.Report(new FehlerMeldung(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Druckversuch 1 fehlgeschlagen") { Schluessel = "druck:8" });
        store.Report(new FehlerMeldung(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Drucker fehlt") { Schluessel = "druckerwahl" });

        // The key "druck" resolves "druck:7" and "druck:8" but not "druckerwahl". Versuche is set
        // to 4 and the resolve time is recorded.
        store.Resolve("druck", "Später doch gedruckt", 4);

        var entries = store.Eintraege().ToDictionary(e => e.Schluessel!);
        var seven = entries["druck:7"];
        Assert.Equal((2, FehlerSchwere.Fehler, "Druck aufgegeben", 4, true, "Später doch gedruckt", (DateTime?)now),
            (seven.Anzahl, seven.Schwere, seven.Text, seven.Versuche, seven.Behoben, seven.BehobenText, seven.BehobenZeit));
        // Details begin with the report time, 18:00 plus one hour, followed by the text.
        Assert.StartsWith("19:00:00  Druck aufgegeben", seven.Details);
        Assert.True(entries["druck:8"].Behoben);
        Assert.False(entries["druckerwahl"].Behoben);

        // Nach dem Abhaken beginnt dieselbe Störung einen neuen Eintrag.
        store.Report(new FehlerMeldung(FehlerBereich.Drucker, FehlerSchwere.Warnung, "Papier leer") { Schluessel = "druck:7" });
        // druck:7, druck:8, druckerwahl and the new druck:7 entry make 4.
        Assert.Equal(4, store.Anzahl());
    }

    [Fact]
    public void OldAndSurplusEntriesArePruned()
    {
        // Grenze 2 allows this store to keep at most two entries.
        var small = new Fehlerspeicher(Database, () => now) { Grenze = 2 };
        small.Report(FehlerBereich.Update, FehlerSchwere.Hinweis, "alt");
        now = now.AddDays(100);
        small.Report(FehlerBereich.Update, FehlerSchwere.Hinweis, "eins");
        small.Report(FehlerBereich.Update, FehlerSchwere.Hinweis, "zwei");
        small.Report(FehlerBereich.Update, FehlerSchwere.Hinweis, "drei");

        // Only the two newest reports remain, listed newest first, so "alt" and "eins" are gone.
        small.Aufraeumen();
        Assert.Equal(["drei", "zwei"], small.Eintraege().Select(e => e.Text));

        // 181 days later, even the two remaining entries are pruned by age.
        now = now.AddDays(181);
        small.Aufraeumen();
        Assert.Equal(0, small.Anzahl());
    }

    [Fact]
    public void ReportZipHoldsReportSettingsAndLogsWithoutSecrets()
    {
        var settings = new AppSettings
        {
            BrandName = "Studio Licht",
            AdminPasswordHash = "admin-hash-123",
            ExitPasswordHash = "exit-hash-456",
            ShareWifiPassword = "wlan-geheim",
            LicenseKey = "FOTOBOX-AAAAA-BBBBB",
        };
        string[] secrets = ["admin-hash-123", "exit-hash-456", "wlan-geheim", "FOTOBOX-AAAAA-BBBBB"];
        // The report texts and the log file contain secrets, so redaction is checked in every zip
        // entry.
        store.Report(FehlerBereich.Teilen, FehlerSchwere.Warnung, "WLAN „Gäste“ mit wlan-geheim nicht erreichbar");
        now = now.AddMinutes(1);
        store.Report(FehlerBereich.Lizenz, FehlerSchwere.Fehler, "Lizenzschlüssel FOTOBOX-AAAAA-BBBBB ungültig");
        var errorLog = Write(Folder, "fehler.log", "18:00 Anmeldung mit FOTOBOX-AAAAA-BBBBB fehlgeschlagen");
        var info = new FehlerberichtInfo("1.0", "Linux", ".NET 10", "Demo-Kamera", "Drucken ausgeschaltet", "Testversion",
            Path.Combine(Folder, "Fotos"), Database.Path, now);
        // The clock stands at 18:01 after the added minute, which gives the name ending
        // "_1801.zip".
        var path = Path.Combine(Folder, "Stick", Fehlerbericht.FileName(now));

        // Ein abgebrochener Versuch hat seine halbe Datei liegen lassen.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This leftover ".neu" file must be gone once WriteZip has finished.
        File.WriteAllText(path + ".neu", "abgebrochen");
        // Limit 1 puts only the newest entry into the report, while the total of 2 produces "1 von
        // 2". The restart log path points to a file that is never written, and the secret list
        // ends in null.
        Fehlerbericht.WriteZip(path,
            Fehlerbericht.Text(info, store.Eintraege(new FehlerFilter(Limit: 1)), store.Anzahl()),
            Fehlerbericht.SafeSettings(settings, 7),
            errorLog, Path.Combine(Folder, "Waechter", "neustarts.log"), [.. secrets, null]);

        Assert.EndsWith("Fotobox-Fehlerbericht_2025-06-14_1801.zip", path);
        using var zip = ZipFile.OpenRead(path);
        var texts = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        // Exactly three files: the missing restart log adds no entry.
        Assert.Equal(["Bericht.txt", "Einstellungen.json", "fehler.log"], texts.Keys);
        Assert.All(texts.Values, text => Assert.DoesNotContain(secrets, text.Contains));
        Assert.Contains("Meldungen: 1 von 2 (die neuesten)", texts["Bericht.txt"]);
        // The newest entry is the licence error, and its key is replaced by "[entfernt]".
        Assert.Contains("Fehler · Lizenz\n  Lizenzschlüssel [entfernt] ungültig", texts["Bericht.txt"].ReplaceLineEndings("\n"));
        // In the settings file the licence key is replaced by the number 7 passed to SafeSettings.
        Assert.Contains("\"Lizenznummer\": 7", texts["Einstellungen.json"]);
        Assert.Contains("Studio Licht", texts["Einstellungen.json"]);
        Assert.Contains("[entfernt] fehlgeschlagen", texts["fehler.log"]);
        Assert.False(File.Exists(path + ".neu"));
    }
}
