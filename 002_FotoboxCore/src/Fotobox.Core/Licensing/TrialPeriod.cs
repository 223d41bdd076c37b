using System.Globalization;

namespace Fotobox.Core.Licensing;

/// <summary>
/// Die 14 Tage Testzeit dieses Rechners. Die erste Prüfung legt den Start in jedem Speicher ab;
/// danach gilt der früheste Start, den irgendein Speicher kennt, damit ein gelöschter Speicher
/// die Testzeit nicht neu beginnen lässt.
/// </summary>
public sealed class TrialPeriod
{
    /// <summary>Länge der Testzeit in Tagen, der Starttag zählt mit.</summary>
    public const int Days = 14;

    private readonly ITrialMarkerStore[] stores;

    public TrialPeriod(IEnumerable<ITrialMarkerStore> stores, TimeProvider clock)
    {
        this.stores = [.. stores];
        Clock = clock;
    }

    /// <summary>Die Uhr, nach der die Testzeit rechnet.</summary>
    public TimeProvider Clock { get; }

    /// <summary>Die Uhr dieses Rechners.</summary>
    public static TimeProvider ThisComputer() => TimeProvider.System;

    /// <summary>Datenbank und Datei im Datenordner, unter Windows dazu die Registry.</summary>
    public static ITrialMarkerStore[] StoresForThisComputer(FotoboxDatabase database)
    {
        var file = new FileTrialMarkerStore(Path.Combine(Path.GetDirectoryName(database.Path)!, "testzeit.dat"));
        return OperatingSystem.IsWindows()
            ? [new DatabaseTrialMarkerStore(database), file, new RegistryTrialMarkerStore()]
            : [new DatabaseTrialMarkerStore(database), file];
    }

    /// <summary>Prüft die Testzeit und legt Start und letzten Lauf in jedem Speicher ab.</summary>
    public TrialStatus Check()
    {
        var now = Clock.GetUtcNow();
        var markers = stores.Select(s => Marker.Parse(s.Read())).OfType<Marker>().ToList();
        var start = markers.Count == 0 ? now : markers.Min(m => m.Start);
        var lastSeen = markers.Count == 0 ? now : markers.Max(m => m.LastSeen);

        var marker = new Marker(start, now > lastSeen ? now : lastSeen).ToString();
        foreach (var store in stores)
            store.Write(marker);

        // Eine zurückgestellte Uhr gewinnt keine Tage: gezählt wird ab dem letzten Lauf.
        var today = Day(now);
        var lastRunDay = Day(lastSeen);
        var day = today > lastRunDay ? today : lastRunDay;
        var startDay = Day(start);
        return new TrialStatus(startDay, Math.Clamp(startDay.DayNumber + Days - day.DayNumber, 0, Days), today < lastRunDay);
    }

    private DateOnly Day(DateTimeOffset time) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time, Clock.LocalTimeZone).DateTime);

    /// <summary>Die abgelegte Markierung: »Start|letzter Lauf«, beides in UTC.</summary>
    private sealed record Marker(DateTimeOffset Start, DateTimeOffset LastSeen)
    {
        public static Marker? Parse(string? text) =>
            text?.Split('|') is [var start, var lastSeen]
            && DateTimeOffset.TryParseExact(start, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var s)
            && DateTimeOffset.TryParseExact(lastSeen, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var l)
                ? new Marker(s, l)
                : null;

        public override string ToString() =>
            $"{Start.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)}|{LastSeen.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)}";
    }
}

/// <summary>Stand der Testzeit bei einer Prüfung.</summary>
/// <param name="Start">Erster Tag der Testzeit.</param>
/// <param name="DaysLeft">Verbleibende Tage einschließlich heute: 1 = heute ist der letzte Tag, 0 = vorbei.</param>
/// <param name="ClockTurnedBack">Das Datum des Rechners liegt vor dem Tag, an dem die Fotobox zuletzt lief.</param>
public sealed record TrialStatus(DateOnly Start, int DaysLeft, bool ClockTurnedBack)
{
    public DateOnly LastDay => Start.AddDays(TrialPeriod.Days - 1);

    /// <summary>Vorbei, oder angehalten, solange die Uhr zurückgestellt ist.</summary>
    public bool IsExpired => DaysLeft == 0 || ClockTurnedBack;

    /// <summary>Die letzten drei Tage: Zeit für die Erinnerung.</summary>
    public bool IsEndingSoon => !IsExpired && DaysLeft <= 3;

    public string DaysLeftText => DaysLeft switch
    {
        0 => "abgelaufen",
        1 => "nur noch heute",
        _ => $"noch {DaysLeft} Tage",
    };
}
