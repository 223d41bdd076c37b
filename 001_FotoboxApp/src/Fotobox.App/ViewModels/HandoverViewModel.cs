/*
 * Hands over one celebration's photos to a removable drive or a chosen target folder, and shows
 * statistics and contents for the selected day folder. The constructor and OnShown reload the day
 * folders and the ready removable drives. Changing the selected folder or the singles option
 * restarts a background computation, and a run counter makes sure only the newest result reaches
 * the screen. StartAsync builds the copy plan off the UI thread, adds a summary and an optional
 * HTML overview, and runs the handover with progress reports. The run can be cancelled through
 * _copy, which Cancel and OnClosed trigger. ExportCsvToAsync computes statistics for every offered
 * folder and writes them as one CSV file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// Übergibt die Fotos einer Feier auf einen Stick oder ein anderes Ziel und
/// zeigt daneben die Statistik und den Inhalt des gewählten Ordners.
public partial class HandoverViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Non-null only while StartAsync is running; its finally block disposes the source and clears
    /// the field, so Cancel and OnClosed do nothing between runs.
    /// </summary>
    private CancellationTokenSource? _copy;
    /// Wer zuerst gerechnet wurde, zählt nicht; wer als letztes für diese
    /// Auswahl gestartet wurde, ist der, der auf dem Bildschirm stehen soll.
    private int _statsRun;

    [ObservableProperty] public partial IReadOnlyList<Choice<string>> Folders { get; private set; } = Array.Empty<Choice<string>>();
    [ObservableProperty] private Choice<string>? selectedFolder;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TargetPreview))] private string feierName = "";
    [ObservableProperty] private bool includeSingles = true;
    [ObservableProperty] private bool includeOverview = true;
    [ObservableProperty] private bool includeDiscarded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TargetPreview)), NotifyPropertyChangedFor(nameof(HasTarget)),
     NotifyCanExecuteChangedFor(nameof(StartCommand))] private string? target;
    public bool HasTarget => Target is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDrives))]
    public partial IReadOnlyList<HandoverDrive> Drives { get; private set; } = Array.Empty<HandoverDrive>();
    public bool HasDrives => Drives.Count > 0;

    /// <summary>
    /// Raised automatically when Target or FeierName changes; when the selection changes,
    /// OnSelectedFolderChanged raises it by hand because the date comes from SelectedFolder.
    /// </summary>
    public string TargetPreview => Target is null
        ? "Noch kein Ziel gewählt."
        : Path.Combine(Target, PhotoHandover.FolderName(FeierName, SelectedFolderDate));

    /// <summary>
    /// Null when nothing is selected or when FeierFiles.DateOf finds no date in the folder path.
    /// </summary>
    private DateOnly? SelectedFolderDate => SelectedFolder is { } folder ? FeierFiles.DateOf(folder.Value) : null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatistics))]
    public partial IReadOnlyList<StatisticLine> Statistics { get; private set; } = Array.Empty<StatisticLine>();
    public bool HasStatistics => Statistics.Count > 0;
    [ObservableProperty] public partial string ContentText { get; private set; } = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyCanExecuteChangedFor(nameof(ExportCsvCommand)),
     NotifyPropertyChangedFor(nameof(IsIdle))] public partial bool IsCopying { get; private set; }
    public bool IsIdle => !IsCopying;
    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial string? ProgressText { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] public partial string? Message { get; private set; }
    [ObservableProperty] public partial bool MessageIsProblem { get; private set; }
    public bool HasMessage => Message is not null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFailures))]
    public partial IReadOnlyList<string> Failures { get; private set; } = Array.Empty<string>();
    public bool HasFailures => Failures.Count > 0;

    static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public HandoverViewModel(AppServices services)
    {
        _services = services;
        LoadFolders();
        LoadDrives();
    }

    public override void OnShown() { LoadFolders(); LoadDrives(); }
    public override void OnClosed() { _copy?.Cancel(); }

    public void ChooseTarget(string path)
    {
        Target = path;
        Message = null; Failures = Array.Empty<string>();
    }

    [RelayCommand]
    private void UseDrive(HandoverDrive drive) => ChooseTarget(drive.Path);

    [RelayCommand]
    private void RefreshDrives() => LoadDrives();

    /// <summary>
    /// The selected folder is not checked here, so StartAsync returns without effect when none is
    /// selected.
    /// </summary>
    private bool CanStart() => !IsCopying && Target is not null;

    [RelayCommand(CanExecute = nameof(CanStart))]
    public async Task StartAsync()
    {
        // The selection and target are read once before any await, so later UI changes cannot
        // alter the run that has already started.
        var folder = SelectedFolder;
        var target = Target;
        if (folder is null || target is null) return;

        IsCopying = true; Message = null; Failures = Array.Empty<string>();
        Progress = 0; ProgressText = "Wird vorbereitet …";
        _copy = new CancellationTokenSource();
        try
        {
            var name = PhotoHandover.FolderName(FeierName, FeierFiles.DateOf(folder.Value));
            // The plan and the statistics are computed together on the thread pool, so reading
            // files and the database does not block the UI.
            var (plan, statistics) = await Task.Run(() => (
                PhotoHandover.Plan(FeierFiles.Classify(folder.Value, FeierFiles.LoggedResults(DatabaseOf(), folder.Value)), target, name,
                    IncludeSingles, IncludeDiscarded),
                _services.Statistics.Compute(folder.Value)));
            // Returning here still goes through the finally block, which resets IsCopying and
            // disposes the token source.
            if (plan.Items.Count == 0)
            {
                Show("In diesem Ordner gibt es nichts zu übergeben.", problem: true); return;
            }
            // The summary text file is always added; the HTML overview is added only when
            // IncludeOverview is set.
            List<(string Name, string Text)> extra = new() { ("Zusammenfassung.txt", statistics.Summary(name)) };
            if (IncludeOverview)
                extra.Add(("Übersicht.html", PhotoHandover.OverviewHtml(_services.Settings.Load().Design, FeierName, statistics.Date, plan, statistics)));
            // Progress<T> is created on the calling thread, so its callbacks post back there and
            // can set bound properties. A Fraction of 0.25 shows as 25. While a file is in
            // progress, DoneFiles + 1 numbers it: DoneFiles 2 of 10 reads "3 von 10: name".
            var progress = new Progress<HandoverProgress>(p =>
            {
                Progress = p.Fraction * 100;
                ProgressText = p.Current is null
                    ? $"{p.DoneFiles} von {p.TotalFiles} Dateien"
                    : $"{p.DoneFiles + 1} von {p.TotalFiles}: {p.Current} ({PhotoHandover.Size(p.DoneBytes)} von {PhotoHandover.Size(p.TotalBytes)})";
            });
            var result = await _services.Handover.RunAsync(plan, extra, progress, _copy.Token);
            // Forced to 100 after the run, whatever the last report said.
            Progress = 100;
            Failures = result.Failed;
            Show(result.Message, problem: !result.Success);
        }
        catch (OperationCanceledException)
        {
            Show("Abgebrochen. Was schon kopiert war, ist geprüft und bleibt auf dem Ziel; " +
                 "an der Fotobox ist nichts verändert.", problem: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Show(ex.Message, problem: true);
        }
        finally
        {
            IsCopying = false; ProgressText = null;
            _copy.Dispose(); _copy = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _copy?.Cancel();

    private bool CanExport() => !IsCopying;

    /// <summary>
    /// Uses the current local date, so exports on different days get different names.
    /// </summary>
    public static string CsvFileName =>
        $"Fotobox-Statistik {DateTime.Now:yyyy-MM-dd}.csv";

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportCsvAsync(string path) => ExportCsvToAsync(path);

    /// Legt die Statistik aller angebotenen Feiern in einer CSV-Datei ab;
    /// gerechnet wird im Hintergrund.
    public async Task ExportCsvToAsync(string path)
    {
        try
        {
            // The folder values are copied into a list before Task.Run, so the background work
            // does not read the Folders property.
            var folders = Folders.Select(f => f.Value).ToList();
            var text = await Task.Run(() => FeierStatistics.Csv(folders.Select(_services.Statistics.Compute)));
            // UTF8Encoding(false) writes the file without a byte order mark.
            await File.WriteAllTextAsync(path, text, new UTF8Encoding(false));
            Show($"Statistik von {folders.Count} {(folders.Count == 1 ? "Feier" : "Feiern")} gespeichert: {path}", problem: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Show("Die CSV-Datei ließ sich nicht speichern: " + ex.Message, problem: true);
        }
    }

    private void Show(string text, bool problem)
    {
        MessageIsProblem = problem;
        Message = text;
    }

    private FotoboxDatabase DatabaseOf() => _services.Database;

    /// Die zuletzt gestartete Berechnung der Statistik: im Hintergrund, neu
    /// gestartet für jede Auswahl.
    public Task StatisticsLoaded { get; private set; } = Task.CompletedTask;

    private async Task LoadStatisticsAsync()
    {
        var folder = SelectedFolder;
        if (folder is null)
        {
            Statistics = Array.Empty<StatisticLine>();
            ContentText = "";
            return;
        }
        // Each call takes a new number before awaiting. If folder A starts run 1 and folder B then
        // starts run 2, A finishing last sees 1 != 2 at the check below and drops its result.
        var run = ++_statsRun;
        // Captured before the await so the wording matches the option that started this run.
        var singles = IncludeSingles;
        try
        {
            var (statistics, contents) = await Task.Run(() =>
                (_services.Statistics.Compute(folder.Value),
                 FeierFiles.Classify(folder.Value, FeierFiles.LoggedResults(DatabaseOf(), folder.Value))));
            if (run != _statsRun) return;
            Current = statistics;
            Statistics = statistics.Lines().Select(l => new StatisticLine(l.Name, l.Value)).ToList();
            var results = SizeOf(contents.Results);
            var extra = SizeOf(contents.Singles);
            // With 12 results, 1 single and singles off, this reads "12 Ergebnisse (…); dazu auf
            // Wunsch 1 Einzelfoto (…)". The sentence about discarded shots is added only when
            // there are any.
            var extraText = Count(contents.Singles.Count, "Einzelfoto", "Einzelfotos") + " (" + PhotoHandover.Size(extra) + ")";
            ContentText = Count(contents.Results.Count, "Ergebnis", "Ergebnisse") + " (" + PhotoHandover.Size(results) + ")" +
                (singles ? " und " + extraText : "; dazu auf Wunsch " + extraText) +
                (contents.Discarded.Count > 0
                    ? "; " + Count(contents.Discarded.Count, "verworfene Aufnahme", "verworfene Aufnahmen") + " bleiben an der Box, außer du schaltest „Verworfen“ ein"
                    : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The error is always logged, but it replaces the statistics only if no newer run has
            // started.
            App.LogError(ex);
            if (run == _statsRun)
                Statistics = new[] { new StatisticLine("Statistik", "nicht lesbar: " + ex.Message) };
        }
    }

    /// Die Feier, deren Statistik auf dem Bildschirm steht.
    public FeierStatistics? Current { get; private set; }

    /// <summary>
    /// A file that cannot be read counts as 0 bytes, so the total can be lower than the real size
    /// instead of failing.
    /// </summary>
    private static long SizeOf(IEnumerable<string> files) => files.Sum(f =>
    {
        try { return new FileInfo(f).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0L; }
    });

    /// <summary>
    /// Count(1, "Ergebnis", "Ergebnisse") gives "1 Ergebnis"; 0 and 2 take the plural.
    /// </summary>
    internal static string Count(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

    /// Der heutige Ordner steht vorn, danach die Tage aus allen
    /// Aufbewahrungsorten, nach Namen absteigend. Doppelte Pfade zählen nur
    /// einmal, ohne Rücksicht auf Groß- und Kleinschreibung und auf einen
    /// Schräg- oder Gegenstrich am Ende.
    private void LoadFolders()
    {
        var settings = _services.Settings.Load();
        var today = NormalizeFolder(_services.SessionFolder.Path);
        // The storage roots are deduplicated first, then the day folders of each root are
        // collected and normalized. Today's folder is prepended before the second Distinct, which
        // keeps the first occurrence, so today's spelling wins. Descending order on the boolean
        // puts true, today, first.
        var folders = new[] { _services.Storage.RootFor(settings), _services.Storage.DefaultRoot, Path.GetDirectoryName(today) }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(r => SafeDayFolders(r!)).Select(NormalizeFolder)
            .Prepend(today).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(f => f == today).ThenByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
        // Read before Folders is replaced; the new list is matched by exact path string, and the
        // first entry is used when there is no match.
        var previous = SelectedFolder?.Value;
        Folders = folders.Select(f => new Choice<string>(f, Label(f, today: f == today))).ToList();
        // Die bisherige Auswahl bleibt nach einem Neuladen erhalten.
        SelectedFolder = Folders.FirstOrDefault(f => f.Value == previous) ?? Folders.FirstOrDefault();
        // The name is filled in only when blank, so a name the user typed survives reloads. The
        // fallbacks are the active event's name, then the trimmed first design line, then
        // "Fotobox".
        if (string.IsNullOrWhiteSpace(FeierName))
        {
            var name = _services.Events.Active()?.Event.Name;
            FeierName = name is { Length: > 0 } ? name
                : !string.IsNullOrWhiteSpace(settings.Design.Line1) ? settings.Design.Line1.Trim() : "Fotobox";
        }
    }

    private static string Label(string folder, bool today)
    {
        var date = FeierFiles.DateOf(folder);
        // Folders without a recognizable date show their plain folder name.
        var text = date is { } d ? d.ToString("ddd, dd.MM.yyyy", German) : Path.GetFileName(folder);
        return today ? text + " · heute" : text;
    }

    private static IReadOnlyList<string> SafeDayFolders(string root)
    {
        // An unreadable or missing root contributes no folders instead of breaking the whole list.
        try { return FeierFiles.DayFolders(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Full paths with trailing separators trimmed, so "X\" and "X" compare as equal in the
    /// case-insensitive Distinct above.
    /// </summary>
    static string NormalizeFolder(string folder) =>
        Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// Alle Wechseldatenträger, die gerade bereit sind.
    private void LoadDrives()
    {
        try
        {
            // IsReady is checked before VolumeLabel and AvailableFreeSpace are read, since
            // DriveInfo throws for drives that are not ready. A blank volume label falls back to
            // "USB-Stick".
            Drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d =>
                {
                    var root = d.RootDirectory.FullName;
                    return new HandoverDrive(root,
                        $"{(string.IsNullOrWhiteSpace(d.VolumeLabel) ? "USB-Stick" : d.VolumeLabel)} " +
                        $"({d.Name.TrimEnd('\\', '/')}, {PhotoHandover.Size(d.AvailableFreeSpace)} frei)");
                })
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed drive scan shows no drives rather than an error.
            Drives = Array.Empty<HandoverDrive>();
        }
    }

    partial void OnSelectedFolderChanged(Choice<string>? value)
    {
        OnPropertyChanged(nameof(TargetPreview));
        // The task is stored so that callers can await the most recently started computation.
        StatisticsLoaded = LoadStatisticsAsync();
    }

    /// <summary>
    /// The singles option changes the wording of ContentText, so the contents are recomputed.
    /// </summary>
    partial void OnIncludeSinglesChanged(bool value) => StatisticsLoaded = LoadStatisticsAsync();
}
