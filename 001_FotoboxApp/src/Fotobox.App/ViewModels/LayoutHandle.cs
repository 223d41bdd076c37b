namespace Fotobox.App.ViewModels;

/// <summary>Wo ein Element in den Editoren gegriffen wird; die Ansichten lesen den Namen aus dem <c>Tag</c> der Griffe.</summary>
public enum LayoutHandle
{
    /// <summary>Das ganze Element verschieben (Layout-Editor).</summary>
    Move,
    /// <summary>Das ganze Element verschieben (Startbildschirm-Editor).</summary>
    Inside,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}
