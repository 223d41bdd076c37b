/*
 * Maps font keys to Avalonia font families for panel texts, buttons and tickets. Family resolves
 * null, empty and the built-in keys to fixed families; any other key is taken as an installed
 * family name, built once through FamilyOf and kept in Cache. Installed lists the system family
 * names that can serve as such keys.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Fotobox.App.Media;

/// <summary>Fonts for panel texts, buttons and tickets. An empty key means the default font.</summary>
public static class StartFonts
{
    /// <summary>The clean system font of the list.</summary>
    public const string Clear = "klar";

    /// <remarks>Shipped with the app, so every machine shows it.</remarks>
    private static readonly FontFamily Modern = new("fonts:Inter#Inter");

    private static readonly FontFamily Classic = new("avares://Fotobox/Assets/Fonts#Cormorant Garamond, Georgia, Times New Roman");
    private static readonly FontFamily Script = new("avares://Fotobox/Assets/Fonts#Pinyon Script, Segoe Script, Snell Roundhand");
    /// <summary>
    /// Bahnschrift is tried first; a machine without it falls through the comma list to the shipped
    /// Inter.
    /// </summary>
    private static readonly FontFamily Bahnschrift = new("Bahnschrift, fonts:Inter#Inter");
    /// <summary>
    /// One entry per distinct non-built-in key, so each name is parsed once; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> Cache = [];

    /// <summary>The fixed choices.</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> BuiltIn =
    [
        ("modern", "Modern"),
        ("klassisch", "Klassisch"),
        ("handschrift", "Handschrift"),
        (Clear, "Klar")
    ];

    /// <summary>Installed families, sorted, without empty, hidden ('.') and vertical ('@') names.</summary>
    public static IReadOnlyList<string> Installed()
    {
        try
        {
            return FontManager.Current.SystemFonts.Select(f => f.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith('.') && !n.StartsWith('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            // A failed enumeration leaves only the built-in choices.
            App.LogError(ex);
            return [];
        }
    }

    public static FontFamily Family(string key) => key switch
    {
        null or "" or "modern" => Modern,
        "klassisch" => Classic,
        "handschrift" => Script,
        Clear => Bahnschrift,
        _ => Cache.TryGetValue(key, out var cached)
            ? cached
            : Cache[key] = FamilyOf(key),
    };

    private static FontFamily FamilyOf(string name)
    {
        try
        {
            // Long names and names with resource, path or list separators become Modern; "Arial"
            // becomes "Arial, fonts:Inter#Inter".
            return name.Length > 80 || name.IndexOfAny(['#', '/', '\\', ':', ',']) >= 0
                ? Modern
                : new FontFamily(name + ", fonts:Inter#Inter");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return Modern;
        }
    }
}
