/*
 * Builds the error-report page in code. InitializeComponent registers two icon resources, adds the
 * page's local styles and only then sets Content to the built control tree. The tree is a
 * scrolling column with a heading, a card with a summary, actions and a status message, a filter
 * row, an empty-state hint and the list of entries. Every part binds by name to the DataContext,
 * whose Entries items are rendered as ErrorEntryItemViewModel entries. Styles match on classes
 * and, for area icons, on the Tag string, so the entry controls only need the right classes and
 * tags to look right.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class ErrorReportView : UserControl
{
    /// <summary>
    /// Order matters here: resources and styles go in before Content is assigned, so the controls
    /// built by BuildContent already find their keyed icons and class styles when they first
    /// attach. Styles added later in this sequence override earlier ones of equal specificity for
    /// the same property.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.Add("ReportIconUsb", CreateReportIconUsb());
        Resources.Add("ReportIconChevron", CreateReportIconChevron());

        AddEntryStyles();
        AddAreaDotStyles();
        AddTextStyles();
        AddPillStyles();
        AddDetailStyles();
        AddAreaIconStyles();

        Content = BuildContent();
    }

    /// <summary>
    /// Wraps a resource key in a DynamicResourceExtension. The brush is then looked up in the
    /// resource tree when the setter applies and again whenever that resource changes, instead of
    /// being copied once.
    /// </summary>
    private static Setter DynamicSetter(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Styles the expandable entry buttons: a base look, then hover, pressed and expanded variants.
    /// </summary>
    private void AddEntryStyles()
    {
        // Base entry look. Stretching both the button and its content lets each entry fill the
        // list width and lets content push items such as the time to the right edge.
        Styles.Add(new Style(x => x.OfType<Button>().Class("entry"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x0DF6F1E7)),
                DynamicSetter(TemplatedControl.BorderBrushProperty, "OutlineBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 11, 16, 11)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                DynamicSetter(TemplatedControl.ForegroundProperty, "TextBrush"),
            }
        });

        // The hover and pressed colors target the template's PART_ContentPresenter and not the
        // Button itself, because that presenter is the element a button's theme paints in its own
        // pointer states. A setter on the Button's Background would lose to those state setters.
        Styles.Add(new Style(x => x.OfType<Button>().Class("entry").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x17F6F1E7)),
                new Setter(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(0x59E3C08F)),
                DynamicSetter(ContentPresenter.ForegroundProperty, "TextBrush"),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("entry").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x24E3C08F)),
                DynamicSetter(ContentPresenter.ForegroundProperty, "TextBrush"),
            }
        });

        // This style is added after the hover style and sets the same BorderBrush on the same
        // presenter. An entry that is both expanded and hovered therefore keeps the expanded
        // border and not the hover one.
        Styles.Add(new Style(x => x.OfType<Button>().Class("entry").Class("expanded")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(0x73E3C08F)),
            }
        });
    }

    /// <summary>
    /// Styles the round area badge shown in each entry and gives it one color variant per state
    /// class.
    /// </summary>
    private void AddAreaDotStyles()
    {
        // A CornerRadius of 19 is half of the 38 width and height, so the border draws as a
        // circle. The 14 right margin spaces it from the entry text.
        Styles.Add(new Style(x => x.OfType<Border>().Class("areaDot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 38d),
                new Setter(Layoutable.HeightProperty, 38d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(19)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x14F6F1E7)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 14, 0)),
            }
        });

        // Sizes and mutes any PathIcon placed inside the badge. The state styles below replace
        // only its Foreground.
        Styles.Add(new Style(x => x.OfType<Border>().Class("areaDot").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                DynamicSetter(TemplatedControl.ForegroundProperty, "MutedTextBrush"),
            }
        });

        // Each state pairs a fixed background brush for the badge with a resource key for the icon
        // color. A border that carries areaDot but none of these classes keeps the neutral base
        // look.
        AddAreaDotState("warning", 0x24E3C08F, "AccentBrush");
        AddAreaDotState("error", 0x26FF9B8F, "ErrorBrush");
        AddAreaDotState("resolved", 0x1F9FD8A8, "SuccessBrush");
    }

    /// <summary>
    /// Adds two styles for one state class: a badge background and the icon color. Both are added
    /// after the base areaDot styles, so they win over them for the same properties.
    /// </summary>
    private void AddAreaDotState(string state, uint background, string iconBrushKey)
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("areaDot").Class(state))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(background)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("areaDot").Class(state).Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                DynamicSetter(TemplatedControl.ForegroundProperty, iconBrushKey),
            }
        });
    }

    /// <summary>
    /// Text classes for one entry line: the main message, a wrapping meta line and a right-aligned
    /// time. Time does not wrap.
    /// </summary>
    private void AddTextStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("entryText"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("entryMeta"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.5),
                DynamicSetter(TextBlock.ForegroundProperty, "MutedTextBrush"),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("entryTime"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                DynamicSetter(TextBlock.ForegroundProperty, "MutedTextBrush"),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            }
        });
    }

    /// <summary>
    /// Small rounded label badges. The base pill look can be overridden by the resolved or new
    /// class.
    /// </summary>
    private void AddPillStyles()
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x1AF6F1E7)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // The text color is set on descendant TextBlocks and not on the Border, since a Border has
        // no Foreground of its own for text to inherit.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                DynamicSetter(TextBlock.ForegroundProperty, "MutedTextBrush"),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("resolved"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x1F9FD8A8)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("resolved").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                DynamicSetter(TextBlock.ForegroundProperty, "SuccessBrush"),
            }
        });

        // The new pill takes its fill from the AccentBrush resource. Its text uses OnAccentBrush
        // so it stays readable on that fill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("new"))
        {
            Setters =
            {
                DynamicSetter(Border.BackgroundProperty, "AccentBrush"),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("new").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                DynamicSetter(TextBlock.ForegroundProperty, "OnAccentBrush"),
                new Setter(TextBlock.LetterSpacingProperty, 1d),
            }
        });
    }

    /// <summary>
    /// Styles the expanded detail panel and the chevron that shows whether an entry is open.
    /// </summary>
    private void AddDetailStyles()
    {
        // The left margin of 52 equals the badge's 38 width plus its 14 right margin. The details
        // therefore start at the same x as content placed to the right of the badge.
        Styles.Add(new Style(x => x.OfType<Border>().Class("details"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x0AF6F1E7)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
                new Setter(Layoutable.MarginProperty, new Thickness(52, 12, 0, 2)),
            }
        });

        // RenderTransformOrigin at the relative center (0.5, 0.5) makes the 180 degree rotation
        // below flip the chevron in place and not swing it around its top-left corner.
        Styles.Add(new Style(x => x.OfType<PathIcon>().Class("chevron"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                DynamicSetter(TemplatedControl.ForegroundProperty, "MutedTextBrush"),
                new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
            }
        });

        // The chevron flips and takes the accent color only while its ancestor entry button
        // carries the expanded class. Toggling that one class on the button is enough to update
        // the arrow.
        Styles.Add(new Style(x => x.OfType<Button>().Class("entry").Class("expanded").Descendant().OfType<PathIcon>().Class("chevron"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(180deg)")),
                DynamicSetter(TemplatedControl.ForegroundProperty, "AccentBrush"),
            }
        });
    }

    /// <summary>
    /// Chooses each area icon's geometry by matching the PathIcon's Tag string. One style per tag
    /// value means a tag that matches none of them leaves Data unset by these styles.
    /// </summary>
    private void AddAreaIconStyles()
    {
        // Geometry.Parse runs now, as each style is built. A path string it cannot read throws
        // during InitializeComponent and not later when an entry is shown.
        AddAreaIcon("drucker", "M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z");
        AddAreaIcon("kamera", "M12 15.2a3.2 3.2 0 1 0 0-6.4 3.2 3.2 0 0 0 0 6.4zM9 2L7.17 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2h-3.17L15 2H9zm3 15c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5z");
        AddAreaIcon("speichern", "M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z");
        AddAreaIcon("teilen", "M1 9l2 2c4.97-4.97 13.03-4.97 18 0l2-2C16.93 2.930 7.08 2.93 1 9zm8 8l3 3 3-3c-1.65-1.66-4.34-1.66-6 0zm-4-4l2 2c2.76-2.76 7.24-2.76 10 0l2-2C15.14 9.14 8.87 9.14 5 13z");
        AddAreaIcon("absturz", "M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.730-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z");
        AddAreaIcon("update", "M5 20h14v-2H5v2zM19 9h-4V3H9v6H5l7 7 7-7z");
        AddAreaIcon("lizenz", "M23 12l-2.44-2.79.34-3.69-3.61-.82-1.89-3.2L12 2.96 8.6 1.5 6.71 4.69 3.1 5.5l.34 3.7L1 12l2.44 2.79-.34 3.7 3.61.82L8.6 22.5l3.4-1.47 3.4 1.46 1.89-3.19 3.61-.82-.34-3.69L23 12zm-12.91 4.72l-3.8-3.81 1.48-1.48 2.32 2.33 5.85-5.87 1.48 1.48-7.33 7.35z");

        // Unlike the DynamicSetter calls, this looks up IconInfo once, while the styles are being
        // built. Later changes to that resource are not followed, and a missing
        // Application.Current makes the setter value null.
        Styles.Add(new Style(x => x.OfType<PathIcon>().Class("area").PropertyEquals(Control.TagProperty, "sonstiges"))
        {
            Setters =
            {
                new Setter(PathIcon.DataProperty, Application.Current?.FindResource("IconInfo")),
            }
        });
    }

    /// <summary>
    /// Adds one style keyed on the area class plus an exact Tag value.
    /// </summary>
    private void AddAreaIcon(string area, string pathData)
    {
        Styles.Add(new Style(x => x.OfType<PathIcon>().Class("area").PropertyEquals(Control.TagProperty, area))
        {
            Setters =
            {
                new Setter(PathIcon.DataProperty, Geometry.Parse(pathData)),
            }
        });
    }

    /// <summary>
    /// Builds the page column. MaxWidth 860 with left alignment keeps lines readable on wide
    /// windows, and the outer ScrollViewer lets the whole column, list included, scroll as one.
    /// </summary>
    private Control BuildContent()
    {
        var page = new StackPanel
        {
            Spacing = 20,
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        page.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Fehlerbericht" },
                new TextBlock
                {
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Was an der Box vorgefallen ist, mit Zeit und Versuchen: Drucker, Kamera, Speichern, Teilen, Absturz, Updates und Lizenz. Gehört zur Box, nicht zur Veranstaltung. Fotos und Daten der Gäste stehen hier nie.",
                },
            }
        });

        // The card, filters, empty hint and list are stacked in this order, with the 20 spacing of
        // the page panel between them.
        page.Children.Add(BuildLogCard());
        page.Children.Add(BuildFilterBar());
        page.Children.Add(BuildEmptyHint());

        // The list is hidden via HasEntries while the empty hint shows via IsEmpty. Which of the
        // two appears depends on those two view-model flags, not on the list's own item count.
        page.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Entries"),
            [!Visual.IsVisibleProperty] = new Binding("HasEntries"),
            ItemsPanel = CreateDetailsItemsPanel(),
            ItemTemplate = new FuncDataTemplate<ErrorEntryItemViewModel>((_, _) => BuildEntry()),
        });

        page.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Text = "Höchstens 5000 Einträge oder 180 Tage, die ältesten fallen weg. Gleiche Meldungen kurz hintereinander stehen als ein Eintrag mit Zähler da. fehler.log neben der Datenbank bleibt das ausführliche Protokoll.",
        });

        return new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Builds the card: a header with a bound summary and a reload button, a wrapping row of
    /// actions, and a status bar for the last message.
    /// </summary>
    private Control BuildLogCard()
    {
        // Column * gives the title and summary all spare width, and column Auto sizes to the
        // reload button placed in column 1.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Classes = { "h2" }, Text = "Fehlerspeicher" },
                new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 14,
                    [!TextBlock.TextProperty] = new Binding("Summary"),
                },
            }
        });

        var reloadButton = new Button
        {
            Classes = { "ghost" },
            Content = "Neu laden",
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("ReloadCommand"),
        };
        Grid.SetColumn(reloadButton, 1);
        header.Children.Add(reloadButton);

        // Saving is wired through a Click handler, OnSaveReport, and not a command. IsEnabled is
        // bound to the negated IsSaving so the button stays disabled while a save runs, which
        // blocks a second start.
        var saveButton = new Button
        {
            Classes = { "primary" },
            Content = "Bericht speichern …",
            Margin = new Thickness(0, 0, 12, 10),
            [!InputElement.IsEnabledProperty] = new Binding("!IsSaving"),
        };
        saveButton.Click += OnSaveReport;
        ToolTip.SetTip(saveButton, "ZIP-Datei für den Support: Bericht, Einstellungen ohne Geheimnisse, fehler.log");

        // The drives list sits among the action buttons and is hidden through HasDrives. With no
        // drives, it takes no room in the WrapPanel.
        var drives = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Drives"),
            [!Visual.IsVisibleProperty] = new Binding("HasDrives"),
            ItemsPanel = CreateDriveItemsPanel(),
            ItemTemplate = CreateDriveItemTemplate(),
        };

        var markReadButton = new Button
        {
            Classes = { "ghost" },
            Content = "Als gelesen markieren",
            Margin = new Thickness(0, 0, 12, 10),
            [!Button.CommandProperty] = new Binding("MarkReadCommand"),
        };
        ToolTip.SetTip(markReadButton, "Der Hinweis auf der Startauswahl verschwindet, bis wieder etwas passiert");

        // Clearing is disabled when there are no entries. ClearCommand is reachable only from the
        // danger button inside the flyout, so one click on this button only opens a confirmation
        // and never clears by itself.
        var clearButton = new Button
        {
            Classes = { "ghost" },
            Content = "Leeren …",
            Margin = new Thickness(0, 0, 0, 10),
            [!InputElement.IsEnabledProperty] = new Binding("HasEntries"),
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = new StackPanel
                {
                    Spacing = 12,
                    Width = 300,
                    Children =
                    {
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Alle Einträge des Fehlerspeichers löschen? Fotos und fehler.log bleiben. Für den Support vorher lieber „Bericht speichern …“.",
                        },
                        new Button
                        {
                            Classes = { "danger" },
                            Content = "Fehlerspeicher leeren",
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            [!Button.CommandProperty] = new Binding("ClearCommand"),
                        },
                    }
                },
            },
        };

        // A WrapPanel moves actions to a new row when the card is narrow. The right and bottom
        // margins on the buttons provide the gaps both within a row and between wrapped rows.
        var actions = new WrapPanel
        {
            Children = { saveButton, drives, markReadButton, clearButton }
        };

        // Text is selectable so a message can be copied.
        var statusBar = new Border
        {
            Classes = { "infoBar" },
            [!Visual.IsVisibleProperty] = new Binding("HasMessage"),
            Child = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Message"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextBrush"),
            },
        };
        // The two class bindings read the same flag, one negated, so while MessageIsProblem is a
        // bool exactly one of success or problem is set and styles can color the bar by outcome.
        statusBar.BindClass("success", new Binding("!MessageIsProblem"), null!);
        statusBar.BindClass("problem", new Binding("MessageIsProblem"), null!);

        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(24, 22, 24, 22),
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { header, actions, statusBar }
            },
        };
    }

    /// <summary>
    /// Lays out the filters in five columns. The two fixed 16 columns are spacers, the two *
    /// columns split the rest evenly between the area and period pickers, and the checkbox takes
    /// its own width at the end.
    /// </summary>
    private Control BuildFilterBar()
    {
        var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*,16,Auto") };

        // No column is set, so this panel lands in column 0, the first * column.
        filters.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Bereich" },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AreaChoices"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedArea"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                },
            }
        });

        var periodPanel = new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Zeitraum" },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("PeriodChoices"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPeriod"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                },
            }
        };
        Grid.SetColumn(periodPanel, 2);
        filters.Children.Add(periodPanel);

        // Bottom alignment with a 4 bottom margin puts the checkbox on the level of the combo
        // boxes and not of their labels above them.
        var onlyErrors = new CheckBox
        {
            Content = "Nur Fehler",
            [!ToggleButton.IsCheckedProperty] = new Binding("OnlyErrors"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4),
        };
        Grid.SetColumn(onlyErrors, 4);
        filters.Children.Add(onlyErrors);

        return filters;
    }

    /// <summary>
    /// Builds the hint shown while IsEmpty is true: a success icon beside the bound EmptyText.
    /// </summary>
    private Control BuildEmptyHint()
    {
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The icon geometry is looked up once from the application resources. The as cast yields
        // null, and so no shape, if that resource is missing or is not a Geometry.
        content.Children.Add(new PathIcon
        {
            Data = Application.Current?.FindResource("IconSuccess") as Geometry,
        });

        var message = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("EmptyText"),
        };
        Grid.SetColumn(message, 1);
        content.Children.Add(message);

        return new Border
        {
            Classes = { "infoBar" },
            [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
            Child = content,
        };
    }
}
