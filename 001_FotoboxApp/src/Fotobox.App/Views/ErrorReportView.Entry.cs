/*
 * Builds, in code rather than markup, one expandable entry of the error report: a button whose
 * content is a header row above a details panel. Every value comes from a binding by property
 * name, resolved against whatever DataContext the returned button inherits, so the item object
 * must expose IsExpanded, ToggleCommand, Text, Meta, TimeText and the other bound names. Clicking
 * runs ToggleCommand, and IsExpanded drives both the button's "expanded" class and the visibility
 * of the details. Styles select parts by the CSS-like classes added here.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fotobox.App.Views;

public partial class ErrorReportView : UserControl
{
    private Control BuildEntry()
    {
        var button = new Button();
        button.Classes.Add("entry");
        // The class follows IsExpanded, so styles can match "entry.expanded" to show the open
        // state.
        button.BindClass("expanded", new Binding("IsExpanded"), null!);
        button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        // Screen readers announce the entry by its Text, because the button's content is a panel
        // and not a string.
        button.Bind(AutomationProperties.NameProperty, new Binding("Text"));

        var content = new StackPanel();
        button.Content = content;

        // The three columns hold the area dot (sized to content), the title stack (taking the
        // remaining width) and the time/pill stack (sized to content).
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        content.Children.Add(header);

        var areaDot = new Border();
        header.Children.Add(areaDot);
        areaDot.Classes.Add("areaDot");
        // These three class bindings are independent, so more than one class can be set at once;
        // the styles decide the result.
        areaDot.BindClass("warning", new Binding("IsWarning"), null!);
        areaDot.BindClass("error", new Binding("IsError"), null!);
        areaDot.BindClass("resolved", new Binding("IsResolved"), null!);

        var areaIcon = new PathIcon();
        areaDot.Child = areaIcon;
        areaIcon.Classes.Add("area");
        // Data is not set here; the AreaIcon value reaches this icon only through Tag.
        areaIcon.Bind(TagProperty, new Binding("AreaIcon"));

        var titleStack = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(titleStack);
        Grid.SetColumn(titleStack, 1);

        var title = new TextBlock();
        titleStack.Children.Add(title);
        title.Classes.Add("entryText");
        title.Bind(TextBlock.TextProperty, new Binding("Text"));

        var meta = new TextBlock();
        titleStack.Children.Add(meta);
        meta.Classes.Add("entryMeta");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));

        var sideStack = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        header.Children.Add(sideStack);
        Grid.SetColumn(sideStack, 2);

        var timeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        sideStack.Children.Add(timeRow);

        var time = new TextBlock();
        timeRow.Children.Add(time);
        time.Classes.Add("entryTime");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.VerticalAlignment = VerticalAlignment.Center;

        var chevron = new PathIcon();
        timeRow.Children.Add(chevron);
        chevron.Classes.Add("chevron");
        // The lookup runs once, at build time. If the resource is missing or is not a Geometry,
        // the chevron keeps no geometry.
        if (this.TryFindResource("ReportIconChevron", out var chevronData))
            chevron.Data = chevronData as Geometry;

        var pillRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        sideStack.Children.Add(pillRow);

        var newPill = new Border();
        pillRow.Children.Add(newPill);
        newPill.Classes.Add("pill");
        newPill.Classes.Add("new");
        // Each pill is shown or hidden by its own flag, so any combination, including none, can
        // appear in the row.
        newPill.Bind(IsVisibleProperty, new Binding("IsNew"));
        newPill.Child = new TextBlock { Text = "NEU" };

        var countPill = new Border();
        pillRow.Children.Add(countPill);
        countPill.Classes.Add("pill");
        countPill.Bind(IsVisibleProperty, new Binding("HasCount"));
        var countText = new TextBlock();
        countPill.Child = countText;
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));

        var attemptsPill = new Border();
        pillRow.Children.Add(attemptsPill);
        attemptsPill.Classes.Add("pill");
        attemptsPill.Bind(IsVisibleProperty, new Binding("HasAttempts"));
        var attemptsText = new TextBlock();
        attemptsPill.Child = attemptsText;
        attemptsText.Bind(TextBlock.TextProperty, new Binding("AttemptsText"));

        var resolvedPill = new Border();
        pillRow.Children.Add(resolvedPill);
        resolvedPill.Classes.Add("pill");
        resolvedPill.Classes.Add("resolved");
        resolvedPill.Bind(IsVisibleProperty, new Binding("IsResolved"));
        resolvedPill.Child = new TextBlock { Text = "behoben" };

        var details = new Border();
        content.Children.Add(details);
        details.Classes.Add("details");
        // This is the same flag as the button's "expanded" class, so the visible panel and the
        // styled state stay in step.
        details.Bind(IsVisibleProperty, new Binding("IsExpanded"));

        var detailsStack = new StackPanel { Spacing = 10 };
        details.Child = detailsStack;

        var message = new TextBlock();
        detailsStack.Children.Add(message);
        message.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        message.FontSize = 13.5;
        message.TextWrapping = TextWrapping.Wrap;
        // GetResourceObservable keeps the foreground updated when the resource changes, such as on
        // a theme switch. The chevron lookup above does not follow such changes.
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextBrush"));

        var technicalStack = new StackPanel { Spacing = 4 };
        detailsStack.Children.Add(technicalStack);
        technicalStack.Bind(IsVisibleProperty, new Binding("HasTechnicalDetails"));

        var technicalLabel = new TextBlock();
        technicalStack.Children.Add(technicalLabel);
        technicalLabel.Classes.Add("label");
        technicalLabel.Text = "Technische Einzelheiten";
        technicalLabel.Margin = new Thickness(0, 0, 0, 0);

        // A SelectableTextBlock lets the user select and copy the technical text. It derives from
        // TextBlock, so the TextBlock.TextProperty binding applies.
        var technicalText = new SelectableTextBlock();
        technicalStack.Children.Add(technicalText);
        technicalText.Bind(TextBlock.TextProperty, new Binding("TechnicalDetails"));
        technicalText.FontSize = 12;
        technicalText.TextWrapping = TextWrapping.Wrap;
        // The names are a fallback list, tried in order until one is available on the platform.
        technicalText.FontFamily = new FontFamily("Consolas, Menlo, monospace");
        technicalText.Bind(TextBlock.ForegroundProperty, technicalText.GetResourceObservable("MutedTextBrush"));

        return button;
    }
}
