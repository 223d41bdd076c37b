namespace Fotobox.Core.Layouts;

/// <summary>Welche Layouts eine neue Fotobox anbietet.</summary>
public static class LayoutCatalog
{
    public static List<string> DefaultEnabled() => [LayoutPresets.SingleBorderlessId];
}
