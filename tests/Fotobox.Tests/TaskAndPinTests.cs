/*
 * Tests for the task store and for PIN handling. Each TaskRepositoryTests run gets its own
 * temporary folder from TestFolder, and with it its own database file, so the tests never share
 * tasks. The PIN tests check that hashes are salted, that easy PINs are detected, and how
 * LoginGuard's lockout grows when time comes from a settable clock.
 */
using Fotobox.Core;
using Xunit;

namespace Fotobox.Tests;

public sealed class TaskRepositoryTests : TestFolder
{
    private readonly TaskRepository _tasks;

    public TaskRepositoryTests()
    {
        // xUnit creates a new instance for every test, so each test starts with an empty database
        // in its own folder.
        _tasks = new TaskRepository(new FotoboxDatabase(Path.Combine(Folder, "fotobox.db")));
    }

    [Fact]
    public void DefaultsImportOnceAndRestoreOnlyWhatIsMissing()
    {
        int added = _tasks.ImportDefaults();

        Assert.True(added >= 50);
        Assert.Equal(added, _tasks.GetAll().Count());
        // A second import adds nothing, so the import skips tasks that already exist.
        Assert.Equal(0, _tasks.ImportDefaults());

        _tasks.Delete(_tasks.GetAll().First().Id);
        // Deleting one default task makes exactly that one come back on the next import.
        Assert.Equal(1, _tasks.ImportDefaults());
        Assert.Equal(added, _tasks.GetAll().Count());
    }

    [Fact]
    public void RandomTaskRespectsTheFilter()
    {
        _tasks.ImportDefaults();
        var filter = new TaskFilter("firma", HideCheeky: true, HideProps: true);

        // Two hundred draws make it likely that a task slipping past the filter would show up.
        for (int i = 0; i < 200; i++)
        {
            var task = _tasks.GetRandom(filter)!;
            Assert.False(task.Cheeky);
            Assert.False(task.NeedsProp);
            // A task counts as matching when its comma-separated occasions contain the chosen one
            // or "allgemein".
            Assert.True(task.Occasions.Split(',').Any(o => o is "allgemein" or "firma"), task.Occasions);
        }
    }

    [Fact]
    public void RandomTaskSkipsTheOneShown()
    {
        var first = _tasks.Add("Alle winken", null);
        var second = _tasks.Add("Alle gähnen", null);

        for (int i = 0; i < 20; i++)
            Assert.Equal(second.Id, _tasks.GetRandom(new TaskFilter(), first.Id)!.Id);
        _tasks.Delete(second.Id);
        // When the excluded task is the only match, it is still returned rather than null.
        Assert.Equal(first.Id, _tasks.GetRandom(new TaskFilter(), first.Id)!.Id);
    }

    [Fact]
    public void AddDeactivateAndDeleteChangeWhatTheGuestDraws()
    {
        var filter = new TaskFilter("hochzeit", HideCheeky: true, HideProps: true);
        var task = _tasks.Add("  Alle schauen nach oben  ", "");

        // The text is trimmed, an empty category becomes "Eigene Aufgaben", and the task is marked
        // as custom.
        Assert.Equal(("Alle schauen nach oben", "Eigene Aufgaben", true), (task.Text, task.Category, task.Custom));
        Assert.Equal(task, _tasks.GetRandom(filter));
        // The duplicate check ignores letter case.
        Assert.Throws<ArgumentException>(() => _tasks.Add("alle schauen nach oben", "Eigene Aufgaben"));
        Assert.Throws<ArgumentException>(() => _tasks.Add(new string('x', 121), null));

        _tasks.SetActive(task.Id, false);
        Assert.Null(_tasks.GetRandom(filter));
        // An inactive task is left out of both the draw and the count.
        Assert.Equal(0, _tasks.CountMatching(filter));

        _tasks.SetActive(task.Id, true);
        Assert.Equal(1, _tasks.CountMatching(filter));

        _tasks.Delete(task.Id);
        Assert.Null(_tasks.GetRandom(filter));
        Assert.Empty(_tasks.GetAll());
    }
}

public sealed class PinTests
{
    [Fact]
    public void HashAndVerifyRoundTrip()
    {
        var hash = PasswordHasher.Hash("2580");

        Assert.True(PasswordHasher.Verify("2580", hash));
        Assert.False(PasswordHasher.Verify("2581", hash));
        Assert.DoesNotContain("2580", hash);
        Assert.NotEqual(hash, PasswordHasher.Hash("2580")); // eigenes Salz je Hash
        // A stored value that is the plain PIN itself does not verify.
        Assert.False(PasswordHasher.Verify("2580", "2580"));
    }

    [Theory]
    [InlineData("1234", true)]
    [InlineData("2580", false)]
    public void EasyPinsAreDetected(string pin, bool easy) => Assert.Equal(easy, PasswordHasher.IsEasyPin(pin));

    [Fact]
    public void GuardDelayGrowsWithFailuresAndClearsOnSuccess()
    {
        var clock = new ManualClock();
        var guard = new LoginGuard(clock);

        guard.Failed();
        guard.Failed();
        // The first two failures cost nothing; the third one starts the delay.
        Assert.Equal(TimeSpan.Zero, guard.RemainingDelay);

        guard.Failed();
        var first = guard.RemainingDelay;
        Assert.True(first > TimeSpan.Zero);

        // Moving the clock forward by exactly the delay clears it.
        clock.Now += first;
        Assert.Equal(TimeSpan.Zero, guard.RemainingDelay);

        guard.Failed();
        Assert.True(guard.RemainingDelay > first);

        guard.Succeeded();
        Assert.Equal(TimeSpan.Zero, guard.RemainingDelay);
        guard.Failed();
        // Success resets the failure count, so the next failure is free again.
        Assert.Equal(TimeSpan.Zero, guard.RemainingDelay);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so LoginGuard has to read the time through it.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2025, 6, 14, 18, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
