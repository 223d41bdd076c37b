/*
 * Describes photo print formats and a fixed table of known photo printer models, and builds German
 * user messages when a chosen format and a printer do not fit. A name reported by the system is
 * resolved with Find, which tests each model's case-insensitive pattern in the order of All, so
 * the first hit wins. MissingPaper and FormatWarning then compare the format's Id with the model's
 * supported format ids and its per-format notes. With no known model, MissingPaper gives generic
 * advice plus the paper names the driver reported. The strip fields of each model record whether
 * and how it cuts 2 × 6 strips.
 */
using System.Text.RegularExpressions;

namespace Fotobox.Core;

/// <summary>
/// Ein Fotoformat des Drucks. Die Pixel gelten für 300 dpi; die Anschnitte ergeben sich aus dem
/// Überstand der Pixel über das Seitenmaß in 1/100 Inch, je Seite die Hälfte.
/// </summary>
public sealed record PrintFormat(
    string Id, string Label, int LongPixels, int ShortPixels, int LongInch100, int ShortInch100,
    IReadOnlyList<string> PreferredPaperNames)
{
    /// <summary>
    /// Pixel sizes are meant at this resolution, so an edge of n hundredths of an inch covers n *
    /// Dpi / 100 pixels.
    /// </summary>
    public const int Dpi = 300;
    /// <summary>
    /// The bleed on each side is half the overhang of the pixels over the page edge. For example,
    /// 1844 pixels on 600 hundredths gives 600 * 300 / 100 = 1800, an overhang of 44 and 22 pixels
    /// per side. Multiplying before dividing keeps the whole-inch case exact. Integer division
    /// drops an odd leftover pixel, and a negative overhang is clamped to 0.
    /// </summary>
    public int LongBleed => Math.Max(0, (LongPixels - LongInch100 * Dpi / 100) / 2);
    /// <summary>
    /// Same computation for the short edge, so both bleeds share the 300 dpi assumption and its
    /// truncation.
    /// </summary>
    public int ShortBleed => Math.Max(0, (ShortPixels - ShortInch100 * Dpi / 100) / 2);
    /// <summary>
    /// "10x15" becomes "10 × 15". Every lowercase x in the Id is replaced, not only the first.
    /// </summary>
    public string ShortLabel => Id.Replace("x", " × ");
}

/// <summary>Ein vom Druckertreiber gemeldetes Papier, in 1/100 Inch (Windows-Einheit).</summary>
public sealed record DriverPaper(string Name, int Width, int Height);

/// <summary>
/// Die unter Windows angebundenen Fotodrucker. Grundlage sind die Datenblätter und Handbücher
/// der Hersteller.
/// </summary>
public static class PrinterModels
{
    // Der Schalter, den der Drucker für den Streifen umgelegt bekommen muss.
    public const string StripSetting = "Druckeinstellungen › Layout › Erweitert › „2inch cut“ = Enable";
    /// <summary>
    /// Shared strip note for models that cut strips through a second print queue. Some entries
    /// append a model-specific clause to it. All parts are constants, so the interpolated string
    /// can itself be const.
    /// </summary>
    const string ViaQueue = $"Fotostreifen 2 × 6 schneidet er über eine zweite Warteschlange "
        + $"(dort {StripSetting})";
    /// <summary>
    /// Shared by two entries below that cut strips through a named driver paper, so both set
    /// StripsViaPaper to true.
    /// </summary>
    const string MitsubishiStrip = "Fotostreifen 2 × 6 schneidet er über das Papier „5x15x2 Type 1 (2x6”x2)“ "
        + "seines Treibers, das die Fotobox selbst wählt";
    /// <summary>
    /// Shared by two entries below whose CutsStrips is false, telling the user to cut the sheet by
    /// hand.
    /// </summary>
    const string SelphyStrip = "Fotostreifen 2 × 6 schneidet der SELPHY nicht, er hat kein Schneidwerk. "
        + "Den Bogen von Hand in der Mitte schneiden";

    // Längste Papierliste, die ausgeschrieben wird; darüber folgt „…“.
    const int MaxListedPapers = 12;
    /// <summary>
    /// Each model's pattern is built once, during static initialisation of its field, and always
    /// ignores case.
    /// </summary>
    static Regex Words(string pattern) => new(pattern, RegexOptions.IgnoreCase);

