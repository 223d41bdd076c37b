/*
 * Plans one exposure step towards a wished brightness change given in EV (stops). In manual mode
 * it first moves ISO along the allowed ISO ladder. It moves shutter time only when no flash is set
 * and the chosen ISO is already the last one in that direction, or when ISO is unreadable. Outside
 * manual mode it moves the exposure-correction label instead. In every case the label ladders are
 * parsed by IsoZahl, Sekunden and KorrekturEv, the nearest label wins, and changes under a sixth
 * of a stop are dropped.
 */
using System.Globalization;

namespace Fotobox.Core;

public static class BelichtungsRegler
{
    /// <summary>
    /// Threshold of 1/6 EV: smaller steps are not applied, and a remainder of at least this much
    /// counts as not reached.
    /// </summary>
    private const double Unmerklich = 1.0 / 6.0;

    public static BelichtungsSchritt Plane(BelichtungsStand jetzt, double wunschEv, BelichtungsLeitern leitern, BelichtungsGrenzen grenzen) =>
        jetzt.Manuell ? PlaneManuell(jetzt, wunschEv, leitern, grenzen) : PlaneKorrektur(jetzt, wunschEv, leitern);

    private static BelichtungsSchritt PlaneManuell(
        BelichtungsStand jetzt, double wunschEv, BelichtungsLeitern leitern, BelichtungsGrenzen grenzen)
    {
        List<string> begruendung = [];
        var stand = jetzt;
        double geplant = 0;
        bool blendeDurchBlitz = true;

        if (IsoZahl(jetzt.Iso) is { } iso)
        {
            // The target ISO scales by 2^EV, so ISO 200 with +1 EV aims at 400. The current ISO
            // stays a candidate even outside the limits, so an out-of-range setting can be kept.
            var ziel = iso * Math.Pow(2, wunschEv);
            var kandidaten = leitern.Iso
                .Select(l => (label: l, wert: IsoZahl(l)))
                .Where(k => k.wert is { } v && ((v >= grenzen.IsoMin && v <= grenzen.IsoMax) || v == iso))
                .Select(k => (k.label, wert: k.wert!.Value))
                .ToList();
            if (kandidaten.Count > 0)
            {
                // Nearest is measured in stops, not ISO numbers: with a 100/200/400/800 ladder, a
                // target of 300 picks 400 (0.42 stops away) over 200 (0.58 stops away).
                var beste = kandidaten.MinBy(k => Math.Abs(Math.Log2(k.wert / ziel)));
                var schritt = Math.Log2(beste.wert / iso);
                // True when no candidate lies beyond the chosen one in the wished direction, with
                // a wish of zero counted as darkening; only then may shutter time take over the
                // rest.
                blendeDurchBlitz = wunschEv > 0 ? !kandidaten.Any(k => k.wert > beste.wert) : !kandidaten.Any(k => k.wert < beste.wert);
                if (Math.Abs(schritt) >= Unmerklich)
                {
                    stand = stand with { Iso = beste.label };
                    geplant += schritt;
                    begruendung.Add($"ISO {jetzt.Iso} → {beste.label}");
                }
            }
        }

        var restWunsch = wunschEv - geplant;
        if (!grenzen.MitBlitz && blendeDurchBlitz && Math.Abs(restWunsch) >= Unmerklich && Sekunden(jetzt.Zeit) is { } sekunden)
        {
            var ziel = sekunden * Math.Pow(2, restWunsch);
            // Shutter time may lengthen only up to the no-flash limit, or up to the current time
            // if that is already longer; the 1 % margin lets ladder labels slightly above it
            // through.
            var laengste = Math.Max(BelichtungsGrenzen.LaengsteZeitOhneBlitz, sekunden);
            var kandidaten = leitern.Zeit
                .Select(l => (label: l, wert: Sekunden(l)))
                .Where(k => k.wert is { } v && v <= laengste * 1.01)
                .Select(k => (k.label, wert: k.wert!.Value))
                .ToList();
            if (kandidaten.Count > 0)
            {
                var beste = kandidaten.MinBy(k => Math.Abs(Math.Log2(k.wert / ziel)));
                var schritt = Math.Log2(beste.wert / sekunden);
                if (Math.Abs(schritt) >= Unmerklich)
                {
                    stand = stand with { Zeit = beste.label };
                    geplant += schritt;
                    begruendung.Add($"Zeit {jetzt.Zeit} → {beste.label}");
                }
            }
        }

        // The flag is true when at least 1/6 EV of the wish stays unplanned, for example when ISO
        // is stuck at its limit and flash is on.
        return new BelichtungsSchritt(stand, geplant, Math.Abs(wunschEv - geplant) >= Unmerklich, string.Join(" · ", begruendung));
    }

