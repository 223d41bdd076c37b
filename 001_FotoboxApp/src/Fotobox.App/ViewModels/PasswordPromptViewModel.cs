using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Die PIN-Eingabe vor einem geschützten Bereich: Ziffern tippen und bestätigen; Fehlversuche und Sperrfristen verwaltet der
/// <see cref="LoginGuard"/>.</summary>
public partial class PasswordPromptViewModel : ViewModelBase
{
    private readonly string _passwordHash;
    private readonly string? _alternativeHash;
    private readonly LoginGuard _guard;
    private readonly Action _onSuccess;
    private readonly Action _onCancel;

    /// <param name="alternativeHash">Ein zweites, ebenfalls gültiges Passwort. <c>null</c> = nur ein Passwort.</param>
    public PasswordPromptViewModel(string title, string passwordHash, LoginGuard guard, Action onSuccess, Action onCancel,
        string confirmText = "Öffnen", string? alternativeHash = null)
    {
        _alternativeHash = alternativeHash;
        Title = title;
        ConfirmText = confirmText;
        _passwordHash = passwordHash;
        _guard = guard;
        _onSuccess = onSuccess;
        _onCancel = onCancel;
        // Not awaited because a constructor cannot await. If a lock period is still running,
        // IsLocked is set at once and cleared later.
        WaitOutDelayAsync(); // läuft noch eine Sperrfrist: Eingabe bis zu deren Ablauf blockieren.
    }

    public string Title { get; }

    /// <summary>Wie der bestätigende Knopf heißt, standardmäßig "Öffnen".</summary>
    public string ConfirmText { get; }

    /// <summary>Die aktuelle Eingabe.</summary>
    [ObservableProperty]
    public partial string Input { get; set; } = "";

    /// <summary>Sofortige Rückmeldung, wenn das Passwort nicht stimmt.</summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    /// <summary>Wie lange nach Fehlversuchen noch zu warten ist; solange gesetzt, ist Bestätigen nicht möglich.</summary>
    [ObservableProperty]
    public partial string? LockHint { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial bool IsLocked { get; set; }

    /// <summary>Während eine Bestätigung noch rechnet, sind Bestätigen und Abbrechen gesperrt, damit überlappende Versuche nicht
    /// mehrfach gezählt werden.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool IsVerifying { get; set; }

    [RelayCommand]
    private void Digit(string digit)
    {
        Input += digit;
        Error = null;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Input.Length > 0)
        {
            Input = Input[..^1];
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Empty input returns before LoginGuard is told anything, so it never counts as a failed
        // attempt.
        string value = Input ?? "";
        if (value.Length == 0)
        {
            return; // keine Eingabe — kein Versuch, nichts zu zählen.
        }

        IsVerifying = true;
        // Die aufwendige Hash-Prüfung läuft im Hintergrund, damit die Oberfläche nicht blockiert.
        bool ok = await Task.Run(() => PasswordHasher.Verify(value, _passwordHash)
            || (_alternativeHash is not null && PasswordHasher.Verify(value, _alternativeHash)));
        // IsVerifying stays true on success, so Confirm and Cancel remain disabled while
        // _onSuccess takes over.
        if (ok)
        {
            _guard.Succeeded();
            _onSuccess();
            return;
        }

        // The failure is counted before WaitOutDelayAsync reads RemainingDelay, so a lock period
        // it starts applies right away.
        _guard.Failed();
        Input = "";
        Error = "Die PIN stimmt nicht.";
        // Reset before waiting, so Cancel works again during a lock period while IsLocked still
        // blocks Confirm.
        IsVerifying = false;
        await WaitOutDelayAsync(); // ggf. direkt die nächste Sperrfrist abwarten.
    }

    private bool CanConfirm() => !IsLocked && !IsVerifying;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _onCancel();

    private bool CanCancel() => !IsVerifying;

    /// <summary>
    /// Follows the same rule as the Cancel button, so Escape is ignored while a check is running.
    /// </summary>
    public override void OnEscape()
    {
        if (CanCancel())
        {
            _onCancel();
        }
    }

    /// <summary>Solange der <see cref="LoginGuard"/> eine Sperrfrist meldet: Eingabe sperren, den Rest sekündlich anzeigen und erst danach wieder freigeben.</summary>
    private async Task WaitOutDelayAsync()
    {
        // RemainingDelay is read again on every pass, so a changed lock period is picked up.
        // Example: at 2.3 s the hint shows 3, then 2, then "1 Sekunde" with a final 0.3 s wait
        // before unlocking.
        while (_guard.RemainingDelay is var remaining && remaining > TimeSpan.Zero)
        {
            IsLocked = true;
            int wholeSeconds = (int)Math.Ceiling(remaining.TotalSeconds);
            LockHint = wholeSeconds == 1 ? "Nächster Versuch in 1 Sekunde." : $"Nächster Versuch in {wholeSeconds} Sekunden.";
            // Waits at most one second, and only the leftover fraction at the end, so unlocking is
            // not delayed.
            await Task.Delay(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1));
        }

        LockHint = null;
        IsLocked = false;
    }
}
