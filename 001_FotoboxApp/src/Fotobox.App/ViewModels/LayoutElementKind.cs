namespace Fotobox.App.ViewModels;

/// <summary>Was ein Element im Layout-Editor ist: ein Fotofeld, das Design oder eine Grafik.</summary>
public enum LayoutElementKind
{
    Field,
    Design,
    Graphic,
}
