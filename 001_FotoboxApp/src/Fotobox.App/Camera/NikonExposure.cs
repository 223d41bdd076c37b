using System.Globalization;

namespace Fotobox.App.Camera;

public static class NikonExposure
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public static string? Label(ExposureProperty property, ulong value) => property switch
    {
        ExposureProperty.Iso => value > 0 && value < 1_000_000
            ? value.ToString(CultureInfo.InvariantCulture) : null,
        ExposureProperty.Shutter => ShutterLabel((uint)value),
        ExposureProperty.Compensation => CompensationLabel((short)(ushort)value),
        _ => value > 0 && value < 10_000 ? "f/" + (value / 100.0).ToString("0.#", German) : null
    };

    private static string? ShutterLabel(uint value)
    {
        if (value is 0xFFFFFFFDu or 0xFFFFFFFEu or 0xFFFFFFFFu) return null;
        // High 16 bits are the numerator, low 16 the denominator: 0x000100FA is "1/250 s".
        uint num = value >> 16, den = value & 0xFFFFu;
        if (num == 0 || den == 0) return null;
        if (num == 1 && den > 1) return $"1/{den} s";
        var seconds = (double)num / den;
        // Other sub-second fractions print as 1/n when the reciprocal is near-whole: 10/30 gives
        // "1/3 s".
        if (seconds < 1 && Math.Abs(1 / seconds - Math.Round(1 / seconds)) < 0.01)
            return $"1/{Math.Round(1 / seconds):0} s";
        return seconds.ToString("0.#", German) + " s";
    }

    private static string CompensationLabel(short thousandths)
    {
        // SDK speaks 1/1000 EV; print the nearest sixth of a step.
        var sixths = (int)Math.Round(thousandths * 6 / 1000.0);
        if (sixths == 0) return "0";
        var sign = sixths > 0 ? "+" : "−";
        var abs = Math.Abs(sixths);
        var ev = abs / 6;
        var frac = (abs % 6) switch { 2 => "1/3", 3 => "1/2", 4 => "2/3", 1 => "1/6", 5 => "5/6", _ => "" };
        return ev == 0 ? $"{sign}{frac}" : frac.Length == 0 ? $"{sign}{ev}" : $"{sign}{ev} {frac}";
    }

    /// The raw value whose label matches — labels are what the user reads and
    /// taps, so the write path goes through them.
    public static ulong? CodeFor(ExposureProperty property, string label, IEnumerable<ulong> offered)
        => offered.Cast<ulong?>().FirstOrDefault(v => Label(property, v!.Value) == label);

    /// <summary>
    /// Codes sharing a label collapse into one entry; CodeFor writes back the first offered match.
    /// </summary>
    public static IReadOnlyList<string> LabelsFor(ExposureProperty property, IEnumerable<ulong> offered)
        => offered.Select(v => Label(property, v)).OfType<string>().Distinct().ToList();

    /// Exposure modes: M=1, P=2, Av=3, Tv=4.
    public static string Mode(ulong value) => value switch
    {
        1 => "M", 2 => "P", 3 => "Av", 4 => "Tv", _ => "Automatik"
    };

    /// Where the raw value sits on a slider's own scale — shutter speed lives in
    /// fractions, so it is the quotient of its two halves, and only when it has a label.
    public static double? Position(ExposureProperty property, ulong value) => property switch
    {
        ExposureProperty.Shutter => Label(property, value) is null ? null : (double)(value >> 16) / Math.Max(1, value & 0xFFFF),
        ExposureProperty.Compensation => (short)(ushort)value,
        _ => (double)value
    };
}
