/*
 * Wraps one error-store entry for display, adding a single piece of mutable state: IsExpanded,
 * which the generated Toggle command flips. Every other property is read-only and recomputed from
 * the entry on each read. Meta gives the compact one-line summary, and DetailText gives the
 * multi-line expanded block. Times are formatted with German culture, either through When or
 * through fixed patterns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Ein Eintrag der Fehleranzeige, mit Ein-/Ausklapp-Zustand.</summary>
public sealed partial class ErrorEntryItemViewModel : ObservableObject
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public ErrorEntryItemViewModel(FehlerEintrag entry)
    {
        Entry = entry;
    }

    public FehlerEintrag Entry { get; }
    public string Text => Entry.Text;
    public string AreaIcon => Entry.Bereich.ToString().ToLowerInvariant();
    public string AreaLabel => Fehlerspeicher.Label(Entry.Bereich);
    public string SeverityLabel => Fehlerspeicher.Label(Entry.Schwere);
    public bool IsError => Entry.Schwere == FehlerSchwere.Fehler;
    public bool IsWarning => Entry.Schwere == FehlerSchwere.Warnung;
    public bool IsResolved => Entry.Behoben;
    /// <summary>
    /// An entry counts as new only while it is unread and its severity is at least Warnung in enum
    /// order, so lower severities never show as new.
    /// </summary>
    public bool IsNew => !Entry.Gelesen && Entry.Schwere >= FehlerSchwere.Warnung;
    public string TimeText => When(Entry.Zuletzt);
    public string Meta
    {
        get
        {
            var parts = new List<string> { AreaLabel, SeverityLabel };
            // The repeat count and first-seen time appear only for entries seen more than once.
            // For example, Anzahl 3 with Zeit today at 09:15 adds "3-mal seit heute 09:15".
            if (Entry.Anzahl > 1)
            {
                parts.Add($"{Entry.Anzahl}-mal seit {When(Entry.Zeit)}");
            }
            if (Entry.Veranstaltung is { } name)
            {
                parts.Add($"„{name}“");
            }
            return string.Join(" · ", parts);
        }
    }
    /// <summary>
    /// Zero or negative attempts yield null, which HasAttempts reports as false.
    /// </summary>
    public string? AttemptsText => Entry.Versuche switch { <= 0 => null, 1 => "1 Versuch", _ => $"{Entry.Versuche} Versuche" };
    public bool HasAttempts => AttemptsText is not null;
    public string? CountText => Entry.Anzahl > 1 ? $"{Entry.Anzahl}×" : null;
    public bool HasCount => CountText is not null;
    public string DetailText
    {
        get
        {
            var parts = new List<string>
            {
                "Zuerst: " + Entry.Zeit.ToString("dddd, dd.MM.yyyy HH:mm:ss", German) + " Uhr"
            };
            // The last-seen line is added only when it differs from the first time.
            if (Entry.Zuletzt != Entry.Zeit)
            {
                parts.Add($"Zuletzt: {Entry.Zuletzt.ToString("dddd, dd.MM.yyyy HH:mm:ss", German)} Uhr ({Entry.Anzahl}-mal)");
            }
            if (Entry.Feier is { } feier)
            {
                parts.Add("Feier (Tagesordner): " + feier);
            }
            if (Entry.Veranstaltung is { } name)
            {
                parts.Add("Veranstaltung: " + name);
            }
            if (Entry.Versuche > 0)
            {
                parts.Add($"Versuche: {Entry.Versuche}");
            }
            // The fix time and fix note are each optional; with neither set, the line reads just
            // "Behoben".
            parts.Add(Entry.Behoben
                ? "Behoben" + (Entry.BehobenZeit is { } fixedAt ? " am " + fixedAt.ToString("dd.MM. 'um' HH:mm:ss", German) + " Uhr" : "")
                    + (Entry.BehobenText is { } note ? ": " + note : "")
                : "Noch nicht behoben");
            return string.Join(Environment.NewLine, parts);
        }
    }
    public string? TechnicalDetails => Entry.Details;
    public bool HasTechnicalDetails => !string.IsNullOrWhiteSpace(Entry.Details);

    /// <summary>
    /// The source generator creates the property body with change notification, so bound views
    /// update when Toggle flips it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    [RelayCommand]
    private void Toggle()
    {
        IsExpanded = !IsExpanded;
    }

    private static string When(DateTime time)
    {
        // Dates are compared with the local DateTime.Today without converting the time's Kind.
        // Today and yesterday get relative words, and older dates get a weekday and day.month.
        if (time.Date == DateTime.Today)
        {
            return $"heute {time:HH:mm}";
        }
        return time.Date == DateTime.Today.AddDays(-1)
            ? $"gestern {time:HH:mm}"
            : time.ToString("ddd dd.MM. HH:mm", German);
    }
}
