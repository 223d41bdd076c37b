/*
 * Declares an empty window type that adds no members of its own.
 */
namespace Fotobox.App.Views;

public class ErrorReportWindow : Avalonia.Controls.Window
{
}
