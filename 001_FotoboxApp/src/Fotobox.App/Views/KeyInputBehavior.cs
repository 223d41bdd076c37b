using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Fotobox.App.Views;

/// <summary>
/// Formatiert das Keypad-Eingabefeld beim Tippen: alle Zeichen werden groß geschrieben,
/// leicht verwechselbare Buchstaben werden auf Ziffern abgebildet (I und L zu 1, O zu 0)
/// und ein Bindestrich nach den ersten fünf Zeichen eingefügt.
///
/// Leerzeichen sowie normale und typografische Bindestriche (U+2010 bis U+2015) werden
/// beim Tippen ignoriert, damit die manuelle Eingabe denselben Code liefert.
/// </summary>
public static class KeyInputBehavior
{
    private const int KeyLength = 10;
    private const string KeyPrefix = "FOTOBOX";

    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("IsEnabled", typeof(KeyInputBehavior));

    static KeyInputBehavior()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBox>((box, e) =>
        {
            // Unsubscribing first keeps the handler attached at most once, even when IsEnabled is
            // set to true repeatedly.
            box.TextChanged -= OnTextChanged;
            if (e.NewValue is bool on && on)
            {
                box.TextChanged += OnTextChanged;
                Apply(box);
            }
        });
    }

    public static bool GetIsEnabled(TextBox box) => box.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(TextBox box, bool value) => box.SetValue(IsEnabledProperty, value);

    private static void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) Apply(box);
    }

    private static void Apply(TextBox box)
    {
        var text = box.Text ?? "";
        var (formatted, caret) = Format(text, box.CaretIndex);
        // Also set for the prefix and for invalid characters, not only for overlong input.
        box.Classes.Set("longKey", formatted is null);

        // Returning when nothing changed is what ends the loop: setting Text raises TextChanged
        // again, and the already formatted text then formats to itself.
        if (formatted is null || formatted == text) return;
        box.Text = formatted;
        box.CaretIndex = caret;
    }

    /// <summary>
    /// Liefert null, wenn die Eingabe "FOTOBOX" enthält, andere Zeichen als Buchstaben,
    /// Ziffern, Leerzeichen oder Bindestriche enthält oder länger als der Code ist –
    /// sie wird dann nicht verändert.
    /// </summary>
    public static (string? Formatted, int Caret) Format(string text, int caret)
    {
        if (text.Contains(KeyPrefix, StringComparison.OrdinalIgnoreCase))
            return (null, caret);

        var letterDigitCount = 0;
        var caretAtLetter = 0;
        var sb = new StringBuilder();
        var sourceIndex = 0;
        while (sourceIndex < text.Length)
        {
            var roleChar = text[sourceIndex];
            if (roleChar is '-' or ' ' or (>= '\u2010' and <= '\u2015'))
            {
                sourceIndex++;
                continue;
            }

            if (!char.IsAsciiLetterOrDigit(roleChar))
                return (null, caret);

            letterDigitCount++;
            // Only kept characters before the caret count, so skipped dashes and spaces do not
            // shift it.
            if (sourceIndex < caret)
                caretAtLetter++;

            var upper = char.ToUpperInvariant(roleChar);
            sb.Append(upper switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => upper
            });
            sourceIndex++;
        }

        // Exactly ten characters are still accepted.
        if (letterDigitCount > KeyLength) return (null, caret);

        var raw = sb.ToString();
        var formatted = raw.Length > 5 ? raw.Substring(0, 5) + "-" + raw.Substring(5) : raw;
        // The inserted dash moves the caret one further only past the fifth character; with
        // "abcdefg" and caret 7 the result is "ABCDE-FG" with caret 8.
        var dashesBefore = caretAtLetter > 5 ? 1 : 0;
        return (formatted, caretAtLetter + dashesBefore);
    }
}
