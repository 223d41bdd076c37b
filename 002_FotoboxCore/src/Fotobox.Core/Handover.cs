namespace Fotobox.Core;

/// <summary>
/// Eine Einzeldatei, die der Übergabe-Sicherung mitgegeben wird.
/// </summary>
/// <param name="Source">Pfad der Datei an ihrem Standort</param>
/// <param name="RelativeTarget">Unterordner und Name innerhalb der Sicherung, mit <c>/</c> getrennt</param>
/// <param name="Size">Größe in Byte, für die Gesamtgröße und den Fortschritt</param>
public sealed record HandoverItem(string Source, string RelativeTarget, long Size);

/// <summary>
/// Plan der Übergabe-Sicherung: alle Dateien, die gesichert werden.
/// </summary>
/// <param name="TargetFolder">Ordner, in den gesichert wird</param>
/// <param name="Items">alle Dateien in der Reihenfolge, in der sie geschrieben werden</param>
public sealed record HandoverPlan(string TargetFolder, IReadOnlyList<HandoverItem> Items)
{
    /// <summary>Gesamtgröße aller Dateien in Byte.</summary>
    public long TotalBytes => Items.Sum(i => i.Size);

    /// <summary>Wie viele Ergebnisse mitgesichert werden.</summary>
    public int ResultCount => Items.Count(i => i.RelativeTarget.StartsWith("Ergebnisse/", StringComparison.Ordinal));

    /// <summary>Wie viele Einzelfotos mitgesichert werden.</summary>
    public int SingleCount => Items.Count(i => i.RelativeTarget.StartsWith("Einzelfotos/", StringComparison.Ordinal));

    /// <summary>Wie viele verworfene Dateien mitgesichert werden.</summary>
    public int DiscardedCount => Items.Count(i => i.RelativeTarget.StartsWith("Verworfen/", StringComparison.Ordinal));
}

/// <summary>
/// Stand der laufenden Übergabe, für die Anzeige während des Kopierens.
/// </summary>
/// <param name="DoneFiles">bereits kopierte Dateien</param>
/// <param name="TotalFiles">Dateien insgesamt</param>
/// <param name="DoneBytes">bereits geschriebene Byte</param>
/// <param name="TotalBytes">Byte insgesamt</param>
/// <param name="Current">Name der gerade kopierten Datei</param>
public sealed record HandoverProgress(int DoneFiles, int TotalFiles, long DoneBytes, long TotalBytes, string? Current = null)
{
    /// <summary>Fortschritt als Bruchteil zwischen 0 und 1, nach Byte gerechnet, ohne Byte nach Dateien.</summary>
    public double Fraction => TotalBytes <= 0 ? TotalFiles <= 0 ? 1 : (double)DoneFiles / TotalFiles : (double)DoneBytes / TotalBytes;
}
