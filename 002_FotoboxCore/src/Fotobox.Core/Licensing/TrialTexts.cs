namespace Fotobox.Core.Licensing;

/// <summary>
/// Texte zur Testzeit, alle an einer Stelle, damit Erinnerung und Sperre denselben Ton sprechen.
/// </summary>
public static class TrialTexts
{
    /// <summary>Text der Sperre nach Ablauf der Testzeit.</summary>
    public static readonly string LockedText =
        "Deine 14 Tage Testzeit sind vorbei. Mit einem Lizenzschlüssel geht es sofort weiter, " +
        "deine Layouts, Einstellungen und Fotos bleiben alle erhalten.";

    /// <summary>Überschrift der Sperrkarte, freundlicher als das Wort »Demo«.</summary>
    public const string LockedTitle = "Sichere dir deine Fotobox";

    /// <summary>Antwort auf den ewigen Einwand »Und nach dem Kauf alles neu einstellen?«.</summary>
    public const string AfterPurchase =
        "Nach dem Kauf kommt dein Lizenzschlüssel sofort per E-Mail. Du tippst ihn einfach unter " +
        "Admin › Lizenz & Updates ein, alle Einstellungen bleiben erhalten.";

    /// <summary>
    /// Exactly one day left reads as the last day. Any other count, zero included, uses the number
    /// form, so 3 gives "Noch 3 Tage Testzeit."
    /// </summary>
    public static string DaysLeftSentence(TrialStatus trial) =>
        trial.DaysLeft == 1 ? "Heute ist der letzte Tag deiner Testzeit." : $"Noch {trial.DaysLeft} Tage Testzeit.";

    /// <summary>Erinnerung gegen Ende der Testzeit, sonst <c>null</c>.</summary>
    public static string? Reminder(TrialStatus? trial) =>
        trial is not { IsEndingSoon: true }
            ? null
            : $"{DaysLeftSentence(trial)} {AfterPurchase}";
}
