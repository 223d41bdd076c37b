using System.Text.RegularExpressions;

namespace Fotobox.Core.Licensing;

/// <summary>
/// Die kurzen Schlüssel »XXXXX-XXXXX«: 10 Zeichen im Crockford-Alphabet. Prüfen lässt sich ein
/// kurzer Schlüssel in dieser Version nicht, <see cref="LicenseManager.Activate"/> lehnt ihn ab.
/// </summary>
public static partial class ShortLicenseKey
{
    /// <summary>Die kurzen Schlüssel in eingefügtem Text, etwa einer ganzen E-Mail, jeder einmal.</summary>
    public static IReadOnlyList<string> Find(string text) =>
        [.. InText().Matches(LicenseKey.Clean(text, keepPrefix: true)).Select(m => m.Value).Distinct()];

    /// <summary>Ob die Eingabe allein ein kurzer Schlüssel ist, mit oder ohne Bindestrich, groß oder klein.</summary>
    internal static bool IsShortKey(string text) => Alone().IsMatch(LicenseKey.Clean(text));

    // Gruppen eines langen Schlüssels (»FOTOBOX-XXXXX-XXXXX-…«) hängen an Bindestrichen und zählen nicht.
    [GeneratedRegex("(?<![0-9A-Za-z-])[0-9A-HJKMNP-TV-Z]{5}-[0-9A-HJKMNP-TV-Z]{5}(?![0-9A-Za-z-])")]
    private static partial Regex InText();

    [GeneratedRegex("^[0-9A-Z]{5}-?[0-9A-Z]{5}$", RegexOptions.IgnoreCase)]
    private static partial Regex Alone();
}
