using System.Text.RegularExpressions;

namespace Fotobox.Core;

/// <summary>
/// Ein Fotodrucker-Typ: wie er in der Druckerliste heißt, unter welchem Warteschlangennamen
/// Jobs an ihn gehen und welche Formate (und ggf. Einschränkungen) er unterstützt.
/// </summary>
public sealed record PrinterModel(
    string Name,
    string QueueName,
    Regex Pattern,
    IReadOnlyList<string> FormatIds,
    IReadOnlyDictionary<string, string> FormatNotes,
    bool CutsStrips,
    string StripNote,
    bool StripsViaPaper = false)
{
    /// <summary>
    /// Compares format IDs by exact, case-sensitive string equality.
    /// </summary>
    public bool Supports(PrintFormat format) => FormatIds.Contains(format.Id);

    /// <summary>Unterstützte Formate für die Oberfläche, mit Hinweisen in Klammern.</summary>
    public string FormatList => string.Join(", ", FormatIds.Select(id =>
        PrintFormats.ById(id).ShortLabel
        + (FormatNotes.TryGetValue(id, out var note) ? $" ({note})" : "")));

    /// <summary>
    /// IsMatch succeeds on a match anywhere in the name unless the pattern is anchored.
    /// </summary>
    public bool Matches(string name) => Pattern.IsMatch(name);
}
