using System;
using System.Diagnostics;

namespace Fotobox.App;

/// <summary>Öffnet eine Datei, einen Ordner oder eine Adresse mit der zugehörigen
/// Systemanwendung und gibt im Fehlerfall die Meldung zurück.</summary>
public static class SystemLauncher
{
    public static string? Open(string target)
    {
        try
        {
            // Shell execution lets the OS choose the associated application, so folders and
            // addresses open instead of failing as executables.
            Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            return null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // Only launch failures become a message; other exceptions propagate.
            return e.Message;
        }
    }
}
