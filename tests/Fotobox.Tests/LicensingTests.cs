/*
 * Tests the trial period and license keys. TrialPeriod derives days left from a start marker kept
 * in every ITrialMarkerStore it is given, with FakeClock controlling time; LicenseManager checks
 * ECDSA P-256 signed keys against a table of verifying keys by key id, stores an accepted key in
 * SettingsStore and raises Changed. Each test has its own folder and database via TestFolder, and
 * a fresh test key pair registered under id 1.
 */
using System.Security.Cryptography;
using Fotobox.Core;
using Fotobox.Core.Licensing;
using Xunit;

namespace Fotobox.Tests;

public sealed class LicensingTests : TestFolder
{
    /// <summary>
    /// Fixed UTC start; FakeClock reports UTC as local time zone, so calendar days never shift by
    /// offset.
    /// </summary>
    private static readonly DateTimeOffset FirstStart = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

    private readonly SettingsStore settings;
    /// <summary>
    /// Signs the test keys through MakeKey and also verifies them through ownTable.
    /// </summary>
    private readonly ECDsa ownKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Maps a key id byte to its verifying key; a key whose id is missing here is refused as
    /// belonging to a newer version.
    /// </summary>
    private readonly Dictionary<byte, ECDsa> ownTable;

    public LicensingTests()
    {
        settings = new SettingsStore(new FotoboxDatabase(Path.Combine(Folder, "fotobox.db")));
        ownTable = new() { [1] = ownKey };
    }

    // ---- Testzeit ----

    [Fact]
    public void TrialRunsFourteenDaysAndLocksOnDayFifteen()
    {
        // The trial counts the start day itself, so its last day is start + 13.
        var clock = new FakeClock(FirstStart);
        var trial = new TrialPeriod([new MemoryStore()], clock);

        var first = trial.Check();
        Assert.Equal((14, false, false), (first.DaysLeft, first.IsExpired, first.IsEndingSoon));
        Assert.Equal(new DateOnly(2026, 3, 2), first.Start);
        Assert.Equal(new DateOnly(2026, 3, 15), first.LastDay);
        Assert.Equal("noch 14 Tage", first.DaysLeftText);

        // Thirteen days later is the fourteenth and last day: one day left and marked as ending
        // soon.
        clock.Now = FirstStart.AddDays(13);
        var lastDay = trial.Check();
        Assert.Equal((1, false, true), (lastDay.DaysLeft, lastDay.IsExpired, lastDay.IsEndingSoon));
        Assert.Equal("Heute ist der letzte Tag deiner Testzeit.", TrialTexts.DaysLeftSentence(lastDay));

        // Day fifteen locks the trial with no days left.
        clock.Now = FirstStart.AddDays(14);
        var locked = trial.Check();
        Assert.True(locked.IsExpired);
        Assert.Equal(0, locked.DaysLeft);
    }

    [Fact]
    public void LostStoreDoesNotRestartTrial()
    {
        var clock = new FakeClock(FirstStart);
        var kept = new MemoryStore();
        // The first check writes the start marker into both stores.
        new TrialPeriod([new MemoryStore(), kept], clock).Check();

        clock.Now = FirstStart.AddDays(5);
        var lost = new MemoryStore();
        // The new empty store is refilled from the kept one: the start stays the same and five
        // days gone leave 14 − 5 = 9.
        var status = new TrialPeriod([lost, kept], clock).Check();

        Assert.Equal(9, status.DaysLeft);
        Assert.Equal(new DateOnly(2026, 3, 2), status.Start);
        Assert.Equal(kept.Marker, lost.Marker);
    }

    [Fact]
    public void ClockTurnedBackIsReportedAndGainsNoDays()
    {
        var clock = new FakeClock(FirstStart);
        var trial = new TrialPeriod([new MemoryStore()], clock);
        trial.Check();
        clock.Now = FirstStart.AddDays(5);
        trial.Check();

        // Turning the clock back counts as expired and keeps the days left of the latest date seen
        // (9), instead of the 13 the earlier date would give.
        clock.Now = FirstStart.AddDays(1);
        var back = trial.Check();
        Assert.True(back.ClockTurnedBack);
        Assert.True(back.IsExpired);
        Assert.Equal(9, back.DaysLeft);

        // Once the clock is past the latest date seen again, the flag clears and days count
        // normally: 14 − 6 = 8.
        clock.Now = FirstStart.AddDays(6);
        var right = trial.Check();
        Assert.False(right.ClockTurnedBack);
        Assert.Equal(8, right.DaysLeft);
    }

    // ---- Lizenzschlüssel ----

