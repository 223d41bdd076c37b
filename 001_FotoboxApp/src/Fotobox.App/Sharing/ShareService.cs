using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.ComponentModel;
using Fotobox.Core;
using Fotobox.Core.Sharing;
using QRCoder;

namespace Fotobox.App.Sharing;

/// <summary>
/// Verbindet Teilen und WLAN-Server: legt die Kopie für das Netz an, richtet die
/// Adressen für den QR-Code ein und öffnet den Port in der Firewall.
/// </summary>
public sealed partial class ShareService : IDisposable
{
    /// <summary>Ordner der Kopien fürs Netz.</summary>
    public const string WebFolderName = "Teilen";
    public Func<bool> IsLocked { get; set; } = () => false;

    /// <summary>
    /// Der Firewall-Eintrag trägt einen festen Namen, damit der alte Eintrag vor dem
    /// Anlegen entfernt werden kann und keiner doppelt steht.
    /// </summary>
    public const string FirewallRuleName = "Fotobox Teilen";

    /// <summary>Längste Kante der Kopie fürs Netz.</summary>
    public const int WebMaxSide = 2400;
    public const int WebQuality = 88;

    public ShareService(FotoboxDatabase database)
    {
        Store = new ShareStore(database);
        Server = new ShareServer(Store);
    }

    public ShareStore Store { get; }
    public string AssetsFolder { get; init; }
    public ShareServer Server { get; }
    public string? Error { get; private set; }

    /// <summary>Freigabe einschalten oder nach einer Einstellung nachziehen: den Server nur bei Änderung
    /// neu starten, sonst bricht er das Herunterladen laufender Gäste ab.</summary>
    public void Apply(AppSettings settings)
    {
        Error = null;
        Server.Event = ShareEvent.From(settings, AssetsFolder);
        Server.SlideshowEnabled = settings.SlideshowWebEnabled;
        Server.SlideshowSeconds = settings.SlideshowSlideSeconds;
        Server.RefreshSlideshow();
        if (!settings.SharingEnabled)
        {
            Server.Stop();
            return;
        }
        // Auf einer gesperrten Anlage läuft kein Server, der Grund erscheint in der Teilen-Seite.
        if (IsLocked())
        {
            Server.Stop();
            Error = "Die 14 Tage Testzeit sind abgelaufen. Teilen läuft erst wieder mit Lizenzschlüssel (Lizenz & Updates).";
            return;
        }
        if (Server.IsRunning && Server.Port == settings.SharePort) return;
        try { Server.Start(settings.SharePort); }
        catch (SocketException ex)
        {
            Error = $"Port {settings.SharePort} ist belegt oder gesperrt ({ex.SocketErrorCode}). Unter Teilen einen anderen wählen.";
            App.LogError(ex,
                FehlerBereich.Teilen, FehlerSchwere.Warnung,
                "Teilen-Server startet nicht: " + Error + " Gäste können keine QR-Codes abrufen.");
        }
    }

    /// <summary>
    /// Legt die Kopie fürs Netz an und gibt die Adresse für den QR-Code zurück,
    /// null, wenn das Teilen nicht läuft oder keine Adresse da ist.
    /// </summary>
    public string? Share(string path, AppSettings settings)
    {
        if (!settings.SharingEnabled || !Server.IsRunning) return null;
        if (Address(settings) is not { } address) return null;
        // Die Darstellung der Gast-Seiten bei jedem Teilen frisch aus den Einstellungen setzen.
        Server.Event = ShareEvent.From(settings, AssetsFolder);
        var id = Store.Create(WebVersion(path, settings.Sharpening));
        return $"http://{address}:{Server.Port}/f/{id}";
    }

    /// <summary>
    /// Die Adresse, die in den QR-Code kommt: die gewählte, wenn es sie gibt, dann
    /// 192.168.137.1 (Windows-Hotspot), dann die erste private, dann irgendeine.
    /// </summary>
    public static string? Address(AppSettings settings)
    {
        var candidates = LocalAddresses();
        if (settings.ShareAddress is { } chosen && candidates.Contains(chosen)) return chosen;
        return candidates.FirstOrDefault(a => a == "192.168.137.1")
            ?? candidates.FirstOrDefault(IsPrivate) ?? candidates.FirstOrDefault();
    }

    public static IReadOnlyList<string> LocalAddresses()
    {
        try
        {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
        }
        // Ohne abfragbares Netz bleibt die Liste leer.
        catch (NetworkInformationException) { return Array.Empty<string>(); }
    }

    private static bool IsPrivate(string address) =>
        address.StartsWith("192.168.", StringComparison.Ordinal) || address.StartsWith("10.", StringComparison.Ordinal)
        || (address.StartsWith("172.", StringComparison.Ordinal) && int.TryParse(address.Split('.')[1], out var second) && second is >= 16 and <= 31);

    public static byte[] QrPng(string text, int pixelsPerModule = 12)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    /// <summary>
    /// Inhalt des WLAN-QR-Codes im WIFI:-Format: WPA mit Passwort, ohne Passwort ein offenes Netz.
    /// </summary>
    public static string WifiQrText(string name, string password)
    {
        string Escape(string value) => new StringBuilder(value)
            .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace(":", "\\:").Replace("\"", "\\\"").ToString();
        return string.IsNullOrEmpty(password)
            ? $"WIFI:T:nopass;S:{Escape(name)};;"
            : $"WIFI:T:WPA;S:{Escape(name)};P:{Escape(password)};;";
    }

    /// <summary>
    /// Gibt den Port in der Windows-Firewall frei, damit Gäste im WLAN den Server
    /// erreichen. Braucht einmalig die Bestätigung als Administrator.
    /// </summary>
    public static async Task<string> OpenFirewallAsync(int port)
    {
        if (!OperatingSystem.IsWindows())
            return "Die Firewall wird nur unter Windows eingerichtet.";
        var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        var parameters = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            Arguments = $"/c \"\"{netsh}\" advfirewall firewall delete rule name=\"{FirewallRuleName}\" >nul & "
                      + $"\"{netsh}\" advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={port} profile=any\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(parameters);
            if (process is null) return "Die Firewall-Einstellung ließ sich nicht starten.";
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0
                ? $"Firewall freigegeben: Port {port} ist aus dem WLAN erreichbar."
                : $"Die Firewall-Freigabe ist fehlgeschlagen (Code {process.ExitCode}).";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return "Abgebrochen: Für die Firewall braucht Windows die Bestätigung als Administrator.";   // Abbrechen in der UAC-Abfrage
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            App.LogError(ex,
                FehlerBereich.Teilen, FehlerSchwere.Warnung,
                "Firewall-Freigabe für Teilen ließ sich nicht starten: " + ex.Message);
            return "Die Firewall-Einstellung ließ sich nicht starten: " + ex.Message;
        }
    }

    public void Dispose() => Server.Dispose();
}
