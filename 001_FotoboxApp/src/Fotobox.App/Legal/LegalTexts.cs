using System.Text;
using Avalonia.Platform;

namespace Fotobox.App;

/// <summary>
/// Der Lizenzvertrag und die Drittanbieter-Hinweise, eingebettet als Assets und beim ersten Zugriff geladen.
/// </summary>
public static class LegalTexts
{
    /// <summary>
    /// Lazy loads each text once. Since Load catches its errors, the "missing" text is what stays
    /// cached.
    /// </summary>
    private static readonly Lazy<string> EulaText = new(() => Load("Lizenzvertrag.txt"));
    private static readonly Lazy<string> ThirdPartyText = new(() => Load("Drittanbieter-Lizenzen.txt"));

    /// <summary>Die EULA. Änderung des Inhalts ändert die Version.</summary>
    public static string Eula => EulaText.Value;

    /// <summary>Die ersten 16 Hex-Zeichen des SHA-256 über den Text der EULA.</summary>
    public static string EulaVersion =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Eula))).Substring(0, 16);

    /// <summary>Die Drittanbieter-Lizenzen.</summary>
    public static string ThirdParty => ThirdPartyText.Value;

    /// <summary>Liest ein eingebettetes Text-Asset.</summary>
    private static string Load(string name)
    {
        try
        {
            // The avares URI points to an asset embedded in the Fotobox assembly.
            using var stream = AssetLoader.Open(new Uri("avares://Fotobox/Assets/" + name));
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Eingebettetes Asset: eine fehlende Datei ist ein Baufehler und wird protokolliert.
            App.LogError(ex);
            // A placeholder instead of an exception. EulaVersion then hashes this text, so the
            // version differs from the real EULA.
            return name + " fehlt in dieser Version.";
        }
    }
}
