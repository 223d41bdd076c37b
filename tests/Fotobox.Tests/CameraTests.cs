using Fotobox.App;
using Fotobox.App.Camera;
using Fotobox.App.Media;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using Fotobox.Core.Media;
using SkiaSharp;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Die Kamera-Abläufe auf der Demo-Kamera, so wie AppServices die Teile verbindet.</summary>
public sealed class CameraTests : TestFolder
{
    private AppServices Services(Action<AppSettings> settings, Func<ISonyPtpDevices?>? usb = null)
    {
        // The same USB lookup is handed to both the Sony and the Nikon driver, so both see the
        // same devices.
        var services = new AppServices(Path.Combine(Folder, "fotobox.db"), Folder, sonyPtp: usb, nikon: usb);
        services.Settings.Update(settings);
        return services;
    }

    [Fact]
    public async Task DemoCameraTakesAPhotoThroughCameraRetry()
    {
        // A rotation other than zero wraps the demo camera in RotatedCamera.
        using var services = Services(s => { s.Camera = CameraKinds.Demo; s.CameraRotation = 90; });
        var camera = services.Camera.Get(services.Settings.Load());
        Assert.IsType<DemoCamera>(Assert.IsType<RotatedCamera>(camera).Inner);

        await CameraRetry.EnsureConnectedAsync(camera, CancellationToken.None);
        using var live = SKBitmap.Decode(await camera.GetLiveViewFrameAsync());
        // Hochkant: ohne Overlay steht auch der Live-Tipp des randlosen Einzelfotos hochkant.
        var input = services.Layouts.Input(LayoutPresets.SingleBorderless, [], services.Settings.Load(), DateTime.Today);
        using var guide = SKBitmap.Decode(LiveGuide.Render(input, 0, live.Width, live.Height));
        // Alpha 0 means the guide leaves this point of the live frame (centre column, one eighth
        // down) uncovered.
        Assert.Equal(0, guide.GetPixel(live.Width / 2, live.Height / 8).Alpha);
        // CaptureAsync gets a first path and a function that makes further ones.
        string NextPath() => PhotoStorage.NextPhotoPath(services.EnsurePhotoFolder(), DateTime.Now);
        var path = await CameraRetry.CaptureAsync(camera, NextPath(), NextPath, CancellationToken.None);

        Assert.True(CameraRetry.IsCompleteJpeg(path));
        Assert.Equal(services.SessionFolder.Path, Path.GetDirectoryName(path));
        using var codec = SKCodec.Create(path);
        // The 90° rotation swaps the sides: a 3000×2000 frame is saved as 2000×3000.
        Assert.Equal((2000, 3000), (codec.Info.Width, codec.Info.Height)); // gedreht
        Assert.Equal("Demo-Kamera (ohne Hardware), verbunden", services.Camera.CurrentName);
    }

    [Fact]
    public async Task CalibrationOnTheDemoCameraEndsWellExposed()
    {
        using var services = Services(s => s.Camera = CameraKinds.Demo);
        var settings = services.Settings.Load();
        var camera = services.Camera.Get(settings);
        await camera.ConnectAsync();

        var result = await AutoExposureCalibration.RunAsync(camera, settings, services.EnsurePhotoFolder());

        Assert.True(result.Success, result.Message);
        // On the demo camera, calibration starts from a too-dark shot and ends on a good one in
        // manual mode with a changed ISO.
        Assert.Equal(HelligkeitsUrteil.ZuDunkel, result.Shots[0].Rating.Urteil);
        Assert.Equal(HelligkeitsUrteil.Gut, result.Shots[^1].Rating.Urteil);
        Assert.True(result.After!.Manuell);
        Assert.NotEqual(result.Before.Iso, result.After.Iso);
        Assert.All(result.Shots, s => Assert.True(File.Exists(s.Path)));
    }

    [Fact]
    public async Task TunerStepsAfterThreeDarkPhotos()
    {
        using var services = Services(s =>
        {
            s.Camera = CameraKinds.Demo;
            s.AutoExposureDuringEvent = true;
            s.PhotoIso = "400";
        });
        var settings = services.Settings.Load();
        var camera = services.Camera.Get(settings);
        var tuner = services.AutoExposure;

        // Three dark photos at ISO 400 keep the ISO at 400 for each round. The step to 500 (offset
        // 1) only shows after the third observation.
        for (var round = 0; round < 3; round++)
        {
            var exposure = tuner.ForRound(settings);
            Assert.Equal("400", exposure.Iso);
            await camera.SetExposureAsync(exposure);
            var photo = PhotoStorage.NextPhotoPath(services.EnsurePhotoFolder(), DateTime.Now);
            await camera.TakePictureAsync(photo);
            await tuner.Observe(photo, settings);
        }

        Assert.Equal("500", tuner.ForRound(settings).Iso);
        Assert.Equal(1, tuner.Offset);
        Assert.StartsWith("Belichtung nachgeregelt: ISO 400 → ISO 500", tuner.Protocol[0]);
    }

    [Fact]
    public async Task AutoCameraPassesOverDriversWithoutCameraAndReportsThemAll()
    {
        // Auto mode with no USB cameras must fail with NoCameraFound and name every driver it
        // tried.
        using var services = Services(s => s.Camera = CameraKinds.Auto, () => new NoUsbCameras());
        var auto = Assert.IsType<AutoCamera>(services.Camera.Get(services.Settings.Load()));

        var problem = await Assert.ThrowsAsync<CameraException>(() => auto.ConnectAsync());
        Assert.True(problem.NoCameraFound);
        Assert.Contains("Canon:", problem.Message);
        Assert.Contains("Sony:", problem.Message);
        Assert.Contains("Nikon: keine am USB.", problem.Message);

        // Findet eine Kamera weiter hinten in der Reihe etwas, wird sie genommen.
        using var demo = new DemoCamera();
        // Drivers are tried in this order. Canon fails first, the demo camera in the second slot
        // connects and becomes Active.
        var chain = new AutoCamera(auto.Canon, demo, auto.SonyPtp, auto.Nikon);
        await chain.ConnectAsync();
        Assert.Same(demo, chain.Active);
    }

    /// <summary>Ein USB ohne Kamera.</summary>
    private sealed class NoUsbCameras : ISonyPtpDevices
    {
        /// <summary>
        /// An empty list means Open is never reached, so its throw never fires.
        /// </summary>
        public IReadOnlyList<SonyUsbDevice> Find() => [];
        public ISonyPtpTransport Open(SonyUsbDevice device) => throw new InvalidOperationException();
    }
}
