/*
 * Builds the admin area as a list of sections, each wrapping a child view model, and tracks which
 * one is selected so its content is shown. License state from the licensing view model is mirrored
 * into an edition label and a badge on the license section. Actions that need protection go
 * through RequirePassword, which the licensing and PIN view models receive as a callback. Loading
 * an event builds a fresh AdminViewModel that carries a notice and opens the events section.
 * OnClosed unsubscribes from licensing and closes every section's content plus the events view
 * model.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Fotobox.App.ViewModels;

public sealed partial class AdminSection : ObservableObject
{
    /// <summary>
    /// Group is passed only to the first section of each group in AdminViewModel, so later sections
    /// in the same group carry null.
    /// </summary>
    public AdminSection(string title, ViewModelBase content, string icon, string? group = null)
    {
        Title = title;
        Content = content;
        Icon = icon;
        Group = group;
    }

    public string Title { get; }

    public ViewModelBase Content { get; }

    public string Icon { get; }

    public string? Group { get; }

    /// <summary>
    /// Only the license section gets a badge, set in UpdateEdition to null, "Aus" or "Test".
    /// </summary>
    [ObservableProperty] private string? _badge;
}

public partial class AdminViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AppServices _services;

    private readonly AdminSection _licenseSection;
    private readonly AdminSection _errorReportSection;

    /// <param name="eventsNotice">Rückmeldung zum Veranstaltungswechsel, die im neu aufgebauten Bereich angezeigt wird.</param>
    public AdminViewModel(MainViewModel main, AppServices services, (string Text, EventMessageKind Kind)? eventsNotice = null)
    {
        _main = main;
        _services = services;

        // The events view model sits outside Sections, so it is reached through ShowEvents and
        // must be closed separately in OnClosed.
        Events = new EventsViewModel(services, ReopenAfterEventLoaded);

        EventsSection = new AdminSection("Veranstaltungen", Events, "veranstaltung");
        Licensing = new LicenseViewModel(main, services, RequirePassword);

        _licenseSection = new AdminSection("Lizenz & Updates", Licensing, "lizenz");
        ErrorReport = new ErrorReportViewModel(services);
        _errorReportSection = new AdminSection("Fehlerbericht", ErrorReport, "fehlerbericht");
        // One effects instance is shared by the filter section and the green screen section, so
        // both work on the same state.
        var effects = new EffectsViewModel(services);
        Sections =
        [
            new("Benutzerseite", new UserPageSettingsViewModel(main, services), "bildschirm", "FÜR DIE GÄSTE"),
            new("Fotoaufgaben", new TasksAdminViewModel(services), "aufgaben"),
            new("Diashow", new SlideshowSettingsViewModel(services), "diashow"),
            new("Kamera", new CameraSettingsViewModel(services), "kamera", "TECHNIK"),
            new("Drucker", new PrinterSettingsViewModel(services), "drucker"),
            new("Speicherort", new StorageSettingsViewModel(services), "ordner"),
            new("Filter, Grading & Schärfe", effects, "filter", "GESTALTUNG"),
            new("Layouts", new LayoutsViewModel(services), "layouts"),
            new("GIF & Boomerang", new CaptureModesViewModel(services), "animation"),
            new("Green Screen", new GreenScreenViewModel(effects), "greenscreen"),
            new("Requisiten", new PropsViewModel(services), "requisiten"),
            new("Teilen", new SharingSettingsViewModel(services), "teilen"),
            new("Admin-PIN", new SecurityViewModel(services, RequirePassword), "sicherheit", "SYSTEM"),
            _errorReportSection,
            _licenseSection
        ];
        // Im gesperrten Zustand mit der Lizenz-Seite beginnen, sonst mit der ersten Seite.
        Selected = services.IsLocked ? _licenseSection : Sections[0];
        // A notice from a reload overrides the locked start page and opens the events section with
        // the message shown.
        if (eventsNotice is { } notice)
        {
            Selected = EventsSection;
            Events.ShowMessage(notice.Text, notice.Kind);
        }

        // The handler is removed again in OnClosed; the direct UpdateEdition call sets the initial
        // state before any change event arrives.
        Licensing.PropertyChanged += OnLicensingChanged;
        UpdateEdition();
    }

    public IReadOnlyList<AdminSection> Sections { get; }

    public EventsViewModel Events { get; }

    public AdminSection EventsSection { get; }

    public bool IsEventsSelected => Selected == EventsSection;

    /// <summary>Auswahl der Liste — leer, solange der Veranstaltungs-Bereich gewählt ist.</summary>
    public AdminSection? ListSelection
    {
        // Returns null while events are shown so the list highlights nothing; the setter ignores
        // null so clearing the list selection never clears Selected.
        get => IsEventsSelected ? null : Selected;
        set
        {
            if (value is not null) Selected = value;
        }
    }

    [RelayCommand]
    private void ShowEvents() => Selected = EventsSection;

    public ErrorReportViewModel ErrorReport { get; }

    /// <summary>Öffnet den Fehlerbericht.</summary>
    public void ShowErrorReport() => Selected = _errorReportSection;

    public LicenseViewModel Licensing { get; }

    /// <summary>Bestätigungsseite der Lizenz — der Zustand liegt in <see cref="LicenseViewModel"/>.</summary>
    public LicenseSuccessViewModel Success => Licensing.Success;

    public UpdateService Updates => _services.Updates;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Edition))]
    private bool _isLicensed;

    public string Edition => IsLicensed ? "VOLLVERSION" : "TESTVERSION";

    [RelayCommand]
    private void CancelUpdate() => _services.Updates.CancelDownload();

    /// <summary>Gewählter Bereich links; rechts wird sein Inhalt angezeigt.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ListSelection), nameof(IsEventsSelected))]
    private AdminSection? _selected;

    /// <summary>
    /// Every newly selected section gets OnShown; switching to any section other than events also
    /// refreshes the active event in Events.
    /// </summary>
    partial void OnSelectedChanged(AdminSection? value)
    {
        value?.Content.OnShown();
        if (value is not null && !IsEventsSelected) Events.RefreshActive();
    }

    [RelayCommand]
    private void Leave() => _main.ShowStart();

    [RelayCommand]
    private void ShowLicense() => Selected = _licenseSection;

    [ObservableProperty] private PasswordPromptViewModel? _prompt;

    /// <summary>
    /// An open password prompt takes Escape first; otherwise it goes to the licensing view model.
    /// </summary>
    public override void OnEscape()
    {
        if (Prompt is not null)
        {
            Prompt.OnEscape();
            return;
        }

        Licensing.OnEscape();
    }

    public override void OnClosed()
    {
        Licensing.PropertyChanged -= OnLicensingChanged;
        foreach (var section in Sections) section.Content.OnClosed();
        Events.OnClosed();
    }

    /// <summary>
    /// The whole admin view model is rebuilt instead of updating the sections one by one, and the
    /// message is passed into the new instance.
    /// </summary>
    private void ReopenAfterEventLoaded(string text, EventMessageKind kind) =>
        _main.Current = new AdminViewModel(_main, _services, (text, kind));

    /// <summary>Folgt dem Lizenzstatus und der Bestätigungsseite des Lizenz-Bereichs.</summary>
    private void OnLicensingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both properties feed the badge, so a change to either one reruns UpdateEdition.
        if (e.PropertyName is nameof(LicenseViewModel.IsLicensed) or nameof(LicenseViewModel.IsLocked))
        {
            UpdateEdition();
            return;
        }

        if (e.PropertyName == nameof(LicenseViewModel.Success))
        {
            OnPropertyChanged(nameof(Success));
            return;
        }
    }

    /// <summary>Übernimmt den Lizenzstatus und setzt den Hinweis am Lizenz-Bereich.</summary>
    private void UpdateEdition()
    {
        IsLicensed = Licensing.IsLicensed;
        // Licensed gives no badge, unlicensed and locked gives "Aus", unlicensed and not locked
        // gives "Test".
        _licenseSection.Badge = IsLicensed ? null : Licensing.IsLocked ? "Aus" : "Test";
    }

    /// <summary>
    /// If no admin hash is stored, the action runs at once without a prompt.
    /// </summary>
    private void RequirePassword(string title, string confirmText, Action then)
    {
        // Settings are loaded on each call, so a newly set or removed PIN applies without
        // reopening the admin area.
        var stored = _services.Settings.Load().AdminPasswordHash;
        if (stored is null)
        {
            then();
            return;
        }

        // On success the prompt is cleared before then() runs, so a prompt opened by that action
        // is not overwritten. Cancel only clears the prompt.
        Prompt = new PasswordPromptViewModel(title, stored, _services.LoginGuard, () =>
        {
            Prompt = null;
            then();
        }, () => Prompt = null, confirmText: confirmText);
    }
}
