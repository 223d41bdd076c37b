using System;
using System.Collections.Generic;
using System.Linq;

namespace Fotobox.App.Camera;

/// <summary>Ein für die Kamera wählbarer Belichtungswert: der Wahlzahlenwert und sein Text.</summary>
/// <param name="Standard">false: kein Standardwert der Stufenreihe, den die Kamera im normalen Betrieb anbietet.</param>
public sealed record ExposureValue(
    uint Code,
    string Label,
    bool Standard = true);

/// <summary>
/// Die in EOS-Kameras festverdrahteten Wertetabellen für Blende, Verschlusszeit, ISO und
/// Belichtungskorrektur. Die Kamera bietet die auswählbaren Werte je Betriebsmodus und
/// Objektiv an; die Codes der Tabellen sind ihre Wahlzahlenwerte. Die Tabellen enthalten die
/// von der verwendeten Kamera gemeldeten Sätze (<c>HeapBelichtung/Kamera-Werte.md</c>).
/// </summary>
public static class CanonExposure
{
    /// <summary>Wahlzahlenwert für „nicht angegeben".</summary>
    public const uint Invalid = 0xFFFFFFFF;

    /// <summary>
    /// Codes climb by 8 per full stop and by 3 or 2 per third: ISO 100 is 72, 200 is 80, 400 is 88,
    /// with 125 and 160 at 75 and 77. Shutter and aperture use the same spacing (1 s is 56, 0,5 s
    /// is 64). Compensation counts the same way from 0 but wraps below zero as a byte, so +1 is
    /// 0x08 and −1 is 0x100 − 8 = 0xF8. Code 0 means Auto here but 0 EV in Compensation, so a code
    /// only has meaning together with its table.
    /// </summary>
    public static IReadOnlyList<ExposureValue> Iso { get; } =
    [
        new(0x00, "Auto"),
        new(72, "100"),
        new(75, "125"),
        new(77, "160"),
        new(80, "200"),
        new(83, "250"),
        new(85, "320"),
        new(88, "400"),
        new(91, "500"),
        new(93, "640"),
        new(96, "800"),
        new(99, "1000"),
        new(101, "1250"),
        new(104, "1600"),
        new(107, "2000"),
        new(109, "2500"),
        new(112, "3200"),
        new(115, "4000"),
        new(117, "5000"),
        new(120, "6400"),
        new(123, "8000"),
        new(125, "10000"),
        new(128, "12800"),
        new(131, "16000"),
        new(133, "20000"),
        new(136, "25600"),
    ];

    /// <summary>Die EOS-Verschlusszeittabelle zwischen 1 s und 1/4000 s, aufsteigend nach Code.</summary>
    public static IReadOnlyList<ExposureValue> Shutter { get; } =
    [
        new(56, "1 s"),
        new(59, "0,8 s"),
        new(60, "0,7 s", Standard: false),
        new(61, "0,6 s"),
        new(64, "0,5 s"),
        new(67, "0,4 s"),
        new(68, "0,3 s", Standard: false),
        new(69, "0,3 s"),
        new(72, "1/4 s"),
        new(75, "1/5 s"),
        new(76, "1/6 s", Standard: false),
        new(77, "1/6 s"),
        new(80, "1/8 s"),
        new(83, "1/10 s"),
        new(84, "1/10 s", Standard: false),
        new(85, "1/13 s"),
        new(88, "1/15 s"),
        new(91, "1/20 s"),
        new(92, "1/20 s", Standard: false),
        new(93, "1/25 s"),
        new(96, "1/30 s"),
        new(99, "1/40 s"),
        new(100, "1/45 s", Standard: false),
        new(101, "1/50 s"),
        new(104, "1/60 s"),
        new(107, "1/80 s"),
        new(108, "1/90 s", Standard: false),
        new(109, "1/100 s"),
        new(112, "1/125 s"),
        new(115, "1/160 s"),
        new(116, "1/180 s", Standard: false),
        new(117, "1/200 s"),
        new(120, "1/250 s"),
        new(123, "1/320 s"),
        new(124, "1/350 s", Standard: false),
        new(125, "1/400 s"),
        new(128, "1/500 s"),
        new(131, "1/640 s"),
        new(132, "1/750 s", Standard: false),
        new(133, "1/800 s"),
        new(136, "1/1000 s"),
        new(139, "1/1250 s"),
        new(140, "1/1500 s", Standard: false),
        new(141, "1/1600 s"),
        new(144, "1/2000 s"),
        new(147, "1/2500 s"),
        new(148, "1/3000 s", Standard: false),
        new(149, "1/3200 s"),
        new(152, "1/4000 s"),
    ];