    /// <summary>
    /// Blank names are skipped. The result is the first model in All whose Matches accepts any of
    /// the given names, so where patterns overlap, the order of All decides. It returns null when
    /// no names are passed or none match.
    /// </summary>
    public static PrinterModel? Find(params string[] names) =>
        All.FirstOrDefault(m => names.Any(n => !string.IsNullOrWhiteSpace(n) && m.Matches(n)));

    /// <summary>
    /// Begründung, wenn der Drucker das gewählte Papier nicht hat. Ist das Modell bekannt und
    /// druckt das Format nicht, im Klartext mit der Liste der Formate des Herstellers. Sonst mit
    /// den vom Treiber gemeldeten Papieren.
    /// </summary>
    public static string? MissingPaper(string printer, PrinterModel? model, PrintFormat format,
        IEnumerable<DriverPaper> papers)
    {
        // A known model that lacks the format returns at once, and the driver's papers are not
        // looked at. Only the manufacturer's format list is offered.
        if (model is not null && !model.Supports(format))
            return $"Der {model.Name} druckt kein {format.ShortLabel}, nur {model.FormatList}. "
                 + "Bitte unter Admin › Drucker ein passendes Format wählen.";
        // The note is filled only for a known model with an entry for this format id. For example,
        // a 13x18 entry becomes " (…)" inside the roll question. Comparing with true turns the
        // null from a missing model into false.
        string? note = model?.FormatNotes.TryGetValue(format.Id, out string? n) == true ? " (" + n + ")" : null;
        // Blank and duplicate paper names are removed before counting, so a driver that repeats a
        // name does not push others past the limit.
        var names = papers.Select(p => p.Name).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
        // With 15 names only the first 12 are written, followed by " …". Exactly 12 names are all
        // written without the mark.
        string list = names.Count > MaxListedPapers
            ? string.Join(", ", names.Take(MaxListedPapers)) + " …"
            : string.Join(", ", names);
        // Reaching this point with a known model means the format is supported, so only the loaded
        // roll is questioned. Without a model, the user is asked to check both the printer's
        // ability and the paper.
        string second = model is not null
            ? $"Ist die passende Rolle eingelegt{note}?"
            : "Die Fotobox wählt das Papier nach der Größe. Kann der Drucker dieses Format und ist das passende "
              + "Papier oder die Rolle eingelegt? Sonst unter Admin › Drucker ein anderes Format oder einen "
              + "anderen Drucker wählen.";
        // The list of available papers is appended only when at least one name remains. An empty
        // driver report therefore ends the message after the question.
        return $"Der Treiber von „{printer}“ meldet kein Papier für {format.Label}. {second}"
            + (names.Count > 0 ? " Vorhanden: " + list + "." : "");
    }

    /// <summary>
    /// Hinweis für ein gewähltes Format, das der Hersteller ausdrücklich nicht druckt
    /// (6×9 auf dem CY-02, 5×7 auf dem QW410).
    /// </summary>
    public static string? FormatWarning(PrinterModel? model, PrintFormat format) =>
        model is null || model.Supports(format)
            ? null
            : $"Achtung: Laut Hersteller druckt der {model.Name} kein {format.ShortLabel}, nur {model.FormatList}.";

    /// <summary>
    /// FormatIds hold PrintFormat.Id values, and FormatNotes keys must use the same ids, or
    /// MissingPaper finds no note. A StripsViaPaper of false here goes with the second-queue note.
    /// </summary>
    public static readonly PrinterModel Ds620 = new(
        Name: "DNP DS620", QueueName: "DP-DS620",
        Pattern: Words(@"\bDS-?620A?\b"),
        FormatIds: ["10x15", "13x18", "15x20", "15x23"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "eigene 5-Zoll-Rolle",
            ["15x23"] = "6×9-Rolle, ältere Geräte brauchen ein Firmware-Update",
        },
        CutsStrips: true, StripNote: ViaQueue, StripsViaPaper: false);

