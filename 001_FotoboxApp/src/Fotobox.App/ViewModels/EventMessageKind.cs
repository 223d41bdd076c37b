namespace Fotobox.App.ViewModels;

/// <summary>Wie eine Mitteilung der Veranstaltungsseite aussieht: geklappt, Hinweis oder Problem.</summary>
public enum EventMessageKind
{
    Success,
    Hint,
    Problem,
}
