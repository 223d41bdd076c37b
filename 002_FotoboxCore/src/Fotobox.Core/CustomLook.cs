using System.Text.Json.Serialization;
using Fotobox.Core.Media;

namespace Fotobox.Core;

/// <summary>
/// Ein eigener Look des Gastgebers: eine eingelesene .cube-Datei („look-….cube“ im Ordner der Bilder)
/// oder ein gespeichertes Grading („grading-…“, die Werte stehen in <see cref="Grading"/>).
/// </summary>
public sealed class CustomLook
{
    /// <summary>Die Kennung, zugleich Wert von <see cref="AppSettings.PhotoFilter"/>.</summary>
    public string File { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Stärke in Prozent, 0 bis 100.</summary>
    public int Strength { get; set; } = 100;

    /// <summary>Die Werte eines Grading-Looks; null bei einer .cube-Datei.</summary>
    public Grading? Grading { get; set; }

    /// <summary>Der Name, wie er an Kachel und Liste steht.</summary>
    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(Name) ? "Eigener Look" : Name.Trim();

    [JsonIgnore]
    public bool IsGrading => Grading is not null;

    /// <summary>True für eine .cube-Datei.</summary>
    public static bool IsLookFile(string file) =>
        Path.GetExtension(file).Equals(CubeLut.FileExtension, StringComparison.OrdinalIgnoreCase);
}
