namespace Fotobox.Core;

/// <summary>Wo ein Fehler auftrat. Gespeichert wird der Name; unbekannte Namen lesen sich als <see cref="Sonstiges"/>.</summary>
public enum FehlerBereich
{
    Sonstiges,
    Drucker,
    Kamera,
    Speichern,
    Teilen,
    Absturz,
    Update,
    Lizenz,
}

/// <summary>Wie schwer ein Fehler wiegt. Gespeichert als Zahl 0 bis 2.</summary>
public enum FehlerSchwere
{
    Hinweis = 0,
    Warnung = 1,
    Fehler = 2,
}

/// <summary>Eine neue Meldung an den <see cref="Fehlerspeicher"/>.</summary>
public sealed record FehlerMeldung(FehlerBereich Bereich, FehlerSchwere Schwere, string Text)
{
    public string? Details { get; init; }

    /// <summary>Gleiche Schlüssel werden zusammengefasst und lassen sich gemeinsam abhaken.</summary>
    public string? Schluessel { get; init; }

    public int? Versuche { get; init; }

    public bool Behoben { get; init; }
}

/// <summary>Eine gespeicherte Meldung, wie der Fehlerspeicher sie liest.</summary>
public sealed record FehlerEintrag(
    long Id,
    DateTime Zeit,
    DateTime Zuletzt,
    FehlerBereich Bereich,
    FehlerSchwere Schwere,
    string Text,
    string? Details,
    string? Feier,
    string? Veranstaltung,
    int Versuche,
    int Anzahl,
    bool Behoben,
    DateTime? BehobenZeit,
    string? BehobenText,
    bool Gelesen,
    string? Schluessel);
