using Fotobox.Core;
using Fotobox.Core.Layouts;

namespace Fotobox.App.Printing;

/// <summary>Data needed to lay out and render one print.</summary>
public sealed record LayoutInput(
    LayoutTemplate Layout,
    IReadOnlyList<string> Photos,
    EventDesign Design,
    string? OverlayFile,
    string? AssetsFolder,
    PrintFormat Format,
    DateTime Date,
    int Sharpening = 0);
