using System.Diagnostics;
using Fotobox.Core;

namespace Fotobox.App;

/// <summary>
/// Ein mitgeliefertes Treiberpaket: Ordner unter <c>Treiber</c> mit den originalen Dateien des
/// Herstellers (<c>.inf</c> samt zugehörigen <c>.sys</c>/<c>.cat</c>/<c>.dll</c>).
/// </summary>
public sealed record BundledDriver(string Name, string Folder);

/// <summary>Link zur Treiberseite eines Druckerherstellers.</summary>
public sealed record DriverDownload(string Printer, string Url);

/// <summary>
/// Treiber für die Sublimationsdrucker (Citizen, DNP, …): Mitgelieferte Pakete werden mit
/// <c>pnputil</c> installiert, weitere gibt es über die Herstellerseiten.
/// </summary>
public sealed class DriverService
{
    /// <summary>Unterordner direkt in der Fotobox-Installation.</summary>
    public const string FolderName = "Treiber";

    private readonly string _root;

    public DriverService(string? root = null) => _root = root ?? Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>Alle mitgelieferten Treiberpakete, alphabetisch sortiert.</summary>
    public IReadOnlyList<BundledDriver> Bundled() => !Directory.Exists(_root)
        ? Array.Empty<BundledDriver>()
        : [.. Directory.GetDirectories(_root)
            .Where(d => Directory.EnumerateFiles(d, "*.inf", SearchOption.AllDirectories).Any())
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .Select(d => new BundledDriver(Path.GetFileName(d), d))];

    /// <summary>
    /// Welche <c>.inf</c> im Paket passt: bevorzugt eine mit einem 64-Bit-Kennzeichen im Pfad, sonst eine
    /// ohne 32-Bit-Kennzeichen. Von den passenden wird der Ordner mit dem kürzesten Pfad genommen.
    /// </summary>
    public static string? SelectInfPattern(string driverFolder)
    {
        // Relative paths keep the install location above driverFolder out of the token check.
        var all = Directory.EnumerateFiles(driverFolder, "*.inf", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(driverFolder, f)).ToList();
        var bit64 = all.Where(f => PathHas(f, "x64", "amd64", "64bit", "64-bit", "win64")).ToList();
        // If any 64-bit path exists, unmarked folders are ignored. Example: "x64\a.inf",
        // "Win32\b.inf", "c.inf" gives "x64". Without "x64\a.inf" it gives "", the package folder
        // itself.
        var best = (bit64.Count > 0 ? bit64 : [.. all.Where(f => !PathHas(f, "x86", "i386", "32bit", "32-bit", "win32"))])
            .Select(Path.GetDirectoryName)
            .OrderBy(d => d?.Length ?? 0)
            .FirstOrDefault();
        // A wildcard is returned, so pnputil adds every .inf in the chosen folder.
        return best is null ? null : Path.Combine(driverFolder, best, "*.inf");
    }

    internal static bool PathHas(string path, params string[] tokens)
    {
        // Tokens match substrings of each segment, including the file name, so "drvx64.inf" also
        // counts as 64-bit.
        return path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Any(part => tokens.Any(t => part.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Installiert ein mitgeliefertes Paket mit <c>pnputil /add-driver … /install</c> (löst die
    /// UAC-Aufforderung aus, deshalb „runas“). Gibt die Meldung fürs Fenster zurück.
    /// </summary>
    public async Task<string> InstallAsync(BundledDriver driver)
    {
        if (!OperatingSystem.IsWindows()) return "Treiber lassen sich nur unter Windows installieren.";
        var pattern = SelectInfPattern(driver.Folder);
        if (pattern is null) return $"Im Treiberordner „{driver.Name}“ ist keine passende .inf-Datei für 64-Bit-Windows.";

        // Verb "runas" only takes effect with UseShellExecute = true, which is what raises the
        // elevation prompt.
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
            Arguments = $"/add-driver \"{pattern}\" /install",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            using var process = Process.Start(start);
            // With shell execute, Process.Start may return null instead of throwing.
            if (process is null) return "Die Treiberinstallation ließ sich nicht starten.";
            await process.WaitForExitAsync().ConfigureAwait(false);
            // Exit code 3010 is the Windows "reboot required" code. 259 is treated as success too,
            // and its message says to plug the printer in afterwards.
            return process.ExitCode switch
            {
                0 or 259 => $"Treiber „{driver.Name}“ ist installiert. Jetzt den Drucker per USB anschließen und einschalten; Windows richtet ihn dann ein. Danach Windows neu starten.",
                3010 => $"Treiber „{driver.Name}“ installiert. Bitte Windows neu starten, dann den Drucker anschließen.",
                int code => $"Die Treiberinstallation ist fehlgeschlagen (pnputil meldet {code}). " +
                            "Alternativ den Installer des Herstellers verwenden."
            };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return "Abgebrochen: Für den Treiber braucht Windows die Bestätigung als Administrator.";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.LogError(ex);
            return "Die Treiberinstallation ließ sich nicht starten: " + ex.Message;
        }
    }

    /// <summary>Downloadseiten der Druckerhersteller.</summary>
    public static IReadOnlyList<DriverDownload> Downloads { get; } =
    [
        new("DNP (DS620, DS-RX1 HS, DS40, DS820, QW410)", "https://dnpphoto.eu/downloads/"),
        new("Citizen (CX-02, CY-02, CZ-01)", "https://www.citizen-systems.com/en/support/drivers-and-tools"),
        new("Sinfonia (CS2, S3, CE1)", "https://www.sinfoniaphoto.com/support/downloads/"),
        new("Mitsubishi (CP-D70DW, CP-D707DW, CP-D80DW, CP-D90DW)", "https://www.mitsubishielectric.com/printer/dowmload-01/"),
        new("Kodak (305, 6800, 6850, 6900, 6950)", "https://business.kodakmoments.com/retailers/retailers-support-downloads"),
        new("HiTi (P525L, P910L)", "https://www.hiti.com/support/download.aspx?MenuID=72&lang=EN"),
        new("Canon SELPHY CP1300 (der CP1500 braucht keinen Treiber)", "https://asia.canon/en/support/0100892509")
    ];
}
