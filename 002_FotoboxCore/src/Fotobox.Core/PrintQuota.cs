/*
 * Keeps a per-event print count in AppSettings and limits it to a configured quota. An event ends
 * once 12 hours pass without a print, and then Used reads as 0. Take and Return change the count
 * through SettingsStore.Update; Reset clears the settings object directly.
 */
namespace Fotobox.Core;

public static class PrintQuota
{
    public const int MaxLimit = 9999;

    public static readonly TimeSpan NewEventAfter = TimeSpan.FromHours(12);

    /// <summary>
    /// Out-of-range limits are clamped: 0 becomes 1, and 20000 becomes 9999.
    /// </summary>
    public static int Limit(AppSettings settings) => Math.Clamp(settings.PrintQuotaLimit, 1, MaxLimit);

    /// <summary>
    /// The gap must be strictly under 12 h. A last print at 10:00 counts as a fresh event at 22:00.
    /// </summary>
    public static int Used(AppSettings settings, DateTime now)
        => settings.PrintQuotaLastPrint is { } last && now - last < NewEventAfter
            ? Math.Max(0, settings.PrintQuotaUsed)
            : 0;

    public static int? Remaining(AppSettings settings, DateTime now)
        => settings.PrintQuotaEnabled ? Math.Max(0, Limit(settings) - Used(settings, now)) : null;

    /// <summary>
    /// granted is assigned inside the Update callback and returned afterwards. Example: limit 50,
    /// used 48, reserved 1, wanted 4 gives 1. With the quota disabled, the full request is granted
    /// and still counted.
    /// </summary>
    public static int Take(SettingsStore store, int wanted, DateTime now, int reserved = 0)
    {
        int granted = 0;
        store.Update(settings =>
        {
            int used = Used(settings, now);
            granted = Math.Max(0,
                settings.PrintQuotaEnabled ? Math.Min(wanted, Limit(settings) - used - Math.Max(0, reserved)) : wanted);
            // Bei aufgezehrtem Kontingent wird der Verbrauch nicht auf eine Inaktivitätsfrist neu gesetzt.
            if (granted == 0) return;
            settings.PrintQuotaUsed = used + granted;
            settings.PrintQuotaLastPrint = now;
        });
        return granted;
    }

    /// <summary>
    /// Recomputes Used first, so returning copies after the event has expired leaves the count at
    /// 0. The last-print time is left unchanged.
    /// </summary>
    public static void Return(SettingsStore store, int copies, DateTime now)
    {
        if (copies <= 0) return;
        store.Update(settings =>
        {
            int used = Used(settings, now);
            settings.PrintQuotaUsed = Math.Max(0, used - copies);
        });
    }

    public static void Reset(AppSettings settings)
    {
        settings.PrintQuotaUsed = 0;
        settings.PrintQuotaLastPrint = null;
    }
}
