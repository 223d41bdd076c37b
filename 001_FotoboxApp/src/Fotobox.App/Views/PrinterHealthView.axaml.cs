using Avalonia.Controls;

namespace Fotobox.App.Views;

/// <summary>
/// Druckerzustand: die Statusanzeige des Druckers und die aufgelaufenen Aufträge, die sich einzeln oder mit
/// "Alle jetzt drucken" abarbeiten lassen.
/// </summary>
public partial class PrinterHealthView : UserControl
{
    public PrinterHealthView()
    {
        // Loads the AXAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}
