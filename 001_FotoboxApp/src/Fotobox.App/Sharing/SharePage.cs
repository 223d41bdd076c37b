using System.Globalization;
using System.Net;
using SkiaSharp;

namespace Fotobox.App.Sharing;

/// <summary>
/// Kurzer Weg vom Bildschirm aufs Handy: die Seite, die der QR-Code öffnet.
///
/// Gespeichert wird ganz ohne Programm von der Webseite:
/// • iPhone/iPad: statt des Downloads öffnet der Knopf eine Anleitung – Foto gedrückt
///   halten und „Zu Fotos hinzufügen“ tippen.
/// • Sonst: Speichern per Download-Link.
/// Die Daten kommen von diesem Gerät und verlassen das Netz nicht (kein CDN, keine fremden Schriften).
/// </summary>
internal static class SharePage
{
    /// <summary>
    /// Pfad, unter dem das Logo ausgeliefert wird.
    /// </summary>
    public const string LogoPath = "logo";

    private const string Css = """
        :root{--bg:#0E0C0B;--fg:#F6F1E7;--muted:#B3A999;--gold:#E3C08F;--hair:rgba(246,241,231,.14);--paper:#1D1814;--sheet:#1D1814;--btn:#E3C08F;--on-btn:#0E0C0B;--shade:0 18px 48px rgba(0,0,0,.6);color-scheme:dark}
        @media (prefers-color-scheme:light){:root{--bg:#F6F1E7;--fg:#1A1512;--muted:#6B6155;--gold:#87673A;--hair:rgba(26,21,18,.18);--paper:#E9E0D0;--sheet:#F6F1E7;--btn:#0E0C0B;--on-btn:#F6F1E7;--shade:0 18px 44px rgba(70,48,24,.24);color-scheme:light}}
        *{box-sizing:border-box}
        html{-webkit-text-size-adjust:100%}
        body{margin:0;background:var(--bg);color:var(--fg);font:16px/1.5 -apple-system,BlinkMacSystemFont,"Segoe UI",Roboto,"Helvetica Neue",Arial,sans-serif;text-align:center;-webkit-font-smoothing:antialiased}
        main{max-width:560px;min-height:100vh;min-height:100dvh;margin:0 auto;display:flex;flex-direction:column;padding:calc(28px + env(safe-area-inset-top)) 20px calc(20px + env(safe-area-inset-bottom))}
        main>header{margin-top:auto}
        .eyebrow{margin:0 0 12px;padding-left:.34em;color:var(--gold);font-size:12px;font-weight:600;letter-spacing:.34em;text-transform:uppercase}
        h1{margin:0;font:400 clamp(40px,12vw,60px)/1.06 "Cormorant Garamond","Iowan Old Style","Palatino Linotype",Palatino,Georgia,"Times New Roman",serif;overflow-wrap:anywhere}
        h1.script{font-family:"Pinyon Script","Snell Roundhand","Apple Chancery","Iowan Old Style",Georgia,serif;font-size:clamp(44px,13vw,64px);line-height:1.15}
        .logo{display:inline-block;margin:0 0 22px;padding:10px 16px;border-radius:12px}
        .logo.light{background:#F6F1E7}
        .logo.dark{background:#0E0C0B}
        .logo img{display:block;max-width:min(240px,60vw);max-height:72px;width:auto;height:auto}
        .date{margin:14px 0 0;color:var(--muted);font-size:14px;letter-spacing:.06em}
        figure{margin:30px 0 0}
        figure img,figure video{display:block;margin:0 auto;max-width:100%;max-height:70vh;max-height:70dvh;width:auto;height:auto;border-radius:12px;background:var(--paper);box-shadow:var(--shade),0 0 0 1px var(--hair)}
        .actions{display:grid;gap:12px;margin-top:32px}
        .btn{display:flex;align-items:center;justify-content:center;width:100%;height:56px;margin:0;border:0;border-radius:14px;background:var(--btn);color:var(--on-btn);font-family:inherit;font-size:17px;font-weight:600;line-height:1;letter-spacing:.01em;text-decoration:none;cursor:pointer;-webkit-tap-highlight-color:transparent;transition:transform 90ms ease-out,opacity 90ms ease-out}
        .btn:active{transform:scale(.97);opacity:.92}
        .btn.quiet{height:48px;background:transparent;color:var(--fg);box-shadow:inset 0 0 0 1px var(--hair);font-size:15px;font-weight:500}
        .hint{margin:20px auto 0;max-width:22em;color:var(--muted);font-size:14px}
        footer{margin-top:auto;padding-top:40px;color:var(--muted);font-size:12px;letter-spacing:.04em}
        footer .brand{display:block;margin-bottom:6px;color:var(--fg);font-size:12px;letter-spacing:.24em;text-transform:uppercase}
        footer .maker{opacity:.85}
        .lost header{margin-top:22vh}
        .lost .hint{margin-top:18px;font-size:15px}
        [hidden]{display:none!important}
        .sheet{position:fixed;inset:0;display:flex;align-items:flex-end;justify-content:center;background:rgba(8,6,5,.62);-webkit-backdrop-filter:blur(6px);backdrop-filter:blur(6px)}
        .panel{width:100%;max-width:560px;padding:26px 22px calc(18px + env(safe-area-inset-bottom));border-radius:22px 22px 0 0;background:var(--sheet);box-shadow:0 -1px 0 var(--hair)}
        .panel h2{margin:0 0 18px;font-size:20px;font-weight:500;line-height:1.3}
        .panel img{display:block;margin:0 auto;max-width:100%;max-height:34vh;width:auto;height:auto;border-radius:10px;box-shadow:0 0 0 1px var(--hair)}
        .panel ol{list-style:none;margin:20px 0 22px;padding:0;text-align:left;display:grid;gap:12px}
        .panel li{display:flex;align-items:center;gap:14px;font-size:16px}
        .panel li span{flex:none;display:flex;align-items:center;justify-content:center;width:30px;height:30px;border-radius:50%;box-shadow:inset 0 0 0 1.5px var(--gold);color:var(--gold);font-size:14px;font-weight:600}
        """;

    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Die Seite zu einem freigegebenen Foto, GIF oder Video mit Überschrift, Datum,
    /// Logo und den Knöpfen zum Speichern.
    /// </summary>
    public static string Html(string token, string file, ShareEvent info)
    {
        var extension = Path.GetExtension(file).ToLowerInvariant();
        var video = extension == ".mp4";
        var noun = video ? "Video" : extension == ".gif" ? "GIF" : "Foto";

        // Die Größe steht im HTML, damit der Browser den Platz reserviert, bevor das Bild da ist.
        var size = video ? null : ImageSize(file);
        var attributes = size is { } measured ? $" width=\"{measured.Width}\" height=\"{measured.Height}\"" : "";

        var subject = video
            ? $"""<video src="/m/{token}" autoplay loop muted playsinline controls></video>"""
            : $"""<img src="/m/{token}" alt="Euer {noun}"{attributes}>""";

        // Kommen die Namen des Paares, stehen sie oben, sonst der Absender.
        var fallback = "Euer " + noun;
        var head = info.Couple.Length > 0 ? info.Couple : info.Brand;
        var title = head.Length > 0 ? head : fallback;
        var occasion = info.Occasion.Length > 0 || info.Couple.Length > 0 || head.Length == 0 ? info.Occasion : fallback;

        // Das im Editor fest vorgegebene Datum gewinnt vor dem Datum des Fotos.
        var day = info.EventDate is { } fixedDate
            ? fixedDate.ToDateTime(TimeOnly.MinValue)
            : EventDay(File.GetLastWriteTime(file));
        var date = info.ShowDate ? day.ToString("dddd, d. MMMM yyyy", German) : "";

        var marker = info.Couple.Length > 0 ? info.Brand : "";
        var pageTitle = head.Length > 0 ? $"{head} – euer {noun}" : fallback;

        // Die handschriftliche Schrift gilt nur für die Namen des Paares.
        var script = info.Font == "handschrift" && info.Couple.Length > 0;
        var display = script ? " class=\"script\"" : "";

        var save = video ? "" : $$"""
            <div class="sheet" id="sheet" hidden role="dialog" aria-modal="true" aria-labelledby="sheet-title">
              <div class="panel">
                <h2 id="sheet-title">So kommt das {{noun}} in eure Fotos</h2>
                <img src="/m/{{token}}" alt="Euer {{noun}}"{{attributes}}>
                <ol>
                  <li><span>1</span>{{noun}} gedrückt halten</li>
                  <li><span>2</span>„Zu Fotos hinzufügen“ tippen</li>
                </ol>
                <button type="button" class="btn" id="close">Alles klar</button>
              </div>
            </div>
            <script>
            (function(){
              var ios=/iP(hone|ad|od)/.test(navigator.userAgent)||(navigator.platform==="MacIntel"&&navigator.maxTouchPoints>1);
              if(!ios)return;
              var sheet=document.getElementById("sheet");
              document.getElementById("save").addEventListener("click",function(e){e.preventDefault();sheet.hidden=false;});
              document.getElementById("close").addEventListener("click",function(){sheet.hidden=true;});
              sheet.addEventListener("click",function(e){if(e.target===sheet)sheet.hidden=true;});
            })();
            </script>
            """;

        return $$"""
            <!doctype html>
            <html lang="de"><head><meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
            <meta name="theme-color" content="#0E0C0B" media="(prefers-color-scheme: dark)">
            <meta name="theme-color" content="#F6F1E7" media="(prefers-color-scheme: light)">
            <meta name="format-detection" content="telephone=no">
            <title>{{Encode(pageTitle)}}</title>
            <style>{{FontFace(script)}}{{Css}}</style></head>
            <body><main>
              <header>
                {{LogoTag(info)}}
                {{Optional("p", "eyebrow", occasion)}}
                <h1{{display}}>{{Encode(title)}}</h1>
                {{Optional("p", "date", date)}}
              </header>
              <figure>{{subject}}</figure>
              <div class="actions">
                <a class="btn" id="save" href="/d/{{token}}" download>{{noun}} speichern</a>
                <a class="btn quiet" href="/d/{{token}}" download>Als Datei laden</a>
              </div>
              <p class="hint">Funktioniert nur im WLAN der Fotobox – am besten gleich speichern.</p>
              {{Footer(marker)}}
            </main>
            {{save}}
            </body></html>
            """;
    }

