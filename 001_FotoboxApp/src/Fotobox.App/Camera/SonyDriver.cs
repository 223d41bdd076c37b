/*
 * Installs the Sony USB camera driver on Windows by running pnputil.exe with elevation over the
 * .inf files in a driver folder, and turns every outcome into a German message for the user.
 * Bundled decides whether a usable folder exists. InstallAsync uses it, falls back to the Manual
 * text when no folder is found, and otherwise starts pnputil and maps its exit code or start
 * failure to a message.
 */
using System.Diagnostics;

namespace Fotobox.App.Camera;

/// <summary>Sony-USB-Treiber (libusbK) – wird unter Windows einmalig über pnputil installiert.</summary>
public static class SonyDriver
{
    public const string Manual =
        "Sony-USB-Treiber: Unter Windows braucht die Kamera einmalig den Treiber „Sony Remote Control Camera“. " +
        "Er ist in dieser Fassung der Fotobox nicht enthalten; bitte beim Support melden (support@fotobox.example). " +
        "Installiert steht die Kamera (eingeschaltet, auf PC-Fernbedienung) im Geräte-Manager unter „libusbK Usb Devices“.";

    /// <summary>Treiber liegen neben dem Programm unter "Sony/Treiber" (werden damit ausgeliefert).</summary>
    public static string BundledFolder => Path.Combine(AppContext.BaseDirectory, "Sony", "Treiber");

    /// <summary>
    /// A null argument falls back to BundledFolder; the folder is returned only if it exists and
    /// holds at least one .inf file, otherwise null.
    /// </summary>
    public static string? Bundled(string? folder = null)
    {
        folder ??= BundledFolder;
        return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.inf").Any() ? folder : null;
    }

    /// <summary>Installiert den Treiber aus der mitgelieferten Datei (als Administrator); gibt eine Meldung für den Benutzer zurück.</summary>
    public static async Task<string> InstallAsync(string? folder = null)
    {
        if (!OperatingSystem.IsWindows())
            return "Treiber lassen sich nur unter Windows installieren.";
        var bundled = Bundled(folder);
        if (bundled is null) return Manual;

        // UseShellExecute must be true for the runas verb to trigger the elevation prompt; the
        // *.inf wildcard is handed to pnputil so every matching driver file is added.
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
            Arguments = "/add-driver \"" + Path.Combine(bundled, "*.inf") + "\" /install",
            UseShellExecute = true,
            Verb = "runas",                 // Windows fragt einmal nach der Administratorberechtigung
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(start);
            if (process is null) return "Die Treiberinstallation ließ sich nicht starten.";
            await process.WaitForExitAsync().ConfigureAwait(false);
            // Exit codes 0 and 259 count as success and 3010 as success needing a restart; any
            // other code is shown with its number.
            return process.ExitCode switch
            {
                0 or 259 => "Sony-USB-Treiber ist installiert. Kamera aus- und wieder einschalten (auf PC-Fernbedienung über USB), dann „Testfoto machen“.",
                3010 => "Sony-USB-Treiber installiert. Bitte Windows neu starten, dann „Testfoto machen“.",
                var other => $"Die Treiberinstallation ist fehlgeschlagen (pnputil meldet {other}).",
            };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // 1223 = Abgebrochen (UAC) – kein Fehler, sondern Absicht.
            if (ex is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 1223)
                return "Abgebrochen: Für den Treiber braucht Windows die Bestätigung als Administrator.";
            // Only start failures other than the cancelled elevation prompt are logged.
            App.LogError(ex);
            return "Die Treiberinstallation ließ sich nicht starten: " + ex.Message;
        }
    }
}
