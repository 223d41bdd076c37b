/*
 * Builds the events page entirely in code. It registers six icon geometries as deferred resources,
 * adds local styles, and then stacks these parts inside a scroll viewer: a header, a naming card,
 * a status bar, the active-event card, the saved-events list and a handover slot. Almost all
 * visible state comes from bindings against the DataContext (IsNaming, HasMessage, HasActive,
 * HasItems, Items, Handover), so the view holds no state of its own. Icons are fetched once by key
 * through LookupResource while building, whereas colours use dynamic resources and follow later
 * resource changes. That is why the icon resources must be registered before any builder runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Fotobox.App.ViewModels;

namespace Fotobox.App.Views;

public partial class EventsView : UserControl
{
    /// <summary>
    /// Assembles the page and assigns it as Content. Resources and styles come first, because every
    /// builder below resolves icons by key immediately and relies on the style classes defined in
    /// AddStyles.
    /// </summary>
    private void BuildLayout()
    {
        // When Resources is not a ResourceDictionary, none of the six icon keys are registered
        // locally. LookupResource then falls through to the application's resources, and an icon
        // whose key is found nowhere gets null Data.
        if (Resources is ResourceDictionary resources)
        {
            // AddDeferred stores a factory rather than a geometry, so each Create…Icon method runs
            // only on the first lookup of its key. The factory parameter is ignored.
            resources.AddDeferred("EventIconCalendar", _ => CreateCalendarIcon());
            resources.AddDeferred("EventIconEdit", _ => CreateEditIcon());
            resources.AddDeferred("EventIconCopy", _ => CreateCopyIcon());
            resources.AddDeferred("EventIconExport", _ => CreateExportIcon());
            resources.AddDeferred("EventIconImport", _ => CreateImportIcon());
            resources.AddDeferred("EventIconSave", _ => CreateSaveIcon());
        }

        // Styles are added to this control's own Styles collection, so they apply only inside this
        // view and its descendants.
        AddStyles();

        // MaxWidth caps the page at 860. With left alignment, the panel is only as wide as its
        // widest child, which is why BuildHeader adds an 860-wide spacer.
        var page = new StackPanel
        {
            Spacing = 22,
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // The order of these Add calls is the top-to-bottom order on screen.
        page.Children.Add(BuildHeader());
        page.Children.Add(BuildNamingCard());
        page.Children.Add(BuildStatusBar());
        page.Children.Add(BuildActiveCard());
        page.Children.Add(BuildSavedList());

        // Placeholder for whatever object the view model exposes as Handover. When Handover is
        // null, the ContentControl shows nothing and only its top margin remains.
        var dialog = new ContentControl { Margin = new Thickness(0, 12, 0, 0) };
        dialog.Bind(ContentControl.ContentProperty, new Binding("Handover"));
        page.Children.Add(dialog);

        // The scroll viewer lets the stacked cards grow past the window height; without it, lower
        // sections such as the saved list would be clipped.
        Content = new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Searches this control's own resource chain first, and if that fails, asks
    /// Application.Current directly. It returns null when neither has the key or no application
    /// exists. Callers cast the result with "as Geometry", so a missing key or a non-geometry value
    /// simply yields an icon without a shape instead of an exception.
    /// </summary>
    private object? LookupResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// Defines the row, badge and button looks used by this view. Within this collection, later
    /// styles override earlier ones when both match, so each variant is added after its base style.
    /// </summary>
    private void AddStyles()
    {
        // Base look for saved-event rows, identified by the eventRow class. Colours are dynamic
        // resources so they follow theme changes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("eventRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("OutlineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(Decorator.PaddingProperty, new Thickness(20, 14, 12, 14)),
            },
        });

        // Matches only Borders carrying both eventRow and active. It replaces just the background
        // and border brush of the base row style; thickness, corner radius and padding stay as set
        // above.
        Styles.Add(new Style(x => x.OfType<Border>().Class("eventRow").Class("active"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x12E3C08Fu)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x59E3C08Fu)),
            },
        });

        // Titles trim with an ellipsis instead of wrapping, so a long event name keeps its row at
        // one line.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("eventTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 17d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Small pill label placed next to a row title. The 10-unit left margin separates it from
        // the title.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x2EE3C08Fu)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(7, 2, 7, 2)),
                new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // The badge's text is styled through a descendant selector, so any TextBlock nested inside
        // a badge Border picks up these settings without setting classes itself.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 1d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
            },
        });

        // The quiet variant only swaps the pill background; padding, radius and margin still come
        // from the base badge style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("quiet"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x14F6F1E7u)),
            },
        });

        // Its text switches from AccentBrush to MutedTextBrush. This style is more specific and
        // comes after the base badge text style, so it wins for quiet badges.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("quiet").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush")),
            },
        });

        // Applies only to Buttons with both ghost and load classes. MinHeight 44 keeps the button
        // at a comfortable touch size even with short labels.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost").Class("load"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x66E3C08Fu)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 10, 20, 10)),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
            },
        });

        // Targets the template's PART_ContentPresenter by name, because the pointer-over
        // background is painted on that presenter rather than on the Button. Setting the brush on
        // the Button itself would be hidden by the template's own hover state.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost").Class("load").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x1FE3C08Fu)),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
            },
        });

        // The same presenter target for the pressed state, with a stronger background brush than
        // the pointer-over one above.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost").Class("load").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x33E3C08Fu)),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
            },
        });

        // Fixes icon size at 20×20 for every PathIcon inside a Button with the icon class, and
        // colours it muted until hovered.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush")),
            },
        });

        // On hover, the icon switches to AccentBrush. The colour is set on the PathIcon, not the
        // Button, so the button's own foreground is left alone.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Class(":pointerover").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
            },
        });

        // A remove-icon button matches this selector as well as the general hover one. Because
        // this one is more specific and added last, it shows ErrorBrush instead of AccentBrush.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Class("remove").Class(":pointerover").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush")),
            },
        });
    }

    /// <summary>
    /// Two-column header: intro text takes the remaining width, and the save-settings button sits
    /// in the Auto column at the right.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        // The zero-height border spanning both columns forces the grid's desired width to 860.
        // Without it, the left-aligned page would shrink to the text width and the button would
        // not sit at the right edge.
        var spacer = new Border { Width = 860, Height = 0 };
        Grid.SetColumnSpan(spacer, 2);
        header.Children.Add(spacer);

        var intro = new StackPanel { Spacing = 6 };
        Grid.SetColumn(intro, 0);
        intro.Children.Add(new TextBlock { Classes = { "h1" }, Text = "Veranstaltungen" });
        intro.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Text = "Bereite jede Feier vor und lade sie mit einem Tipp: Gestaltung, Layouts, Texte, Effekte, Druck und Teilen. Fotos bleiben, wo sie sind.",
        });
        header.Children.Add(intro);

        // Margin keeps at least 24 units between the intro text and the button when the text
        // column is narrow.
        var startSave = new Button
        {
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(24, 0, 0, 0),
        };
        Grid.SetColumn(startSave, 1);
        startSave.Bind(Button.CommandProperty, new Binding("StartSaveCommand"));
        // The "!" negates IsNaming. While the naming card is open, this button is hidden, since
        // the card binds the same flag without negation.
        startSave.Bind(Visual.IsVisibleProperty, new Binding("!IsNaming"));

        var startSaveContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The icon is resolved once here. Registering EventIconSave in BuildLayout before this
        // runs is what makes the lookup succeed.
        var saveIcon = new PathIcon { Data = LookupResource("EventIconSave") as Geometry, Width = 18, Height = 18 };
        // Icon and label both use OnAccentBrush so they stay readable on the primary button's
        // accent background.
        saveIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("OnAccentBrush"));
        startSaveContent.Children.Add(saveIcon);
        var saveLabel = new TextBlock { Text = "Aktuelle Einstellungen speichern", VerticalAlignment = VerticalAlignment.Center };
        saveLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("OnAccentBrush"));
        startSaveContent.Children.Add(saveLabel);
        startSave.Content = startSaveContent;
        header.Children.Add(startSave);

        return header;
    }

    /// <summary>
    /// Inline form for naming a new event, shown only while IsNaming is true. Enter and Escape in
    /// the text box trigger the same commands as the Save and Cancel buttons.
    /// </summary>
    private Control BuildNamingCard()
    {
        var card = new Border { Classes = { "card" } };
        card.Bind(Visual.IsVisibleProperty, new Binding("IsNaming"));

        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(new TextBlock { Classes = { "h2" }, Text = "Aktuelle Einstellungen als Veranstaltung speichern" });

        var nameField = new StackPanel();
        nameField.Children.Add(new TextBlock
        {
            Classes = { "label" },
            Text = "Name, zum Beispiel „Hochzeit Anna & Max“ oder „Firmenfeier Musterfirma“",
        });

        // The text box takes the star column; the two buttons size to their content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, new Binding("NewName"));
        // The length limit comes from the view model, so the box stops input at MaxNameLength
        // characters instead of the view hard-coding a limit.
        nameBox.Bind(TextBox.MaxLengthProperty, new Binding("MaxNameLength"));
        var enter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A KeyBinding is not part of the visual tree and gets no DataContext of its own. The path
        // therefore goes through the text box's DataContext to reach ConfirmSaveCommand on the
        // same view model the buttons use.
        enter.Bind(KeyBinding.CommandProperty, new Binding("DataContext.ConfirmSaveCommand") { Source = nameBox });
        nameBox.KeyBindings.Add(enter);
        var escape = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        // Escape is bound the same way, so pressing it in the name box runs CancelSaveCommand just
        // like the Abbrechen button.
        escape.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CancelSaveCommand") { Source = nameBox });
        nameBox.KeyBindings.Add(escape);
        row.Children.Add(nameBox);

        var save = new Button { Classes = { "primary" }, Content = "Speichern", Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(save, 1);
        save.Bind(Button.CommandProperty, new Binding("ConfirmSaveCommand"));
        row.Children.Add(save);

        var cancel = new Button { Classes = { "ghost" }, Content = "Abbrechen", Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(cancel, 2);
        cancel.Bind(Button.CommandProperty, new Binding("CancelSaveCommand"));
        row.Children.Add(cancel);

        nameField.Children.Add(row);
        body.Children.Add(nameField);

        body.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 14,
            Text = "Nicht dabei sind Dinge, die zur Box gehören: Kamera, Drucker, Fotoordner, WLAN, Admin-PIN und Lizenz.",
        });

        card.Child = body;
        return card;
    }

    /// <summary>
    /// Message strip whose colour class and icon follow three independent flags: IsSuccess, IsHint
    /// and IsProblem. The whole bar is hidden when HasMessage is false, whatever the flags say.
    /// </summary>
    private Control BuildStatusBar()
    {
        var bar = new Border { Classes = { "infoBar" } };
        // BindClass adds the class while the binding is true and removes it when false. The flags
        // are bound separately, so the view does not enforce that only one is set.
        bar.BindClass("success", new Binding("IsSuccess"), null!);
        bar.BindClass("hint", new Binding("IsHint"), null!);
        bar.BindClass("problem", new Binding("IsProblem"), null!);
        bar.Bind(Visual.IsVisibleProperty, new Binding("HasMessage"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // All three icons share one Panel cell and overlap; only the ones whose flag is true are
        // visible. IconSuccess, IconInfo and IconWarning are not among the keys registered in
        // BuildLayout, so they must be found through the rest of the resource chain.
        var icons = new Panel();
        var success = new PathIcon { Data = LookupResource("IconSuccess") as Geometry };
        success.Bind(Visual.IsVisibleProperty, new Binding("IsSuccess"));
        icons.Children.Add(success);
        var info = new PathIcon { Data = LookupResource("IconInfo") as Geometry };
        info.Bind(Visual.IsVisibleProperty, new Binding("IsHint"));
        icons.Children.Add(info);
        var warning = new PathIcon { Data = LookupResource("IconWarning") as Geometry };
        warning.Bind(Visual.IsVisibleProperty, new Binding("IsProblem"));
        icons.Children.Add(warning);
        grid.Children.Add(icons);

        // The message text takes the remaining column and updates whenever Message changes.
        var message = new TextBlock();
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        grid.Children.Add(message);

        bar.Child = grid;
        return bar;
    }

    /// <summary>
    /// Shows the currently loaded event: a round calendar badge, its label, name, date and status,
    /// plus a button to write current changes back into that event.
    /// </summary>
    private Control BuildActiveCard()
    {
        var card = new Border { Classes = { "card" }, Padding = new Thickness(24, 22, 24, 22) };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // CornerRadius 28 is half of the 56×56 size, which turns the border into a circle.
        var badge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = new ImmutableSolidColorBrush(0x1FE3C08Fu),
            BorderBrush = new ImmutableSolidColorBrush(0x40E3C08Fu),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 20, 0),
        };
        var calendar = new PathIcon { Data = LookupResource("EventIconCalendar") as Geometry, Width = 24, Height = 24 };
        calendar.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        badge.Child = calendar;
        grid.Children.Add(badge);

        var details = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(details, 1);
        // The indexer initializer binds Text to CardLabel directly within the object initializer.
        details.Children.Add(new TextBlock { Classes = { "eyebrow" }, FontSize = 12, LetterSpacing = 3, [!TextBlock.TextProperty] = new Binding("CardLabel") });

        var name = new TextBlock { Classes = { "h2" }, FontSize = 22, TextTrimming = TextTrimming.CharacterEllipsis };
        // When ActiveName is null, the card shows "Keine Veranstaltung". An empty string is not
        // null and would show a blank title.
        name.Bind(TextBlock.TextProperty, new Binding("ActiveName") { TargetNullValue = "Keine Veranstaltung" });
        details.Children.Add(name);

        var detail = new TextBlock { Classes = { "muted" } };
        detail.Bind(TextBlock.TextProperty, new Binding("ActiveDate"));
        // ObjectConverters.IsNotNull hides the date line only when ActiveDate is null; an empty
        // value would still take up its row.
        detail.Bind(Visual.IsVisibleProperty, new Binding("ActiveDate") { Converter = ObjectConverters.IsNotNull });
        details.Children.Add(detail);

        var state = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(Shape.FillProperty, new DynamicResourceExtension("AccentBrush"));
        // The accent dot appears only when an event is active, while the status text beside it is
        // always shown.
        dot.Bind(Visual.IsVisibleProperty, new Binding("HasActive"));
        state.Children.Add(dot);
        var stateText = new TextBlock { Classes = { "muted" }, FontSize = 14 };
        stateText.Bind(TextBlock.TextProperty, new Binding("ActiveStatus"));
        state.Children.Add(stateText);
        details.Children.Add(state);
        grid.Children.Add(details);

        var update = new Button
        {
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            Content = "Änderungen in Veranstaltung speichern",
        };
        Grid.SetColumn(update, 2);
        update.Bind(Button.CommandProperty, new Binding("SaveChangesCommand"));
        // Updating an event needs an active one, so the button is hidden entirely rather than just
        // disabled when HasActive is false.
        update.Bind(Visual.IsVisibleProperty, new Binding("HasActive"));
        grid.Children.Add(update);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Lists saved events and offers file import. An empty-state card and the items list are both
    /// always in the tree, and HasItems decides which is visible.
    /// </summary>
    private Control BuildSavedList()
    {
        var section = new StackPanel { Spacing = 12 };

        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        title.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Text = "Gespeicherte Veranstaltungen",
            VerticalAlignment = VerticalAlignment.Center,
        });

        var importButton = new Button { Classes = { "ghost" } };
        Grid.SetColumn(importButton, 1);
        // Import uses a Click handler on the view instead of a view-model command, unlike the
        // other buttons on this page.
        importButton.Click += OnImport;
        ToolTip.SetTip(importButton, "Eine exportierte Veranstaltung (*.fotobox-event) einlesen, z. B. vom USB-Stick");
        var importContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        importContent.Children.Add(new PathIcon { Data = LookupResource("EventIconImport") as Geometry, Width = 18, Height = 18 });
        importContent.Children.Add(new TextBlock { Text = "Datei importieren", VerticalAlignment = VerticalAlignment.Center });
        importButton.Content = importContent;
        title.Children.Add(importButton);
        section.Children.Add(title);

        var empty = new Border { Classes = { "card" }, Padding = new Thickness(28, 32, 28, 32) };
        // Shown when HasItems is false. The list below stays in place and renders no rows when
        // Items is empty.
        empty.Bind(Visual.IsVisibleProperty, new Binding("!HasItems"));
        var emptyBody = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        emptyBody.Children.Add(new TextBlock
        {
            Text = "Noch keine Veranstaltung gespeichert",
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        emptyBody.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            TextAlignment = TextAlignment.Center,
            MaxWidth = 520,
            Text = "Richte alles für die nächste Feier ein und tippe oben auf „Aktuelle Einstellungen speichern“. Oder importiere eine Veranstaltung, die du am Büro-PC vorbereitet hast.",
        });
        empty.Child = emptyBody;
        section.Children.Add(empty);

        // Rows are laid out by the panel that CreateEventsPanel returns, not the default
        // ItemsControl panel.
        var list = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateEventsPanel),
            ItemTemplate = new FuncDataTemplate<EventItemViewModel>((_, _) => BuildEventRow()),
        };
        // ItemsSource is bound rather than assigned, so replacing the Items collection on the view
        // model also replaces the displayed rows.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        section.Children.Add(list);

        // The footer note is static text and does not change with the list state.
        section.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 14,
            Margin = new Thickness(4, 4, 0, 0),
            Text = "Vor jedem Laden sichert die Fotobox deinen bisherigen Stand automatisch; die letzten fünf Sicherungen bleiben. Löschen entfernt nur die Veranstaltung, nie Fotos oder Bilder.",
        });

        return section;
    }
}
