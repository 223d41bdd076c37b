/*
 * Holds the watchdog's status and option records with their defaults. RestartLimiter keeps restart
 * timestamps in a sliding time window.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Fotobox.Core;

public sealed record WatchdogStatus(int Pid, DateTime HeartbeatUtc, string Page, bool CleanExit);

public sealed record WatchdogOptions
{
    public int MaxRestarts { get; init; } = 3;
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan HangAfter { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan SleepGap { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan RestartDelay { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>Reine Restart-Buchhaltung: höchstens MaxRestarts innerhalb des Fensters.</summary>
public sealed class RestartLimiter(int max, TimeSpan window)
{
    private readonly List<DateTime> _restarts = new();

    public IReadOnlyList<DateTime> Restarts => _restarts;

    public bool TryRecord(DateTime nowUtc)
    {
        // Entries whose age reaches the window are dropped first. With max 3 and a 5-minute
        // window, restarts at 0:00, 1:00 and 2:00 refuse one at 4:00 and allow one at 5:00.
        _restarts.RemoveAll(t => nowUtc - t >= window);
        if (_restarts.Count >= max)
            return false;
        _restarts.Add(nowUtc);
        return true;
    }

    /// <summary>
    /// Counts without pruning, using the same strict less-than boundary as TryRecord.
    /// </summary>
    public int InWindow(DateTime nowUtc) => _restarts.Count(t => nowUtc - t < window);
}
