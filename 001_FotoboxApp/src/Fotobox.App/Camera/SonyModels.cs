using System;
using System.Text.RegularExpressions;

namespace Fotobox.App.Camera;

/// <summary>
/// Macht aus Sonys Gerätekennung (z.B. "ILCE-7M4") einen Anzeigenamen.
/// </summary>
public static partial class SonyModels
{
    public static string DisplayName(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            // Null or blank input falls back to a generic label.
            return "Kamera";
        }

        var name = model.Trim();

        // Ein vorangestelltes "Sony " entfernen; "ILCE-"/"ILCA-" wird zu "Alpha ",
        // "DSC-" faellt weg.
        if (name.StartsWith("Sony ", StringComparison.OrdinalIgnoreCase))
        {
            // Trimming again lets a double space after "Sony " still reach the prefix checks
            // below.
            name = name[5..].Trim();
        }

        if (name.StartsWith("ILCE-", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("ILCA-", StringComparison.OrdinalIgnoreCase))
        {
            name = "Alpha " + name[5..];
        }
        else if (name.StartsWith("DSC-", StringComparison.OrdinalIgnoreCase))
        {
            name = name[4..];
        }

        // Eine Generation "M2" bis "M9" am Ende wird, abgesetzt durch ein Leerzeichen,
        // als roemische Zahl geschrieben, sofern davor ein Buchstabe oder eine Ziffer steht.
        var match = Generation().Match(name);
        // The preceding letter or digit keeps a bare "M4" from being rewritten, while "Alpha 7M4"
        // becomes "Alpha 7 IV".
        if (match.Success && match.Index > 0 && char.IsLetterOrDigit(name[match.Index - 1]))
        {
            var number = match.Groups[1].Value switch
            {
                "2" => "II",
                "3" => "III",
                "4" => "IV",
                "5" => "V",
                "6" => "VI",
                "7" => "VII",
                "8" => "VIII",
                _ => match.Groups[1].Value,
            };

            // A trailing "A" is attached to the numeral without a space, so "7M3A" becomes "7
            // IIIA".
            name = name[..match.Index] + " " + number + match.Groups[2].Value;
        }

        return name;
    }

    // Generationskennung "M2" bis "M9" am Ende, optional gefolgt von "A".
    [GeneratedRegex("M([2-9])(A?)$")]
    private static partial Regex Generation();
}
