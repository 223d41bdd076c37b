using Fotobox.Core;

namespace Fotobox.App.Camera;

public sealed partial class ExposureTuner
{
    /// <summary>
    /// Nachregeln braucht eine feste Grundlage: eine feste ISO (Modus M) oder eine feste
    /// Belichtungskorrektur (P, Av, Tv). Dieselbe Reihenfolge wie in <see cref="Shifted"/>.
    /// </summary>
    public static bool HasBase(AppSettings settings)
        => BelichtungsRegler.KorrekturEv(settings.PhotoCompensation) is not null
           || BelichtungsRegler.IsoZahl(settings.PhotoIso) is not null;

    /// <summary>Eine Notiz vorn ins Protokoll (jüngste zuerst), ins Log und an die Anzeige.</summary>
    private void Remember(string note)
    {
        // Only the insert is locked. Log and the Changed handlers run outside the lock, so a
        // handler can read Protocol, which takes the same lock, without blocking.
        lock (_lock)
            _protocol.Insert(0, note);
        Log(note);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
