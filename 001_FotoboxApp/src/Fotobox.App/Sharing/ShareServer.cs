using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Fotobox.Core;
using Fotobox.Core.Sharing;

namespace Fotobox.App.Sharing;

/// <summary>
/// Kleiner HTTP-Server im WLAN.
/// Gäste öffnen den QR-Code, sehen das Foto und können es herunterladen — ohne
/// Cloud, ohne Internet, ohne App. Der Server läuft mit TcpListener und spricht
/// nur das, was ein Browser zum Anzeigen und Laden braucht: GET, HEAD und Range.
/// </summary>
public sealed class ShareServer : IDisposable
{
    private readonly ShareStore _store;
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// At most 32 connections are served at once. Each permit is returned in Serve's finally.
    /// </summary>
    private readonly SemaphoreSlim _clients = new(32);

    public ShareServer(ShareStore store) => _store = store;

    public bool IsRunning => _listener is not null;
    public int Port { get; private set; }

    /// <summary>Wird gerufen, wenn ein Gast mit einem gültigen Code die Bildseite öffnet.</summary>
    public Action<string>? PageViewed { get; set; }

    /// <summary>Die veranstaltungsspezifische Darstellung der Gast-Seiten und der Slideshow.</summary>
    public ShareEvent Event
    {
        get => _event;
        set => _event = value;
    }

    /// <summary>Stellgrößen der Slideshow.</summary>
    public bool SlideshowEnabled
    {
        get => _slideshowEnabled;
        set => _slideshowEnabled = value;
    }
    public int SlideshowSeconds
    {
        get => _slideshowSeconds;
        // The interval is kept between 3 and 20 seconds.
        set => _slideshowSeconds = Math.Clamp(value, 3, 20);
    }

    /// <summary>
    /// Woher die Fotos der Slideshow kommen. Der Server weiß nichts vom Fotostand,
    /// die Anwendung liefert ihn. Das Ergebnis wird zwei Sekunden gehalten, so ist
    /// ein neues Foto gleich da, ohne dass jeder Abruf neu nachfragt.
    /// </summary>
    public Func<IReadOnlyList<ResultEntry>>? SlideshowSource { get; set; }
    private static readonly TimeSpan SlideshowCacheTime = TimeSpan.FromSeconds(2);
    private (DateTime At, IReadOnlyList<ResultEntry> Results)? _slideshowCache;
    private readonly System.Threading.Lock _slideshowLock = new();
    /// <summary>
    /// These fields are set from the application and read by connection tasks on pool threads.
    /// </summary>
    private volatile ShareEvent _event = ShareEvent.Empty;
    private volatile int _slideshowSeconds = 6;
    private volatile bool _slideshowEnabled;

    public void Start(int port, IPAddress? address = null)
    {
        // Starting again first stops the running listener. With port 0 the system picks a port,
        // and Port shows the one actually bound.
        Stop();
        var listener = new TcpListener(address ?? IPAddress.Any, port);
        listener.Start();
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _stop = new CancellationTokenSource();
        // The accept loop runs unawaited. It ends on cancellation or when the listener is stopped.
        _ = AcceptLoop(listener, _stop.Token);
    }

