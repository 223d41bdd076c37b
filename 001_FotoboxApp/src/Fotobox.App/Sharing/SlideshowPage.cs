using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace Fotobox.App.Sharing;

/// <summary>
/// Die vollbildtaugliche Diashow-Seite: läuft direkt im Browser, etwa am Fernseher,
/// keine Technik-Anmutung, und zeigt die Galeriefotos der Feier. Installiert wird nichts:
/// die Seite holt alle drei Sekunden eine normale Datei, in der die Fotos stehen,
/// und zeigt neu hinzugekommene zuerst.
/// </summary>
internal static class SlideshowPage
{
    public const string PagePath = "diashow";
    public const string ListPath = PagePath + ".json";
    public const string ImageSegment = "bild";

    public static string Json(IReadOnlyList<Core.ResultEntry> entries, ShareEvent info, int seconds, DateTime now)
    {
        var items = new JsonArray();
        foreach (var entry in entries)
        {
            items.Add(new JsonObject
            {
                ["id"] = entry.Id,
                ["src"] = $"/{PagePath}/{ImageSegment}/{entry.Id}",
                ["kind"] = entry.Kind switch { Core.ResultKind.Gif => "gif", Core.ResultKind.Boomerang => "boomerang", _ => "foto" },
                ["time"] = entry.Created.ToString("HH:mm", CultureInfo.InvariantCulture),
            });
        }

        var (line, title, date) = Texts(info, now);
        return new JsonObject
        {
            ["line"] = line,
            ["title"] = title,
            ["date"] = date,
            ["seconds"] = Math.Clamp(seconds, 3, 20),
            ["items"] = items,
        }.ToJsonString();
    }

    public static string Html(ShareEvent info)
    {
        var (line, title, date) = Texts(info, DateTime.Now);
        var script = info.Font == "handschrift" && info.Couple.Length > 0;
        var heading = title.Length > 0 ? title + " – Diashow" : "Diashow";
        return $$"""
            <!doctype html>
            <html lang="de"><head><meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
            <meta name="theme-color" content="#0E0C0B">
            <meta name="format-detection" content="telephone=no">
            <title>{{Encode(heading)}}</title>
            <style>{{FontFace(script)}}{{Css}}</style></head>
            <body>
            <div id="stage"><img id="a" alt=""><img id="b" alt=""></div>
            <div id="empty" hidden>
              <p class="eyebrow">Diashow</p>
              <h2>Gleich geht’s los</h2>
              <p class="text">Hier erscheinen alle Fotos dieser Feier, sobald die ersten gemacht sind.</p>
            </div>
            <footer id="bar">
              <div>
                <p class="eyebrow" id="line"{{Hidden(line)}}>{{Encode(line)}}</p>
                <h1 id="title"{{(script ? " class=\"script\"" : "")}}{{Hidden(title)}}>{{Encode(title)}}</h1>
                <p class="date" id="date"{{Hidden(date)}}>{{Encode(date)}}</p>
              </div>
              <span class="maker">{{Encode("Fotobox von EvsaTo")}}</span>
            </footer>
            <button type="button" id="full">Vollbild</button>
            <script>{{Script}}</script>
            </body></html>
            """;
    }

    private static (string Line, string Title, string Date) Texts(ShareEvent info, DateTime now)
    {
        var title = info.Couple.Length > 0 ? info.Couple : info.Brand;
        var day = info.EventDate is { } marked ? marked.ToDateTime(TimeOnly.MinValue) : SharePage.EventDay(now);
        var date = info.ShowDate && info.Couple.Length > 0 ? day.ToString("dddd, d. MMMM yyyy", German) : "";
        return (info.Occasion, title, date);
    }

    // Das Datum ist eine Zeitangabe in deutscher Sprache wie überall in der Box;
    // die Browsersprache des Gastes gibt dafür keinen Anlass.
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    // Leere Texte bleiben verborgen; das Skript blendet sie ein, sobald sie gefüllt sind.
    private static string Hidden(string text) => text.Length == 0 ? " hidden" : "";

    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    private static string FontFace(bool script)
    {
        (string family, string file, string weight) = script
            ? ("Pinyon Script", ShareFonts.Script, "")
            : ("Cormorant Garamond", ShareFonts.Classic, "font-weight:300 700;");
        return ShareFonts.Available(file)
            ? $"@font-face{{font-family:\"{family}\";src:url(\"/s/{file}\") format(\"truetype\");{weight}font-display:swap}}\n"
            : "";
    }

