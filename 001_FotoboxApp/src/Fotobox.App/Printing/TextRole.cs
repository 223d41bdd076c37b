namespace Fotobox.App.Printing;

/// <summary>Welche Zeile des Veranstaltungstextes ein Textstück ist.</summary>
public enum TextRole
{
    Names,
    Subtitle,
    Date,
}
