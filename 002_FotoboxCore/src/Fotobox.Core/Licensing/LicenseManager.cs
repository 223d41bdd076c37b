using System.Security.Cryptography;

namespace Fotobox.Core.Licensing;

/// <summary>
/// Der Lizenzschlüssel dieses Rechners: prüft, speichert in <see cref="AppSettings.LicenseKey"/> und entfernt ihn.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Die öffentlichen Schlüssel, gegen die diese Version prüft. Für diese Version ist keiner
    /// erstellt worden, daher ist die Liste leer und kein Schlüssel schaltet sie frei.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, ECDsa> EmbeddedPublicKeys = new Dictionary<byte, ECDsa>();

    private readonly SettingsStore settings;
    private readonly IReadOnlyDictionary<byte, ECDsa> publicKeys;

    public LicenseManager(SettingsStore settings) : this(settings, EmbeddedPublicKeys) { }

    /// <summary>Nur für Tests: prüft gegen das eigene Schlüsselpaar des Tests.</summary>
    internal LicenseManager(SettingsStore settings, IReadOnlyDictionary<byte, ECDsa> publicKeys)
    {
        this.settings = settings;
        this.publicKeys = publicKeys;
        if (settings.Load().LicenseKey is { Length: > 0 } stored)
        {
            Current = LicenseKey.Read(stored, publicKeys, out var error);
            StoredKeyProblem = error;
        }
    }

    public License? Current { get; private set; }

    public bool IsLicensed => Current != null;

    /// <summary>Warum der gespeicherte Schlüssel beim Start nicht galt, sonst <c>null</c>.</summary>
    public string? StoredKeyProblem { get; private set; }

    public event Action? Changed;

    /// <summary>Schaltet mit dem Schlüssel frei. <c>null</c> heißt geklappt, sonst der Grund für den roten Kasten.</summary>
    public string? Activate(string? keyText)
    {
        if (string.IsNullOrWhiteSpace(keyText))
            return "Bitte den Lizenzschlüssel aus der E-Mail eingeben.";
        if (ShortLicenseKey.IsShortKey(keyText))
            return "Kurze Schlüssel (XXXXX-XXXXX) kann diese Version nicht prüfen. Bitte den langen Lizenzschlüssel aus der E-Mail einfügen, er beginnt mit FOTOBOX-.";

        var license = LicenseKey.Read(keyText, publicKeys, out var error);
        if (license is null)
            return error;

        // Gespeichert wird der Schlüssel in seiner gewohnten Form, ohne Reste aus der E-Mail.
        var key = LicenseKey.Format(new string([.. LicenseKey.Clean(keyText).Where(char.IsAsciiLetterOrDigit)]).ToUpperInvariant());
        settings.Update(s => s.LicenseKey = key);
        Current = license;
        StoredKeyProblem = null;
        Changed?.Invoke();
        return null;
    }

    /// <summary>Die mitgelieferte Hauslizenz, geprüft wie jeder andere Schlüssel. Ohne Schlüssel passiert nichts.</summary>
    public void ActivateHouseLicense(string? key)
    {
        if (key is null || IsLicensed) return;
        var problem = Activate(key);
        StoredKeyProblem ??= problem;
    }

    /// <summary>Entfernt den Schlüssel von diesem Rechner; danach gilt wieder die Testzeit.</summary>
    public void Remove()
    {
        settings.Update(s => s.LicenseKey = null);
        Current = null;
        StoredKeyProblem = null;
        Changed?.Invoke();
    }
}
