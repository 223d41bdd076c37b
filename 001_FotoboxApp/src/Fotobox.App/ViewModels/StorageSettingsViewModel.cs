/*
 * Shows where photos are stored and lets the operator change that location. Each change goes
 * through AppServices.ChangePhotoFolder, and Refresh then re-reads the saved settings and today's
 * session folder, so the shown values come from the services rather than from the passed path.
 * Storage errors, and failures to open the folder, are put into Warning instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;
using System.ComponentModel;
using System.Diagnostics;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Wohin kommen die Fotos? Dieses Fenster zeigt den Ort und ändert ihn.
/// </summary>
public partial class StorageSettingsViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public StorageSettingsViewModel(AppServices services)
    {
        _services = services;
        Refresh();
    }

    /// <summary>Wurzelordner der Bilder.</summary>
    [ObservableProperty]
    public partial string Root { get; set; } = "";

    /// <summary>Der heutige Sitzungsordner.</summary>
    [ObservableProperty]
    public partial string Today { get; set; } = "";

    /// <summary>True, wenn kein eigener Ordner gewählt ist.</summary>
    [ObservableProperty]
    public partial bool IsDefault { get; set; }

    [ObservableProperty]
    public partial string Warning { get; set; }

    /// <summary>Vorgabe, falls der Bediener „Zurücksetzen" ruft.</summary>
    public string DefaultRoot => _services.Storage.DefaultRoot;

    /// <summary>Ordner aus dem Systemdialog übernehmen.</summary>
    public void ChangeFolder(string path)
    {
        // Routing through Apply means a rejected folder only sets Warning and leaves Root and
        // Today unchanged.
        Apply(path);
    }

    [RelayCommand]
    private void UseDefault()
    {
        // Null stands for no custom folder, the same case IsDefault detects through a null
        // PhotoFolder.
        Apply(null);
    }

    [RelayCommand]
    private void OpenToday()
    {
        try
        {
            // UseShellExecute hands the folder path to the shell, which opens it in the system's
            // file browser.
            Process.Start(new ProcessStartInfo { FileName = Today, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Warning = $"Ordner lässt sich nicht öffnen: {ex.Message}";
        }
    }

    private void Apply(string? folder)
    {
        try
        {
            _services.ChangePhotoFolder(folder);
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warning = $"Dort kann nicht gespeichert werden: {ex.Message}";
        }
    }

    private void Refresh()
    {
        AppSettings settings = _services.Settings.Load();
        Root = _services.Storage.RootFor(settings);
        IsDefault = settings.PhotoFolder is null;
        Today = _services.SessionFolder.Path;
        // Replaces any earlier warning with the session folder's current one.
        Warning = _services.SessionFolder.Warning;
    }
}