    // Schwarz wie der Festbildschirm, kein Chrom: das Bild ist die ganze Seite.
    // Zwei Bildebenen wechseln sich mit einer Überblendung ab; die jeweils neue Ebene
    // zoomt während ihrer Standzeit langsam heran.
    private const string Css =
        "*{box-sizing:border-box}\n" +
        "html,body{margin:0;height:100%;overflow:hidden;background:#0E0C0B;color:#F6F1E7;font:16px/1.4 -apple-system,BlinkMacSystemFont,\"Segoe UI\",Roboto,\"Helvetica Neue\",Arial,sans-serif;-webkit-font-smoothing:antialiased}\n" +
        "[hidden]{display:none!important}\n" +
        "#stage{position:fixed;inset:0;overflow:hidden}\n" +
        "#stage img{position:absolute;top:0;left:0;width:100%;height:100%;object-fit:contain;opacity:0;transition:opacity 1.2s ease-in-out;will-change:opacity,transform}\n" +
        "#bar{position:fixed;left:0;right:0;bottom:0;display:flex;align-items:flex-end;justify-content:space-between;gap:24px;padding:120px 4vw calc(3.4vh + env(safe-area-inset-bottom));background:linear-gradient(to bottom,rgba(14,12,11,0),rgba(14,12,11,.55) 55%,rgba(14,12,11,.85));pointer-events:none}\n" +
        ".eyebrow{margin:0 0 6px;padding-left:.34em;color:#E3C08F;font-size:clamp(11px,1.1vw,15px);font-weight:600;letter-spacing:.34em;text-transform:uppercase}\n" +
        "h1{margin:0;font:300 clamp(28px,3.6vw,56px)/1.1 \"Cormorant Garamond\",\"Iowan Old Style\",\"Palatino Linotype\",Palatino,Georgia,serif;overflow-wrap:anywhere}\n" +
        "h1.script{font-family:\"Pinyon Script\",\"Snell Roundhand\",\"Apple Chancery\",Georgia,serif;font-weight:400;font-size:clamp(32px,4vw,62px);line-height:1.2}\n" +
        ".date{margin:4px 0 0;color:#B3A999;font-size:clamp(13px,1.3vw,18px);letter-spacing:.04em}\n" +
        ".maker{flex:none;color:#B3A999;font-size:12px;letter-spacing:.06em;opacity:.8}\n" +
        "#empty{position:fixed;inset:0;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;padding:0 8vw 14vh}\n" +
        "#empty h2{margin:0;font:400 clamp(32px,4.4vw,60px)/1.1 \"Cormorant Garamond\",\"Iowan Old Style\",Georgia,serif}\n" +
        "#empty .text{margin:16px 0 0;max-width:30em;color:#B3A999;font-size:clamp(15px,1.6vw,22px)}\n" +
        "#full{position:fixed;top:20px;right:20px;height:44px;padding:0 22px;border:1px solid rgba(227,192,143,.6);border-radius:22px;background:rgba(14,12,11,.7);color:#F6F1E7;font:inherit;font-size:15px;cursor:pointer;transition:opacity .4s}\n" +
        "body.calm{cursor:none}\n" +
        "body.calm #full,body.full #full{opacity:0;pointer-events:none}";

