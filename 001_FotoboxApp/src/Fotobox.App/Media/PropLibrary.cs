namespace Fotobox.App.Media;

/// <summary>Ein Requisit mit seinem Seitenverhältnis Breite/Höhe.</summary>
public sealed record PropDefinition(string Id, string Name, float Aspect);

/// <summary>Eine platzierte Requisite: Mitte und Breite als Bruchteil der Bildmaße, Drehung in Grad.</summary>
public sealed record PlacedProp(string Id, double CenterX, double CenterY, double Width, double Rotation = 0);
