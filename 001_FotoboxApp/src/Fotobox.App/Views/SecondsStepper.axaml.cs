/*
 * A user control for choosing a whole number of seconds with less and more buttons; Value binds
 * two-way by default. Any change to Value, Minimum or Maximum reaches OnPropertyChanged, which
 * calls Refresh to redraw the text and the buttons' enabled states. Clicks go through Step, which
 * clamps before writing Value, so that write in turn triggers Refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Fotobox.App.Views;

public partial class SecondsStepper : UserControl
{
    public static readonly StyledProperty<int> ValueProperty =
        AvaloniaProperty.Register<SecondsStepper, int>(nameof(Value), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<int> MinimumProperty =
        AvaloniaProperty.Register<SecondsStepper, int>(nameof(Minimum), 1);

    public static readonly StyledProperty<int> MaximumProperty =
        AvaloniaProperty.Register<SecondsStepper, int>(nameof(Maximum), 60);

    public SecondsStepper()
    {
        InitializeComponent();
        // InitializeComponent must run first because Refresh uses the named parts. With the
        // defaults (Value 0, Minimum 1, Maximum 60), this shows "0 Sekunden", with Less disabled
        // and More enabled.
        Refresh();
    }

    /// <summary>Current number of seconds.</summary>
    public int Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Lowest selectable value.</summary>
    public int Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>Highest selectable value.</summary>
    public int Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>Canonical display text for a second count.</summary>
    public static string Format(int seconds) => seconds == 1 ? "1 Sekunde" : $"{seconds} Sekunden";

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ValueProperty || change.Property == MinimumProperty || change.Property == MaximumProperty)
        {
            Refresh();
        }
    }

    // Less is disabled at the lower bound, more at the upper bound.
    private void OnLess(object? sender, RoutedEventArgs e) => Step(-1);

    private void OnMore(object? sender, RoutedEventArgs e) => Step(1);

    private void Step(int by)
    {
        // Max(Minimum, Maximum) keeps Clamp from throwing when the bounds are inverted: with
        // Minimum 5 and Maximum 3, the upper bound becomes 5.
        var next = System.Math.Clamp(Value + by, Minimum, System.Math.Max(Minimum, Maximum));
        // Writing only a different value avoids raising a property change that carries no change.
        if (next != Value)
        {
            Value = next;
        }
    }

    private void Refresh()
    {
        ValueText.Text = Format(Value);
        LessButton.IsEnabled = Value > Minimum;
        MoreButton.IsEnabled = Value < Maximum;
    }
}
