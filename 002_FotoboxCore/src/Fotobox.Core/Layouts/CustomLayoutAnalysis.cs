namespace Fotobox.Core.Layouts;

/// <summary>Ein Rechteck in Pixeln des Blattes.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public double CenterX => X + Width / 2d;
    public double CenterY => Y + Height / 2d;
    /// <summary>
    /// The cast to long comes before the multiplication, so large pixel sizes do not overflow int.
    /// </summary>
    public long Area => (long)Width * Height;

    /// <summary>Kleinstes Rechteck um beide.</summary>
    public static PixelRect Union(PixelRect a, PixelRect b)
    {
        int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new PixelRect(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }

    /// <summary>Gemeinsame Fläche, <c>0</c> wenn sie sich nicht berühren.</summary>
    public long Overlap(PixelRect other)
    {
        // The differences are taken in long. A zero or negative extent means the rectangles are
        // apart or touch only at an edge, and both cases give 0.
        long w = Math.Min(Right, other.Right) - (long)Math.Max(X, other.X);
        long h = Math.Min(Bottom, other.Bottom) - (long)Math.Max(Y, other.Y);
        return w <= 0 || h <= 0 ? 0 : w * h;
    }
}

/// <summary>Ergebnis der Felderkennung auf einem Blatt.</summary>
public sealed class CustomLayoutAnalysis
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required IReadOnlyList<PixelRect> Fields { get; init; }

    /// <summary>Nur bei Fotostreifen je Feld die Reihe, <c>null</c> sonst.</summary>
    public required IReadOnlyList<int>? StripRows { get; init; }

    /// <summary>Vorschlag, das Blatt als Fotostreifen aufzuteilen.</summary>
    public required bool StripSuggested { get; init; }

    /// <summary>Passende Blattformate, das passendste zuerst.</summary>
    public required IReadOnlyList<PrintFormat> Formats { get; init; }

    /// <summary>Bestes passendes Blattformat.</summary>
    public PrintFormat Format => Formats[0];
    /// <summary>
    /// A square sheet counts as landscape here.
    /// </summary>
    public bool Portrait => Height > Width;

    /// <summary>Hinweise zum erkannten Blatt.</summary>
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// Pixel values divided by the sheet size give shares from 0 to 1. X = 300 on a 1200-wide sheet
    /// becomes 0.25. Width and Height must be positive. StripRows is indexed by field position, so
    /// when present it needs at least one entry per field.
    /// </summary>
    public CustomLayout ToLayout() => new()
    {
        Format = Format.Id,
        Width = Width,
        Height = Height,
        Strip = StripSuggested,
        Fields = Fields.Select((f, i) => new CustomLayoutField
        {
            X = (double)f.X / Width,
            Y = (double)f.Y / Height,
            Width = (double)f.Width / Width,
            Height = (double)f.Height / Height,
            StripRow = StripRows?[i] ?? -1,
        }).ToList(),
    };
}
