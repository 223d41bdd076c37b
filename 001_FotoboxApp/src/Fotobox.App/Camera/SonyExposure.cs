using System.Globalization;

namespace Fotobox.App.Camera;

/// <summary>
/// Wertetabellen und Anzeigenamen der Belichtungseinstellungen einer Sony-Kamera.
/// Es werden nur Werte angeboten, die die verbundene Kamera meldet; die Anzeigenamen
/// werden über die gemeldeten Codes gelegt. Die sichtbare Auswahl einer Seite sind die
/// als Standard markierten Tabellenwerte.
/// </summary>
public static class SonyExposure
{
    /// <summary>
    /// German formatting puts a decimal comma into shutter and aperture labels, for example "0,3
    /// s".
    /// </summary>
    private static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Code einer Belichtungszeit in der SDK-Darstellung (Zähler und Nenner in den zwei Hälften eines 32-bit-Feldes).</summary>
    private static uint Code(int numerator, int denominator) => (uint)((numerator << 16) | denominator);

    /// <summary>Dritelblenden-Schritt als tausendstel Blende (+3 = drei Dritel heller, −3 dunkler).</summary>
    private static int ThirdsToMilli(int thirds) =>
        (thirds / 3) * 1000 + (thirds % 3) switch { 1 => 300, 2 => 700, -1 => -300, -2 => -700, _ => 0 };

    /// <summary>Wertetabelle einer Dimension (auch Werte außerhalb der Standardauswahl, siehe <see cref="ExposureValue.Standard"/>).</summary>
    public static IReadOnlyList<ExposureValue> Table(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => Iso,
        ExposureProperty.Shutter => Shutter,
        ExposureProperty.Compensation => Compensation,
        _ => Aperture,
    };

    /// <summary>SDK-Eigenschaftscode der jeweiligen Dimension.</summary>
    public static uint PropertyCode(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => SonyCodes.IsoSensitivity,
        ExposureProperty.Shutter => SonyCodes.ShutterSpeed,
        ExposureProperty.Compensation => SonyCodes.ExposureBiasCompensation,
        _ => SonyCodes.FNumber,
    };

    /// <summary>SDK-Datentyp einer gesetzten Eigenschaft.</summary>
    public static uint DataType(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => 0x2003,           // UINT32
        ExposureProperty.Shutter => 0x2003,       // UINT32
        ExposureProperty.Compensation => 0x3002,  // INT16
        _ => 0x2002,                              // UINT16
    };

    /// <summary>Anzeigenamen der Standardwerte (die sichtbare Auswahl).</summary>
    public static IReadOnlyList<string> StandardLabels(ExposureProperty property) =>
        Table(property).Where(v => v.Standard).Select(v => v.Label).ToList();

    /// <summary>Anzeigename eines gemeldeten Einstellwertes.</summary>
    public static string? Label(ExposureProperty property, ulong code) => property switch
    {
        ExposureProperty.Iso => IsoLabel(code),
        ExposureProperty.Shutter => ShutterLabel(code),
        ExposureProperty.Compensation => CompensationLabel((short)code),
        _ => ApertureLabel(code),
    };

