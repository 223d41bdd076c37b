/*
 * Calibrates exposure by shooting in a loop. It reads the camera's state and choices, picks a
 * starting exposure (fixed ISO, shutter and aperture in M; exposure compensation in P/Av/Tv), and
 * then for each round sets it, shoots a JPEG into a test folder, measures brightness and asks
 * BelichtungsRegler.Plane for the next step. The loop ends on a good photo, on a step that changes
 * nothing (a limit), after MaxShots, or on cancellation, and the finally block then restores the
 * camera's own exposure. Conclude picks the best shot and writes the German result text. ToCamera,
 * Change and Describe turn a BelichtungsStand into camera settings or text.
 */
using Fotobox.Core;
using Fotobox.Core.Media;

namespace Fotobox.App.Camera;

/// <summary>
/// Automatische Belichtung (Testaufnahme → Messung → Korrektur) in mehreren Stufen:
/// die Werte werden solange angepasst und erneut geprüft, bis das Foto passt oder die einstellbaren
/// Grenzen erreicht sind.
/// </summary>
public static class AutoExposureCalibration
{
    /// <summary>
    /// Counts every test photo, including the first.
    /// </summary>
    public const int MaxShots = 5;
    public const string FolderName = "Belichtungstest";

    public static async Task<CalibrationResult> RunAsync(ICamera camera, AppSettings settings,
        string dayFolder, IProgress<string>? progress = null, CancellationToken token = default)
    {
        var state = await camera.GetExposureStateAsync(token);
        var limits = BelichtungsGrenzen.Aus(settings);
        var choices = state?.Choices ?? await camera.GetExposureChoicesAsync(token);
        // The ISO ladder keeps only labels that parse as a number, which drops any Auto entry.
        // Each ladder falls back to Canon's standard labels when the camera offers none; an empty
        // compensation list also falls back.
        var ladders = new BelichtungsLeitern(
            [.. (choices?.Iso ?? CanonExposure.StandardLabels(ExposureProperty.Iso))
                .Where(l => BelichtungsRegler.IsoZahl(l) is not null)],
            choices?.Shutter ?? CanonExposure.StandardLabels(ExposureProperty.Shutter),
            choices?.Compensation is { Count: > 0 } corrections
                ? corrections : CanonExposure.StandardLabels(ExposureProperty.Compensation));
        var notes = new List<string>();

        // Without a reported state, manual mode is assumed.
        var mode = state?.Mode ?? "M";
        BelichtungsStand start;
        if (mode == "M")
        {
            // Auto-ISO zählt nicht: die Fotobox stellt eine feste ISO, denn auf die soll sie regeln.
            var iso = settings.PhotoIso ?? state?.Iso;
            if (BelichtungsRegler.IsoZahl(iso) is null)
            {
                iso = "400";
                notes.Add("Die ISO stand auf Auto; die Fotobox stellt jetzt eine feste ISO ein.");
            }
            var shutter = settings.PhotoShutter ?? state?.Shutter;
            // The 0.00495 s threshold lets 1/200 s (0.005 s) through but catches faster times. For
            // example, 1/250 s is 0.004 s, which is below the threshold, so it is replaced by
            // 1/200 s.
            if (limits.MitBlitz && BelichtungsRegler.Sekunden(shutter) is { } blitzSek && blitzSek < 0.00495)
            {
                notes.Add($"Mit Blitz höchstens 1/200 s (Blitzsynchronzeit); {shutter} ist zu kurz, die Fotobox nimmt 1/200 s.");
                shutter = "1/200 s";
            }
            start = new BelichtungsStand(true, iso, shutter,
                settings.PhotoAperture ?? state?.Aperture, null);
        }
        else if (state?.UsesCompensation == true)
        {
            // Automatikprogramm/Av/Tv (Canon): nachregeln geht über die Belichtungskorrektur, das
            // Programm wählt den Rest.
            start = new BelichtungsStand(false, settings.PhotoIso, settings.PhotoShutter,
                settings.PhotoAperture, settings.PhotoCompensation ?? state.Compensation ?? "0");
        }
        else
        {
            // Any other mode, including B, ends before anything is shot or changed on the camera,
            // so no restore is needed.
            string hint = mode == "B" ? "auf B (Langzeit)" : "auf einem Automatik- oder Motivprogramm";
            return new(false, new BelichtungsStand(false, null, null, null, null), null,
                $"Das Moduswahlrad der Kamera steht {hint}. Bitte auf M stellen (empfohlen, vor allem mit Blitz) " +
                $"oder auf P, Av oder Tv, dann noch einmal.", [], false);
        }

        string folder = Path.Combine(dayFolder, FolderName);
        Directory.CreateDirectory(folder);

        var shots = new List<CalibrationShot>();
        var current = start;
        bool stoppedAtLimit = false, cancelled = false;
        try
        {
            int number = 1;
            while (number <= MaxShots)
            {
                // Cancellation is checked before each shot; the OperationCanceledException is
                // caught below and reported as a cancelled result.
                token.ThrowIfCancellationRequested();
                progress?.Report($"Testfoto {number} von höchstens {MaxShots}: {Describe(current)} …");
                // On a refusal this returns at once, still through the finally block, with the
                // shots taken so far.
                var refused = await camera.SetExposureAsync(ToCamera(current, settings), token);
                if (refused.Count > 0)
                    return new CalibrationResult(false, start, null,
                        "Die Kamera nimmt die Werte nicht an: " + string.Join(" ", refused), shots, false);
                string jpeg = PhotoStorage.NextPhotoPath(folder, DateTime.Now, ".jpg", "Belichtung");
                await camera.TakePictureAsync(jpeg, token);
                // Measuring runs on the thread pool so the caller's thread isn't held while the
                // JPEG is read.
                var rating = Helligkeit.Bewerten(await Task.Run(() => PhotoMeter.Measure(jpeg), token));
                shots.Add(new CalibrationShot(number, jpeg, current, rating));

                // Backlight with a suggested correction of 0 also counts as done, because
                // brightening further would only clip the bright areas.
                bool passt = rating.Urteil == HelligkeitsUrteil.Gut
                          || (rating.Urteil == HelligkeitsUrteil.Gegenlicht && rating.KorrekturEv == 0);
                // The last allowed shot ends the loop without planning a step that could never be
                // tried.
                if (passt || number == MaxShots) break;

                var schritt = BelichtungsRegler.Plane(current, rating.KorrekturEv, ladders, limits);
                // Plane returning the same state means the ladders or limits leave no room in the
                // needed direction.
                if (schritt.Neu == current) { stoppedAtLimit = true; break; }
                current = schritt.Neu;
                number++;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { cancelled = true; }
        finally
        {
            // This uses CancellationToken.None so the restore still runs after a cancel. WaitAsync
            // caps it at 12 seconds, and a timeout or camera error is only logged, so it can't
            // hide the result.
            try { await camera.RestoreExposureAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(12)); }
            catch (Exception ex) when (ex is CameraException or TimeoutException)
            { App.LogError(ex); }
        }

        // Abbruch: nicht als Kalibrierung melden; die Werte der Fotobox bleiben die Ausgangswerte.
        if (cancelled)
            return new CalibrationResult(false, start, null,
                "Abgebrochen. Es bleibt bei den bisherigen Werten.", shots, true);
        if (shots.Count == 0)
            return new CalibrationResult(false, start, null, "Es wurde kein Testfoto gemacht.", shots, false);

        return Conclude(start, shots, stoppedAtLimit, limits, notes);
    }

    /// <summary>Beste Aufnahme wählen, Änderung festhalten, Urteil in klarem Deutsch.</summary>
    private static CalibrationResult Conclude(BelichtungsStand start, IReadOnlyList<CalibrationShot> shots,
        bool stoppedAtLimit, BelichtungsGrenzen limits, IReadOnlyList<string> notes)
    {
        // The last shot wins if it is good. Otherwise the one with the smallest absolute EV error
        // wins, and black shots score double.MaxValue. For example, errors of −1.2, +0.4 and −0.6
        // pick +0.4.
        var last = shots[^1];
        // Passt die letzte Aufnahme, gilt sie; sonst gewinnt die mit der kleinsten Abweichung.
        var best = last.Rating.Urteil == HelligkeitsUrteil.Gut
            ? last
            : shots.MinBy(s => s.Rating.Urteil == HelligkeitsUrteil.Schwarz ? double.MaxValue : Math.Abs(s.Rating.Messung.FehlerEv))!;
        // An empty string means the best shot used the starting values.
        string change = Change(start, best.Exposure);
        string noteText = notes.Count > 0 ? " " + string.Join(" ", notes) : "";
        HelligkeitsBewertung r = best.Rating;
        string text;
        bool passt = r.Urteil == HelligkeitsUrteil.Gut;
        if (passt)
            text = change.Length == 0
                ? $"Passt schon: {Describe(best.Exposure)} bleibt, das Foto ist gut belichtet ({PhotoMeter.Percent(r.Messung)})."
                : $"{change}, Foto jetzt gut belichtet ({PhotoMeter.Percent(r.Messung)}).";
        else if (r.Urteil == HelligkeitsUrteil.Schwarz)
            return new CalibrationResult(false, start, null,
                "Die Testfotos sind fast schwarz. Ist der Objektivdeckel ab? Löst der Blitz aus? Dann noch einmal." + noteText,
                shots, false);
        else if (r.Urteil == HelligkeitsUrteil.Gegenlicht)
            text = (change.Length > 0 ? change + ". " : "")
                 + "Gegenlicht: Helle Flächen im Bild (Fenster, Scheinwerfer) fressen schon aus, heller geht es nicht "
                 + "ohne sie zu verlieren. Die Gäste von vorn beleuchten oder die Kamera so drehen, dass das "
                 + "Licht nicht von hinten kommt.";
        else if (stoppedAtLimit)
        {
            // The direction follows the best shot's verdict: too dark asks for more light,
            // anything else for less.
            bool heller = r.Urteil == HelligkeitsUrteil.ZuDunkel;
            // The value that hit its limit is ISO in manual mode and compensation otherwise.
            string changed = best.Exposure.Manuell ? $"ISO {best.Exposure.Iso}" : $"Korrektur {best.Exposure.Korrektur}";
            text = (change.Length > 0 ? change + ". " : "")
                 + $"Grenze erreicht ({changed}): "
                 + (heller
                    ? "mehr Licht nötig. " + (limits.MitBlitz ? "Den Blitz stärker stellen, " : "Licht aufstellen, ")
                      + "die Blende öffnen oder unten die höchste ISO erhöhen."
                    : "weniger Licht nötig. " + (limits.MitBlitz ? "Den Blitz schwächer stellen " : "Weniger Licht ")
                      + "oder die Blende schließen.");
        }
        else
            text = change.Length > 0
                ? $"{change}. Nach {shots.Count} Testfotos noch nicht ganz im Zielbereich ({PhotoMeter.Describe(r)}); " +
                  $"die beste Einstellung ist übernommen. Noch einmal „Automatisch einstellen“ drücken."
                : $"Nach {shots.Count} Testfotos noch nicht ganz im Zielbereich ({PhotoMeter.Describe(r)}); die beste " +
                  $"Einstellung ist übernommen. Noch einmal „Automatisch einstellen“ drücken.";
        // Success only for a good photo. Every non-black case still returns the best exposure so
        // it can be applied.
        return new CalibrationResult(passt, start, best.Exposure, text + noteText, shots, false);
    }

    /// <summary>
    /// In manual mode the state carries ISO, shutter and aperture. Otherwise the user's settings
    /// are sent with the state's compensation, and the camera program chooses the rest.
    /// </summary>
    public static CameraExposure ToCamera(BelichtungsStand stand, AppSettings settings) =>
        stand.Manuell
            ? new CameraExposure(stand.Iso, stand.Zeit, stand.Blende)
            : new CameraExposure(settings.PhotoIso, settings.PhotoShutter, settings.PhotoAperture, stand.Korrektur);

    /// <summary>
    /// Manual states compare only ISO and shutter, and aperture is not listed. The others compare
    /// compensation. Example: "ISO 400 → 800 · Zeit 1/125 s → 1/60 s".
    /// </summary>
    public static string Change(BelichtungsStand from, BelichtungsStand to)
    {
        var parts = new List<string>();
        if (from.Manuell)
        {
            if (from.Iso != to.Iso) parts.Add($"ISO {from.Iso} → {to.Iso}");
            if (from.Zeit != to.Zeit) parts.Add($"Zeit {from.Zeit} → {to.Zeit}");
        }
        else if (from.Korrektur != to.Korrektur) parts.Add($"Belichtungskorrektur {from.Korrektur} → {to.Korrektur}");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Manual parts that are null are left out, for example "ISO 400 · 1/200 s". A null
    /// compensation shows as "Korrektur 0".
    /// </summary>
    public static string Describe(BelichtungsStand stand) => stand.Manuell
        ? string.Join(" · ", new[] { stand.Iso is null ? null : $"ISO {stand.Iso}", stand.Zeit, stand.Blende }
            .Where(v => v is not null))
        : $"Korrektur {stand.Korrektur ?? "0"}";
}
