/*
 * Tests FeierStatisticsService and PhotoHandover on one party folder built by the constructor. The
 * folder holds three single shots, one discarded shot, and six logged rounds covering every kind.
 * Two print jobs and one share view are recorded as well. Statistics come from the result, print
 * and share-view logs, and are counted from file names when a folder has no log entries. The
 * handover tests copy the plan to a stick folder with progress, run it again to check skipping and
 * name clashes, and check that a full or missing target fails before anything is written.
 */
using Fotobox.Core;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Die Statistik einer Feier und ihre Übergabe auf einen USB-Stick.</summary>
public sealed class HandoverTests : CoreTestFolder
{
    /// <summary>
    /// Every logged round uses this time; the shot times asserted later come from the file names.
    /// </summary>
    private static readonly DateTime Party = new(2025, 6, 14, 18, 0, 0);

    private readonly string day;
    private readonly string stick;
    private readonly FeierStatisticsService statistics;

    public HandoverTests()
    {
        day = Directory.CreateDirectory(Path.Combine(Folder, "Fotos", "2025-06-14")).FullName;
        stick = Directory.CreateDirectory(Path.Combine(Folder, "Stick")).FullName;
        var prints = new PrintLog(Database);
        var views = new ShareViewLog(Database);
        statistics = new FeierStatisticsService(Database, prints, views);

        // Eine Feier: drei Aufnahmen, ein „Nochmal“ und sechs Runden aller Arten.
        var results = new ResultLog(Database);
        var single = Write(day, "Foto_2025-06-14_18-00-00.jpg");
        Write(day, "Foto_2025-06-14_18-05-00.jpg");
        Write(day, "Foto_2025-06-14_21-30-00.jpg");
        // The shot in "verworfen" is what the statistics count as the one retake.
        Write(Path.Combine(day, "verworfen"), "Foto_2025-06-14_17-59-00.jpg");
        // Logs a round with the file as both of its paths and the party time.
        void Round(string file, ResultKind kind, bool composed = false, bool strip = false) =>
            results.Add(new ResultEntry(0, Path.Combine(day, file), Path.Combine(day, file), kind, composed, strip, Party));
        Round(Path.GetFileName(single), ResultKind.Photo);
        Round(Path.GetFileName(Write(day, "Collage_2025-06-14_18-10-00.jpg")), ResultKind.Photo, composed: true);
        Round(Path.GetFileName(Write(day, "Rahmen_2025-06-14_18-20-00.jpg")), ResultKind.Photo, composed: true);
        Round(Path.GetFileName(Write(day, "Collage_2025-06-14_18-30-00_Streifen.jpg")), ResultKind.Photo, true, true);
        Round(Path.GetFileName(Write(day, "GIF_2025-06-14_19-00-00.gif")), ResultKind.Gif);
        Round(Path.GetFileName(Write(day, "Boomerang_2025-06-14_19-10-00.mp4")), ResultKind.Boomerang);

        // Two print jobs for the same collage, with 2 and 1 copies. Together they make 3 prints,
        // one of which is reported as a reprint.
        prints.Record(Path.Combine(day, "Collage_2025-06-14_18-10-00.jpg"), 2, Party);
        prints.Record(Path.Combine(day, "Collage_2025-06-14_18-10-00.jpg"), 1, Party);
        // Creates a share link for the single photo and counts one view of it.
        views.Count(new Fotobox.Core.Sharing.ShareStore(Database).Create(single), Party);
    }

    [Fact]
    public void StatisticsCountRoundsKindsPrintsViewsAndRetakes()
    {
        var feier = statistics.Compute(day);

        Assert.Equal(
            (6, 3, 1, 1, 1, 1, 1, 1, 1, 1, false),
            (feier.Rounds, feier.Photos, feier.SinglePhotos, feier.FramedPhotos, feier.Collages, feier.Strips,
                feier.Gifs, feier.Boomerangs, feier.ShareViews, feier.Retakes, feier.FromFileNames));
        Assert.Equal(new PrintCounts(2, 3, 1, 1), feier.Prints);
        // The shots run from 18:00 to 21:30, which is Party plus 3.5 hours, as read from the file
        // names.
        Assert.Equal((Party, Party.AddHours(3.5)), (feier.FirstShot, feier.LastShot));
        Assert.Equal(new DateOnly(2025, 6, 14), feier.Date);
        Assert.Contains(("Drucke (Abzüge)", "3, davon 1 als Nachdruck"), feier.Lines());
        Assert.Contains("Einzelfotos:", feier.Summary("Hochzeit"));
        // The date appears twice, followed by the counts, the first and last shot times, and the
        // share views.
        Assert.Equal("2025-06-14;2025-06-14;6;3;1;1;1;1;1;1;2;3;1;1;1;2025-06-14 18:00;2025-06-14 21:30;1",
            feier.CsvRow());
    }

