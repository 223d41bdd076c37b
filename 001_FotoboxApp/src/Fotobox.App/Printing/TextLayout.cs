using SkiaSharp;

namespace Fotobox.App.Printing;

/// <summary>One placed text line: where it sits, how big, and what it says.</summary>
public sealed record PlacedText(
    TextRole Role,
    string Text,
    float FontSize,
    float CapHeight,
    SKRect Bounds);

/// <summary>The measured text column of a layout.</summary>
public sealed record TextLayout(
    SKRect Area,
    IReadOnlyList<PlacedText> Texts,
    IReadOnlyList<SKRect> Ornaments);
