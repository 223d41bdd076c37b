namespace Fotobox.Core;

/// <summary>Grenzen eines Druckauftrags.</summary>
public static class PrintRun
{
    /// <summary>Mehr Abzüge eines Bildes auf einmal gibt es nicht.</summary>
    public const int MaxCopies = 10;
}
