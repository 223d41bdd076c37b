namespace Fotobox.App.ViewModels;

/// <summary>Ob die Fotobox von selbst druckt, der Gast wählt oder gar nicht gedruckt wird.</summary>
public enum PrintMode
{
    Automatic,
    GuestChoice,
    Off,
}
