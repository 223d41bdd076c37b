/*
 * Builds in code the templates the user view uses for its items: a panel template that yields a
 * BalancedRowsPanel, and data templates that draw each item as a clickable card. The two card
 * variants differ only in the command name they bind and the preview size. Each card's button
 * takes its command from the DataContext of the nearest ItemsControl ancestor and passes the
 * item's Id. The preview image, label and hint bind to the item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Fotobox.App.Views;

public partial class UserView : UserControl
{
    /// <summary>
    /// These geometries are parsed once, when the type loads, and all instances share them.
    /// </summary>
    private static readonly StreamGeometry PrinterIcon = StreamGeometry.Parse("M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z");
    private static readonly StreamGeometry RefreshIcon = StreamGeometry.Parse("M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z");
    private static readonly StreamGeometry CheckIcon = StreamGeometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z");

    private static readonly IBrush GoldOverlayBrush = new SolidColorBrush(Color.FromUInt32(0x4DE3C08F));
    private static readonly IBrush CreamOverlayBrush = new SolidColorBrush(Color.FromUInt32(0x40F6F1E7));
    private static readonly IBrush GoldBrush = new SolidColorBrush(Color.FromUInt32(0xFFE3C08F));
    private static readonly IBrush CreamBrush = new SolidColorBrush(Color.FromUInt32(0xFFF6F1E7));

    public UserView()
    {
        InitializeComponent();
    }

    private static ITemplate<Panel?> CreateRowsPanelTemplate()
    {
        // The func builds a new BalancedRowsPanel each time the template is built, so no two hosts
        // share one panel.
        return new FuncTemplate<Panel?>(() => new BalancedRowsPanel());
    }

    private static IDataTemplate CreateSmallGuestCardTemplate()
    {
        return CreateGuestCardTemplate("ChooseCommand", 240, 180);
    }

    private static IDataTemplate CreateLargeGuestCardTemplate()
    {
        return CreateGuestCardTemplate("StartCommand", 300, 225);
    }

    /// <summary>
    /// The command name is appended to "DataContext.", so "StartCommand" becomes the path
    /// "DataContext.StartCommand". Both callers pass a 4:3 preview box, 240x180 and 300x225.
    /// </summary>
    private static IDataTemplate CreateGuestCardTemplate(string commandName, double previewWidth, double previewHeight)
    {
        // The factory builds a fresh control tree per item and ignores its arguments, since the
        // bindings below resolve against the item as DataContext.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Margin = new Thickness(12)
            };
            button.Classes.Add("guestCard");
            // A plain binding would look for the command on the item itself. FindAncestor climbs
            // instead to the enclosing ItemsControl, whose DataContext holds the command.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // The card's own Id becomes the command argument, so one shared command can tell which
            // item was picked.
            button.Bind(Button.CommandParameterProperty, new Binding("Id"));

            var content = new StackPanel { Spacing = 14 };

            var preview = new Border
            {
                Width = previewWidth,
                Height = previewHeight
            };
            preview.Classes.Add("preview");
            // Uniform stretch keeps the image's aspect ratio inside the fixed box rather than
            // cropping it.
            var image = new Image { Stretch = Stretch.Uniform };
            image.Bind(Image.SourceProperty, new Binding("Preview"));
            preview.Child = image;
            content.Children.Add(preview);

            var texts = new StackPanel { Spacing = 2 };

            var label = new TextBlock();
            label.Classes.Add("cardLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            texts.Children.Add(label);

            var hint = new TextBlock();
            hint.Classes.Add("cardHint");
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            // When HasHint is false the hint is hidden and takes no layout space under the label.
            hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
            texts.Children.Add(hint);

            content.Children.Add(texts);
            button.Content = content;
            return button;
        });
    }
}
