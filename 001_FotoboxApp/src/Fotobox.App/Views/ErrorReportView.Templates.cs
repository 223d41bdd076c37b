/*
 * Builds parts of the error report view in code: icon geometries parsed from path data, panel
 * templates for item lists, and a data template that shows each drive entry as a button. Each
 * button runs a command from the view model on the enclosing ItemsControl and passes the clicked
 * entry as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Media;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views
{
    public partial class ErrorReportView : UserControl
    {
        /// <summary>
        /// Parses fixed path data, returning a new geometry on every call.
        /// </summary>
        private static Geometry CreateReportIconUsb()
        {
            return StreamGeometry.Parse("M15 7v4h1v2h-3V5h2l-3-4-3 4h2v8H8v-2.07c.7-.37 1.2-1.08 1.2-1.93 0-1.21-.99-2.2-2.2-2.2-1.21 0-2.2.99-2.2 2.2 0 .85.5 1.56 1.2 1.93V13c0 1.11.89 2 2 2h3v3.05c-.71.37-1.2 1.1-1.2 1.95 0 1.22.99 2.2 2.2 2.2 1.21 0 2.2-.98 2.2-2.2 0-.85-.49-1.58-1.2-1.95V15h3c1.11 0 2-.89 2-2v-2h1V7h-4z");
        }

        private static Geometry CreateReportIconChevron()
        {
            return StreamGeometry.Parse("M7.41 8.59L12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z");
        }

        private static ITemplate<Panel?> CreateDriveItemsPanel()
        {
            // Drive buttons flow left to right and wrap onto a new row when the width runs out.
            return new FuncTemplate<Panel?>(() => new WrapPanel());
        }

        private IDataTemplate CreateDriveItemTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                // Right and bottom margins of 12 and 10 set the gaps between wrapped buttons.
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 12, 10)
                };
                button.Classes.Add("ghost");
                // Inside the template the DataContext is the drive entry, so the command is read
                // from the enclosing ItemsControl's DataContext instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext.UseDriveCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // A binding with no path passes the drive entry itself to the command.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };

                // If the "ReportIconUsb" lookup gives no Geometry, Data is null and the icon stays
                // blank.
                var icon = new PathIcon
                {
                    Data = this.FindResource("ReportIconUsb") as Geometry,
                    Width = 18,
                    Height = 18
                };
                content.Children.Add(icon);

                var label = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                content.Children.Add(label);

                button.Content = content;
                return button;
            });
        }

        private static ITemplate<Panel?> CreateDetailsItemsPanel()
        {
            // Details entries stack vertically with 8 between each.
            return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });
        }
    }
}
