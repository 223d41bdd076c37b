/*
 * Runs WatchdogSupervisor against FakeHost, an in-memory host. Its Delay moves a fake clock and
 * runs the EachTick hook instead of waiting, so RunAsync loops without any real delay. A cap of
 * 10,000 ticks turns a loop that never ends into a TimeoutException. The host records starts,
 * kills, forgotten process ids, log lines and the give-up reason for the asserts. RestartLimiter
 * is also tested on its own.
 */
using Fotobox.Core;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Der Wächter mit einem nachgestellten Rechner: Uhr, Prozesse und Dateien im Speicher.</summary>
public sealed class WatchdogTests
{
    private static readonly DateTime Start = new(2025, 6, 14, 16, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task CrashesAreRestartedUntilTheFourthInFiveMinutes()
    {
        // Clearing Alive on every tick means every process is dead after the first wait.
        var host = new FakeHost { EachTick = h => h.Alive.Clear() }; // jeder Prozess stürzt gleich ab
        host.Main(1, "benutzerseite");

        var exit = await new WatchdogSupervisor(host).RunAsync(1);

        Assert.Equal(WatchdogExit.GaveUp, exit);
        // Only the first restart asks for the guest page, because only process 1 reported
        // "benutzerseite"; restarted processes report "start".
        Assert.Equal([true, false, false], host.Starts);
        // Each dead process has its status forgotten. Process 1 plus three restarts make four
        // failures, and the fourth one, process 102, goes past the limit of three.
        Assert.Equal([1, 100, 101, 102], host.Forgotten);
        Assert.StartsWith("Fotobox neu gestartet auf der Benutzerseite: Prozess 1 beendet, ohne sich abzumelden (Absturz)", host.Logs[0]);
        Assert.EndsWith("Neustart 3 von höchstens 3 in 5 Minuten.", host.Logs[2]);
        Assert.StartsWith("Die Fotobox ist in 5 Minuten 4-mal ausgefallen", host.GaveUp);
        Assert.Contains("Prozess 102 beendet", host.GaveUp);
    }

    [Fact]
    public async Task HangIsKilledAfterTwoMinutesCountedFromWakingUp()
    {
        var host = new FakeHost();
        host.Main(1, "start");
        host.EachTick = h =>
        {
            // The ten-minute jump stands in for the computer sleeping; Stop is set once a single
            // restart has happened.
            if (h.Ticks == 5) h.UtcNow += TimeSpan.FromMinutes(10); // Ruhezustand
            if (h.Starts.Count == 1) h.Stop = true;
        };

        var exit = await new WatchdogSupervisor(host).RunAsync(1);

        Assert.Equal(WatchdogExit.Stopped, exit);
        // The kill comes 125 seconds after the jump, not right away, which shows that the 120
        // seconds are counted from waking up and not from the status written at Start.
        Assert.Equal([(1, Start.AddMinutes(10).AddSeconds(125))], host.Kills);
        Assert.Contains("Prozess 1 reagiert seit 120 Sekunden nicht (hängt)", host.Logs[0]);
        Assert.Equal([false], host.Starts);
    }

    [Fact]
    public async Task CleanExitShutdownAndFailedStartEndWithoutRestart()
    {
        var clean = new FakeHost();
        clean.Main(1, "start", cleanExit: true);
        clean.Alive.Clear();
        Assert.Equal(WatchdogExit.CleanExit, await new WatchdogSupervisor(clean).RunAsync(1));
        Assert.Equal([1], clean.Forgotten);

        // The supervisor ends with Shutdown and starts nothing, even though no process 1 is alive.
        var shutdown = new FakeHost { ShuttingDown = true };
        Assert.Equal(WatchdogExit.Shutdown, await new WatchdogSupervisor(shutdown).RunAsync(1));

        // No process 1 exists here, so the supervisor tries a restart, and the null returned by
        // StartMain ends the run with GaveUp.
        var broken = new FakeHost { StartFails = true };
        Assert.Equal(WatchdogExit.GaveUp, await new WatchdogSupervisor(broken).RunAsync(1));
        Assert.Contains("ließ sich nicht neu starten", broken.GaveUp);

        Assert.Empty(clean.Starts.Concat(shutdown.Starts));
    }

    [Fact]
    public void RestartLimiterForgetsRestartsAfterFiveMinutes()
    {
        var limiter = new RestartLimiter(3, TimeSpan.FromMinutes(5));

        Assert.True(limiter.TryRecord(Start));
        Assert.True(limiter.TryRecord(Start.AddMinutes(1)));
        Assert.True(limiter.TryRecord(Start.AddMinutes(2)));
        // At 4.9 minutes all three restarts are still inside the window, so the attempt is
        // refused.
        Assert.False(limiter.TryRecord(Start.AddMinutes(4.9)));
        Assert.True(limiter.TryRecord(Start.AddMinutes(5)));
        // At five minutes the restart at Start drops out. The window then holds the ones at 1, 2
        // and 5 minutes, and the refused attempt was never stored.
        Assert.Equal(3, limiter.InWindow(Start.AddMinutes(5)));
    }

    private sealed class FakeHost : IWatchdogHost
    {
        /// <summary>
        /// Restarted processes get ids from 100 upward.
        /// </summary>
        private int nextPid = 100;
        private readonly Dictionary<int, WatchdogStatus> status = [];

        public DateTime UtcNow { get; set; } = Start;
        public HashSet<int> Alive { get; } = [];
        public Action<FakeHost>? EachTick { get; set; }
        public int Ticks { get; private set; }
        public bool Stop { get; set; }
        public bool StartFails { get; init; }
        public bool ShuttingDown { get; init; }
        public List<bool> Starts { get; } = [];
        public List<(int Pid, DateTime At)> Kills { get; } = [];
        public List<int> Forgotten { get; } = [];
        public List<string> Logs { get; } = [];
        public string? GaveUp { get; private set; }

        /// <summary>Ein laufender Hauptprozess mit frischem Lebenszeichen.</summary>
        public void Main(int pid, string page, bool cleanExit = false)
        {
            Alive.Add(pid);
            // The status is stamped with the current fake time, which makes it a fresh sign of
            // life.
            status[pid] = new WatchdogStatus(pid, UtcNow, page, cleanExit);
        }

        public Task Delay(TimeSpan time, CancellationToken token)
        {
            // An endless supervisor loop fails here instead of hanging the test run.
            if (++Ticks > 10_000) throw new TimeoutException("Der Wächter endet nicht.");
            UtcNow += time;
            EachTick?.Invoke(this);
            return Task.CompletedTask;
        }

        public bool IsAlive(int pid) => Alive.Contains(pid);

        public void Kill(int pid)
        {
            Kills.Add((pid, UtcNow));
            Alive.Remove(pid);
        }

        public int? StartMain(bool guestPage)
        {
            Starts.Add(guestPage);
            if (StartFails) return null;
            Main(nextPid, "start");
            // A successful start registers a live process on the start page and returns its id.
            return nextPid++;
        }

        public WatchdogStatus? ReadStatus(int pid) => status.GetValueOrDefault(pid);

        /// <summary>
        /// The time argument is ignored; the test sets Stop directly.
        /// </summary>
        public bool StopRequested(DateTime sinceUtc) => Stop;

        public void Forget(int pid)
        {
            Forgotten.Add(pid);
            // Removing the status makes ReadStatus return null for this id from then on.
            status.Remove(pid);
        }

        public void Log(string text) => Logs.Add(text);

        public void GiveUp(string reason) => GaveUp = reason;
    }
}
