namespace Fotobox.App.ViewModels;

/// <summary>
/// Die Uhr seit der letzten Berührung: Jede Eingabe setzt sie zurück, Galerie, PIN-Abfrage und Diashow
/// lesen an ihr ab, wann es von allein weitergeht.
/// </summary>
public sealed class Inactivity : IDisposable
{
    /// <summary>Wie oft beim Warten nachgesehen wird.</summary>
    public static TimeSpan Tick { get; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Ab wie vielen Sekunden vor dem Ende der Hinweis „Zurück zur Fotobox in …“ erscheint.</summary>
    private static readonly TimeSpan HintTime = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _clock;
    private readonly CancellationTokenSource _disposed = new();
    /// <summary>
    /// Stored as UTC ticks in a long so Interlocked can write and read it from any thread without a
    /// lock.
    /// </summary>
    private long _touched;

    public Inactivity(TimeProvider? clock)
    {
        // A TimeProvider can be passed in so a fake clock can drive Idle and the delays in
        // WaitAsync.
        _clock = clock ?? TimeProvider.System;
        Touch();
    }

    /// <summary>Jemand ist da: die Uhr beginnt von vorn.</summary>
    public void Touch() => Interlocked.Exchange(ref _touched, _clock.GetUtcNow().UtcTicks);

    /// <summary>Wie lange niemand etwas berührt hat.</summary>
    public TimeSpan Idle => _clock.GetUtcNow() - new DateTimeOffset(Interlocked.Read(ref _touched), TimeSpan.Zero);

    /// <summary>Die Zeit bis zum Ablauf; null, wenn nie abgelaufen wird (<see cref="TimeSpan.MaxValue"/>).</summary>
    public TimeSpan? Remaining(TimeSpan timeout)
    {
        if (timeout == TimeSpan.MaxValue)
        {
            return null;
        }

        var left = timeout - Idle;
        // Clamped so callers never see a negative time once the timeout has passed.
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>Die Sekunden für den Rückkehr-Hinweis, erst kurz vor dem Ende; sonst null.</summary>
    public static int? HintFor(TimeSpan left) =>
        left > HintTime ? null : Math.Max(1, (int)Math.Ceiling(left.TotalSeconds));

    /// <summary>
    /// Wartet, bis so lange niemand etwas berührt hat, wie <paramref name="timeout"/> gerade sagt.
    /// Die Zeit wird bei jedem Schritt neu gelesen; <paramref name="onTick"/> bekommt die Ruhezeit.
    /// </summary>
    public async Task WaitAsync(Func<TimeSpan> timeout, CancellationToken token, Action<TimeSpan> onTick)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _disposed.Token);
        // Keeps waiting while the timeout is endless (null) or time is left. The timeout is read
        // again on every tick, so a changed setting takes effect within one Tick.
        while (Remaining(timeout()) is not { } left || left > TimeSpan.Zero)
        {
            onTick(Idle);
            // Cancelling the token or calling Dispose ends the wait with an
            // OperationCanceledException.
            await Task.Delay(Tick, _clock, linked.Token);
        }
    }

    /// <summary>
    /// Cancels any WaitAsync still running.
    /// </summary>
    public void Dispose() => _disposed.Cancel();
}
