namespace Fotobox.App.ViewModels;

/// <summary>Wo eine Runde auf der Benutzerseite gerade steht.</summary>
public enum SessionPhase
{
    /// <summary>
    /// Numeric values follow declaration order, so inserting a phase shifts every later value.
    /// </summary>
    Idle,
    ChoosingOption,
    ChoosingBackground,
    Preparing,
    Countdown,
    Capturing,
    Recording,
    Review,
    ChoosingFilter,
    Composing,
    Decorating,
    Result,
    Error,
    Gallery,
}

/// <summary>Was eine Runde aufnimmt: ein Foto (auch für Collagen), ein GIF oder einen Boomerang.</summary>
public enum CaptureMode
{
    Photo,
    Gif,
    Boomerang,
}
