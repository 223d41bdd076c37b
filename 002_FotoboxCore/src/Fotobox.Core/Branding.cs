using System.Reflection;

namespace Fotobox.Core;

/// <summary>Produktname, Hersteller, Versionsnummer.</summary>
public static class Branding
{
    /// <summary>
    /// ProductName and Vendor are const, so assemblies that reference them compile the value in and
    /// must be rebuilt after a change.
    /// </summary>
    public const string ProductName = "Fotobox";
    public const string Vendor = "EvsaTo";
    /// <summary>
    /// Joining two constants is itself a constant, so FullName follows any change to either part.
    /// </summary>
    public const string FullName = ProductName + " von " + Vendor;

    /// <summary>Wo die Fotobox prüft, ob eine neuere Version bereitliegt.</summary>
    public const string UpdateUrl = "https://fotobox-updates.pd-elbenor.example/";

    /// <summary>Wo der Kunde die Software kauft.</summary>
    public const string ShopUrl = "https://www.evsato.example/products/fotobox-software?utm_source=app&utm_medium=testversion&utm_campaign=fotobox-software";

    /// <summary>Aktionspreis bis zu diesem Tag einschließlich. Danach gilt der ursprünglich geplante Preis.</summary>
    public static readonly DateOnly IntroPriceLastDay = new(2026, 12, 13);

    /// <summary>Preisnennung für die Einstellungsseite, nach dem Tag gerechnet.</summary>
    public static string PriceHint(DateOnly today) => today <= IntroPriceLastDay
        ? "Bis 13.12. nur 99 € statt 129 €, einmalig, ohne Abo."
        : "129 €, einmalig, ohne Abo.";

    /// <summary>
    /// Die Adresse ohne <c>https://</c> und ohne Anhang, so wie der Kunde sie liest und
    /// eintippt. Aus der einen Adresse oben abgeleitet, damit sie nicht doppelt steht.
    /// </summary>
    public static string ShopAddress => ShopUrl.Split('?')[0].Replace("https://", "", StringComparison.Ordinal);
    public const string SupportMail = "Mail@EvsaTo.example";

    /// <summary>
    /// Versionsnummer aus der Baugruppe, ohne den Teil nach dem Pluszeichen.
    /// </summary>
    public static string Version { get; } =
        typeof(Branding).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";
}