    /// <summary>Die Blendentabelle von f/1,4 bis f/22.</summary>
    public static IReadOnlyList<ExposureValue> Aperture { get; } =
    [
        new(16, "f/1,4"),
        new(19, "f/1,6"),
        new(20, "f/1,8", Standard: false),
        new(21, "f/1,8"),
        new(24, "f/2"),
        new(27, "f/2,2"),
        new(28, "f/2,5", Standard: false),
        new(29, "f/2,5"),
        new(32, "f/2,8"),
        new(35, "f/3,2"),
        new(36, "f/3,5", Standard: false),
        new(37, "f/3,5"),
        new(40, "f/4"),
        new(43, "f/4,5"),
        new(44, "f/4,5", Standard: false),
        new(45, "f/5"),
        new(48, "f/5,6"),
        new(51, "f/6,3"),
        new(52, "f/6,7", Standard: false),
        new(53, "f/7,1"),
        new(56, "f/8"),
        new(59, "f/9"),
        new(60, "f/9,5", Standard: false),
        new(61, "f/10"),
        new(64, "f/11"),
        new(67, "f/13"),
        new(68, "f/13", Standard: false),
        new(69, "f/14"),
        new(72, "f/16"),
        new(75, "f/18"),
        new(76, "f/19", Standard: false),
        new(77, "f/20"),
        new(80, "f/22"),
    ];

    /// <summary>Die Belichtungskorrekturwerte von −5 bis +5 Belichtungswerte.</summary>
    public static IReadOnlyList<ExposureValue> Compensation { get; } =
    [
        new(0xD8, "−5", Standard: false),
        new(0xDB, "−4 2/3", Standard: false),
        new(0xDC, "−4 1/2", Standard: false),
        new(0xDD, "−4 1/3", Standard: false),
        new(0xE0, "−4", Standard: false),
        new(0xE3, "−3 2/3", Standard: false),
        new(0xE4, "−3 1/2", Standard: false),
        new(0xE5, "−3 1/3", Standard: false),
        new(0xE8, "−3"),
        new(0xEB, "−2 2/3"),
        new(0xEC, "−2 1/2", Standard: false),
        new(0xED, "−2 1/3"),
        new(0xF0, "−2"),
        new(0xF3, "−1 2/3"),
        new(0xF4, "−1 1/2", Standard: false),
        new(0xF5, "−1 1/3"),
        new(0xF8, "−1"),
        new(0xFB, "−2/3"),
        new(0xFC, "−1/2", Standard: false),
        new(0xFD, "−1/3"),
        new(0x00, "0"),
        new(0x03, "+1/3"),
        new(0x04, "+1/2", Standard: false),
        new(0x05, "+2/3"),
        new(0x08, "+1"),
        new(0x0B, "+1 1/3"),
        new(0x0C, "+1 1/2", Standard: false),
        new(0x0D, "+1 2/3"),
        new(0x10, "+2"),
        new(0x13, "+2 1/3"),
        new(0x14, "+2 1/2", Standard: false),
        new(0x15, "+2 2/3"),
        new(0x18, "+3"),
        new(0x1B, "+3 1/3", Standard: false),
        new(0x1C, "+3 1/2", Standard: false),
        new(0x1D, "+3 2/3", Standard: false),
        new(0x20, "+4", Standard: false),
        new(0x23, "+4 1/3", Standard: false),
        new(0x24, "+4 1/2", Standard: false),
        new(0x25, "+4 2/3", Standard: false),
        new(0x28, "+5", Standard: false),
    ];

