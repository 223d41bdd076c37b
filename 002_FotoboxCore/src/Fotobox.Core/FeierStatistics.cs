using System.Text;

namespace Fotobox.Core;

/// <summary>
/// Zahlen zu einem Feier-Ordner: wieviel gemacht, wieviel gedruckt wurde, wie die Gäste mitmachten.
/// Das sind die "Statistiken", die am Ende einer Feier angeschaut werden.
/// </summary>
public sealed record FeierStatistics(
    string Folder,
    DateOnly? Date,
    int Rounds,
    int Photos,          // Aufnahmen der Kamera
    int SinglePhotos,    // Einzelfotos ohne Rahmen
    int FramedPhotos,    // Einzelfotos mit einem Rahmen
    int Collages,
    int Strips,
    int Gifs,
    int Boomerangs,
    PrintCounts Prints,  // Aufträge, Abzüge und Nachdrucke
    int ShareViews,      // wie oft die Webseite mit dem QR-Code auf dem Druck aufgerufen wurde
    DateTime? FirstShot,
    DateTime? LastShot,
    bool FromFileNames,  // kein Datenbank-Eintrag: die Werte stehen nur in den Dateinamen
    int Retakes = 0)     // wie oft „Nochmal“ genutzt wurde
{
    private static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Ist überhaupt nichts geknipst und nichts geklickt worden? Dann ist der Ordner leer.</summary>
    public bool IsEmpty =>
        Rounds == 0 && Photos == 0
        && Collages + Strips + Gifs + Boomerangs + SinglePhotos + FramedPhotos == 0;

    /// <summary>Die Zahlen als Zeilen (Name, Wert) — für Anzeige und Ausdruck.</summary>
    public IReadOnlyList<(string Name, string Value)> Lines()
    {
        // German grouping: 1234 prints as "1.234".
        string N(int n) => n.ToString("N0", German);
        return
        [
            ("Runden", FromFileNames ? "unbekannt (Ordner von vor Version 0.9.8)" : N(Rounds)),
            ("Fotos (Aufnahmen der Kamera)", N(Photos)),
            ("Wiederholungen („Nochmal“)", N(Retakes)),
            ("Einzelfotos", N(SinglePhotos + FramedPhotos)),
            ("Collagen", N(Collages)),
            ("Fotostreifen", N(Strips)),
            ("GIFs", N(Gifs)),
            ("Boomerangs", N(Boomerangs)),
            ("Drucke (Abzüge)", Prints.Reprints > 0
                ? $"{N(Prints.Copies)}, davon {N(Prints.ReprintCopies)} als Nachdruck"
                : N(Prints.Copies)),
            ("QR-Abrufe", N(ShareViews)),
            ("Erste Aufnahme", FirstShot?.ToString("dd.MM.yyyy, HH:mm 'Uhr'", German) ?? "–"),
            ("Letzte Aufnahme", LastShot?.ToString("dd.MM.yyyy, HH:mm 'Uhr'", German) ?? "–"),
        ];
    }

    /// <summary>Die Zahlen als lesbare Zeilen ("Name: Wert") — für ein Textfenster.</summary>
    public string Summary(string title)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title);
        // The rule is at least 8 characters long, so a short or empty title still gets a visible
        // underline.
        sb.AppendLine(new string('=', Math.Max(8, title.Length)));
        sb.AppendLine();

        // Longest name plus colon and one space. "Fotos (Aufnahmen der Kamera)" has 28 characters,
        // so the values start at column 30.
        int width = Lines().Max(l => l.Name.Length) + 2;
        foreach (var (name, value) in Lines())
            sb.AppendLine((name + ":").PadRight(width) + value);

        sb.AppendLine();
        sb.AppendLine("Ein Fotostreifen-Bogen zählt als ein Abzug. QR-Abrufe: so oft wurde die Handy-Seite eines Fotos geöffnet.");
        return sb.ToString();
    }

    /// <summary>Kopfzeile der CSV-Datei.</summary>
    public const string CsvHeader =
        "Ordner;Datum;Runden;Fotos;Einzelfotos;Einzelfotos mit Rahmen;Collagen;Fotostreifen;GIFs;Boomerangs;" +
        "Druckaufträge;Abzüge;Nachdrucke;Abzüge Nachdrucke;QR-Abrufe;Erste Aufnahme;Letzte Aufnahme;Wiederholungen";

    /// <summary>Eine CSV-Zeile.</summary>
    public string CsvRow()
    {
        // Only values containing a separator, quote or line break get quoted, with inner quotes
        // doubled: a;b becomes "a;b" and x"y becomes "x""y".
        string Cell(string value) => value.IndexOfAny([';', '"', '\n', '\r']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
        // Invariant ISO-style times keep the CSV independent of the machine's culture and make it
        // sort correctly as text.
        string Time(DateTime? t) => t?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return string.Join(';',
            Cell(Path.GetFileName(Folder)),
            Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            FromFileNames ? "" : Rounds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Photos,
            SinglePhotos,
            FramedPhotos,
            Collages,
            Strips,
            Gifs,
            Boomerangs,
            Prints.Jobs,
            Prints.Copies,
            Prints.Reprints,
            Prints.ReprintCopies,
            ShareViews,
            Time(FirstShot),
            Time(LastShot),
            Retakes);
    }

    /// <summary>Mehrere Feiern als CSV-Datei (mit BOM).</summary>
    public static string Csv(IEnumerable<FeierStatistics> feiern)
    {
        var sb = new StringBuilder();
        // The byte order mark lets spreadsheet programs read the file as UTF-8, so umlauts in the
        // header and folder names survive.
        sb.Append('\uFEFF').AppendLine(CsvHeader);
        foreach (var feier in feiern)
            sb.AppendLine(feier.CsvRow());
        return sb.ToString();
    }
}
