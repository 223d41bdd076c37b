/*
 * Drives guest rounds on the demo camera through UserViewModel and MainViewModel inside
 * HeadlessFotobox.Run. Run first sets fast defaults: a one-second countdown, and no sounds, tasks
 * or shot pause. It then applies each test's overrides and builds a MainViewModel. Each round is
 * started as a command and is not awaited at once; Until polls view-model state every 20 ms for up
 * to 30 seconds while the round runs. Most tests then press FinishCommand, await the round task
 * and call OnClosed. SlideshowPlaylist is tested on its own with plain entries.
 */
using Fotobox.App;
using Fotobox.App.ViewModels;
using Fotobox.Core;
using SkiaSharp;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Runden der Gästeseite auf der Demo-Kamera, so wie die App ihre Teile verbindet.</summary>
public sealed class GuestFlowTests
{
    /// <summary>Eine Uhr, die nur weitergeht, wenn der Test sie stellt.</summary>
    private sealed class TestClock : TimeProvider
    {
        /// <summary>
        /// The clock returns the same time until a test changes it, so timeouts advance only by
        /// what the test adds.
        /// </summary>
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Jeder Test bekommt eine eigene Datenbank und einen eigenen Fotoordner, die Kamera ist die Demo-Kamera.</summary>
    private static Task Run(Action<AppSettings> settings, Func<AppServices, MainViewModel, Task> test) =>
        HeadlessFotobox.Run(services =>
        {
            // The defaults are set before settings(s), so a test's overrides take precedence over
            // them.
            services.Settings.Update(s =>
            {
                s.Camera = CameraKinds.Demo;
                s.CountdownSeconds = 1;
                s.SoundsEnabled = false;
                s.ShowTasks = false;
                s.ShotPauseEnabled = false;
                settings(s);
            });
            return test(services, new MainViewModel(services));
        });

    private static async Task Until(Func<bool> condition)
    {
        // Real wall-clock time, so that polling still ends when a TestClock stands still.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Die Runde kam nicht an.");
            await Task.Delay(20);
        }
    }

    /// <summary>Ein fertiges Foto im Tagesordner samt Eintrag im Ergebnis-Log, wie nach einer Runde.</summary>
    private static ResultEntry AddPhoto(AppServices services)
    {
        // The name is fixed, so a second call in the same session folder writes to the same file.
        var path = Path.Combine(services.SessionFolder.Path, "Collage_Test.jpg");
        using var bitmap = new SKBitmap(600, 400);
        bitmap.Erase(SKColors.Teal);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
        // The entry is passed with id 0, and the entry returned by Add is what the caller gets
        // back.
        return services.Results.Add(new ResultEntry(0, path, path, ResultKind.Photo, true, false, DateTime.Now));
    }

