/*
 * Holds one shared template whose factory returns a fresh Canvas on each call, so panels built
 * from it place children at absolute coordinates.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Fotobox.App.Views
{
    public partial class LayoutEditorView : UserControl
    {
        private static readonly FuncTemplate<Panel?> CanvasItemsPanel = new FuncTemplate<Panel?>(CreateCanvasPanel);

        private static Panel? CreateCanvasPanel()
        {
            var canvas = new Canvas();
            // The paired calls mark the new canvas as initialized before it is returned.
            canvas.BeginInit();
            canvas.EndInit();
            return canvas;
        }
    }
}
