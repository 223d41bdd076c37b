using Fotobox.Core;
using Fotobox.Core.Media;

namespace Fotobox.App.Camera;

/// <summary>Automatic exposure between rounds: watches the last photos and shifts the brightness of the next round.</summary>
/// <remarks>
/// The decisions live in <see cref="BelichtungsRegler"/> and <see cref="Nachregler"/>, this file
/// only threads them through the settings, an event and a protocol.
/// Touches the camera nowhere, the caller applies what the tuner hands back.
/// The shifted values are taken from the camera's own scale, which <c>CanonExposure.StandardLabels</c> covers.
/// </remarks>
public sealed partial class ExposureTuner
{
    private readonly Nachregler _regler = new();
    private readonly List<string> _protocol = [];
    private readonly object _lock = new();

    /// <remarks>Writes to the app log and to the error store as a hint.</remarks>
    public Action<string> Log { get; set; } = text => { App.LogNote(text); Fehlerspeicher.Current?.Report(FehlerBereich.Kamera, FehlerSchwere.Hinweis, text); };

    public event EventHandler? Changed;

    /// <summary>Shift in thirds of an exposure value, 0 without a change.</summary>
    public int Offset => _regler.Versatz;

    /// <summary>Photos counted since the shot base changed.</summary>
    public int Counted => _regler.Gezaehlt;

    /// <summary>
    /// All three must hold. Without a fixed base the tuner neither measures nor shifts.
    /// </summary>
    public static bool IsActive(AppSettings settings)
        => settings.ExposureControl && settings.AutoExposureDuringEvent && HasBase(settings);

    /// <summary>
    /// Written from the measuring thread.
    /// </summary>
    public string? LastMeasurement { get; private set; }

    /// <summary>Copy taken under the lock.</summary>
    public IReadOnlyList<string> Protocol
    {
        // A copy, so callers can enumerate it while Remember inserts.
        get { lock (_lock) return [.. _protocol]; }
    }

    /// <returns>The exposure for the next round; the settings' own when the automatic is off.</returns>
    public CameraExposure ForRound(AppSettings settings)
    {
        var basis = CameraExposure.ForPhoto(settings);
        if (!IsActive(settings)) return basis;

        // Runs first, so a changed base or ISO range resets the controller before its offset is
        // read.
        SyncBase(settings);
        var limits = BelichtungsGrenzen.Aus(settings);

        // A shift counts only where it changes the exposure on the camera's scale.
        var before = Shifted(basis, _regler.Versatz, limits);
        // The predicate tells the controller whether an offset would move the exposure to another
        // label on the camera's scale. before is taken with the old offset so the note can show
        // old → new.
        var decision = _regler.VorDerRunde(offset => Shifted(basis, offset, limits) != before);

        // Computed again because VorDerRunde may have changed Versatz.
        var result = Shifted(basis, _regler.Versatz, limits);
        if (decision is not null)
        {
            string reason = $"die letzten {Nachregler.Fenster} Fotos waren im Mittel " +
                $"{BelichtungsRegler.Blenden(Math.Abs(decision.MittlererFehlerEv))} " +
                $"Blenden zu {(decision.MittlererFehlerEv > 0 ? "dunkel" : "hell")}";
            // A positive mean error means the photos were too dark. At the limit the note asks for
            // more or less light instead of naming a change.
            string note = decision.AnGrenze
                ? $"Belichtung: Grenze erreicht ({Describe(result)}), {reason}. " +
                  $"{(decision.MittlererFehlerEv > 0 ? "Mehr Licht nötig." : "Weniger Licht nötig.")}"
                : $"Belichtung nachgeregelt: {Describe(before)} → {Describe(result)} ({reason}).";
            Remember(note);
        }

        return result;
    }

