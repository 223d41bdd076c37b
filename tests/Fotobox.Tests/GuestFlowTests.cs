using Fotobox.App;
using Fotobox.App.ViewModels;
using Fotobox.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Runden der Gästeseite auf der Demo-Kamera, so wie die App ihre Teile verbindet.</summary>
public sealed class GuestFlowTests
{
    /// <summary>Eine Uhr, die nur weitergeht, wenn der Test sie stellt.</summary>
    private sealed class TestClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Jeder Test bekommt eine eigene Datenbank und einen eigenen Fotoordner, die Kamera ist die Demo-Kamera.</summary>
    private static Task Run(Action<AppSettings> settings, Func<AppServices, MainViewModel, Task> test) =>
        HeadlessFotobox.Session.Dispatch(async () =>
        {
            var folder = Directory.CreateTempSubdirectory("fotobox-gaeste-").FullName;
            var services = new AppServices(Path.Combine(folder, "fotobox.db"), Path.Combine(folder, "Fotos"));
            try
            {
                services.Settings.Update(s =>
                {
                    s.Camera = CameraKinds.Demo;
                    s.CountdownSeconds = 1;
                    s.SoundsEnabled = false;
                    s.ShowTasks = false;
                    s.ShotPauseEnabled = false;
                    settings(s);
                });
                await test(services, new MainViewModel(services));
                return true; // so wartet Dispatch auf das Ende des Tests
            }
            finally
            {
                services.Dispose();
                SqliteConnection.ClearAllPools();
                Directory.Delete(folder, true);
            }
        }, CancellationToken.None);

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Die Runde kam nicht an.");
            await Task.Delay(20);
        }
    }

    [Fact]
    public Task PhotoRoundEndsInResultWithFileAndLogEntry() => Run(_ => { }, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(user.StartOptions[0].Id);

        await Until(() => user.IsResult);
        Assert.NotNull(user.ResultImage);
        Assert.True(File.Exists(user.LastPhotoPath));
        var entry = Assert.Single(services.Results.ForFolder(services.SessionFolder.Path));
        Assert.Equal(user.LastPhotoPath, entry.PrintPath);
        Assert.Equal(ResultKind.Photo, entry.Kind);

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
        Assert.Equal(2, user.UsedShots.Count);
        Assert.Equal(ResultKind.Gif, Assert.Single(services.Results.ForFolder(services.SessionFolder.Path)).Kind);

        user.FinishCommand.Execute(null);
        await round;
        user.OnClosed();
    });

    [Fact]
    public Task RetakeDiscardsTheShot() => Run(s => { s.ShotReviewEnabled = true; s.ShotReviewRetakes = 1; }, async (services, main) =>
    {
        var user = new UserViewModel(main, services);
        var round = user.StartCommand.ExecuteAsync(user.StartOptions[0].Id);

        await Until(() => user.IsReview && user.CanRetake);
        var first = user.LastPhotoPath!;
        user.RetakeShotCommand.Execute(null);

        await Until(() => user.IsReview && user.IsDeciding && !user.CanRetake && user.LastPhotoPath != first);
        user.AcceptShotCommand.Execute(null);
        await Until(() => user.IsResult);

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
        static ResultEntry Entry(long id) => new(id, $"{id}.jpg", $"{id}.jpg", ResultKind.Photo, false, false, DateTime.Now);
        var playlist = new SlideshowPlaylist();

        Assert.False(playlist.Update([Entry(1), Entry(2), Entry(3)]));
        Assert.Equal(new long[] { 3, 2, 1, 3 }, Enumerable.Range(0, 4).Select(_ => playlist.Next()!.Id).ToArray());

        playlist.Update([Entry(1), Entry(2), Entry(3), Entry(5), Entry(4)]);
        Assert.Equal(new long[] { 4, 5, 2, 1, 5 }, Enumerable.Range(0, 5).Select(_ => playlist.Next()!.Id).ToArray());

        Assert.True(playlist.Update([Entry(1), Entry(2)]));
        Assert.Equal(2L, playlist.Next()!.Id);
    }

    [Fact]
    public Task InactivityTimeoutReturnsFromTheGalleryToTheStart() => Run(s => s.GalleryEnabled = true, async (services, main) =>
    {
        var clock = new TestClock();
        var user = new UserViewModel(main, services, clock: clock);
        var gallery = user.OpenGalleryCommand.ExecuteAsync(null);
        Assert.True(user.IsGallery);

        clock.Now += user.GalleryTimeout - TimeSpan.FromSeconds(5);
        await Until(() => user.HasReturnHint);
        Assert.Equal(5, user.ReturnSeconds);

        clock.Now += TimeSpan.FromSeconds(5);
        await gallery;
        Assert.True(user.IsIdle);
        Assert.Null(user.Gallery);
        user.OnClosed();
    });
}