    private static BelichtungsSchritt PlaneKorrektur(
        BelichtungsStand jetzt, double wunschEv, BelichtungsLeitern leitern)
    {
        // A missing or unreadable correction counts as 0 EV.
        double jetztEv = KorrekturEv(jetzt.Korrektur) ?? 0;
        var ziel = Math.Clamp(jetztEv + wunschEv, -BelichtungsGrenzen.GroessteKorrektur, BelichtungsGrenzen.GroessteKorrektur);
        var kandidaten = leitern.Korrektur
            .Select(l => (label: l, wert: KorrekturEv(l)))
            .Where(k => k.wert is { } v && Math.Abs(v) <= 3.01)
            .Select(k => (k.label, wert: k.wert!.Value))
            .ToList();
        if (kandidaten.Count == 0)
        {
            // With no usable labels nothing changes and the whole wish stays open.
            return new BelichtungsSchritt(jetzt, 0, true, "");
        }

        // Distance is linear here because correction labels are already in stops.
        var beste = kandidaten.MinBy(k => Math.Abs(k.wert - ziel));
        var schritt = beste.wert - jetztEv;
        if (Math.Abs(schritt) < Unmerklich)
        {
            // When the step is too small the state is kept, and the wish counts as open only if it
            // was itself noticeable.
            return new BelichtungsSchritt(jetzt, 0, Math.Abs(wunschEv) >= Unmerklich, "");
        }

        var begruendung = $"Belichtungskorrektur {jetzt.Korrektur ?? "0"} → {beste.label}";
        return new BelichtungsSchritt(jetzt with { Korrektur = beste.label }, schritt,
            Math.Abs(wunschEv - schritt) >= Unmerklich, begruendung);
    }

    public static double? IsoZahl(string label) =>
        int.TryParse(label, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : null;

    public static double? Sekunden(string label)
    {
        if (label is null) return null;
        var rest = label.Trim();
        // Accepts forms such as "1/125", "1/125 s", "2,5 s" or "0.5": "1/125" gives 0.008, and
        // "2,5" gives 2.5 once the comma becomes a point.
        if (rest.EndsWith(" s", StringComparison.Ordinal)) rest = rest[..^2];
        if (rest.StartsWith("1/", StringComparison.Ordinal))
        {
            return int.TryParse(rest[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0
                ? 1.0 / n
                : null;
        }
        return double.TryParse(rest.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var s) && s > 0
            ? s
            : null;
    }

    public static double? KorrekturEv(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        // The typographic minus and the en dash are turned into a hyphen so that displayed labels
        // parse.
        var rest = label.Trim().Replace('−', '-').Replace('–', '-');
        double vorzeichen = 1;
        if (rest[0] is '+' or '-')
        {
            vorzeichen = rest[0] == '-' ? -1 : 1;
            rest = rest[1..].Trim();
        }

        double wert = 0;
        // Space-separated parts add up, so "+1 1/3" gives 1.333 and "−2/3" gives −0.667. A part
        // that is neither an integer nor a fraction makes the whole label null.
        foreach (var teil in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var schraeg = teil.IndexOf('/');
            if (schraeg > 0)
            {
                if (!int.TryParse(teil[..schraeg], NumberStyles.None, CultureInfo.InvariantCulture, out var zaehler) ||
                    !int.TryParse(teil[(schraeg + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var nenner) || nenner == 0)
                {
                    return null;
                }
                wert += (double)zaehler / nenner;
            }
            else if (int.TryParse(teil, NumberStyles.None, CultureInfo.InvariantCulture, out var ganz))
            {
                wert += ganz;
            }
            else return null;
        }
        return vorzeichen * wert;
    }

    public static string Blenden(double ev)
    {
        var vorzeichen = ev < 0 ? "−" : "";
        var betrag = Math.Abs(ev);
        // Whole stops print without decimals and other values with one German decimal comma: 1.02
        // gives "1", −0.5 gives "−0,5" and 0.3 gives "0,3".
        return vorzeichen + betrag.ToString(Math.Abs(ev) >= 0.95 && Math.Abs(ev % 1) < 0.05 ? "0" : "0.0", CultureInfo.GetCultureInfo("de-DE"));
    }
}
