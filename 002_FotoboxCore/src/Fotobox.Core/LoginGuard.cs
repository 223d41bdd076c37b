namespace Fotobox.Core;

/// <summary>
/// Bremst das Durchprobieren von PINs: ab dem dritten Fehlversuch in Folge ist vor dem nächsten Versuch zu warten,
/// 5 Sekunden, dann jedes Mal doppelt so lange, höchstens 5 Minuten. Eine richtige PIN hebt die Sperre auf.
/// </summary>
public sealed class LoginGuard
{
    private const int FreeAttempts = 2;
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);
    private readonly TimeProvider _clock;
    private int _failures;
    private DateTimeOffset _lockedUntil;

    /// <param name="clock">null = die Systemuhr.</param>
    public LoginGuard(TimeProvider? clock)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Wie lange bis zum nächsten erlaubten Versuch noch zu warten ist; 0, wenn nicht gesperrt.</summary>
    public TimeSpan RemainingDelay
    {
        get
        {
            var remaining = _lockedUntil - _clock.GetUtcNow();
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public void Failed()
    {
        _failures++;
        if (_failures <= FreeAttempts)
            return;
        var delay = FirstDelay * Math.Pow(2, Math.Min(_failures - FreeAttempts - 1, 10));
        _lockedUntil = _clock.GetUtcNow() + (delay < MaxDelay ? delay : MaxDelay);
    }

    public void Succeeded()
    {
        _failures = 0;
        _lockedUntil = default;
    }
}
