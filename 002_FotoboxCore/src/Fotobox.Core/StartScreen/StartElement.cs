using System.Text.Json.Serialization;

namespace Fotobox.Core.StartScreen;

/// <summary>
/// Ein Baustein der gestalteten Startseite: Text, Bild, Fläche oder einer der Knöpfe.
/// Lage und Größe sind Anteile der Gestaltungsfläche.
/// </summary>
public sealed class StartElement
{
    public string Id { get; set; } = NewId();

    /// <summary>"text", "bild", "flaeche", "start", "karten", "auswahl", "galerie" oder "aufgabe".</summary>
    public string Kind { get; set; } = "text";

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 0.2;
    public double Height { get; set; } = 0.1;

    /// <summary>Eigener Text oder Beschriftung eines Knopfs.</summary>
    public string Text { get; set; } = "";

    /// <summary>Woher ein Text kommt: "namen", "anlass", "datum", "titel", "untertitel", "studio" oder "frei".</summary>
    public string Source { get; set; } = "frei";

    /// <summary>Woher ein Bild kommt: "feier", "firma" oder "datei".</summary>
    public string ImageSource { get; set; } = "datei";

    /// <summary>Eigenes Bild im Ordner der Veranstaltung.</summary>
    public string? File { get; set; }

    /// <summary>Die Vorlage, die ein Knopf der Art "auswahl" startet.</summary>
    public string? Option { get; set; }

    public string Font { get; set; } = "modern";
    public double FontSize { get; set; } = 32;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Uppercase { get; set; }

    /// <summary>"links", "mitte" oder "rechts".</summary>
    public string Align { get; set; } = "mitte";

    /// <summary>"rund", "pille", "abgerundet" oder "eckig".</summary>
    public string Shape { get; set; } = "abgerundet";

    /// <summary>Eigene Farben; null nimmt die Farben der Gestaltung.</summary>
    public string? Color { get; set; }
    public string? Fill { get; set; }
    public string? BorderColor { get; set; }

    public double BorderWidth { get; set; }

    /// <summary>Drehung in Grad.</summary>
    public double Rotation { get; set; }

    /// <summary>Deckkraft in Prozent; Startknöpfe bleiben bei mindestens 20.</summary>
    public int Opacity { get; set; } = 100;

    public bool Shadow { get; set; }
    public bool ShowIcon { get; set; } = true;

    /// <summary>Ob ein Druck darauf eine Aufnahme beginnt.</summary>
    [JsonIgnore]
    public bool Starts => StartElementKinds.Starts(Kind);

    /// <summary>Start-, Auswahl- und Galerieknopf folgen denselben Regeln.</summary>
    [JsonIgnore]
    public bool IsButton => Kind is "start" or "auswahl" or "galerie";

    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Eine gleiche Kopie, mit derselben Id.</summary>
    public StartElement Copy() => (StartElement)MemberwiseClone();
}

/// <summary>Was die Arten der Startseiten-Elemente können.</summary>
public static class StartElementKinds
{
    /// <summary>
    /// Start-Knopf, Auswahl-Knöpfe und die Auswahl-Karten beginnen eine Aufnahme; ist
    /// keiner davon zu sehen, kommt ein Start-Knopf von selbst dazu.
    /// </summary>
    public static bool Starts(string kind) => kind is "start" or "auswahl" or "karten";
}