    /// <summary>Freigabe abgelaufen oder Link falsch abgeschrieben – nur ein elegantes NEIN.</summary>
    public static string NotFound(ShareEvent info) => $"""
        <!doctype html>
        <html lang="de"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
        <meta name="theme-color" content="#0E0C0B" media="(prefers-color-scheme: dark)">
        <meta name="theme-color" content="#F6F1E7" media="(prefers-color-scheme: light)">
        <title>Nicht gefunden</title>
        <style>{Css}</style></head>
        <body><main class="lost">
          <header>
            <p class="eyebrow">Fotobox</p>
            <h1>Foto nicht gefunden</h1>
          </header>
          <p class="hint">Scannt den QR-Code an der Fotobox bitte noch einmal. Er funktioniert nur im WLAN der Fotobox.</p>
          {Footer(info.Brand)}
        </main></body></html>
        """;

    /// <summary>
    /// Der Tag der Feier zu einer Aufnahme: was vor fünf Uhr morgens entsteht, gehört
    /// noch zum Vortag.
    /// </summary>
    public static DateTime EventDay(DateTime taken)
    {
        if (taken.Hour >= 5)
        {
            return taken.Date;
        }

        return taken.Date.AddDays(-1);
    }

    private static string Footer(string brand) =>
        $"<footer>{Optional("span", "brand", brand)}<span class=\"maker\">{Encode("Fotobox von EvsaTo")}</span></footer>";