    private const string Script =
        "(function(){\n" +
        "  var layers=[document.getElementById(\"a\"),document.getElementById(\"b\")],front=0,turn=0;\n" +
        "  var empty=document.getElementById(\"empty\"),body=document.body,full=document.getElementById(\"full\");\n" +
        "  var origins=[\"30% 35%\",\"70% 65%\",\"70% 35%\",\"30% 65%\"];\n" +
        "  var items=[],fresh=[],newest=-1,loaded=false,cursor=null,current=null,shownId=null,shownAt=0,busy=false,seconds=6;\n" +
        "  function find(id){for(var i=0;i<items.length;i++){if(items[i].id===id){return items[i];}}return null;}\n" +
        "  function update(list){\n" +
        "    list.sort(function(x,y){return y.id-x.id;});\n" +
        "    if(loaded){var add=[];for(var i=0;i<list.length;i++){if(list[i].id>newest){add.push(list[i].id);}}add.sort(function(x,y){return x-y;});fresh=fresh.concat(add);}\n" +
        "    if(list.length&&list[0].id>newest){newest=list[0].id;}\n" +
        "    loaded=true;items=list;\n" +
        "    fresh=fresh.filter(function(id){return find(id)!==null;});\n" +
        "    return shownId!==null&&find(shownId)===null;\n" +
        "  }\n" +
        "  function next(){\n" +
        "    if(!items.length){current=null;return null;}\n" +
        "    if(fresh.length){current=find(fresh.shift());return current;}\n" +
        "    var n=null;\n" +
        "    if(cursor!==null){for(var i=0;i<items.length;i++){if(items[i].id<cursor){n=items[i];break;}}}\n" +
        "    if(!n){n=items[0];}\n" +
        "    cursor=n.id;current=n;return n;\n" +
        "  }\n" +
        "  function show(item){\n" +
        "    if(!item){layers[0].style.opacity=0;layers[1].style.opacity=0;empty.hidden=false;return;}\n" +
        "    busy=true;\n" +
        "    var back=layers[1-front],img=new Image();\n" +
        "    img.onload=function(){\n" +
        "      back.style.transition=\"none\";back.style.transform=\"scale(1)\";back.style.transformOrigin=origins[turn++%4];\n" +
        "      back.src=img.src;void back.offsetWidth;\n" +
        "      back.style.transition=\"opacity 1.2s ease-in-out, transform \"+(seconds+2.4)+\"s linear\";\n" +
        "      back.style.opacity=1;back.style.transform=\"scale(1.06)\";\n" +
        "      layers[front].style.opacity=0;front=1-front;empty.hidden=true;shownAt=Date.now();busy=false;\n" +
        "    };\n" +
        "    img.onerror=function(){shownAt=Date.now();busy=false;};\n" +
        "    img.src=item.src;\n" +
        "  }\n" +
        "  function advance(){\n" +
        "    var n=next();\n" +
        "    if(!n){shownId=null;show(null);return;}\n" +
        "    if(n.id===shownId){shownAt=Date.now();return;}\n" +
        "    shownId=n.id;show(n);\n" +
        "  }\n" +
        "  function text(id,value){var el=document.getElementById(id);value=value||\"\";if(el.textContent!==value){el.textContent=value;}el.hidden=value===\"\";}\n" +
        "  function poll(){\n" +
        "    var x=new XMLHttpRequest();\n" +
        "    x.open(\"GET\",\"/diashow.json?t=\"+Date.now(),true);\n" +
        "    x.onload=function(){\n" +
        "      if(x.status!==200){return;}\n" +
        "      var d;try{d=JSON.parse(x.responseText);}catch(e){return;}\n" +
        "      if(d.seconds){seconds=d.seconds;}\n" +
        "      text(\"line\",d.line);text(\"title\",d.title);text(\"date\",d.date);\n" +
        "      var gone=update(d.items||[]);\n" +
        "      if(!busy&&(gone||shownId===null)){advance();}\n" +
        "    };\n" +
        "    x.send();\n" +
        "  }\n" +
        "  setInterval(function(){if(!busy&&shownId!==null&&Date.now()-shownAt>=(seconds+1.2)*1000){advance();}},500);\n" +
        "  poll();setInterval(poll,3000);\n" +
        "  var calm=null;\n" +
        "  function wake(){body.className=body.className.replace(/\\bcalm\\b/,\"\");clearTimeout(calm);calm=setTimeout(function(){body.className+=\" calm\";},3000);}\n" +
        "  document.addEventListener(\"mousemove\",wake);document.addEventListener(\"touchstart\",wake);wake();\n" +
        "  full.addEventListener(\"click\",function(){var el=document.documentElement,go=el.requestFullscreen||el.webkitRequestFullscreen;if(go){go.call(el);}});\n" +
        "  function fullChanged(){var on=!!(document.fullscreenElement||document.webkitFullscreenElement);body.className=body.className.replace(/\\bfull\\b/,\"\")+(on?\" full\":\"\");}\n" +
        "  document.addEventListener(\"fullscreenchange\",fullChanged);document.addEventListener(\"webkitfullscreenchange\",fullChanged);\n" +
        "})();";
}
