using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Bildschirm „Benutzerseite anpassen“ – was der Gast auf der Startseite und am Ablauf
/// sieht: Titel, Aufgabenliste, Aufgaben-Anlass und Reiter an/aus. Anpassungen werden
/// sofort gespeichert.
/// </summary>
public partial class UserPageSettingsViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AppServices _services;
    private readonly bool _loaded;

    public IReadOnlyList<OccasionOption> OccasionOptions { get; } =
    [
        new("allgemein", "Allgemein (nur neutrale Aufgaben)"),
        new("hochzeit", "Hochzeit"),
        new("firma", "Firmenfeier"),
        new("geburtstag", "Geburtstag"),
        new("familie", "Familienfest"),
        new("gemischt", "Alles gemischt"),
    ];

    public UserPageSettingsViewModel(MainViewModel main, AppServices services)
    {
        _main = main;
        _services = services;

        var settings = services.Settings.Load();
        BrandName = settings.BrandName;
        CoupleNames = settings.Design.Line1;
        Title = settings.UserTitle;
        Subtitle = settings.UserSubtitle;
        StartCardPhotos = settings.StartCardPhotos;
        ShowTasks = settings.ShowTasks;
        // A stored occasion that is not in the list falls back to the first option.
        SelectedOccasion = OccasionOptions.FirstOrDefault(o => o.Key == settings.Occasion) ?? OccasionOptions[0];
        HideCheeky = settings.HideCheeky;
        HideProps = settings.HideProps;
        // The value is clamped on load too, so an out-of-range stored value never reaches the
        // control.
        PinPromptTimeoutSeconds = TimeSettings.PinPrompt.Clamp(settings.PinPromptTimeoutSeconds);
        MatchingCount = services.Tasks.CountMatching(settings.TaskFilter);
        CompanyLogoOnStart = settings.CompanyLogoOnStart;
        CompanyLogoOnGuestPage = settings.CompanyLogoOnGuestPage;
        CompanyLogoInSlideshow = settings.CompanyLogoInSlideshow;
        CompanyLogoOnSharePage = settings.CompanyLogoOnSharePage;
        LoadCompanyLogo(settings);
        LoadStartScreen(settings);
        // Set last: every assignment above fires its change handler, and Save returns while this
        // is false. Loading therefore never writes the settings back.
        _loaded = true;
    }

    // ---- selbst gestalteter Startbildschirm ------------------------------------

    /// <summary>
    /// Die Gestaltungsseite, sobald sie geöffnet ist. Nach außen nur lesbar.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditorOpen))]
    public partial StartScreenEditorViewModel? Editor { get; private set; }

    public bool IsEditorOpen => Editor is not null;

    /// <summary>
    /// Ob schon ein Element gespeichert ist; dann heißt der Knopf „Weiter gestalten“
    /// statt „Startbildschirm gestalten“.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartScreenButton))]
    public partial bool HasStartScreen { get; private set; }

    public string StartScreenButton => HasStartScreen ? "Weiter gestalten" : "Startbildschirm gestalten";

    /// <summary>
    /// Schalter für den selbst gestalteten Startbildschirm; wird sofort gespeichert, außer beim Laden.
    /// </summary>
    [ObservableProperty]
    public partial bool StartScreenEnabled { get; set; }

    /// <summary>
    /// Vorschau des gespeicherten Startbildschirms; <c>null</c>, solange keiner gestaltet ist.
    /// </summary>
    [ObservableProperty]
    public partial StartScreenPreviewModel? StartScreenPreview { get; private set; }

    private bool _loadingStartScreen;

    private void LoadStartScreen(AppSettings settings)
    {
        // This suppresses the immediate save in OnStartScreenEnabledChanged, so loading does not
        // write Enabled back.
        _loadingStartScreen = true;
        // The button text and the preview depend on there being at least one stored element, not
        // on the switch.
        HasStartScreen = settings.StartScreen.Elements.Count > 0;
        StartScreenEnabled = settings.StartScreen.Enabled;
        _loadingStartScreen = false;

        // Die alte Vorschau erst nach dem Austausch freigeben.
        var previous = StartScreenPreview;
        StartScreenPreview = HasStartScreen ? StartScreenPreviewModel.From(_services, settings) : null;
        previous?.Dispose();
    }

    /// <summary>
    /// Öffnet den Gestaltungsbildschirm; ein schon offener Editor wird vorher geschlossen.
    /// </summary>
    public void OpenStartScreenEditor((int Width, int Height)? screen)
    {
        Editor?.OnClosed();
        Editor = new StartScreenEditorViewModel(
            _services,
            screen,
            CloseEditor,
            () => _main.ShowUser(true));
    }

    private void CloseEditor()
    {
        var closed = Editor;
        // The editor is cleared before OnClosed runs, so IsEditorOpen is already false by then.
        Editor = null;
        closed?.OnClosed();
        // This reloads from disk because the editor stores its work itself, and this view's copy
        // is stale.
        LoadStartScreen(_services.Settings.Load());
    }

    public override void OnEscape() => Editor?.OnEscape();

    // ---- Texte ------------------------------------------------------------------

    [ObservableProperty] public partial string? BrandName { get; set; }
    [ObservableProperty] public partial string? CoupleNames { get; set; }
    [ObservableProperty] public partial string? Title { get; set; }
    [ObservableProperty] public partial string? Subtitle { get; set; }

    // ---- Was angezeigt wird ----------------------------------------------------

    [ObservableProperty] public partial bool StartCardPhotos { get; set; }

    /// <summary><c>false</c> nimmt der Startseite die Aufgabenliste weg.</summary>
    [ObservableProperty] public partial bool ShowTasks { get; set; }

    [ObservableProperty] public partial OccasionOption? SelectedOccasion { get; set; }

    // ---- Was im Fotobox-Ablauf davon übrig bleibt ------------------------------

    [ObservableProperty] public partial bool HideCheeky { get; set; }

    [ObservableProperty] public partial bool HideProps { get; set; }

    /// <summary>Wie lange die PIN-Seite wartet, bis sie von sich aus wegblättert.</summary>
    [ObservableProperty] public partial int PinPromptTimeoutSeconds { get; set; }

    public int PinPromptTimeoutMin => TimeSettings.PinPrompt.Min;
    public int PinPromptTimeoutMax => TimeSettings.PinPrompt.Max;

    /// <summary>Wie viele Aufgaben zur Auswahl passen.</summary>
    [NotifyPropertyChangedFor(nameof(MatchingText))]
    [ObservableProperty] public partial int MatchingCount { get; set; }

    public string MatchingText => MatchingCount switch
    {
        0 => "Keine Aufgabe passt zu dieser Auswahl. Auf der Benutzerseite erscheint dann keine.",
        1 => "1 Aufgabe passt zu dieser Auswahl.",
        _ => $"{MatchingCount} Aufgaben passen zu dieser Auswahl.",
    };

    // ---- Firmenlogo -------------------------------------------------------------

    /// <summary>
    /// Das aufbereitete Firmenlogo, <c>null</c>, solange keins hinterlegt ist.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasCompanyLogo))]
    [ObservableProperty] public partial CompanyLogoImage? CompanyLogo { get; private set; }
    public bool HasCompanyLogo => CompanyLogo != null;

    [ObservableProperty] public partial string? CompanyLogoProblem { get; private set; }

    /// <summary>
    /// An welchen Stellen das Firmenlogo erscheint.
    /// </summary>
    [ObservableProperty] public partial bool CompanyLogoOnStart { get; set; }
    [ObservableProperty] public partial bool CompanyLogoOnGuestPage { get; set; }
    [ObservableProperty] public partial bool CompanyLogoInSlideshow { get; set; }
    [ObservableProperty] public partial bool CompanyLogoOnSharePage { get; set; }

    /// <summary>
    /// Übernimmt die Datei als Firmenlogo und speichert sie sofort. Schlägt der Import fehl,
    /// bleibt das alte stehen und der Fehler wird angezeigt.
    /// </summary>
    public void ImportCompanyLogo(string path)
    {
        try
        {
            // The error is cleared only after Import returns, so a failed import keeps the old
            // message path and the old logo.
            var name = _services.Layouts.Import(path, "firmenlogo");
            CompanyLogoProblem = null;
            LoadCompanyLogo(
                _services.Settings.Update(s => s.CompanyLogo = name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            CompanyLogoProblem = e.Message;
        }
    }

    [RelayCommand]
    private void RemoveCompanyLogo()
    {
        CompanyLogoProblem = null;
        LoadCompanyLogo(
            _services.Settings.Update(s => s.CompanyLogo = null));
    }

    private void LoadCompanyLogo(AppSettings settings)
    {
        // The new logo is assigned before the old one is disposed, so the view never binds to a
        // disposed image.
        var previous = CompanyLogo;
        CompanyLogo = CompanyLogoImage.FromPath(
            Fotobox.App.Media.CompanyLogo.PathOf(settings, _services.Layouts.AssetsFolder), 160);
        previous?.Dispose();
    }

    public override void OnClosed()
    {
        var closed = Editor;
        Editor = null;
        closed?.OnClosed();
        var preview = StartScreenPreview;
        StartScreenPreview = null;
        preview?.Dispose();
        CompanyLogo?.Dispose();
    }

    [RelayCommand]
    private void Preview() => _main.ShowUser(true);

    /// <summary>Zählt beim Anzeigen die passenden Aufgaben neu, falls sie anderswo geändert wurden.</summary>
    public override void OnShown()
    {
        // Settings are reread here, since the task filter may have been changed on another screen.
        var settings = _services.Settings.Load();
        MatchingCount = _services.Tasks.CountMatching(settings.TaskFilter);

        // Bei offenem Editor lädt erst das Schließen den Startbildschirm neu.
        if (!IsEditorOpen)
        {
            LoadStartScreen(settings);
        }
    }

    // Sofort speichern: ein Absturz vor einem Speicherknopf verlöre die Eingaben.
    private void Save()
    {
        // The SelectedOccasion check guards the Key read below.
        if (!_loaded || SelectedOccasion is null)
        {
            return;
        }

        var after = _services.Settings.Update(s =>
        {
            // Brand and names are trimmed, but title and subtitle keep their whitespace.
            s.BrandName = BrandName?.Trim() ?? "";
            s.Design.Line1 = CoupleNames?.Trim() ?? "";
            s.UserTitle = Title ?? "";
            s.UserSubtitle = Subtitle ?? "";
            s.StartCardPhotos = StartCardPhotos;
            s.ShowTasks = ShowTasks;
            s.Occasion = SelectedOccasion.Key;
            s.HideCheeky = HideCheeky;
            s.HideProps = HideProps;
            // This clamps again, because the value can be typed beyond the bounds.
            s.PinPromptTimeoutSeconds = TimeSettings.PinPrompt.Clamp(PinPromptTimeoutSeconds);
            s.CompanyLogoOnStart = CompanyLogoOnStart;
            s.CompanyLogoOnGuestPage = CompanyLogoOnGuestPage;
            s.CompanyLogoInSlideshow = CompanyLogoInSlideshow;
            s.CompanyLogoOnSharePage = CompanyLogoOnSharePage;
        });
        // The count uses the filter returned by Update, i.e. what is stored after this change.
        MatchingCount = _services.Tasks.CountMatching(after.TaskFilter);
    }

    // ---- Sofort speichern -------------------------------------------------------

    partial void OnStartScreenEnabledChanged(bool value)
    {
        // This saves only the switch, not the other fields, and is independent of _loaded.
        if (!_loadingStartScreen)
        {
            _services.Settings.Update(s => s.StartScreen.Enabled = value);
        }
    }

    /// <summary>
    /// Every text or switch change writes the full set of fields at once.
    /// </summary>
    partial void OnBrandNameChanged(string? value) => Save();

    partial void OnCoupleNamesChanged(string? value) => Save();

    partial void OnTitleChanged(string? value) => Save();

    partial void OnSubtitleChanged(string? value) => Save();

    partial void OnStartCardPhotosChanged(bool value) => Save();

    partial void OnShowTasksChanged(bool value) => Save();

    partial void OnSelectedOccasionChanged(OccasionOption? value) => Save();

    partial void OnHideCheekyChanged(bool value) => Save();

    partial void OnHidePropsChanged(bool value) => Save();

    partial void OnPinPromptTimeoutSecondsChanged(int value) => Save();

    partial void OnCompanyLogoOnStartChanged(bool value) => Save();

    partial void OnCompanyLogoOnGuestPageChanged(bool value) => Save();

    partial void OnCompanyLogoInSlideshowChanged(bool value) => Save();

    partial void OnCompanyLogoOnSharePageChanged(bool value) => Save();
}
