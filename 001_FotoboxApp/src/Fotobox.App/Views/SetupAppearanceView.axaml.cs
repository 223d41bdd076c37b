using Avalonia;
using Avalonia.Controls;

namespace Fotobox.App.Views;

public partial class SetupAppearanceView : UserControl
{
    public SetupAppearanceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Ab 760 Breite stehen Schrift- und Layoutauswahl rechts neben den Texten, darunter reicht eine Spalte fuer alles.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        var wide = e.NewSize.Width >= 760;
        // Each placement is set in both branches, so crossing 760 either way fully restores the
        // other layout.
        Grid.SetColumnSpan(Texts, wide ? 1 : 3);
        Grid.SetColumn(Choices, wide ? 2 : 0);
        Grid.SetColumnSpan(Choices, wide ? 1 : 3);
        Grid.SetRow(Choices, wide ? 0 : 1);
        // The gap applies only when Choices is stacked below Texts.
        Choices.Margin = wide ? new Thickness(0) : new Thickness(0, 36, 0, 0);
    }
}