    /// <summary>
    /// The first alternative accepts any word characters after RX1, so suffixed names also match.
    /// The second catches names that give only the RX1 HS part.
    /// </summary>
    public static readonly PrinterModel DsRx1 = new(
        Name: "DNP DS-RX1 HS", QueueName: "DS-RX1",
        Pattern: Words(@"\bDS-?RX1\w*|\bRX1\s?HS\b"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> { ["13x18"] = "eigene 5-Zoll-Rolle" },
        CutsStrips: true,
        StripNote: ViaQueue + ", ab Drucker-Firmware 1.10 und Treiber 1.1.0.0",
        StripsViaPaper: false);

    public static readonly PrinterModel CitizenCx02 = new(
        Name: "Citizen CX-02", QueueName: "CITIZEN CX-02",
        Pattern: Words(@"\bCX-?02\b(?!W)"),
        FormatIds: ["10x15", "13x18", "15x20", "15x23"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "5-Zoll-Rolle mit Distanzstück, nicht beim CX-02 (S)",
            ["15x23"] = "6×9-Rolle, nicht beim CX-02 (S)",
        },
        CutsStrips: true, StripNote: ViaQueue, StripsViaPaper: false);

    /// <summary>
    /// Three alternatives: the full model number anywhere, a name starting with the bare word CY
    /// unless a hyphen follows, or a brand word optionally followed by SYSTEMS and then CY.
    /// </summary>
    public static readonly PrinterModel CitizenCy02 = new(
        Name: "Citizen CY-02", QueueName: "CY",
        Pattern: Words(@"\bCY-?02\b|^CY\b(?!-)|\bCITIZEN\s+(SYSTEMS\s+)?CY\b"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "5-Zoll-Rolle mit Distanzstück, das laut Händler bei EU-Geräten fehlen kann",
        },
        CutsStrips: true,
        StripNote: ViaQueue + "; bietet der Treiber nur „Disable“, braucht der Drucker neuere Firmware",
        StripsViaPaper: false);

    // CZ-01: ein 4-Zoll-Drucker; sein 2-Zoll-Schnitt teilt die Seite quer in drei Stücke 4 × 2 Zoll.
    public static readonly PrinterModel CitizenCz01 = new(
        Name: "Citizen CZ-01", QueueName: "CITIZEN CZ-01",
        Pattern: Words(@"\bCZ-?01\b"),
        FormatIds: ["10x15"],
        FormatNotes: new Dictionary<string, string>(),
        CutsStrips: false,
        StripNote: "Fotostreifen 2 × 6 schneidet der CZ-01 nicht: Er ist ein 4-Zoll-Drucker, sein 2-Zoll-Schnitt "
            + "teilt das Blatt quer in drei Stücke 4 × 2 Zoll. Den Bogen von Hand in der Mitte schneiden",
        StripsViaPaper: false);

    // DS40: bietet der Treiber für den 2-Zoll-Schnitt nur „Disable“, fehlen neuere Firmware oder die Schneidführung.
    public static readonly PrinterModel Ds40 = new(
        Name: "DNP DS40", QueueName: "DS40",
        Pattern: Words(@"\bDS-?40\b"),
        FormatIds: ["10x15", "13x18", "15x20", "15x23"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "eigene 5×7-Rolle",
            ["15x23"] = "6×9-Rolle",
        },
        CutsStrips: true,
        StripNote: ViaQueue + "; bietet der Treiber nur „Disable“, braucht der Drucker neuere Firmware und die "
            + "Schneidführung (Cutter Guide)",
        StripsViaPaper: false);

    /// <summary>
    /// Only 10x15 is listed, so every other format is refused with the manufacturer's list in
    /// MissingPaper and FormatWarning.
    /// </summary>
    public static readonly PrinterModel DnpQw410 = new(
        Name: "DNP QW410", QueueName: "DP-QW410",
        Pattern: Words(@"\bQW-?410\b"),
        FormatIds: ["10x15"],
        FormatNotes: new Dictionary<string, string>(),
        CutsStrips: false,
        StripNote: "Fotostreifen 2 × 6 schneidet der QW410 nicht: Er ist ein 4-Zoll-Drucker, sein 2-Zoll-Schnitt "
            + "teilt das Blatt quer in drei Stücke 4 × 2 Zoll. Den Bogen von Hand in der Mitte schneiden",
        StripsViaPaper: false);

    /// <summary>
    /// The lookaheads reject names where "-5" follows the first number or "-c" follows CS2, in any
    /// case. The brand alternative allows any text between the brand and the model word.
    /// </summary>
    public static readonly PrinterModel SinfoniaCs2 = new(
        Name: "Sinfonia CS2", QueueName: "Sinfonia CHC-S6145",
        Pattern: Words(@"\bS6145\b(?!-?5)|\bSinfonia\b.*\bCS-?2\b(?!-?c)|\bColou?r\s?Stream\s?CS-?2\b(?!-?c)"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> { ["13x18"] = "5-Zoll-Rolle mit Distanzstücken" },
        CutsStrips: true,
        StripNote: "Fotostreifen 2 × 6 schneidet er über das Papier „4x6 in (split)“ seines Treibers, das die "
            + "Fotobox selbst wählt. Laut Sinfonia braucht der Treiber ab 3.1 Build 360 die Drucker-Firmware 7.37",
        StripsViaPaper: true);

    // Mitsubishi: der 2-Zoll-Schnitt braucht das Medium „Type 1“.
    public static readonly PrinterModel MitsubishiD90 = new(
        Name: "Mitsubishi CP-D90DW", QueueName: "MITSUBISHI CPD90D",
        Pattern: Words(@"\bCP-?D90\w*"),
        FormatIds: ["10x15", "13x18", "15x20", "15x23"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "eigenes 5-Zoll-Medium",
            ["15x23"] = "6×9-Medium"
        },
        CutsStrips: true,
        StripNote: MitsubishiStrip,
        StripsViaPaper: true);

    /// <summary>
    /// Unlike the neighbouring entries it lacks 15x23, so that format is refused for this model.
    /// </summary>
    public static readonly PrinterModel MitsubishiD80 = new(
        Name: "Mitsubishi CP-D80DW", QueueName: "CPD80D",
        Pattern: Words(@"\bCP-?D80\w*"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> { ["13x18"] = $"5-Zoll-Medium CK-D757, Papierführung umstellen" },
        CutsStrips: true,
        StripNote: MitsubishiStrip,
        StripsViaPaper: true);

    /// <summary>
    /// The second alternative matches the queue-style spelling without a hyphen, as in this entry's
    /// QueueName.
    /// </summary>
    public static readonly PrinterModel MitsubishiD70 = new(
        Name: "Mitsubishi CP-D70DW/CP-D707DW", QueueName: "CP70D Series(USB)",
        Pattern: Words(@"\bCP-?D70\w*|\bCP70D\b"),
        FormatIds: ["10x15", "13x18", "15x20", "15x23"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "5-Zoll-Medium, Papierführung umstellen",
            ["15x23"] = "6×9-Medium CK-D769"
        },
        CutsStrips: true,
        StripNote: "Fotostreifen 2 × 6 schneidet er nur mit dem Firmware- und Treiber-Update für 2×6, dann über "
            + "eine 2×6-Papiergröße des Treibers in 10 × 15 („Type 1“), die die Fotobox selbst wählt",
        StripsViaPaper: true);

    // Kodak 305: Treiber 7.0 braucht Drucker-Firmware 3.02 oder neuer.
    public static readonly PrinterModel Kodak305 = new(
        Name: "Kodak 305", QueueName: "KODAK 305 Photo Printer",
        Pattern: Words(@"\bKODAK\s+305\b|\b305\s+Photo\s+Printer\b"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> { ["13x18"] = "5R-Umrüstsatz mit 5×7-Medium" },
        CutsStrips: true,
        StripNote: "Fotostreifen 2 × 6 schneidet er über das Papier „2 x 6 in. x 2 Type 1“ seines Treibers, "
            + "das die Fotobox selbst wählt; Treiber 7.0 braucht Drucker-Firmware 3.02 oder neuer",
        StripsViaPaper: true);

    // 6800/6850: den 2×6-Schnitt gibt es erst mit neuerer Firmware und Treiber 3.4.0.2.
    public static readonly PrinterModel Kodak6800 = new(
        Name: "Kodak 6800/6850", QueueName: "KODAK Photo Printer 6800",
        Pattern: Words(@"\bKODAK\s+(Photo\s+Printer\s+)?68[05]0\b|\b68[05]0\s+Photo\s+Printer\b"),
        FormatIds: ["10x15", "15x20"],
        FormatNotes: new Dictionary<string, string>(),
        CutsStrips: true,
        StripNote: "Fotostreifen 2 × 6 gibt es laut Kodak erst mit neuerer Firmware und Treiber 3.4.0.2 "
            + "oder neuer. Die Fotobox nimmt dann die 2×6-Papiergröße des Treibers in 10 × 15 (Name im "
            + "Handbuch nicht genannt), sonst kommt der Bogen ungeschnitten",
        StripsViaPaper: true);

    // 6900/6950: Treiber 1.6 braucht beim 6900 Firmware 3.14 oder neuer.
    public static readonly PrinterModel Kodak6900 = new(
        Name: "Kodak 6900/6950", QueueName: "KODAK 6900 Photo Printer",
        Pattern: Words(@"\bKODAK\s+(Moments\s+)?69[05]0\b|\b69[05]0\s+Photo\s+Printer\b"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> { ["13x18"] = "beim 6900 mit 5R-Umrüstsatz" },
        CutsStrips: true,
        StripNote: "Fotostreifen 2 × 6 druckt er laut Kodak randlos; die Fotobox nimmt die 2×6-Papiergröße des "
            + "Treibers in 10 × 15, falls er eine hat (im Handbuch nicht genannt), sonst kommt der Bogen "
            + "ungeschnitten. Treiber 1.6 braucht beim 6900 Firmware 3.14 oder neuer",
        StripsViaPaper: true);

    /// <summary>
    /// The only listed format carries a note, so even a supported 10x15 adds it to the roll
    /// question in MissingPaper.
    /// </summary>
    public static readonly PrinterModel SelphyCp1300 = new(
        Name: "Canon SELPHY CP1300", QueueName: "Canon SELPHY CP1300",
        Pattern: Words(@"\bSELPHY\s*CP-?1300\b"),
        FormatIds: ["10x15"],
        FormatNotes: new Dictionary<string, string> { ["10x15"] = "Postkarte 100 × 148 mm, das Bild wird minimal beschnitten" },
        CutsStrips: false, StripNote: SelphyStrip, StripsViaPaper: false);

    /// <summary>
    /// The space and hyphen inside the model word are optional in the pattern, as in the previous
    /// entry.
    /// </summary>
    public static readonly PrinterModel SelphyCp1500 = new(
        Name: "Canon SELPHY CP1500", QueueName: "Canon SELPHY CP1500",
        Pattern: Words(@"\bSELPHY\s*CP-?1500\b"),
        FormatIds: ["10x15"],
        FormatNotes: new Dictionary<string, string> { ["10x15"] = "Postkarte 100 × 148 mm über den Windows-Mopria-Treiber, das Bild wird minimal beschnitten" },
        CutsStrips: false, StripNote: SelphyStrip, StripsViaPaper: false);

    // HiTi P525L: den Streifen schneidet er von der 4×6-Rolle.
    public static readonly PrinterModel HitiP525 = new(
        Name: "HiTi P525L", QueueName: "HiTi P525L",
        Pattern: Words(@"\bP525L?\b"),
        FormatIds: ["10x15", "13x18", "15x20"],
        FormatNotes: new Dictionary<string, string> {
            ["13x18"] = "eigene 5×7-Rolle, laut HiTi nicht im selben Drucker wie 4×6 und 6×8",
            ["15x20"] = "6×8-Rolle" },
        CutsStrips: true,
        StripNote: "Fotostreifen 2 × 6 schneidet er laut HiTi von der 4×6-Rolle. Die Fotobox nimmt die "
            + "2×6-Papiergröße des Treibers in 10 × 15 (Name im Handbuch nicht genannt), sonst kommt "
            + "der Bogen ungeschnitten",
        StripsViaPaper: true);

    /// <summary>
    /// Static initialisers run in textual order, so this list must stay below all model fields, or
    /// it would capture nulls. Its order is Find's matching priority, and it holds all 17 models
    /// declared above.
    /// </summary>
    public static IReadOnlyList<PrinterModel> All { get; } =
    [
        Ds620, DsRx1, Ds40, DnpQw410, CitizenCx02, CitizenCy02, CitizenCz01, SinfoniaCs2,
        MitsubishiD90, MitsubishiD80, MitsubishiD70, Kodak305, Kodak6800, Kodak6900,
        SelphyCp1300, SelphyCp1500, HitiP525
    ];
}
