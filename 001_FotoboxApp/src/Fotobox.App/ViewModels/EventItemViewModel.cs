/*
 * Wraps one saved event as a list row, computing German date and saved-time labels once at
 * construction and holding a local rename draft; the load, confirm-rename, duplicate and delete
 * commands pass this row to the owning events view model, which does the work.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core.Events;

namespace Fotobox.App.ViewModels;

/// <summary>Eine Zeile der Events-Seite: ein gespeichertes Event plus eigener Umbenennen-Zustand.</summary>
public sealed partial class EventItemViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture keeps month names and date formats German whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    private readonly EventsViewModel _owner;
    [ObservableProperty] private bool isRenaming;
    [ObservableProperty] private string renameText;

    public EventItemViewModel(EventsViewModel owner, SavedEvent saved, bool isActive, DateTime today)
    {
        _owner = owner;
        Event = saved;
        IsActive = isActive;
        renameText = saved.Name;

        DateText = saved.EventDate is { } date
            ? "Feier am " + date.ToString("d. MMMM yyyy", German)
            : "Ohne Datum der Feier";
        // Only calendar days are compared, so any save from today shows "heute" plus the time. The
        // caller supplies today, so rows built together share one reference day.
        ChangedText = saved.Changed.Date == today.Date
            ? $"Gespeichert heute, {saved.Changed:HH:mm} Uhr"
            : $"Gespeichert am {saved.Changed.ToString("dd.MM.yyyy", German)}, {saved.Changed:HH:mm} Uhr";
    }

    public SavedEvent Event { get; }
    public string Name => Event.Name;
    public bool IsBackup => Event.IsBackup;
    public bool IsActive { get; }
    public string DateText { get; }
    public string ChangedText { get; }

    public string LoadQuestion => IsActive
        ? $"„{Name}“ neu laden? Änderungen seit dem Laden werden vorher als Sicherung gespeichert."
        : $"„{Name}“ laden? Deine aktuellen Einstellungen werden vorher als Sicherung gespeichert.";

    public string DeleteQuestion => $"„{Name}“ löschen? Fotos und Bilder bleiben erhalten.";

    [RelayCommand]
    private void Load() => _owner.Load(this);

    [RelayCommand]
    private void StartRename()
    {
        // Reset the draft to the current name so text left from a cancelled rename does not
        // reappear.
        RenameText = Name;
        IsRenaming = true;
    }

    [RelayCommand]
    private void ConfirmRename() => _owner.Rename(this, RenameText);

    [RelayCommand]
    private void CancelRename() => IsRenaming = false;

    [RelayCommand]
    private void Duplicate() => _owner.Duplicate(this);

    [RelayCommand]
    private void Delete() => _owner.Delete(this);
}
