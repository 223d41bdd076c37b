namespace Fotobox.App.ViewModels;

/// <summary>Ein Eintrag einer Auswahlliste: der Wert und was davon angezeigt wird.</summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Selection lists that display items through ToString show the label, not the stored value.
    /// </summary>
    public override string ToString() => Label;
}
