using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Der Bereich, der gerade gezeigt wird: entweder die Admin-Welt (Einrichtung/Start/Bedienfeld) oder die Nutzerwelt.
/// <see cref="IsKiosk"/> sagt der Fensterschicht, ob der Kioskmodus aktiv sein soll.</summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly AppServices? _services;
    private string? _pendingNotice;

    public MainViewModel(AppServices services, string? startNotice = null)
    {
        _services = services;
        AppSettings initial = services.Settings.Load();
        // Setup runs both on first start and when the accepted EULA differs from
        // LegalTexts.EulaVersion, so a new EULA version sends the user through setup again.
        if (initial.SetupCompleted && initial.AcceptedEula == LegalTexts.EulaVersion)
        {
            Current = new StartViewModel(this, services) { Notice = startNotice };
        }
        else
        {
            // The start notice is held back until ShowStart; otherwise it would appear behind the
            // setup wizard and never be seen.
            _pendingNotice = startNotice;
            Current = new SetupViewModel(this, services, firstRun: true); // erstmaliger Start/neue EULA: der Einrichtungs-Assistent
        }
    }

    [ObservableProperty]
    public partial ViewModelBase Current { get; set; }

    /// <summary>Im Nutzerbereich <c>true</c> (Kioskmodus), im Admin-Bereich <c>false</c>.</summary>
    [ObservableProperty]
    public partial bool IsKiosk { get; set; }

    /// <summary>Zeigt die Startseite, mit einem ggf. noch ausstehenden Hinweis.</summary>
    public void ShowStart()
    {
        IsKiosk = false;
        Current = new StartViewModel(this, _services) { Notice = _pendingNotice };
        // Cleared after one use, so the notice does not reappear on later returns to the start
        // page.
        _pendingNotice = null;
    }

    /// <summary>Wechselt in den Nutzerbereich; ist die Fotobox gesperrt, bleibt es bei der Startseite.</summary>
    public void ShowUser(bool fromAdmin = false)
    {
        // A locked box never enters kiosk mode; the user lands on the start page.
        if (_services!.IsLocked)
        {
            ShowStart();
            return;
        }
        Current = new UserViewModel(this, _services!, fromAdmin);
        IsKiosk = true;
    }

    /// <summary>Ruft den Einrichtungs-Assistenten erneut auf; firstRun bleibt false (<see cref="SetupViewModel"/>).</summary>
    public void ShowSetup()
    {
        IsKiosk = false;
        Current = new SetupViewModel(this, _services!, firstRun: false);
    }

    public void ShowAdmin()
    {
        IsKiosk = false;
        Current = new AdminViewModel(this, _services!);
    }

    /// <summary>Öffnet das Bedienfeld und darin den Fehlerbericht.</summary>
    public void ShowErrorReport()
    {
        // The cast relies on ShowAdmin having just set an AdminViewModel as Current.
        ShowAdmin();
        ((AdminViewModel)Current).ShowErrorReport();
    }

    public override void OnEscape() => Current.OnEscape();

    /// <summary>Schließt die bisherige Seite und meldet die neue an den Watchdog.</summary>
    partial void OnCurrentChanged(ViewModelBase? oldValue, ViewModelBase newValue)
    {
        // Only a page that is actually replaced is closed and disposed, so assigning the same page
        // again keeps it alive.
        if (oldValue is not null && oldValue != newValue)
        {
            oldValue.CloseAndDispose(); // Seiten, die abschließen müssen, können hier ihre Aufräumarbeit erledigen.
        }
        _services?.Watchdog.ReportPage(newValue);
    }
}
