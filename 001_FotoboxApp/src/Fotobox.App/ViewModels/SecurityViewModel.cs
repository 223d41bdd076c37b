/*
 * Runs the PIN settings screen. Keypad digits build a new PIN, which is checked and then entered a
 * second time. Through the requirePassword callback it is then hashed and stored as either the
 * admin PIN or the separate exit PIN. The methods share the two entry strings, the IsRepeat phase
 * flag and a cached task that says whether the stored admin hash still matches 1611. The flags are
 * reloaded from settings on construction and on each OnShown. Saves, removals and the reset update
 * the matching flags, which drive the status texts and which actions are offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

public partial class SecurityViewModel : ViewModelBase
{
    /// <summary>
    /// PIN length in digits. Entry stops at MaxLength and confirms itself there, and Problem
    /// rejects anything shorter than MinLength.
    /// </summary>
    public const int MinLength = 4;
    public const int MaxLength = 6;

    private readonly AppServices _services;
    /// <summary>
    /// Takes a title, a button label and the action that performs the change. Saves, removals and
    /// the reset pass their settings writes to it instead of writing directly.
    /// </summary>
    private readonly Action<string, string, Action> _requirePassword;

    /// <summary>
    /// The admin hash that _defaultPinCheck was started for. CheckDefaultPinAsync starts a new
    /// check only when the stored hash differs from this value.
    /// </summary>
    private string? _checkedHash;
    private Task<bool> _defaultPinCheck = Task.FromResult(false);

    public SecurityViewModel(AppServices services, Action<string, string, Action> requirePassword,
        bool inSetup = false)
    {
        _services = services;
        _requirePassword = requirePassword;
        InSetup = inSetup;

        var settings = services.Settings.Load();
        HasPassword = settings.AdminPasswordHash is not null;
        HasExitPassword = settings.ExitPasswordHash is not null;
        RefreshDefaultPinAsync();
    }

    public bool InSetup { get; }

    public event Action? Saved;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(CanRemove), nameof(CanResetToDefault))]
    public partial bool HasPassword { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(CanRemoveExit), nameof(CanResetToDefault),
        nameof(ExitSummary))]
    public partial bool HasExitPassword { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(EntryTitle), nameof(EntryHint),
        nameof(CanRemove), nameof(CanRemoveExit), nameof(CanResetToDefault))]
    public partial bool IsExitTarget { get; set; }

    // Bei der Erstinbetriebnahme gibt es nur die eine PIN, ohne Auswahl.
    public bool ShowsTargets => !InSetup;

    public string ExitSummary => HasExitPassword ? "eigene gesetzt" : "wie Admin-PIN";

    [RelayCommand]
    private void ChooseAdmin() => IsExitTarget = false;

    [RelayCommand]
    private void ChooseExit() => IsExitTarget = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(CanResetToDefault))]
    public partial bool IsDefaultPin { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Dots))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmEntryCommand))]
    public partial string NewPassword { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Dots))]
    public partial string RepeatPassword { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryTitle), nameof(EntryHint), nameof(Dots))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmEntryCommand))]
    public partial bool IsRepeat { get; set; }

    [ObservableProperty]
    public partial string? Message { get; set; }

    [ObservableProperty]
    public partial bool IsError { get; set; }

    public string StatusText => IsExitTarget ? StatusTextOfExit() : StatusTextOfAdmin();

    private string StatusTextOfAdmin()
    {
        if (!HasPassword)
        {
            return "Ohne PIN kann jeder, der an der Box steht, die Einstellungen öffnen und das Vollbild verlassen.";
        }

        if (IsDefaultPin)
        {
            return "Noch gilt die Werks-PIN 1611. Sie schützt die Einstellungen und das Verlassen des Vollbilds, steht aber in jeder Anleitung. Wähle am besten eine eigene.";
        }

        return HasExitPassword
            ? "Deine Admin-PIN schützt die Einstellungen. Das Vollbild beenden sie und deine eigene PIN fürs Verlassen."
            : "Deine Admin-PIN schützt die Einstellungen und das Verlassen des Vollbilds.";
    }

    private string StatusTextOfExit() => HasExitPassword
        ? "Deine eigene PIN fürs Verlassen beendet das Vollbild der Gäste, öffnet aber nicht die Einstellungen. Die Admin-PIN beendet das Vollbild weiterhin auch."
        : "Freiwillig: eine zweite PIN, nur zum Verlassen der Benutzerseite, z. B. für Helfer vor Ort. Die Einstellungen bleiben mit der Admin-PIN geschützt. Ohne zweite PIN gilt die Admin-PIN für beides.";

    public string EntryTitle => IsRepeat ? "Noch einmal" : IsExitTarget ? "PIN fürs Verlassen" : "Neue PIN";

    public string EntryHint => IsRepeat
        ? "Zur Sicherheit die PIN wiederholen."
        : $"{MinLength} bis {MaxLength} Ziffern, dann mit dem Haken bestätigen.";

    /// <summary>
    /// In the repeat phase there is one dot per digit of NewPassword, filled as the repeat is
    /// typed. Otherwise there are MaxLength dots with the optional ones flagged. For example, "123"
    /// fills dots 0 to 2, and dots 4 and 5 carry the true flag.
    /// </summary>
    public IReadOnlyList<PinDot> Dots => IsRepeat
        ? Enumerable.Range(0, NewPassword.Length).Select(i => new PinDot(i < RepeatPassword.Length, false)).ToList()
        : Enumerable.Range(0, MaxLength).Select(i => new PinDot(i < NewPassword.Length, i >= MinLength)).ToList();

    /// <summary>
    /// Removing the admin PIN is offered only outside setup and only with the admin target
    /// selected.
    /// </summary>
    public bool CanRemove => HasPassword && !InSetup && !IsExitTarget;
    public bool CanRemoveExit => HasExitPassword && IsExitTarget;

    // Bei der Erstinbetriebnahme gibt es hier nichts zurückzusetzen: da ist die PIN 1611 ja nur die eine.
    public bool CanResetToDefault => !InSetup && !IsExitTarget && (!HasPassword || !IsDefaultPin || HasExitPassword);

    public Task<bool> CheckDefaultPinAsync()
    {
        // The hash is read fresh from settings on every call, so the cache comparison below sees
        // writes made elsewhere.
        var hash = _services.Settings.Load().AdminPasswordHash;
        if (hash != _checkedHash)
        {
            _checkedHash = hash;
            // A missing hash counts as not default without hashing. Otherwise the verification
            // runs on the thread pool, and repeated calls for the same hash share the one task.
            _defaultPinCheck = hash is null
                ? Task.FromResult(false)
                : Task.Run(() => PasswordHasher.Verify("1611", hash));
        }

        return _defaultPinCheck;
    }

    public override void OnShown()
    {
        // Kommt wer vom Einstellungsmenü wieder, bleibt nichts aus einem angefangenen Eintragen stehen.
        StartOver();
        // The Has flags are reloaded here so they reflect the stored hashes each time the screen
        // appears.
        var settings = _services.Settings.Load();
        HasPassword = settings.AdminPasswordHash is not null;
        HasExitPassword = settings.ExitPasswordHash is not null;
        RefreshDefaultPinAsync();
    }

    /// <summary>
    /// Switching between the admin and exit targets discards any half-typed or half-repeated PIN.
    /// </summary>
    partial void OnIsExitTargetChanged(bool value) => StartOver();

    [RelayCommand]
    private void Digit(string digit)
    {
        Message = null;

        if (!IsRepeat)
        {
            if (NewPassword.Length >= MaxLength) return;
            NewPassword += digit;
            // Reaching MaxLength confirms without the check button. ConfirmEntry is called
            // directly here, so its own IsRepeat guard does the work that CanExecute does for the
            // button.
            if (NewPassword.Length == MaxLength) ConfirmEntry();
            return;
        }

        if (RepeatPassword.Length >= NewPassword.Length) return;
        RepeatPassword += digit;
        // The repeat length is capped at the first entry's length, and matching that length
        // submits. For example, after confirming "4829" the fourth repeated digit calls
        // SetPassword.
        if (RepeatPassword.Length == NewPassword.Length) SetPassword();
    }

    [RelayCommand]
    private void Backspace()
    {
        Message = null;
        // Deleting in the repeat phase removes repeat digits first. Once the repeat is empty, the
        // next press returns to the first entry with NewPassword kept.
        if (IsRepeat && RepeatPassword.Length > 0)
        {
            RepeatPassword = RepeatPassword[..^1];
        }
        else if (IsRepeat)
        {
            IsRepeat = false; // noch einmal von vorn eintragen
        }
        else if (NewPassword.Length > 0)
        {
            NewPassword = NewPassword[..^1];
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirmEntry))]
    private void ConfirmEntry()
    {
        if (IsRepeat) return;

        // A rejected PIN clears only the first entry and shows the reason. The repeat phase is
        // entered only for a PIN that passes Problem.
        var problem = Problem(NewPassword);
        if (problem is not null)
        {
            NewPassword = "";
            Show(problem, isError: true);
            return;
        }

        RepeatPassword = "";
        IsRepeat = true;
    }

    /// <summary>
    /// IsRepeat and NewPassword both notify this command, so the check button becomes available at
    /// MinLength digits and is disabled during the repeat.
    /// </summary>
    private bool CanConfirmEntry() => !IsRepeat && NewPassword.Length >= MinLength;

    [RelayCommand]
    private void StartOver()
    {
        NewPassword = "";
        RepeatPassword = "";
        IsRepeat = false;
        Message = null;
    }

    [RelayCommand]
    private void SetPassword()
    {
        // Both checks run again here because SetPassword is also a bindable command and can be
        // reached without going through ConfirmEntry.
        var password = NewPassword ?? "";

        var problem = Problem(password);
        if (problem is not null)
        {
            Restart(problem);
            return;
        }

        if (password != RepeatPassword)
        {
            Restart("Die beiden Eingaben stimmen nicht überein. Bitte noch einmal von vorn.");
            return;
        }

        // The target and the password are captured as locals, so the callback writes what was
        // validated even if the view state changes in the meantime.
        var forExit = IsExitTarget;
        _requirePassword(
            forExit ? "PIN fürs Verlassen festlegen" : "PIN ändern",
            "Bestätigen",
            () =>
            {
                var hash = PasswordHasher.Hash(password);
                if (forExit)
                {
                    _services.Settings.Update(s => s.ExitPasswordHash = hash);
                    NewPassword = RepeatPassword = "";
                    IsRepeat = false;
                    HasExitPassword = true;
                    Show("PIN fürs Verlassen gespeichert. Die Einstellungen öffnet weiter nur die Admin-PIN.", false);
                    return;
                }

                _services.Settings.Update(s => s.AdminPasswordHash = hash);
                // Problem rejects 1611, so the new hash cannot be the factory PIN. Storing a
                // completed false task for this hash keeps the cache in step without running
                // another verification.
                _checkedHash = hash;
                _defaultPinCheck = Task.FromResult(false);
                if (!InSetup)
                {
                    // Bei der Erstinbetriebnahme geht es unter derselben Überschrift weiter.
                    NewPassword = RepeatPassword = "";
                    IsRepeat = false;
                }

                // Saved is raised only after an admin PIN is stored. Saving the exit PIN does not
                // raise it.
                HasPassword = true;
                IsDefaultPin = false;
                Show("PIN gespeichert.", false);
                Saved?.Invoke();
            });
    }

    [RelayCommand]
    private void RemovePassword()
    {
        // During setup there is only the one PIN, and removing it is refused here as well as
        // hidden through CanRemove.
        if (InSetup) return;

        _requirePassword("PIN entfernen", "Entfernen", () =>
        {
            // Only the admin hash is cleared. An exit PIN, if one is set, stays stored and
            // HasExitPassword is left as it was.
            _services.Settings.Update(s => s.AdminPasswordHash = null);
            HasPassword = false;
            IsDefaultPin = false;
            Show("PIN entfernt. Die Einstellungen sind jetzt offen.", false);
        });
    }

    [RelayCommand]
    private void RemoveExitPassword() => _requirePassword("PIN fürs Verlassen entfernen", "Entfernen", () =>
    {
        _services.Settings.Update(s => s.ExitPasswordHash = null);
        HasExitPassword = false;
        Show("PIN fürs Verlassen entfernt. Die Admin-PIN gilt wieder für beides.", false);
    });

    [RelayCommand]
    private void ResetToDefault()
    {
        if (InSetup) return;

        _requirePassword("Auf 1611 zurücksetzen", "Zurücksetzen", () =>
        {
            _services.ResetPin();
            // The hash is read back after ResetPin, and the cache is marked as default for it, so
            // later checks reuse this result instead of verifying 1611 again.
            var hash = _services.Settings.Load().AdminPasswordHash;
            _checkedHash = hash;
            _defaultPinCheck = Task.FromResult(true);

            StartOver();
            HasPassword = true;
            // The view state afterwards shows an admin PIN equal to the factory PIN and no exit
            // PIN, with any partial entry cleared.
            HasExitPassword = false;
            IsDefaultPin = true;
            Show("Die PIN ist wieder 1611, für die Einstellungen und fürs Verlassen.", false);
        });
    }

    /// <summary>
    /// Returns the first reason a PIN is not acceptable, or null if it is. The length check comes
    /// first, then the literal 1611, then PasswordHasher.IsEasyPin.
    /// </summary>
    private static string? Problem(string password)
    {
        if (password.Length < MinLength)
        {
            return $"Die PIN braucht mindestens {MinLength} Ziffern.";
        }

        if (password == "1611")
        {
            return "1611 ist die Werks-PIN. Bitte eine eigene wählen.";
        }

        if (PasswordHasher.IsEasyPin(password))
        {
            return "Diese PIN probiert jeder als Erstes aus. Bitte eine andere wählen.";
        }

        return null;
    }

    private void Restart(string message)
    {
        NewPassword = "";
        RepeatPassword = "";
        IsRepeat = false;
        Show(message, isError: true);
    }

    private async Task RefreshDefaultPinAsync()
    {
        var check = CheckDefaultPinAsync();
        // A save or reset while this await is pending replaces _defaultPinCheck, so the reference
        // comparison below drops the older result.
        var isDefault = await check;
        // Hat in der Zwischenzeit eine neue PIN gegolten, stimmt dieses Ergebnis nicht mehr.
        if (check == _defaultPinCheck) IsDefaultPin = isDefault;
    }

    private void Show(string message, bool isError)
    {
        Message = message;
        IsError = isError;
    }
}