    /// <summary>Measures the photo off-thread.</summary>
    public Task Observe(string photoPath, AppSettings settings)
    {
        if (!IsActive(settings)) return Task.CompletedTask;

        SyncBase(settings);
        // The measurement and the Changed event run on a pool thread, so handlers that touch the
        // UI must marshal themselves.
        return Task.Run(() =>
        {
            try
            {
                var rating = Helligkeit.Bewerten(PhotoMeter.Measure(photoPath));
                _regler.Messung(rating);
                LastMeasurement = $"{DateTime.Now:HH:mm} Uhr: {PhotoMeter.Percent(rating.Messung)}, {PhotoMeter.Describe(rating)}";
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Only I/O, access and state errors are logged here. Any other exception faults
                // the returned task.
                App.LogToFile(ex);
            }
        });
    }

    public void Reset()
    {
        _regler.Zuruecksetzen();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Unchanged when there is no shift or the base has neither a compensation nor an ISO on the scale: there is nothing left to move.</summary>
    public static CameraExposure Shifted(CameraExposure basis, int thirds, BelichtungsGrenzen limits)
    {
        if (thirds == 0) return basis;

        if (BelichtungsRegler.KorrekturEv(basis.Compensation) is { } compensation)
        {
            // A camera works to a third a step, and it is asked from the labels it says, not from arithmetic: 1.3 does not exist.
            // The target stays within ±3.
            double target = Math.Clamp(compensation + thirds / 3.0, -BelichtungsGrenzen.GroessteKorrektur, BelichtungsGrenzen.GroessteKorrektur);
            // Candidates lie only on the side the shift points to, so rounding never moves against
            // it. Example: a compensation of 0 with +1 third aims at 0.33, and the nearest label
            // at or above 0 wins. At +2.7 with +2 thirds, the target 3.33 is clamped to 3.
            var label = CanonExposure.StandardLabels(ExposureProperty.Compensation)
                .Select(l => (l, ev: BelichtungsRegler.KorrekturEv(l) ?? double.NaN))
                .Where(c => !double.IsNaN(c.ev) && (thirds > 0 ? c.ev >= compensation : c.ev <= compensation))
                .MinBy(c => Math.Abs(c.ev - target)).l;

            return label is null ? basis : basis with { Compensation = label };
        }

        // Example: ISO 400 with +3 thirds aims at 800, and with +1 third at about 504. Distance is
        // measured in stops. The current ISO stays a candidate even outside the user's range, so a
        // base outside that range stays where it is.
        if (BelichtungsRegler.IsoZahl(basis.Iso) is { } iso)
        {
            // One third of a step is a factor of the cube root of two.
            // Never outside what the settings allow: an ISO range the user narrowed bounds the automatic loop like anything else it decides.
            double target = iso * Math.Pow(2, thirds / 3.0);
            // From the camera's list: the loop and the settings screen speak the same labels.
            var label = CanonExposure.StandardLabels(ExposureProperty.Iso)
                .Select(l => (l, zahl: BelichtungsRegler.IsoZahl(l) ?? 0.0))
                .Where(c => c.zahl > 0
                    && (thirds > 0 ? c.zahl >= iso && (c.zahl <= limits.IsoMax || c.zahl == iso)
                                   : c.zahl <= iso && (c.zahl >= limits.IsoMin || c.zahl == iso)))
                // Nearest to the target in steps.
                .MinBy(c => Math.Abs(Math.Log2(c.zahl / target))).l;

            return label is null ? basis : basis with { Iso = label };
        }

        // Neither a compensation nor an ISO parses, so there is nothing to shift.
        return basis;
    }

    /// <summary>
    /// Compensation wins over ISO, in the same order as Shifted.
    /// </summary>
    private static string Describe(CameraExposure exposure) => exposure.Compensation is { } c ? "Korrektur " + c : "ISO " + exposure.Iso;

    private void SyncBase(AppSettings settings)
    {
        // The ISO limits are part of the key, so narrowing the range also restarts the count.
        string key = $"{settings.PhotoIso}|{settings.PhotoCompensation}|{settings.AutoExposureIsoMin}|{settings.AutoExposureIsoMax}";
        lock (_lock)
        {
            if (_baseKey == key) return;

            bool first = _baseKey is null;
            _baseKey = key;
            // The first call only records the key and keeps what was already counted.
            if (first) return;
        }
        _regler.Zuruecksetzen();
    }

    private string? _baseKey;
}