    [Fact]
    public void FolderWithoutLogIsCountedFromFileNames()
    {
        // This folder has no entries in the result log, so counting must fall back to file names.
        var old = Path.Combine(Folder, "Fotos", "2024-12-31");
        Write(old, "Foto_2024-12-31_22-00-00.jpg");
        Write(old, "Collage_2024-12-31_22-01-00.jpg");
        Write(old, "Collage_2024-12-31_22-01-00_Streifen.jpg");
        Write(old, "GIF_2024-12-31_23-59-00.gif");

        var feier = statistics.Compute(old);

        Assert.True(feier.FromFileNames);
        // Rounds stays 0 because they are unknown. The "_Streifen" file does not add a second
        // collage.
        Assert.Equal((0, 1, 1, 1), (feier.Rounds, feier.Photos, feier.Collages, feier.Gifs));
        Assert.Contains(("Runden", "unbekannt (Ordner von vor Version 0.9.8)"), feier.Lines());
    }

    [Fact]
    public async Task HandoverCopiesCheckedFilesWithSummaryAndSkipsWhatIsThere()
    {
        // The slash becomes a hyphen, and the date is appended as dd.MM.yyyy.
        var name = PhotoHandover.FolderName("Hochzeit Anna/Ben", FeierFiles.DateOf(day));
        var plan = PhotoHandover.Plan(FeierFiles.Classify(day, FeierFiles.LoggedResults(Database, day)), stick, name,
            includeSingles: true);
        var summary = statistics.Compute(day).Summary(name);
        var handover = new PhotoHandover();
        var progress = new Reports();

        var result = await handover.RunAsync(plan, [(PhotoHandover.SummaryFile, summary)], progress);

        Assert.Equal("Hochzeit Anna-Ben 14.06.2025", name);
        // The logged single photo counts among the 6 results, which leaves 2 unlogged singles.
        Assert.Equal((6, 2, 0), (plan.ResultCount, plan.SingleCount, plan.DiscardedCount));
        Assert.True(result.Success, result.Message);
        // 6 results plus 2 singles give 8 copied files; the summary file is not part of this
        // count.
        Assert.Equal((8, 0), (result.Copied, result.AlreadyThere));
        foreach (var item in plan.Items)
            Assert.Equal(File.ReadAllBytes(item.Source), File.ReadAllBytes(Path.Combine(plan.TargetFolder, item.RelativeTarget)));
        Assert.Equal(summary, File.ReadAllText(Path.Combine(plan.TargetFolder, PhotoHandover.SummaryFile)));
        // No temporary files may remain after a successful run.
        Assert.Empty(Directory.GetFiles(plan.TargetFolder, "*" + PhotoHandover.TemporaryExtension, SearchOption.AllDirectories));
        Assert.Equal(1, progress.Last.Fraction);
        Assert.Contains(progress.Items, p => p.Current == "GIF_2025-06-14_19-00-00.gif");

        // Ein zweites Mal: was gleich ist, bleibt; eine fremde Datei gleichen Namens wird nicht überschrieben.
        var changed = Path.Combine(plan.TargetFolder, "Einzelfotos", "Foto_2025-06-14_21-30-00.jpg");
        // A different file now sits under a name the plan copies to.
        File.WriteAllText(changed, "anderes Bild");
        var again = await handover.RunAsync(plan, [(PhotoHandover.SummaryFile, summary)]);

        // Only that clashing file is copied again; the 7 unchanged files are skipped.
        Assert.Equal((1, 7), (again.Copied, again.AlreadyThere));
        Assert.Contains("7 lagen schon", again.Message);
        Assert.Equal("anderes Bild", File.ReadAllText(changed));
        // The clashing copy is written under a name with " (2)" added, and the foreign file keeps
        // its content.
        Assert.True(File.Exists(Path.Combine(plan.TargetFolder, "Einzelfotos", "Foto_2025-06-14_21-30-00 (2).jpg")));
    }

    [Fact]
    public async Task HandoverRefusesFullOrMissingTargetBeforeCopying()
    {
        var plan = PhotoHandover.Plan(FeierFiles.Classify(day, []), stick, "Feier", includeSingles: false);
        // Reports only 1024 bytes free, which must stop the run before any folder is created.
        var full = new PhotoHandover { FreeSpace = _ => 1024 };

        await Assert.ThrowsAsync<HandoverSpaceException>(() => full.RunAsync(plan, []));
        Assert.False(Directory.Exists(plan.TargetFolder));

        // This target's parent folder does not exist, like a stick that has been unplugged.
        var unplugged = PhotoHandover.Plan(FeierFiles.Classify(day, []), Path.Combine(Folder, "abgezogen"), "Feier", false);
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new PhotoHandover().RunAsync(unplugged, []));
    }

    /// <summary>Nimmt den Fortschritt gleich auf, ohne den Umweg über einen Synchronisationskontext.</summary>
    private sealed class Reports : IProgress<HandoverProgress>
    {
        public List<HandoverProgress> Items { get; } = [];

        public HandoverProgress Last => Items[^1];

        public void Report(HandoverProgress value)
        {
            // The lock keeps the list consistent if reports arrive on several threads.
            lock (Items) Items.Add(value);
        }
    }
}