    /// <summary>
    /// Every property other than Iso, Shutter and Compensation, including undefined enum values,
    /// lands on the aperture table. Name has the same fallback, so a new property must be added to
    /// both switches or it silently reads aperture codes. Non-standard entries often sit on the
    /// half-stop offset of 4 (0,7 s is 60, between 56 and 64), and some share their label with a
    /// third-stop neighbour: 68 and 69 both read 0,3 s. Label returns the first matching code.
    /// Codes puts the standard one first and otherwise keeps table order.
    /// </summary>
    public static IReadOnlyList<ExposureValue> Table(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => Iso,
        ExposureProperty.Shutter => Shutter,
        ExposureProperty.Compensation => Compensation,
        _ => Aperture,
    };

    /// <summary>Die stufengerechten (Standard-)Werte in ihrer Tabellenreihenfolge.</summary>
    public static IReadOnlyList<string> StandardLabels(ExposureProperty property) =>
        Table(property).Where(v => v.Standard).Select(v => v.Label).ToList();

    /// <summary>Der Anzeigetext des Wahlzahlenwerts; <c>null</c>, wenn der Wert gar nicht zur Tabelle des Eintrags gehört.</summary>
    public static string? Label(ExposureProperty property, uint code) =>
        code == Invalid ? null : Table(property).FirstOrDefault(v => v.Code == code)?.Label;

    /// <summary>Alle Wahlzahlenwerte eines Anzeigetexts, die stufengerechten (vorgezogenen) vor den übrigen.</summary>
    public static IReadOnlyList<uint> Codes(ExposureProperty property, string label) =>
        Table(property).Where(v => v.Label == label).OrderByDescending(v => v.Standard)
            .Select(v => v.Code).ToList();

    /// <summary>
    /// Der vorgezogene Wahlzahlenwert eines Anzeigetexts: unter den vom Eintrag angebotenen
    /// Werten bevorzugt ein stufengerechter (Standard-)Wert, <c>null</c>, wenn keiner passt.
    /// </summary>
    /// <param name="supported">Die angebotenen Werte des Eintrags; <c>null</c>, wenn die Kamera keine Liste meldet.</param>
    public static uint? CodeFor(ExposureProperty property, string label, IReadOnlyCollection<uint>? supported) =>
        Codes(property, label).Cast<uint?>()
            .FirstOrDefault(code => supported is null || supported.Contains(code!.Value));

    /// <summary>
    /// Die Anzeigetexte, die die gemeldeten Werte eines Eintrags ergeben, ohne Duplikate.
    /// </summary>
    /// <param name="supported">Die angebotenen Werte des Eintrags.</param>
    public static IReadOnlyList<string> LabelsFor(ExposureProperty property, IEnumerable<uint> supported)
    {
        // The set makes each lookup constant-time and enumerates supported only once. Duplicate
        // reports collapse, codes absent from the table are dropped without notice, and an empty
        // input yields an empty list.
        var codes = supported.ToHashSet();
        // The result follows table order, not the camera's order. Distinct keeps one entry when
        // two reported codes share a text, so 68 and 69 both give a single 0,3 s. CodeFor maps
        // that text back to 69, the standard code, if the camera offers it.
        return Table(property).Where(v => codes.Contains(v.Code)).Select(v => v.Label).Distinct().ToList();
    }

    /// <summary>Das Wort, mit dem der Eintrag in Meldungen genannt wird.</summary>
    public static string Name(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => "ISO",
        ExposureProperty.Shutter => "Verschlusszeit",
        ExposureProperty.Compensation => "Belichtungskorrektur",
        _ => "Blende",
    };
}
