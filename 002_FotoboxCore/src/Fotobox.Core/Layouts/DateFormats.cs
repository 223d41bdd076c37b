using System.Globalization;

namespace Fotobox.Core.Layouts;

/// <summary>
/// How the customer-layout date is rendered.
/// <list type="bullet">
/// <item><description><see cref="Long"/>: "12. Juni 2026" (default)</description></item>
/// <item><description><see cref="Dots"/>: "12 · 06 · 2026"</description></item>
/// <item><description><see cref="Short"/>: "12.06.2026"</description></item>
/// </list>
/// </summary>
public static class DateFormats
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public const string Long = "lang";
    public const string Dots = "punkte";
    public const string Short = "kurz";

    /// <summary>
    /// Any value other than Dots or Short, including an unknown one, falls back to the long form
    /// with German month names, for example "12. Juni 2026".
    /// </summary>
    public static string Format(DateOnly date, string format) => format switch
    {
        Dots => date.ToString("dd · MM · yyyy", German),
        Short => date.ToString("dd.MM.yyyy", German),
        _ => date.ToString("d. MMMM yyyy", German)
    };
}
