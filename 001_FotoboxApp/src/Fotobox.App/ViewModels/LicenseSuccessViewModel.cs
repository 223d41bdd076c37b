using CommunityToolkit.Mvvm.Input;
using Fotobox.Core.Licensing;

namespace Fotobox.App.ViewModels;

/// <summary>Die Bestätigung nach der Freischaltung: Dank, Lizenznummer und Datum der Freischaltung; "Weiter" und Escape schließen die Seite.</summary>
public partial class LicenseSuccessViewModel(License license, DateTime activated, Action close) : ViewModelBase
{
    /// <summary>
    /// Kept so that "Weiter" and Escape run the same close action passed in by the caller.
    /// </summary>
    private readonly Action _close = close;

    /// <summary>Die Erfolgs-Überschrift.</summary>
    public string Title => "Danke. Deine Fotobox ist jetzt die Vollversion.";

    /// <summary>Die Lizenzkarte zeigt nur das nicht Sensible: Nummer und Tag der Freischaltung.</summary>
    public string Details { get; } = $"Lizenz Nr. {license.Number} · freigeschaltet am {activated:dd.MM.yyyy}";

    /// <summary>Der Lizenznehmer aus der Datei, knapp ("Lizenziert für …"); Shop-Lizenzen haben "Shop" — das sagt dem Gast nichts, also weg.</summary>
    public string? Licensee { get; } = license.Licensee == "Shop" ? null : "Lizenziert für " + license.Licensee;

    [RelayCommand]
    private void Continue() => _close();

    /// <summary>
    /// Escape does exactly what "Weiter" does, so the page has no separate cancel path.
    /// </summary>
    public override void OnEscape() => _close();
}
