using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

/// <summary>
/// Die Gast-Galerie im Saal: alle Aufnahmen der laufenden Feier als
/// Kachel-Raster, jede mit ihrem Nachdruck-Abzeichen. Das Raster scrollt
/// innen; ein Tipp auf eine Kachel öffnet die Detailansicht. Die Kacheln
/// teilen sich die volle Breite — so viele Spalten, wie bei etwa
/// <see cref="TargetTileWidth"/> Pixeln pro Kachel passen (zwei bis acht).
/// </summary>
public partial class GalleryView : UserControl
{
    /// <summary>Angestrebte Kachelbreite, aus der sich die Spaltenzahl ergibt.</summary>
    private const double TargetTileWidth = 300;

    /// <summary>Seitliche Ränder der Kachel (Außenrand + Innenabstand), die vom Vorschaubild abgehen.</summary>
    private const double TileSides = 38;

    /// <summary>Zusätzliche Kachelhöhe unter dem Vorschaubild (Bildunterschrift, Ränder).</summary>
    private const double TileExtraHeight = 66;

    public GalleryView()
    {
        InitializeComponent();
        // Touch-Screen im Saal: jede Berührung (Drag/Wheel/Kachel-Klick)
        // setzt den Inaktivitäts-Timer zurück — auch wenn ein Kind-Element
        // das Ereignis schon behandelt hat.
        AddHandler(PointerPressedEvent, (_, _) => Touch(), RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerWheelChangedEvent, (_, _) => Touch(), RoutingStrategies.Tunnel, handledEventsToo: true);
        Scroller.ScrollChanged += (_, _) => Touch();
        Scroller.SizeChanged += (_, _) => LayoutTiles();
        Tiles.ContainerPrepared += (_, _) => LayoutTiles();
    }

    private void Touch() => (DataContext as GalleryViewModel)?.Touch();

    /// <summary>
    /// Kacheln teilen sich die volle Raster-Breite. Die Höhe folgt dem
    /// Vorschaubild im Format 3:2 plus dem Platz für die Bildunterschrift.
    /// </summary>
    private void LayoutTiles()
    {
        // The items panel exists only after the list is realized; until then there is nothing to
        // size.
        if (Tiles.ItemsPanelRoot is not WrapPanel wrap) return;
        double inner = Scroller.Bounds.Width - Tiles.Margin.Left - Tiles.Margin.Right;
        // Before the first layout the width is zero.
        if (inner <= 0) return;
        // Example: 1000 px inner width gives 3.33, rounded to 3 columns of 333 px each; height is
        // floor(295 × 2/3) + 66 = 262.
        int columns = Math.Clamp((int)Math.Round(inner / TargetTileWidth), 2, 8);
        double tile = Math.Floor(inner / columns);
        // Only write when the width changes by half a pixel or more, so repeated ContainerPrepared
        // and SizeChanged events don't reassign the panel and trigger fresh layout passes.
        if (Math.Abs(wrap.ItemWidth - tile) < 0.5) return;
        wrap.ItemWidth = tile;
        wrap.ItemHeight = Math.Floor((tile - TileSides) * 2 / 3) + TileExtraHeight;
    }
}
