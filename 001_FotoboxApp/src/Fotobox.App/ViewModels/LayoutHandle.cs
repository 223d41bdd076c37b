namespace Fotobox.App.ViewModels;

/// <summary>Wo ein Element in den Editoren gegriffen wird; die Ansichten lesen den Namen aus dem <c>Tag</c> der Griffe.</summary>
public enum LayoutHandle
{
    /// <summary>Das ganze Element verschieben.</summary>
    Move,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}
