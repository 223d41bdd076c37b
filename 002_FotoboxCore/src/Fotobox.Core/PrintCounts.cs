namespace Fotobox.Core;

/// Druckaufträge und Abzüge einer Feier, Nachdrucke eigens gezählt.
public sealed record PrintCounts(int Jobs, int Copies, int Reprints, int ReprintCopies)
{
    /// <summary>
    /// Shared all-zero start value; as a record, any new(0, 0, 0, 0) equals it.
    /// </summary>
    public static PrintCounts None { get; } = new(0, 0, 0, 0);
}
