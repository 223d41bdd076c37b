/*
 * Builds one row of the event list in code and ties every part of it, by property name, to the
 * row's DataContext. The IsRenaming flag switches between two layouts: the title, badges, details
 * and action buttons, or the rename editor. Exactly one of them is visible at a time. Load and
 * delete first open a flyout with a question, and their commands run only from the confirm button
 * in that flyout. Export uses the view's click handler, not a bound command. Icons are Geometry
 * resources looked up from this view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Runtime.CompilerServices;

namespace Fotobox.App.Views;

/// <summary>
/// Veranstaltungsverwaltung: Liste der Events mit Laden, Umbenennen,
/// Duplizieren, Exportieren und Löschen.
/// </summary>
public partial class EventsView : UserControl
{
    public EventsView()
    {
        BuildLayout();
    }

    /// <summary>
    /// Baut eine Zeile der Eventliste.
    /// </summary>
    private Control BuildEventRow()
    {
        var row = new Border();
        row.Classes.Add("eventRow");
        // The "active" style class follows IsActive, so styles for eventRow.active can highlight
        // the loaded event.
        row.BindClass("active", new Binding("IsActive"), null);

        // Column 0 takes the remaining width for the text block, and column 1 shrinks to fit the
        // action buttons.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Child = grid;

        // Anzeige: Titel, Badges und Details
        var info = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        Grid.SetColumn(info, 0);
        // The "!" in the binding path negates the boolean, so this block hides while the rename
        // editor is shown.
        info.Bind(Visual.IsVisibleProperty, new Binding("!IsRenaming"));
        grid.Children.Add(info);

        // All columns are Auto and the grid is left-aligned, so the badges sit right after the
        // title instead of being pushed to the row's edge.
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        info.Children.Add(titleRow);

        var title = new TextBlock();
        title.Classes.Add("eventTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        titleRow.Children.Add(title);

        // Uses the same IsActive flag as the row's "active" class, so the highlight and the badge
        // always agree.
        var loadedBadge = new Border { Child = new TextBlock { Text = "GELADEN" } };
        Grid.SetColumn(loadedBadge, 1);
        loadedBadge.Classes.Add("badge");
        loadedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        titleRow.Children.Add(loadedBadge);

        var backupBadge = new Border { Child = new TextBlock { Text = "SICHERUNG" } };
        Grid.SetColumn(backupBadge, 2);
        backupBadge.Classes.Add("badge");
        backupBadge.Classes.Add("quiet");
        backupBadge.Bind(Visual.IsVisibleProperty, new Binding("IsBackup"));
        titleRow.Children.Add(backupBadge);

        var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        info.Children.Add(details);

        var dateText = new TextBlock { FontSize = 14 };
        dateText.Classes.Add("muted");
        dateText.Bind(TextBlock.TextProperty, new Binding("DateText"));
        details.Children.Add(dateText);

        var separator = new TextBlock { FontSize = 14, Text = "·" };
        separator.Classes.Add("muted");
        details.Children.Add(separator);

        var changedText = new TextBlock { FontSize = 14 };
        changedText.Classes.Add("muted");
        changedText.Bind(TextBlock.TextProperty, new Binding("ChangedText"));
        details.Children.Add(changedText);

        // Umbenennen
        var renameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // Spans both columns so the editor gets the full row width while the action panel is
        // hidden.
        Grid.SetColumn(renameGrid, 0);
        Grid.SetColumnSpan(renameGrid, 2);
        renameGrid.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
        grid.Children.Add(renameGrid);

        // MaxLength stops input at the store's name limit, so a longer name can't be typed here.
        var nameBox = new TextBox { MaxLength = Fotobox.Core.Events.EventStore.MaxNameLength, VerticalAlignment = VerticalAlignment.Center };
        nameBox.Bind(TextBox.TextProperty, new Binding("RenameText"));
        var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A KeyBinding has no DataContext of its own. Using the text box as Source with the path
        // DataContext.ConfirmRenameCommand reaches the same row item that the buttons bind to.
        enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.ConfirmRenameCommand") { Source = nameBox });
        nameBox.KeyBindings.Add(enterBinding);
        var escapeBinding = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        // Escape leaves rename mode through the same route that Enter uses to confirm it.
        escapeBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CancelRenameCommand") { Source = nameBox });
        nameBox.KeyBindings.Add(escapeBinding);
        renameGrid.Children.Add(nameBox);

        var commitButton = new Button { Content = "Umbenennen", Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(commitButton, 1);
        commitButton.Classes.Add("primary");
        // The Enter key and this button call the same command, so both ways of confirming behave
        // the same.
        commitButton.Bind(Button.CommandProperty, new Binding("ConfirmRenameCommand"));
        renameGrid.Children.Add(commitButton);

        var cancelButton = new Button { Content = "Abbrechen", Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(cancelButton, 2);
        cancelButton.Classes.Add("ghost");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelRenameCommand"));
        renameGrid.Children.Add(cancelButton);

        // Aktionen
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 1);
        actions.Bind(Visual.IsVisibleProperty, new Binding("!IsRenaming"));
        grid.Children.Add(actions);

        // This button has no command of its own; clicking it only opens the confirmation flyout.
        var loadButton = new Button { Content = "Laden" };
        loadButton.Classes.Add("ghost");
        loadButton.Classes.Add("load");
        AutomationProperties.SetName(loadButton, "Laden");
        // The fixed width gives the question text a set wrap width inside the flyout.
        var loadPanel = new StackPanel { Spacing = 12, Width = 300 };
        var loadText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        loadText.Bind(TextBlock.TextProperty, new Binding("LoadQuestion"));
        loadPanel.Children.Add(loadText);
        var loadConfirm = new Button { Content = "Laden", HorizontalAlignment = HorizontalAlignment.Stretch };
        loadConfirm.Classes.Add("primary");
        loadConfirm.Bind(Button.CommandProperty, new Binding("LoadCommand"));
        loadPanel.Children.Add(loadConfirm);
        // The flyout opens below the button, with right edges aligned, so it stays in line with
        // the right-hand action column.
        loadButton.Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = loadPanel };
        actions.Children.Add(loadButton);

        var editButton = CreateIconButton("Umbenennen", "Umbenennen", "EventIconEdit");
        editButton.Bind(Button.CommandProperty, new Binding("StartRenameCommand"));
        actions.Children.Add(editButton);

        var duplicateButton = CreateIconButton("Duplizieren", "Duplizieren", "EventIconCopy");
        duplicateButton.Bind(Button.CommandProperty, new Binding("DuplicateCommand"));
        actions.Children.Add(duplicateButton);

        var exportButton = CreateIconButton("Als Datei exportieren (mit eigenen Bildern)", "Exportieren", "EventIconExport");
        // Export is wired as a Click event to the view's OnExport handler rather than to a
        // DataContext command.
        exportButton.Click += OnExport;
        actions.Children.Add(exportButton);

        // Built by hand instead of with CreateIconButton because it also needs the "remove" class
        // and a confirmation flyout.
        var deleteButton = new Button();
        deleteButton.Classes.Add("icon");
        deleteButton.Classes.Add("remove");
        ToolTip.SetTip(deleteButton, "Veranstaltung löschen");
        AutomationProperties.SetName(deleteButton, "Löschen");
        var deletePanel = new StackPanel { Spacing = 12, Width = 260 };
        var deleteText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        deleteText.Bind(TextBlock.TextProperty, new Binding("DeleteQuestion"));
        deletePanel.Children.Add(deleteText);
        var deleteConfirm = new Button { Content = "Löschen", HorizontalAlignment = HorizontalAlignment.Stretch };
        deleteConfirm.Classes.Add("danger");
        deleteConfirm.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        deletePanel.Children.Add(deleteConfirm);
        // The flyout opens to the left of the button, which is the last one in the action panel.
        deleteButton.Flyout = new Flyout { Placement = PlacementMode.LeftEdgeAlignedTop, Content = deletePanel };
        deleteButton.Content = CreateIcon("IconDelete");
        actions.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// Shared setup for plain icon buttons: the "icon" style, a tooltip, an accessibility name and
    /// a resource icon. The caller binds the command or click handler.
    /// </summary>
    private Button CreateIconButton(string tip, string automationName, string iconKey)
    {
        var button = new Button();
        button.Classes.Add("icon");
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, automationName);
        button.Content = CreateIcon(iconKey);
        return button;
    }

    private PathIcon CreateIcon(string resourceKey)
    {
        // FindResource searches from this view through its resource scopes. If the key is not
        // found or is not a Geometry, the as-cast gives null and the icon stays empty instead of
        // throwing.
        return new PathIcon { Data = this.FindResource(resourceKey) as Geometry };
    }
}
