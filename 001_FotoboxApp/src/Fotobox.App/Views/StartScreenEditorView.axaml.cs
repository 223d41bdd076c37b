/*
 * Builds, in code, the visual pieces for the start-screen editor's item lists: a preset button
 * previewing its colours, a bare wrap panel, and a small icon button. Each button gets its own
 * data item as the command parameter, while its command comes from the DataContext of the nearest
 * ItemsControl ancestor.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Fotobox.App.Views;

public partial class StartScreenEditorView : UserControl
{
    private partial class XamlClosure_25
    {
        public static object Build_8(IServiceProvider sp)
        {
            var button = new Button();
            button.Classes.Add("ghost");
            button.Classes.Add("preset");
            // An empty Binding binds to the data context itself, so the command receives the whole
            // item this button was built for.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Inside an item, the DataContext is the item rather than the list's owner, so the
            // path climbs to the nearest ItemsControl; without the RelativeSource the command
            // would be looked up on the item and not resolve.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPresetCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });

            var panel = new StackPanel { Spacing = 4, Width = 128 };
            button.Content = panel;

            // The swatch fills with the item's BackgroundBrush and holds the centred
            // text-and-accent sample.
            var swatch = new Border { Height = 58, CornerRadius = new CornerRadius(9) };
            swatch.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush"));
            panel.Children.Add(swatch);

            var sample = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.Child = sample;

            var text = new TextBlock { Text = "Aa", FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
            sample.Children.Add(text);

            // A corner radius of 10 is half the height of 20, which gives the accent pill fully
            // rounded ends.
            var accent = new Border { Width = 38, Height = 20, CornerRadius = new CornerRadius(10) };
            accent.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
            sample.Children.Add(accent);

            var label = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(label);

            return button;
        }

        public static object Build_9(IServiceProvider sp)
        {
            return new WrapPanel();
        }

        public static object Build_10(IServiceProvider sp)
        {
            var button = new Button();
            button.Classes.Add("ghost");
            button.Classes.Add("small");
            // Whatever the item's Icon holds becomes the button's content.
            button.Bind(ContentControl.ContentProperty, new Binding("Icon"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectHeaderCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            return button;
        }
    }
}
