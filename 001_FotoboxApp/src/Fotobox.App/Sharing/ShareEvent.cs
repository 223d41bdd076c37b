using Fotobox.App.Media;
using Fotobox.Core;

namespace Fotobox.App.Sharing;

/// <summary>
/// Worum es auf der Freigabeseite geht – Paar, Anlass, Datum und das Logo.
/// </summary>
/// <param name="Couple">Die Überschrift der Freigabeseite.</param>
/// <param name="Occasion">Zeile darüber.</param>
/// <param name="ShowDate">Das Datum unter der Überschrift anzeigen.</param>
/// <param name="Brand">Absender in der Fußzeile; steht ohne Namen des Paars als Überschrift.</param>
/// <param name="Font">Der Schriftschnitt auf der Freigabeseite.</param>
/// <param name="EventDate">Das Datum der Feier – sonst das Datum des Fotos.</param>
/// <param name="Logo">Pfad zum Logo, falls eines da ist.</param>
/// <param name="LogoDark">Ob das Logo dunkel ist und einen hellen Grund braucht.</param>
public sealed record ShareEvent(
    string Couple,
    string Occasion,
    bool ShowDate,
    string Brand,
    string Font,
    DateOnly? EventDate = null,
    string? Logo = null,
    bool LogoDark = false)
{
    /// <summary>
    /// All texts are empty and there is no logo. "modern" matches the font that From falls back to
    /// when none is set.
    /// </summary>
    public static ShareEvent Empty { get; } = new("", "", false, "", "modern");

    /// <summary>
    /// Entnimmt den Einstellungen, was auf der Freigabeseite steht. Das Logo kommt mit,
    /// wenn ein Ordner angegeben ist, in dem es gesucht wird.
    /// </summary>
    public static ShareEvent From(AppSettings settings, string? assetsFolder = null)
    {
        // Without a folder no logo is looked up, so Logo stays null and LogoDark stays false.
        var logo = assetsFolder is null
            ? null
            : CompanyLogo.PathFor(settings, assetsFolder, CompanyLogoPlace.SharePage);

        // Der voreingestellte Name des Herstellers zählt nicht als Absender.
        var brand = settings.BrandName?.Trim();

        // Null lines become "" after trimming. A blank brand, or one equal to the maker name,
        // becomes "" so the footer shows that name only once.
        return new ShareEvent(
            Couple: settings.Design.Line1?.Trim() ?? "",
            Occasion: settings.Design.Line2?.Trim() ?? "",
            ShowDate: settings.Design.ShowDate,
            Brand: brand is { Length: > 0 } && brand != "Fotobox von EvsaTo" ? brand : "",
            Font: settings.Design.Font ?? "modern",
            EventDate: settings.Design.EventDate,
            Logo: logo,
            LogoDark: logo is not null && CompanyLogo.IsDark(logo));
    }
}