    public void Stop()
    {
        // Cancelling before stopping lets the accept loop leave quietly. The stopped listener
        // makes the pending accept throw, and that exception is caught.
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }
            // Each connection runs on its own task, so one slow guest doesn't hold up the next
            // accept.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        // Höchstens 32 Anschlüsse gleichzeitig. Wer nicht binnen zehn Sekunden
        // an die Reihe kommt, wird getrennt.
        if (!await _clients.WaitAsync(TimeSpan.FromSeconds(10)))
        {
            client.Dispose();
            return;
        }
        try
        {
            // Every connection carries one request and is then closed. Every response says
            // Connection: close.
            using var _ = client;
            client.SendTimeout = client.ReceiveTimeout = 15_000;
            var stream = client.GetStream();
            var request = await ReadRequest(stream);
            if (request is null) return;
            await Respond(stream, request.Value.Method, request.Value.Path, request.Value.Range);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Ein Gast, der den Browser schließt, ist kein Fehler.
        }
        finally
        {
            _clients.Release();
        }
    }

    /// <summary>Liest bis zur Leerzeile, der HTTP-Anfang reicht nie weiter.</summary>
    private static async Task<(string Method, string Path, string? Range)?> ReadRequest(NetworkStream stream)
    {
        // The request head may be at most 8 KB. Without a blank line by then, or within 10 seconds
        // in total, the connection closes with no answer.
        var buffer = new byte[8192];
        var length = 0;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
            if (read == 0) return null;
            length += read;
            var head = Encoding.ASCII.GetString(buffer, 0, length);
            var end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0) continue;
            var lines = head[..end].Split("\r\n");
            var first = lines[0].Split(' ');
            // A request line needs a method and a target. The HTTP version is not read.
            if (first.Length < 2) return null;
            string? range = null;
            foreach (var line in lines[1..])
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
            return (first[0], first[1], range);
        }
        return null;
    }

    private async Task Respond(NetworkStream stream, string method, string path, string? range)
    {
        if (method is not ("GET" or "HEAD"))
        {
            await Send(stream, 405, "text/plain; charset=utf-8", "Nur Lesen erlaubt."u8.ToArray(), method == "HEAD");
            return;
        }
        var head = method == "HEAD";
        var info = Event;
        // The query string is dropped and outer slashes are trimmed. Example: "/f/abc/?x=1" gives
        // ["f", "abc"], and "/" gives [""].
        var segments = path.Split('?')[0].Trim('/').Split('/');
        if (segments is ["s", var fontFile])
        {
            var bytes = ShareFonts.Bytes(fontFile);
            if (bytes is not null)
            {
                // Fonts are cached for a year and marked immutable.
                await Send(stream, 200, "font/ttf", bytes, head, cache: "public, max-age=31536000, immutable");
                return;
            }
        }
        // Das Logo der Veranstaltung.
        if (segments is [SharePage.LogoPath] && info.Logo is { } logo && File.Exists(logo))
        {
            await SendFile(stream, logo, range, null, head);
            return;
        }
        // Die Slideshow mit eigener Seite, ihren Daten und den Bildern.
        if (segments[0] is SlideshowPage.PagePath or SlideshowPage.ListPath)
        {
            await RespondSlideshow(stream, segments, range, info, head);
            return;
        }
        if (segments.Length == 2)
        {
            // An unknown code, a missing file and an unknown prefix all get the same 404.
            var original = _store.Find(segments[1]);
            if (original is not null && File.Exists(original))
                switch (segments[0])
                {
                    case "f":                                       // die Bildseite
                        // Only a GET of the photo page counts as a view. The callback runs on the
                        // connection's task.
                        if (!head && PageViewed is { } viewed) viewed(segments[1]);
                        await Send(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SharePage.Html(segments[1], original, info)), head, cache: "no-store");
                        return;
                    case "m":                                       // das Bild selbst
                        await SendFile(stream, original, range, null, head);
                        return;
                    case "d":                                       // Download, mit Paarnamen als Dateiname
                        await SendFile(stream, original, range,
                            DownloadName(original, info.Couple.Length > 0 ? info.Couple : info.Brand), head);
                        return;
                }
        }
        await Send(stream, 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SharePage.NotFound(info)), head, cache: "no-store");
    }

    /// <summary>
    /// Slideshow und ihre Freigabe. Ist die Slideshow nicht eingeschaltet, gibt es
    /// keine, der Aufruf sieht dann wie eine falsch abgelesene Adresse aus, nicht wie eine
    /// gesperrte Seite. JSON und Bilder werden aus dem aktuellen Fotostand gebaut.
    /// </summary>
    private async Task RespondSlideshow(NetworkStream stream, string[] segments, string? range, ShareEvent info, bool head)
    {
        // Der Schalter der Anwendung ist die Wahrheit, sonst bliebe die Seite nach dem
        // Abschalten im WLAN stehen.
        if (SlideshowEnabled && SlideshowSlides() is { } slides)
        {
            switch (segments)
            {
                case [SlideshowPage.PagePath]:
                    await Send(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SlideshowPage.Html(info)), head);
                    return;
                case [SlideshowPage.ListPath]:
                    await Send(stream, 200, "application/json; charset=utf-8",
                        Encoding.UTF8.GetBytes(SlideshowPage.Json(slides, info, SlideshowSeconds, DateTime.Now)), head);
                    return;
                // The id must parse as a long. An unknown id or a missing web version leads to
                // 404.
                case [SlideshowPage.PagePath, SlideshowPage.ImageSegment, var id] when long.TryParse(id, out var fotoId):
                    // Die Webversion des Fotos, nicht das Original.
                    if (slides.FirstOrDefault(e => e.Id == fotoId) is { } photo)
                    {
                        var version = ShareService.WebVersion(photo.ShownPath, 0);
                        if (File.Exists(version)) { await SendFile(stream, version, range, null, head); return; }
                    }
                    break;
            }
        }
        await Send(stream, 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SharePage.NotFound(info)), head);
    }

    /// <summary>
    /// Der Fotostand für die Slideshow, kurz gehalten, damit die Aufrufe vieler Geräte
    /// im selben Augenblick nicht jedes Mal nachfragen.
    /// </summary>
    private IReadOnlyList<ResultEntry>? SlideshowSlides()
    {
        // Without a source there is no slideshow, and the request gets 404.
        if (SlideshowSource is null) return null;
        lock (_slideshowLock)
        {
            // Only reading and writing the cache happen under the lock. The source is called
            // outside it, so a slow source doesn't block others. Misses at the same moment may
            // each call the source.
            if (_slideshowCache is { At: var at, Results: var cached } && DateTime.UtcNow - at < SlideshowCacheTime)
                return cached;
        }
        IReadOnlyList<ResultEntry> results;
        // A failing source is logged and treated as no slideshow. OutOfMemoryException is not
        // caught.
        try { results = SlideshowSource(); } catch (Exception ex) when (ex is not OutOfMemoryException) { App.LogError(ex); return null; }
        lock (_slideshowLock) _slideshowCache = (DateTime.UtcNow, results);
        return results;
    }

    /// <summary>Was die Anwendung ändert, gilt nicht erst in zwei Sekunden.</summary>
    public void RefreshSlideshow() { lock (_slideshowLock) _slideshowCache = null; }

    /// <summary>Dateiname aus Titel und Aufnahmezeit, z. B. Titel_2026-06-18_2119.jpg.</summary>
    public static string DownloadName(string file, string title)
    {
        // Letters and digits, umlauts included, are kept. Every other run of characters becomes
        // one hyphen, and & and + become "und". Example: "Anna & Ben" gives "Anna-und-Ben".
        string Slug(string value)
        {
            var builder = new StringBuilder();
            foreach (var c in value.Replace("&", " und ").Replace("+", " und "))
            {
                if (char.IsLetterOrDigit(c)) builder.Append(c);
                else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
            }
            return builder.ToString().Trim('-');
        }

        var name = Slug(title);
        // The name is cut to 40 characters without a trailing hyphen. An empty result becomes
        // "Fotobox".
        if (name.Length > 40) name = name[..40].TrimEnd('-');
        if (name.Length == 0) name = "Fotobox";
        // The time is the file's local last write time. The extension is lower-cased.
        return $"{name}_{File.GetLastWriteTime(file):yyyy-MM-dd_HHmm}{Path.GetExtension(file).ToLowerInvariant()}";
    }

    /// <summary>
    /// Dateiname ohne Umlaute und ohne andere Zeichen außerhalb des ASCII-Bereichs für
    /// den klassischen filename=-Parameter der Content-Disposition-Kopfzeile. Browser,
    /// die nur ISO-8859-1 verstehen, zeigen die UTF-8-Oktetten sonst als Mojibake.
    /// RFC 6266 erlaubt beide Parameter nebeneinander:
    /// filename="&lt;ascii&gt;"; filename*=UTF-8''&lt;urlkodiert&gt; — der moderne Browser nimmt
    /// den UTF-8-Parameter, der alte den ASCII-Parameter.
    /// </summary>
    public static string AsciiFileName(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name)
        {
            // The result holds only ASCII letters, digits, '-', '.' and '_'. So the quoted
            // filename parameter can never contain a quote or a semicolon. Example:
            // "Café-Jürgen.jpg" gives "Cafe-Juergen.jpg".
            sb.Append(c switch
            {
                'ä' => "ae",
                'ö' => "oe",
                'ü' => "ue",
                'Ä' => "Ae",
                'Ö' => "Oe",
                'Ü' => "Ue",
                'ß' => "ss",
                _ when char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' => c.ToString(),
                _ => RemoveAccent(c),   // Diakritika: é→e, ñ→n; das Übrige
            });                         // (CJK, Emoji, Symbole): entfernen.
        }
        return sb.ToString();
    }

    private static string RemoveAccent(char c)
    {
        // Unicode-Normalisierung: é (U+00E9) → e + U+0301 (kombinierender Akzent); das
        // erste ASCII-Zeichen wird genommen. Anderes als Buchstabe oder Ziffer wird gelöscht.
        var decomposed = c.ToString().Normalize(NormalizationForm.FormD);
        foreach (var part in decomposed)
            if (char.IsAsciiLetterOrDigit(part)) return part.ToString();
        return "";
    }

    /// <summary>MIME-Typ nach Dateiendung, JPEG, wenn keine andere passt.</summary>
    public static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".gif" => "image/gif",
        ".mp4" => "video/mp4",
        ".png" => "image/png",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Datei senden, mit Range-Unterstützung: Browser und Video-Player brauchen sie zum
    /// Vor- und Zurückspringen. downloadName setzt die Content-Disposition-Kopfzeile,
    /// damit der Gast ein sinnig benanntes Bild bekommt.
    /// </summary>
    private static async Task SendFile(NetworkStream stream, string file, string? range, string? downloadName, bool head)
    {
        // FileShare.ReadWrite lets the file be served while another handle has it open for
        // writing. The length is read once, when the file is opened.
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var total = input.Length;
        long start = 0, end = total - 1;
        var partial = false;
        // Only a single byte range is handled. Several ranges, other units or unparseable values
        // send the whole file with 200.
        if (range is not null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && !range.Contains(','))
        {
            var parts = range[6..].Split('-');
            if (parts.Length == 2)
            {
                if (parts[0].Length == 0 && long.TryParse(parts[1], out var suffix) && suffix > 0)
                {
                    // A suffix asks for the last n bytes. A suffix longer than the file gives the
                    // whole file, still as 206. Example: 1000 bytes, "bytes=-200" gives 800–999.
                    start = Math.Max(0, total - suffix);
                    partial = true;
                }
                else if (long.TryParse(parts[0], out var from) && from < total)
                {
                    // An open end, or an end below the start, runs to the file's end, and the end
                    // is capped at total − 1. Example: 1000 bytes, "bytes=500-" gives 500 bytes.
                    start = from;
                    if (long.TryParse(parts[1], out var to) && to >= from) end = Math.Min(to, total - 1);
                    partial = true;
                }
            }
        }
        // An empty file gives end −1 and a length of 0.
        var length = end - start + 1;
        var headers = new StringBuilder()
            .Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n")
            .Append($"Content-Type: {ContentType(file)}\r\n")
            .Append($"Content-Length: {length}\r\n")
            .Append("Accept-Ranges: bytes\r\n")
            .Append("Cache-Control: private, max-age=3600\r\n")
            .Append("Connection: close\r\n");
        if (partial) headers.Append($"Content-Range: bytes {start}-{end}/{total}\r\n");
        if (downloadName is not null)
        {
            // Der klassische filename=-Parameter braucht reines ASCII mit Umlautumschreibung
            // wie ae oe ue; der filename*=-Parameter ist die UTF-8-Form, moderne Browser
            // bevorzugen ihn.
            headers.Append($"Content-Disposition: attachment; filename=\"{AsciiFileName(downloadName)}\"; filename*=UTF-8''{Uri.EscapeDataString(downloadName)}\r\n");
        }
        headers.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers.ToString()));
        // HEAD gets the same headers, including the Content-Length of the body it doesn't send.
        if (head) return;   // kein Body bei HEAD
        input.Position = start;
        var buffer = new byte[81920];
        var remaining = length;
        while (remaining > 0)
        {
            // The cast fits because the minimum never exceeds the buffer length.
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
            if (read == 0) break;
            await stream.WriteAsync(buffer.AsMemory(0, read));
            remaining -= read;
        }
    }

    private static async Task Send(NetworkStream stream, int status, string contentType, byte[] body, bool head, string cache = "no-store")
    {
        // Only 200, 404 and 405 are used here.
        string text = status switch { 200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "OK" };
        var header = $"HTTP/1.1 {status} {text}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\n" +
                     $"Cache-Control: {cache}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
        if (!head) await stream.WriteAsync(body);
    }
}