    private static string FontFace(bool script)
    {
        string family, file, weight;
        if (script)
        {
            family = "Pinyon Script";
            file = ShareFonts.Script;
            weight = "";
        }
        else
        {
            family = "Cormorant Garamond";
            file = ShareFonts.Classic;
            weight = "font-weight:300 700;";
        }

        if (!ShareFonts.Available(file))
        {
            return "";
        }

        return $"@font-face{{font-family:\"{family}\";src:url(\"/s/{file}\") format(\"truetype\");{weight}font-display:swap}}\n";
    }

    private static string LogoTag(ShareEvent info)
    {
        if (info.Logo is null)
        {
            return "";
        }

        return $"<div class=\"logo {(info.LogoDark ? "light" : "dark")}\"><img src=\"/{LogoPath}\" alt=\"{Encode(info.Brand)}\"></div>";
    }

    private static string Optional(string tag, string cssClass, string text)
    {
        if (text.Length == 0)
        {
            return "";
        }

        return $"<{tag} class=\"{cssClass}\">{Encode(text)}</{tag}>";
    }

    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// Breite und Höhe des Bildes, wie es angezeigt wird – gedrehte Aufnahmen vertauschen sie.
    /// </summary>
    private static (int Width, int Height)? ImageSize(string file)
    {
        try
        {
            using var codec = SKCodec.Create(file);
            if (codec is null)
            {
                return null;
            }

            var rotated = codec.EncodedOrigin is SKEncodedOrigin.LeftTop
                or SKEncodedOrigin.RightTop
                or SKEncodedOrigin.RightBottom
                or SKEncodedOrigin.LeftBottom;

            return rotated
                ? (codec.Info.Height, codec.Info.Width)
                : (codec.Info.Width, codec.Info.Height);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