    [Fact]
    public Task PhotoRoundEndsInResultWithFileAndLogEntry() => Run(_ => { }, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        // The round is kept as a task, so the test can watch its states while it runs.
        var round = user.StartCommand.ExecuteAsync(user.StartOptions[0].Id);

        await Until(() => user.IsResult);
        Assert.NotNull(user.ResultImage);
        Assert.True(File.Exists(user.LastPhotoPath));
        // Exactly one result is logged for the session folder, and it points to the shown photo.
        var entry = Assert.Single(services.Results.ForFolder(services.SessionFolder.Path));
        Assert.Equal(user.LastPhotoPath, entry.PrintPath);
        Assert.Equal(ResultKind.Photo, entry.Kind);

        // A photo round finishes without FinishCommand and then returns to idle.
        await round;
        Assert.True(user.IsIdle);
        user.OnClosed();
    });

    [Fact]
    public Task GifRoundWritesAGif() => Run(s => { s.GifEnabled = true; s.GifFrames = 2; }, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(UserViewModel.GifOptionId);

        await Until(() => user.IsResult);
        Assert.EndsWith(".gif", user.LastPhotoPath);
        Assert.True(File.Exists(user.LastPhotoPath));
        Assert.True(user.ResultAnimation!.FrameCount >= 2);
        // GifFrames = 2 in the settings gives two used shots.
        Assert.Equal(2, user.UsedShots.Count);
        Assert.Equal(ResultKind.Gif, Assert.Single(services.Results.ForFolder(services.SessionFolder.Path)).Kind);

        // Ends the result display so the round task can complete.
        user.FinishCommand.Execute(null);
        await round;
        user.OnClosed();
    });

    [Fact]
    public Task RetakeDiscardsTheShot() => Run(s => { s.ShotReviewEnabled = true; s.ShotReviewRetakes = 1; }, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(user.StartOptions[0].Id);

        // With one retake allowed, the first shot waits under review with retaking still possible.
        await Until(() => user.IsReview && user.CanRetake);
        var first = user.LastPhotoPath!;
        user.RetakeShotCommand.Execute(null);

        // After the retake, the second shot is under review, no retake is left and the photo path
        // has changed.
        await Until(() => user.IsReview && user.IsDeciding && !user.CanRetake && user.LastPhotoPath != first);
        user.AcceptShotCommand.Execute(null);
        await Until(() => user.IsResult);

        // The first shot's path is gone, yet a single discarded file exists, and only the accepted
        // shot is used and printed.
        Assert.False(File.Exists(first));
        Assert.True(File.Exists(Assert.Single(user.DiscardedShots)));
        Assert.DoesNotContain(first, user.UsedShots);
        Assert.NotEqual(first, Assert.Single(services.Results.ForFolder(services.SessionFolder.Path)).PrintPath);

        user.FinishCommand.Execute(null);
        await round;
        user.OnClosed();
    });

    [Fact]
    public void PlaylistStartsNewestThenNewcomersThenGoesDown()
    {
        // Builds an entry whose paths are its id, so entries differ only by id.
        static ResultEntry Entry(long id) => new(id, $"{id}.jpg", $"{id}.jpg", ResultKind.Photo, false, false, DateTime.Now);
        var playlist = new SlideshowPlaylist();

        Assert.False(playlist.Update([Entry(1), Entry(2), Entry(3)]));
        // The first update returns false. Next walks 3, 2, 1 and then wraps to 3.
        Assert.Equal(new long[] { 3, 2, 1, 3 }, Enumerable.Range(0, 4).Select(_ => playlist.Next()!.Id).ToArray());

        playlist.Update([Entry(1), Entry(2), Entry(3), Entry(5), Entry(4)]);
        // The newcomers 4 and 5 come first; then the walk continues down from 3 through 2 and 1,
        // and wraps to 5.
        Assert.Equal(new long[] { 4, 5, 2, 1, 5 }, Enumerable.Range(0, 5).Select(_ => playlist.Next()!.Id).ToArray());

        // The list shrinks to ids 1 and 2, and this update returns true.
        Assert.True(playlist.Update([Entry(1), Entry(2)]));
        Assert.Equal(2L, playlist.Next()!.Id);
    }

    [Fact]
    public Task InactivityTimeoutReturnsFromTheGalleryToTheStart() => Run(s => s.GalleryEnabled = true, async (services, main) =>
    {
        var clock = new TestClock();
        // The injected clock lets the test drive the gallery timeout without waiting for it.
        var user = new UserViewModel(main, services, clock: clock);
        var gallery = user.OpenGalleryCommand.ExecuteAsync(null);
        Assert.True(user.IsGallery);

        // Five seconds before the timeout, the hint to return appears and counts 5 seconds.
        clock.Now += user.GalleryTimeout - TimeSpan.FromSeconds(5);
        await Until(() => user.HasReturnHint);
        Assert.Equal(5, user.ReturnSeconds);

        // Reaching the timeout ends the gallery task, returns the page to idle and drops the
        // gallery.
        clock.Now += TimeSpan.FromSeconds(5);
        await gallery;
        Assert.True(user.IsIdle);
        Assert.Null(user.Gallery);
        user.OnClosed();
    });

    [Fact]
    public Task BoomerangRoundWritesAGif() => Run(s => s.BoomerangEnabled = true, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(UserViewModel.BoomerangOptionId);

        await Until(() => user.IsResult);
        Assert.EndsWith(".gif", user.LastPhotoPath);
        Assert.True(user.ResultAnimation!.FrameCount >= 2);
        Assert.Equal(ResultKind.Boomerang, Assert.Single(services.Results.ForFolder(services.SessionFolder.Path)).Kind);

        user.FinishCommand.Execute(null);
        await round;
        user.OnClosed();
    });

    [Fact]
    public Task GuestsChooseBackgroundAndFilter() => Run(s => { s.GreenScreenEnabled = true; s.FilterGuestChoice = true; }, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(user.StartOptions[0].Id);

        await Until(() => user.IsChoosingBackground);
        Assert.True(user.BackgroundChoices.Count >= 2);
        // Picks the second background, which is why at least two choices are required.
        user.ChooseCommand.Execute(user.BackgroundChoices[1].Id);
        await Until(() => user.IsChoosingFilter);
        user.ChooseCommand.Execute(user.FilterChoices[^1].Id);

        await Until(() => user.IsResult);
        // The first used shot must have its effect file, showing that the chosen background and
        // filter were applied.
        Assert.True(File.Exists(EffectsService.EffectPath(user.UsedShots[0])));

        user.FinishCommand.Execute(null);
        await round;
        user.OnClosed();
    });

    [Fact]
    public Task PlacedPropsAreAppliedToTheResult() => Run(s => s.PropsEnabled = true, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(user.StartOptions[0].Id);

        await Until(() => user.IsDecorating);
        var editor = user.PropEditor!;
        // Adds the first prop choice and closes the editor so the round can go on.
        editor.AddCommand.Execute(editor.Choices[0]);
        editor.DoneCommand.Execute(null);

        await Until(() => user.IsResult);
        // The decorated file, ending in "_Requisiten.jpg", is both the shown result and the logged
        // print path.
        Assert.EndsWith("_Requisiten.jpg", user.LastPhotoPath);
        Assert.Equal(user.LastPhotoPath, Assert.Single(services.Results.ForFolder(services.SessionFolder.Path)).PrintPath);

        user.FinishCommand.Execute(null);
        await round;
        user.OnClosed();
    });

    [Fact]
    public Task GalleryReprintsAPhotoOnThePrinter() => Run(s => { s.GalleryEnabled = true; s.GalleryReprints = true; s.PrintEnabled = true; }, async (services, main) =>
    {
        var printer = Path.Combine(services.SessionFolder.Path, "Drucker");
        services.Printing.TestPrinter = SpoolerStandIn.Print(printer);
        AddPhoto(services);
        var user = new UserViewModel(main, services);
        var gallery = user.OpenGalleryCommand.ExecuteAsync(null);
        // The items are read only after Loaded has completed.
        await user.Gallery!.Loaded;

        // Opens the single photo, prints it from the picker and waits for the print job to finish.
        await user.Gallery.OpenCommand.ExecuteAsync(Assert.Single(user.Gallery.Items));
        user.Gallery.Picker!.PrintCommand.Execute(null);
        await user.Gallery.Printing;
        Assert.Single(Directory.GetFiles(printer));

        user.FinishCommand.Execute(null);
        await gallery;
        user.OnClosed();
    });

    [Fact]
    public Task IdleSlideshowStartsAfterTheIdleTimeAndATouchEndsIt() => Run(s => s.SlideshowIdleEnabled = true, async (services, main) =>
    {
        AddPhoto(services);
        // A static override shortens the idle delay to 100 ms. The finally block resets it so
        // other tests keep the normal delay.
        IdleSlideshow.DelayOverride = TimeSpan.FromMilliseconds(100);
        try
        {
            var user = new UserViewModel(main, services);
            await Until(() => user.Idle.IsShowing);
            // A touch ends the slideshow at once.
            user.Idle.Touch();
            Assert.False(user.Idle.IsShowing);
            user.OnClosed();
        }
        finally
        {
            IdleSlideshow.DelayOverride = null;
        }
    });

    [Fact]
    public Task LeavingTheGuestPageAsksForThePin() => Run(s => s.AdminPasswordHash = PasswordHasher.Hash("1611"), async (services, main) =>
    {
        main.ShowUser();
        var user = Assert.IsType<UserViewModel>(main.Current);
        // Escape on the guest page opens a PIN prompt instead of leaving.
        main.OnEscape();
        var prompt = user.Prompt!;
        prompt.Input = "1611";
        await prompt.ConfirmCommand.ExecuteAsync(null);

        // The correct PIN returns to the start page and ends kiosk mode.
        Assert.IsType<StartViewModel>(main.Current);
        Assert.False(main.IsKiosk);
    });

    [Fact]
    public Task AnotherTaskIsDrawn() => Run(s => s.ShowTasks = true, (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var first = user.CurrentTask!;
        user.NextTaskCommand.Execute(null);
        // The next task must have a different id from the current one.
        Assert.NotEqual(first.Id, user.CurrentTask!.Id);
        user.OnClosed();
        return Task.CompletedTask;
    });
}