    public static string? IsoLabel(ulong code)
    {
        // The low 24 bits hold the ISO value and bits 24–27 a multiplier; only a zero multiplier
        // is labelled. Invariant culture avoids a thousands separator, so 12800 stays "12800".
        var value = code & 0xFFFFFF;
        if ((code >> 24 & 0xF) != 0) return null; // andere Multiplikatoren als ganz nicht benutzt
        return value == SonyCodes.IsoAuto ? "Auto" : value == 0 ? null : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string? ShutterLabel(ulong code)
    {
        // A code above 32 bits cannot be a numerator/denominator pair.
        if (code == 0 || code == SonyCodes.ShutterNothing || code > 0xFFFFFFFF) return null;
        // Example: Code(1, 250) = 0x000100FA splits into numerator 1 and denominator 250, giving
        // "1/250 s".
        var numerator = (code >> 16) & 0xFFFF;
        var denominator = code & 0xFFFF;
        if (numerator == 0 || denominator == 0) return null;
        // Requiring denominator > 1 sends 1/1 to the whole-seconds branch, giving "1 s".
        if (numerator == 1 && denominator > 1) return "1/" + denominator + " s";
        // Exact multiples print whole seconds: Code(300, 10) gives "30 s".
        if (numerator % denominator == 0) return numerator / denominator + " s";
        // Example: Code(13, 10) gives "1,3 s".
        return ((double)numerator / denominator).ToString("0.#", German) + " s";
    }

    public static string? ApertureLabel(ulong code)
    {
        // Codes are hundredths of the f-number; FNumberIrisClose and above, and 0, get no label.
        // Example: 560 gives "f/5,6" and 1400 gives "f/14".
        if (code >= SonyCodes.FNumberIrisClose || code == 0) return null;
        return "f/" + Math.Round(code / 100d, 1).ToString("0.#", German);
    }

    /// <summary>Belichtungskorrektur als „+1 2/3" bzw. „0".</summary>
    public static string? CompensationLabel(int milli)
    {
        if (milli == 0) return "0";
        // This is the Unicode minus sign, not a hyphen; CodeFor compares labels as exact strings,
        // and the table labels come from this same method.
        var sign = milli < 0 ? "−" : "+";
        var value = Math.Abs(milli);
        var whole = value / 1000;
        var remainder = value % 1000;
        // The bands absorb the approximate thirds from ThirdsToMilli (300 and 700) and also accept
        // halves (500). Example: 1700 gives "+1 2/3", and 1100 gives "+1".
        var part = remainder switch
        {
            < 150 => "",
            < 420 => "1/3",
            < 580 => "1/2",
            < 850 => "2/3",
            _ => "",
        };
        // A remainder of 850 or more rounds up, so 1900 gives "+2".
        if (remainder >= 850) whole += 1;
        var text = whole == 0 ? (part == "" ? "0" : part) : part == "" ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{whole} {part}";
        // Small values such as ±100 collapse to an unsigned "0".
        return text == "0" ? "0" : sign + text;
    }

    /// <summary>
    /// Code eines Einstellwertes: aus den tatsächlich gemeldeten (Array-Eigenschaft),
    /// sonst aus der Wertetabelle.
    /// </summary>
    public static ulong? CodeFor(ExposureProperty property, string label, IReadOnlyCollection<ulong>? offered)
    {
        // Cast to ulong? so that a label the camera does not offer yields null instead of code 0.
        // When the camera reports a list, only its codes are matched, never the table.
        if (offered is { Count: > 0 })
            return offered.Cast<ulong?>().FirstOrDefault(code => Label(property, code!.Value) == label);
        // Fallback for a null or empty list; it searches the whole table, including non-standard
        // values.
        var value = Table(property).FirstOrDefault(v => v.Label == label);
        return value is null ? null : value.Code;
    }

    /// <summary>Sichtbare Auswahl: die von der Kamera gemeldeten, von der Fotobox verwendeten Anzeigenamen.</summary>
    public static IReadOnlyList<string> LabelsFor(ExposureProperty property, IEnumerable<ulong> offered) =>
        offered.Select(code => Label(property, code)).OfType<string>().Distinct().ToList();

    /// <summary>Kurzname des aktuellen Programm-Modus.</summary>
    public static string Mode(ulong program) => program switch { SonyCodes.ExposureManual => "M", SonyCodes.ExposureProgramAuto => "P", SonyCodes.ExposureAperturePriority => "Av", SonyCodes.ExposureShutterPriority => "Tv", _ => "Automatik" };

    /// <summary>ISO-Werte; Standard sind die Werte ab 100 und „Auto“.</summary>
    public static IReadOnlyList<ExposureValue> Iso { get; } = new int[]
    {
        50, 64, 80, 100, 125, 160, 200, 250, 320, 400, 500, 640, 800, 1000, 1250, 1600, 2000, 2500, 3200, 4000, 5000, 6400, 8000, 10000, 12800, 16000, 20000, 25600,
    }.Select(iso => new ExposureValue((uint)iso, iso.ToString(System.Globalization.CultureInfo.InvariantCulture), iso >= 100)).Prepend(new ExposureValue(0xFFFFFF, "Auto", true)).ToList();

    /// <summary>Belichtungszeiten (SDK-Darstellung als Bruch-Code): 30 s bis 0,3 s in Zehnteln, dann 1/4 bis 1/8000 s; Standard sind die Zeiten bis 1 s.</summary>
    public static IReadOnlyList<ExposureValue> Shutter { get; } = Enumerable.Concat(
        new[] { 300, 250, 200, 150, 130, 100, 80, 60, 50, 40, 32, 25, 20, 16, 13, 10, 8, 6, 5, 4, 3 }.Select(tenths => Code(tenths, 10)),            // 30 … 0,3 s
        new[] { 4, 5, 6, 8, 10, 13, 15, 20, 25, 30, 40, 50, 60, 80, 100, 125, 160, 200, 250, 320, 400, 500, 640, 800, 1000, 1250, 1600, 2000, 2500, 3200, 4000, 5000, 6400, 8000 }.Select(d => Code(1, d)))
        .Select(code => new ExposureValue(code, ShutterLabel(code)!, code <= Code(10, 10) || code >> 16 == 1)).ToList();

    /// <summary>Blendenwerte (als Hundertstel-Blendenzahl), alle Standard.</summary>
    public static IReadOnlyList<ExposureValue> Aperture { get; } = new[]
        { 140, 160, 180, 200, 220, 250, 280, 320, 350, 400, 450, 500, 560, 630, 710, 800, 900, 1000, 1100, 1300, 1400, 1600, 1800, 2000, 2200 }
        .Select(f => new ExposureValue((uint)f, ApertureLabel((uint)f)!, true)).ToList();

    /// <summary>Korrekturwerte in Drittelstufen von −5 bis +5 EV; Standard sind die Werte bis ±3 EV.</summary>
    public static IReadOnlyList<ExposureValue> Compensation { get; } = Enumerable.Range(-15, 31)
        .Select(thirds => new ExposureValue((ushort)(short)ThirdsToMilli(thirds), CompensationLabel(ThirdsToMilli(thirds))!, Math.Abs(thirds) <= 9)).ToList();
}
