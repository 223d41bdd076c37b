using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Fotobox.App.Views
{
    public partial class LayoutsView : UserControl
    {
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The item argument is ignored. Every realized item gets a fresh card, and all card
            // bindings resolve against its DataContext. CustomLayoutList is available once
            // base.OnInitialized has run.
            CustomLayoutList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCustomLayoutCard());
        }

        /// <summary>Karte eines eigenen Layouts: links die Vorschau (oder der Hinweis,
        /// dass die Datei fehlt), rechts Name, Hinweise, Formatwahl, Schalter und Aktionen.</summary>
        private Control BuildCustomLayoutCard()
        {
            // 0x0AFFFFFF is white with alpha 0x0A, which is 10/255 or about 4 percent, a faint
            // lift over the background.
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x0AFFFFFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 4, 0, 8)
            };
            // GetResourceObservable keeps the border following changes to OutlineBrush, unlike a
            // one-time lookup.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("OutlineBrush"));

            // The preview takes 210 px, an 18 px gap follows, and the details get the remaining
            // width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("210,18,*") };
            card.Child = grid;

            // Vorschau
            var previewImage = new Image { Stretch = Stretch.Uniform };
            previewImage.Bind(Image.SourceProperty, new Binding("Preview"));

            var missingText = new TextBlock
            {
                Classes = { "muted" },
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8),
                Text = "Datei fehlt auf dieser Box"
            };
            // The hint sits in the same Panel as the image and lies over it when Missing is true.
            missingText.Bind(Visual.IsVisibleProperty, new Binding("Missing"));

            var previewPanel = new Panel();
            previewPanel.Children.Add(previewImage);
            previewPanel.Children.Add(missingText);

            var previewBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x14FFFFFF)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8),
                Height = 170,
                VerticalAlignment = VerticalAlignment.Top,
                Child = previewPanel
            };
            Grid.SetColumn(previewBorder, 0);
            grid.Children.Add(previewBorder);

            // Angaben und Aktionen
            var details = new StackPanel { Spacing = 8 };
            Grid.SetColumn(details, 2);
            grid.Children.Add(details);

            var nameBox = new TextBox
            {
                MaxLength = Fotobox.Core.Layouts.CustomLayout.MaxNameLength,
                PlaceholderText = "Name des Layouts",
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 420
            };
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            details.Children.Add(nameBox);

            var summaryText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summaryText.Bind(TextBlock.ForegroundProperty, summaryText.GetResourceObservable("AccentBrush"));
            details.Children.Add(summaryText);

            var errorText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            errorText.Bind(TextBlock.TextProperty, new Binding("Warning"));
            errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("ErrorBrush"));
            errorText.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
            details.Children.Add(errorText);

            // Formatwahl
            var formatRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            formatRow.Bind(Visual.IsVisibleProperty, new Binding("HasFormatChoice"));
            formatRow.Children.Add(new TextBlock
            {
                Classes = { "muted" },
                FontSize = 13,
                Text = "Format",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // AlwaysSelected keeps one format chosen at all times. Turning off auto-scroll stops a
            // selection from scrolling the surrounding list.
            var formatList = new ListBox
            {
                AutoScrollToSelectedItem = false,
                Classes = { "pills" },
                SelectionMode = SelectionMode.AlwaysSelected,
                ItemsPanel = new FuncTemplate<Panel?>(BuildFormatPillsPanel)
            };
            formatList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FormatChoices"));
            formatList.Bind(ListBox.SelectedItemProperty, new Binding("SelectedFormat"));
            formatRow.Children.Add(formatList);
            details.Children.Add(formatRow);

            var doubleStripBox = new CheckBox
            {
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Fotostreifen (2 gleiche Streifen): rechts dieselben Fotos wie links, der Bogen wird geschnitten"
                }
            };
            // The strip option shows only when StripPossible is true, and can be changed only when
            // CanChangeStrip is true.
            doubleStripBox.Bind(CheckBox.IsCheckedProperty, new Binding("Strip"));
            doubleStripBox.Bind(Visual.IsVisibleProperty, new Binding("StripPossible"));
            doubleStripBox.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeStrip"));
            details.Children.Add(doubleStripBox);

            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 0)
            };

            var guestBox = new CheckBox
            {
                Content = "Für Gäste wählbar",
                Margin = new Thickness(0, 0, 18, 8)
            };
            guestBox.Bind(CheckBox.IsCheckedProperty, new Binding("Enabled"));
            guestBox.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
            actions.Children.Add(guestBox);

            var editButton = new Button
            {
                Classes = { "ghost" },
                FontSize = 13,
                Content = "Bearbeiten …",
                Margin = new Thickness(0, 0, 10, 8)
            };
            editButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
            ToolTip.SetTip(editButton, "Design, Fotofelder und Grafiken mit der Maus verschieben");
            actions.Children.Add(editButton);

            var replaceButton = new Button
            {
                Classes = { "ghost" },
                FontSize = 13,
                Margin = new Thickness(0, 0, 10, 8)
            };
            replaceButton.Bind(ContentControl.ContentProperty, new Binding("ReplaceLabel"));
            // Replacing needs a file dialog from the view, so it uses a click handler. The label
            // comes from ReplaceLabel.
            replaceButton.Click += OnReplaceCustomLayout;
            actions.Children.Add(replaceButton);

            var removeButton = new Button
            {
                Classes = { "ghost" },
                FontSize = 13,
                Content = "Entfernen",
                Margin = new Thickness(0, 0, 10, 8)
            };
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            ToolTip.SetTip(removeButton, "Nimmt das Layout aus der Liste; die Datei bleibt im Ordner der Feier");
            actions.Children.Add(removeButton);

            details.Children.Add(actions);

            return card;
        }

        /// <summary>Die Format-Pillen nebeneinander, bei Platzmangel umgebrochen.</summary>
        private static Panel? BuildFormatPillsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };
    }
}
