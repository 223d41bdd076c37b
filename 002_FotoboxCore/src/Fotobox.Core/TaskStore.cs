namespace Fotobox.Core;

/// <summary>Eine Foto-Aufgabe.</summary>
public sealed record PhotoTask(
    long Id,
    string Text,
    string Category,
    string People,
    string Occasions,
    bool NeedsProp,
    bool Cheeky,
    bool KidFriendly,
    bool Active,
    bool Custom);

/// <summary>Welche Aufgaben vorgeschlagen werden.</summary>
public sealed record TaskFilter(string Occasion = "allgemein", bool HideCheeky = false, bool HideProps = false)
{
    /// <summary>Der Anlass für neutrale Aufgaben, die zu jeder Feier passen.</summary>
    public const string GeneralOccasion = "allgemein";
}
