using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core.Events;

namespace Fotobox.App.ViewModels;

/// <summary>
/// View model for the Events page: saving the current setup as a named
/// event, re-loading it later, renaming, duplicating, exporting and
/// importing. All persistence goes through <see cref="EventService"/>, so
/// this view model has no file access of its own.
/// </summary>
public partial class EventsViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action<string, EventMessageKind> _reopen;

    /// <summary>
    /// Load reports its outcome through reopen, not ShowMessage. The constructor already calls
    /// Reload, so the list and summary are filled before the page is first shown.
    /// </summary>
    public EventsViewModel(AppServices services, Action<string, EventMessageKind> reopen)
    {
        _services = services;
        _reopen = reopen;
        Handover = new HandoverViewModel(services);
        Reload();
    }

    /// <summary>Saved events, newest first.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasItems))]
    private IReadOnlyList<EventItemViewModel> items = [];

    public bool HasItems => Items.Count > 0;

    /// <summary>Name of the event the current setup belongs to; <c>null</c> without one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActive), nameof(ActiveStatus))]
    private string? activeName;

    /// <summary>The loaded event's date, free text for the summary.</summary>
    [ObservableProperty]
    private string? activeDate;

    /// <summary>True when settings were changed since the event was loaded, so
    /// the summary can say whether there is anything to save.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveStatus), nameof(CardLabel))]
    private bool isModified;

    public bool HasActive => ActiveName is not null;

    /// <summary>The card's label above the event name.</summary>
    public string CardLabel => IsModified ? "GEÄNDERT" : "VERANSTALTUNG";

    /// <summary>One plain line about the current content and whether it is saved.</summary>
    public string ActiveStatus => !HasActive
        ? "Deine Einstellungen gelten ohne Namen. Speichere sie als Veranstaltung, um sie jederzeit wiederzuholen."
        : IsModified
            ? "Geändert seit dem Laden. Speichere die Änderungen, damit sie beim nächsten Laden dabei sind."
            : "Unverändert seit dem Laden.";

    // --- Saving -----------------------------------------------------------

    /// <summary>Whether the card currently shows the naming field instead.</summary>
    [ObservableProperty]
    private bool isNaming;

    /// <summary>The name being typed; pre-filled with the box name or today's date.</summary>
    [ObservableProperty]
    private string newName = "";

    public int MaxNameLength => EventStore.MaxNameLength;

    // --- Messages and page lifecycle ----------------------------------------

    /// <summary>The notice shown on the page; <c>null</c> without one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? message;

    public bool HasMessage => Message is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSuccess), nameof(IsHint), nameof(IsProblem))]
    private EventMessageKind messageKind;

    public bool IsSuccess => MessageKind == EventMessageKind.Success;

    public bool IsHint => MessageKind == EventMessageKind.Hint;

    public bool IsProblem => MessageKind == EventMessageKind.Problem;

    public void ShowMessage(string text, EventMessageKind kind)
    {
        // Kind is set before the text, so IsSuccess, IsHint and IsProblem are already right when
        // HasMessage turns true.
        MessageKind = kind;
        Message = text;
    }

    public override void OnShown()
    {
        Reload();
        Handover.OnShown();
    }

    public override void OnClosed()
    {
        Handover.OnClosed();
    }

    public HandoverViewModel Handover { get; }

    /// <summary>Re-reads the saved events and the active event.</summary>
    public void Reload()
    {
        // Items mark themselves active by comparing ids with activeId. Without an active event,
        // activeId is null and no row is marked.
        RefreshActive();
        var activeId = _services.Events.Active()?.Event.Id;
        // One Now() value is taken for all rows, so every item compares against the same moment.
        var today = _services.Events.Now();
        Items = _services.Events.GetAll()
            .Select(e => new EventItemViewModel(this, e, e.Id == activeId, today))
            .ToList();
    }

    /// <summary>Updates the summary of the event the current setup belongs to.</summary>
    public void RefreshActive()
    {
        var active = _services.Events.Active();
        ActiveName = active?.Event.Name;
        IsModified = active?.Modified ?? false;
        // The culture is fixed to de-DE, so month names stay German whatever the system culture
        // is.
        ActiveDate = active?.Event.EventDate is { } date
            ? "Feier am " + date.ToString("d. MMMM yyyy", CultureInfo.GetCultureInfo("de-DE"))
            : null;
    }

    [RelayCommand]
    private void StartSave()
    {
        var design = _services.Settings.Load().Design;
        // The trimmed Line1 is preferred; the dated name is only the fallback when Line1 is empty
        // or whitespace.
        NewName = !string.IsNullOrWhiteSpace(design.Line1)
            ? design.Line1.Trim()
            : $"Veranstaltung vom {_services.Events.Now():dd.MM.yyyy}";
        // The pre-fill is cut to MaxNameLength UTF-16 characters, so the field never starts over
        // its own limit.
        if (NewName.Length > MaxNameLength)
            NewName = NewName[..MaxNameLength];
        IsNaming = true;
    }

    [RelayCommand]
    private void CancelSave() => IsNaming = false;

    [RelayCommand]
    private void ConfirmSave()
    {
        try
        {
            // A rejected name throws ArgumentException. IsNaming then stays true, so the field
            // stays open with the typed name to correct.
            var saved = _services.Events.SaveCurrent(NewName);
            IsNaming = false;
            Reload();
            ShowMessage(
                $"Gespeichert als „{saved.Name}“. Mit „Laden“ holst du diese Einstellungen jederzeit zurück.",
                EventMessageKind.Success);
        }
        catch (ArgumentException exception)
        {
            ShowMessage(exception.Message, EventMessageKind.Problem);
        }
    }

    [RelayCommand]
    private void SaveChanges()
    {
        try
        {
            var saved = _services.Events.SaveChanges();
            Reload();
            ShowMessage($"Änderungen in „{saved.Name}“ gespeichert.", EventMessageKind.Success);
        }
        catch (InvalidOperationException exception)
        {
            // Reload first so the page shows what the store now holds after the failed save, then
            // the reason.
            Reload();
            ShowMessage(exception.Message, EventMessageKind.Problem);
        }
    }

    // --- Working with saved events -----------------------------------------

    /// <summary>Loads a saved event into the box, backing up the previous state first.</summary>
    public void Load(EventItemViewModel item)
    {
        EventLoadResult result;
        try
        {
            // On failure this returns before Sharing.Apply and _reopen, so nothing is synchronised
            // and the page is not reopened.
            result = _services.Events.Load(item.Event.Id);
        }
        catch (InvalidOperationException exception)
        {
            Reload();
            ShowMessage(exception.Message, EventMessageKind.Problem);
            return;
        }

        // The Admin watches these states; loading an event must synchronise it
        // like every other change that arrives in place.
        _services.Sharing.Apply(result.Settings);

        var message = $"„{result.Event.Name}“ ist geladen.";
        if (result.BackupName is not null)
            message +=
                $" Dein vorheriger Stand ist als „{result.BackupName}“ gesichert.";
        if (result.MissingImages.Count > 0)
            message += " " + MissingText(result.MissingImages);

        // A load that succeeded but lacks images is reported as a Hint, not a Success.
        _reopen(message, result.MissingImages.Count > 0
            ? EventMessageKind.Hint : EventMessageKind.Success);
    }

    /// <summary>Renames a saved event.</summary>
    public void Rename(EventItemViewModel item, string name)
    {
        try
        {
            // Only ArgumentException is caught. On that path nothing is reloaded, so the list
            // keeps its previous names.
            _services.Events.Rename(item.Event.Id, name);
            Reload();
        }
        catch (ArgumentException exception)
        {
            ShowMessage(exception.Message, EventMessageKind.Problem);
        }
    }

    /// <summary>Copies a saved event for the next event of the same kind.</summary>
    public void Duplicate(EventItemViewModel item)
    {
        try
        {
            var copy = _services.Events.Duplicate(item.Event.Id);
            Reload();
            ShowMessage(
                $"Kopie angelegt: „{copy.Name}“. Lade sie, um sie für die nächste Feier anzupassen.",
                EventMessageKind.Success);
        }
        catch (InvalidOperationException exception)
        {
            Reload();
            ShowMessage(exception.Message, EventMessageKind.Problem);
        }
    }

    /// <summary>Deletes a saved event. Kit assets and photos stay where they are,
    /// and the current setup is untouched.</summary>
    public void Delete(EventItemViewModel item)
    {
        // Nothing is caught here; any exception from Delete reaches the caller before Reload and
        // the message.
        _services.Events.Delete(item.Event.Id);
        Reload();
        ShowMessage(
            $"„{item.Name}“ gelöscht. Fotos, Bilder und die aktuellen Einstellungen sind unverändert.",
            EventMessageKind.Success);
    }

    /// <summary>Default file name for an export, derived from the event name.</summary>
    public static string ExportFileName(EventItemViewModel item)
    {
        // The platform list is joined with the Windows-reserved characters, so the same name is
        // replaced alike on every system. For example "Feier: A/B" gives "Feier- A-B" plus the
        // extension.
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // Leading and trailing spaces and dots are dropped. A name made only of them ends up empty
        // and falls back to "Veranstaltung".
        var clean = new string(item.Name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
        return (clean.Length > 0 ? clean : "Veranstaltung") + EventStore.FileExtension;
    }

    /// <summary>Exports a saved event to <paramref name="path"/>, including its own images.</summary>
    public void Export(EventItemViewModel item, string path)
    {
        try
        {
            _services.Events.Export(item.Event.Id, path);
            ShowMessage($"„{item.Name}“ exportiert nach {path}. Eigene Bilder sind in der Datei enthalten.",
                EventMessageKind.Success);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowMessage("Export nicht möglich: " + exception.Message, EventMessageKind.Problem);
        }
    }

    /// <summary>Imports an event file as a new saved event; loading it stays with the user.</summary>
    public void Import(string path)
    {
        try
        {
            var result = _services.Events.Import(path);
            Reload();
            var message = $"„{result.Event.Name}“ ist importiert. Tippe auf „Laden“, um sie zu verwenden.";
            if (result.MissingImages.Count > 0)
                message += " " + MissingText(result.MissingImages);
            ShowMessage(message, result.MissingImages.Count > 0
                ? EventMessageKind.Hint : EventMessageKind.Success);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowMessage("Import nicht möglich: " + exception.Message, EventMessageKind.Problem);
        }
    }

    /// <summary>A notice for images the event references but this box does not have.</summary>
    public static string MissingText(IReadOnlyList<EventImage> missing)
    {
        // "Eigener Look" entries are counted as looks, and every other label as an image. With
        // [Requisite, Requisite, Eigener Look], general has 2, looks is 1 and labels is
        // ["Requisite"].
        var general = missing.Where(m => m.Label != "Eigener Look").ToList();
        var looks = missing.Count - general.Count;

        var labels = general.Select(m => m.Label).Distinct().ToList();
        // Each label maps to the tab where it can be re-added. "Bild" has none and is dropped by
        // OfType. Unknown labels go to „Layouts“, which is why Distinct runs again after the
        // mapping.
        var tabs = missing.Select(m => m.Label).Distinct()
            .Select(l => l switch
            {
                "Green-Screen-Hintergrund" => "„Green Screen“",
                "Eigener Look" => "„Filter, Grading & Schärfe“",
                "Requisite" => "„Requisiten“",
                "Startbildschirm" => "„Benutzerseite › Startbildschirm“",
                "Bild" => null,
                _ => "„Layouts“",
            })
            .OfType<string>()
            .Distinct()
            .ToList();

        var parts = new List<string>();
        if (general.Count == 1)
            parts.Add($"Ein eigenes Bild fehlt auf dieser Box ({labels[0]}).");
        else if (general.Count > 1)
            parts.Add($"{general.Count} eigene Bilder fehlen auf dieser Box ({string.Join(", ", labels)}).");
        if (looks == 1)
            parts.Add("Ein eigener Look fehlt auf dieser Box.");
        else if (looks > 1)
            parts.Add($"{looks} eigene Looks fehlen auf dieser Box.");

        var text = string.Join(" ", parts);
        // The hint stays empty when every missing label is "Bild".
        var hint = tabs.Count > 0
            ? $" Füge sie unter {string.Join(" und ", tabs)} neu hinzu."
            : "";
        // An empty list yields only the default sentence with a leading space; both callers call
        // this only when Count > 0.
        return text + " Bis dahin nimmt die Fotobox den Standard." + hint;
    }
}
