using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Fotobox.App.Views;

/// <summary>
///     Ordnet die sichtbaren Kinder gleichmäßig in möglichst wenige Zeilen — immer mit derselben Spaltenzahl — und hält
///     alle Zellen gleich groß. So füllen 10–12 Fotos drei saubere, mittig ausgerichtete Reihen statt fünf Spalten plus
///     Rest, der die Collage nach links zieht (z. B. 12 → 4/4/4, nicht 5/5/2).
///     FitWidth begrenzt die Spaltenzahl zusätzlich auf das, was in die verfügbare Breite passt.
/// </summary>
public sealed class BalancedRowsPanel : Panel
{
    public static readonly StyledProperty<int> MaxPerRowProperty =
        AvaloniaProperty.Register<BalancedRowsPanel, int>(nameof(MaxPerRow), 5);

    public static readonly StyledProperty<bool> FitWidthProperty =
        AvaloniaProperty.Register<BalancedRowsPanel, bool>(nameof(FitWidth));

    private int _fittedPerRow;

    static BalancedRowsPanel()
    {
        AffectsMeasure<BalancedRowsPanel>(MaxPerRowProperty, FitWidthProperty);
    }

    public int MaxPerRow
    {
        get => GetValue(MaxPerRowProperty);
        set => SetValue(MaxPerRowProperty, value);
    }

    public bool FitWidth
    {
        get => GetValue(FitWidthProperty);
        set => SetValue(FitWidthProperty, value);
    }

    private int PerRow(double available, double cellWidth)
    {
        // Falls back to MaxPerRow for unbounded width or a zero-width cell, which avoids dividing
        // by zero.
        if (!FitWidth || double.IsInfinity(available) || cellWidth <= 0) return MaxPerRow;
        // The outer Math.Max keeps min ≤ max, because Math.Clamp throws otherwise. Example: 700
        // available with 200-wide cells gives 3.
        return Math.Clamp((int)(available / cellWidth), 1, Math.Max(1, MaxPerRow));
    }

    public static int Columns(int count, int maxPerRow)
    {
        // An empty panel still reports one column, so callers never divide by zero.
        if (count <= 0) return 1;
        maxPerRow = Math.Max(1, maxPerRow);
        // Example: 12 items with a maximum of 5 give 3 rows and 4 columns (4/4/4). 11 items give
        // 4/4/3.
        var rows = (count + maxPerRow - 1) / maxPerRow;
        return (count + rows - 1) / rows;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var cell = new Size();
        var visible = 0;
        foreach (var child in Children)
        {
            child.Measure(Size.Infinity);
            if (!child.IsVisible) continue;
            visible++;
            cell = new Size(Math.Max(cell.Width, child.DesiredSize.Width),
                Math.Max(cell.Height, child.DesiredSize.Height));
        }

        if (visible == 0) return default;

        // Stored because Arrange gets no available width and must use the same column count.
        _fittedPerRow = PerRow(availableSize.Width, cell.Width);
        var columns = Columns(visible, _fittedPerRow);
        var rows = (visible + columns - 1) / columns;
        return new Size(columns * cell.Width, rows * cell.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(c => c.IsVisible).ToList();
        if (children.Count == 0) return finalSize;

        var cell = new Size(children.Max(c => c.DesiredSize.Width), children.Max(c => c.DesiredSize.Height));
        // Spalten wie in Measure — so zentriert die Zeilenbreite die tatsächlich gerenderte Anzahl.
        var columns = Columns(children.Count, FitWidth ? Math.Max(1, _fittedPerRow) : MaxPerRow);

        for (var i = 0; i < children.Count; i++)
        {
            var row = i / columns;
            // Only the last row can be shorter. It is centred by its own width.
            var inRow = Math.Min(columns, children.Count - row * columns);
            var xOffset = (finalSize.Width - inRow * cell.Width) / 2;
            children[i].Arrange(new Rect(xOffset + i % columns * cell.Width, row * cell.Height, cell.Width, cell.Height));
        }

        return finalSize;
    }
}
