namespace Fotobox.Core;

/// <summary>
/// Where one measurement leaves the exposure: whether it is manual, and the ISO,
/// exposure time, aperture and compensation that are set.
/// </summary>
public sealed record BelichtungsStand(
    bool Manuell,
    string Iso,
    string Zeit,
    string Blende,
    string Korrektur);

/// <summary>
/// The steps a camera offers for ISO, exposure time and compensation.
/// </summary>
public sealed record BelichtungsLeitern(
    IReadOnlyList<string> Iso,
    IReadOnlyList<string> Zeit,
    IReadOnlyList<string> Korrektur);

/// <summary>
/// The guard rails against long or dark shots: the exposure times with and without
/// the flash, the biggest correction and the ISO range.
/// </summary>
public sealed record BelichtungsGrenzen(int IsoMin, int IsoMax, bool MitBlitz)
{
    /// <summary>The longest exposure time without the flash.</summary>
    public const double LaengsteZeitOhneBlitz = 1.0 / 30;

    /// <summary>The shortest exposure time with the flash.</summary>
    public const double KuerzesteZeitMitBlitz = 1.0 / 200;

    /// <summary>The biggest correction, in stops.</summary>
    public const double GroessteKorrektur = 3;

    /// <summary>
    /// Both limits are clamped to 50..102400 first and then ordered. For example, a minimum of 6400
    /// and a maximum of 800 become 800..6400, and a minimum of 0 becomes 50.
    /// </summary>
    public static BelichtungsGrenzen Aus(AppSettings settings)
    {
        var minimum = Math.Clamp(settings.AutoExposureIsoMin, 50, 102400);
        var maximum = Math.Clamp(settings.AutoExposureIsoMax, 50, 102400);
        // Min and Max keep the range valid even when the two settings were entered the wrong way
        // round.
        return new BelichtungsGrenzen(
            Math.Min(minimum, maximum), Math.Max(minimum, maximum), settings.AutoExposureFlash);
    }
}

/// <summary>
/// One step of the ladder: where it lands and what moved. "AnGrenze" is set when a
/// setting reached its limit.
/// </summary>
public sealed record BelichtungsSchritt(
    BelichtungsStand Neu,
    double ErreichtEv,
    bool AnGrenze,
    string Aenderung);