    [Fact]
    public void OwnKeyActivatesIsStoredAndSurvivesNewManager()
    {
        var manager = new LicenseManager(settings, ownTable);
        var changed = 0;
        manager.Changed += () => changed++;
        var key = MakeKey(ownKey);

        // The key is found inside surrounding text and line breaks; null means success.
        Assert.Null(manager.Activate("Dein Schlüssel:\n" + key + "\n"));
        Assert.True(manager.IsLicensed);
        Assert.Equal(new License(7, "Erika Muster", new DateOnly(2026, 3, 1)), manager.Current);
        // Only the bare key is stored, without the surrounding text.
        Assert.Equal(key, settings.Load().LicenseKey);
        // Changed fires once for a successful activation.
        Assert.Equal(1, changed);

        // A new manager loads the stored key from settings when constructed and finds no problem
        // with it.
        var again = new LicenseManager(settings, ownTable);
        Assert.Equal(manager.Current, again.Current);
        Assert.Null(again.StoredKeyProblem);
    }

    [Fact]
    public void BadKeysAreRefusedWithTheirSentence()
    {
        var manager = new LicenseManager(settings, ownTable);
        var key = MakeKey(ownKey);
        // Swapping one character near the end changes the signed content so the signature no
        // longer matches.
        var tampered = key[..^3] + (key[^3] == 'A' ? 'B' : 'A') + key[^2..];
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.StartsWith("Dieser Lizenzschlüssel ist nicht echt", manager.Activate(tampered));
        Assert.StartsWith("Dieser Lizenzschlüssel ist nicht echt", manager.Activate(MakeKey(foreignKey)));
        // A key id of 2 has no entry in ownTable, which yields the newer-version sentence.
        Assert.StartsWith("Dieser Lizenzschlüssel gehört zu einer neueren Version", manager.Activate(MakeKey(ownKey, keyId: 2)));
        // Short keys are recognized, in lower case with a hyphen and in upper case without one,
        // but get their own sentence instead of being accepted.
        Assert.StartsWith("Kurze Schlüssel", manager.Activate("abcde-fghjk"));
        Assert.StartsWith("Kurze Schlüssel", manager.Activate("ABCDEFGHJK"));
        // Whitespace only asks for the key rather than reporting a bad one.
        Assert.Equal("Bitte den Lizenzschlüssel aus der E-Mail eingeben.", manager.Activate("  "));
        Assert.False(manager.IsLicensed);
        // No failed attempt writes anything to settings.
        Assert.Null(settings.Load().LicenseKey);
    }

    [Fact]
    public void RemoveReturnsToTrial()
    {
        var manager = new LicenseManager(settings, ownTable);
        // Subscribing after activation means the count below covers Remove alone.
        manager.Activate(MakeKey(ownKey));
        var changed = 0;
        manager.Changed += () => changed++;

        manager.Remove();

        Assert.False(manager.IsLicensed);
        Assert.Null(settings.Load().LicenseKey);
        Assert.Equal(1, changed);
        // Remove also cleared settings, so a new manager starts unlicensed.
        Assert.False(new LicenseManager(settings, ownTable).IsLicensed);
    }

    [Fact]
    public void ProgramsOwnKeyTableRefusesEveryKey()
    {
        var key = MakeKey(ownKey);
        // Without a table argument the manager uses the program's own keys, which do not verify
        // the test signature.
        var manager = new LicenseManager(settings);

        Assert.NotNull(manager.Activate(key));
        // A house license with a null argument does not license the manager either.
        manager.ActivateHouseLicense(null);
        Assert.False(manager.IsLicensed);

        // Ein gespeicherter Schlüssel gilt ebenso wenig.
        new LicenseManager(settings, ownTable).Activate(key);
        var atStart = new LicenseManager(settings);
        Assert.False(atStart.IsLicensed);
        Assert.NotNull(atStart.StoredKeyProblem);
    }

    [Fact]
    public void ShortKeysAreFoundInMailText()
    {
        // Typographic quotes and hyphen around the key are tolerated, the result uses a plain
        // hyphen, and the repeated key is listed once.
        Assert.Equal(["ABCDE-FGHJK"], ShortLicenseKey.Find("Hallo,\ndein Schlüssel: „ABCDE‑FGHJK“.\nABCDE-FGHJK"));
        // A long signed key contains no short key, and an ordinary hyphenated word does not match
        // the five-and-five pattern.
        Assert.Empty(ShortLicenseKey.Find(MakeKey(ownKey)));
        Assert.Empty(ShortLicenseKey.Find("Abend-Party"));
    }

    /// <summary>Ein Schlüssel, mit dem eigenen Schlüsselpaar des Tests signiert.</summary>
    private static string MakeKey(ECDsa privateKey, byte keyId = 1) =>
        LicenseKey.Create(new License(7, "Erika Muster", new DateOnly(2026, 3, 1)), keyId, privateKey);

    /// <summary>
    /// Time source whose Now tests set directly; the trial reads time only through it.
    /// </summary>
    private sealed class FakeClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>
    /// In-memory marker store; Marker is public so tests can compare stores.
    /// </summary>
    private sealed class MemoryStore : ITrialMarkerStore
    {
        public string? Marker { get; private set; }
        public string? Read() => Marker;
        public void Write(string marker) => Marker = marker;
    }
}
