/*
 * Two tests with real resources. The sharing server runs on a free loopback port and serves one
 * shared photo as a page, an image and a download over HTTP. The watchdog supervisor watches a
 * short-lived real process, sees it end without signing off, restarts once through a wrapper host
 * and stops because the wrapper reports a stop request after that first restart.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Fotobox.App;
using Fotobox.Core;
using SkiaSharp;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Teilen-Server über echtes HTTP und der Wächter der App mit echten Prozessen.</summary>
public sealed class StartAndShareTests : TestFolder
{
    [Fact]
    public async Task ShareServerServesASharedPhotoOnLocalhost()
    {
        using var services = new AppServices(Path.Combine(Folder, "fotobox.db"), Path.Combine(Folder, "Fotos"));
        var photo = Path.Combine(Folder, "Foto.jpg");
        using (var bitmap = new SKBitmap(600, 400))
        {
            bitmap.Erase(SKColors.Peru);
            File.WriteAllBytes(photo, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        }
        // Binding port 0 lets the system choose a free port, which is then released for the share
        // server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Update returns the new settings; the design's first line feeds the download file name.
        var settings = services.Settings.Update(s =>
        {
            s.SharingEnabled = true;
            s.SharePort = port;
            s.Design.Line1 = "Anna & Max";
        });
        // Apply starts the server on the configured port.
        services.Sharing.Apply(settings);

        // Die Adresse im QR-Code zeigt ins WLAN; geprüft wird über 127.0.0.1.
        var url = services.Sharing.Share(photo, settings);
        Assert.NotNull(url);
        // The token is the last path segment of the shared URL.
        var token = url[(url.LastIndexOf('/') + 1)..];
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var page = await http.GetStringAsync($"/f/{token}");
        // The page refers to the image under /m/ with the same token.
        Assert.Contains($"/m/{token}", page);
        var image = await http.GetAsync($"/m/{token}");
        Assert.Equal("image/jpeg", image.Content.Headers.ContentType?.MediaType);
        using (var shared = SKBitmap.Decode(await image.Content.ReadAsByteArrayAsync()))
            Assert.Equal((600, 400), (shared.Width, shared.Height));
        var download = await http.GetAsync($"/d/{token}");
        // The download name comes from the design line, with & written as und and spaces as
        // hyphens, followed by an underscore.
        Assert.StartsWith("Anna-und-Max_", download.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        // An unknown token gives 404, and POST on a known page gives 405.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/f/unbekannt")).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync($"/f/{token}", null)).StatusCode);
    }

    [Fact]
    public async Task WatchdogRestartsADeadMainProcess()
    {
        var files = new WatchdogFiles(Folder);
        // The watched main process is a sleep that ends after 0.2 seconds without writing any
        // sign-off.
        using var main = Process.Start("sleep", "0.2");
        var host = new FirstRestartOnly(new WatchdogProcessHost(files, main.Id));
        // Fast polling and no restart delay keep the test short.
        var options = new WatchdogOptions { Poll = TimeSpan.FromMilliseconds(50), RestartDelay = TimeSpan.Zero };

        // The 30-second limit turns a hanging supervisor into a failed test.
        var exit = await new WatchdogSupervisor(host, options).RunAsync(main.Id).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(WatchdogExit.Stopped, exit);
        Assert.Single(host.Started);
        var log = File.ReadAllLines(files.LogPath);
        // The first log line names the dead process id, calls it a crash and counts restart 1.
        Assert.Contains($"Fotobox neu gestartet: Prozess {main.Id} beendet, ohne sich abzumelden (Absturz). Neustart 1", log[0]);
        // The restarted processes are released only at the end, as the host keeps them open until
        // then.
        host.Started.ForEach(p => p.Dispose());
    }

    /// <summary>
    /// Der Wächter-Host der App mit allem Echten; nur der Neustart startet statt der Fotobox
    /// einen anderen Prozess, und nach dem ersten Neustart ist der Wächter ausgeschaltet.
    /// </summary>
    private sealed class FirstRestartOnly(WatchdogProcessHost host) : IWatchdogHost
    {
        /// <summary>Die gestarteten Prozesse bleiben bis zum Ende des Tests offen, wie im Host der App.</summary>
        public List<Process> Started { get; } = [];
        /// <summary>
        /// Every member except StopRequested and StartMain passes straight through to the real
        /// host.
        /// </summary>
        public DateTime UtcNow => host.UtcNow;
        public bool ShuttingDown => host.ShuttingDown;
        public Task Delay(TimeSpan time, CancellationToken token) => host.Delay(time, token);
        public bool IsAlive(int pid) => host.IsAlive(pid);
        public void Kill(int pid) => host.Kill(pid);
        public WatchdogStatus? ReadStatus(int pid) => host.ReadStatus(pid);
        /// <summary>
        /// Once one process has been started, a stop is requested, so the supervisor ends with
        /// Stopped after the first restart.
        /// </summary>
        public bool StopRequested(DateTime sinceUtc) => Started.Count > 0 || host.StopRequested(sinceUtc);
        public void Forget(int pid) => host.Forget(pid);
        public void Log(string text) => host.Log(text);
        public void GiveUp(string reason) => host.GiveUp(reason);

        /// <summary>
        /// guestPage is ignored; a sleep process takes the place of the app.
        /// </summary>
        public int? StartMain(bool guestPage)
        {
            var process = Process.Start("sleep", "0.2");
            Started.Add(process);
            return process.Id;
        }
    }
}
