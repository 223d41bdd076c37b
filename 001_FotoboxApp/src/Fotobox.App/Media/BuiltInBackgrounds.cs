/*
 * Draws the built-in backgrounds procedurally with SkiaSharp: an id from All selects one painting
 * routine in Render, which fills a new bitmap of the requested size. Every routine gets the same
 * Random, seeded from the id, and a unit equal to a thousandth of the longer side, so sizes scale
 * with the output and the same id and size give the same picture. Routines layer shared helpers in
 * draw order, later calls covering earlier ones: gradients and Light glows first, then shapes,
 * sprites and sparkles, with the larger scenes ending in Grain. Helpers that take an SKPaint
 * change its colour, style or stroke width, so callers set what they need before each use.
 */
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>
/// Erzeugt die vorgefertigten Hintergründe als SkiaSharp-Bitmaps.
/// </summary>
public static class BuiltInBackgrounds
{
    /// <summary>Kennung im Einstellungswert für einen eingebauten Hintergrund.
    /// Kann einen aufgelösten Dateipfad niemals verwechseln.</summary>
    public const string Prefix = "eingebaut:";

    /// <summary>
    /// Uses an ordinal comparison, so only the exact prefix text counts; it says nothing about
    /// whether the rest of the id names a known background, which Exists decides.
    /// </summary>
    public static bool IsBuiltIn(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Linear, case-sensitive match against the ids in All; an id with the right prefix but an
    /// unknown name returns false, although Render would still draw the default scene for it.
    /// </summary>
    public static bool Exists(string id) => All.Any(b => b.Id == id);

    /// <summary>Liefert die Bitmap des eingebauten Hintergrunds.</summary>
    public static SKBitmap Render(string id, int width, int height)
    {
        // The bitmap is returned to the caller, who owns it and must dispose it.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);

        // The seed is a multiply-by-31 hash over the id's characters starting at 17, e.g. "a"
        // gives 17 × 31 + 97 = 624; it depends only on the id. Every routine draws from this one
        // sequence, so adding, removing or reordering any random call shifts every later shape of
        // that scene.
        var random = new Random(id.Aggregate(17, (h, c) => h * 31 + c));
        // One unit is a thousandth of the longer side, e.g. 1920 × 1080 gives 1.92, so a 20-unit
        // radius is 38.4 pixels. Counts computed as width × height / unit² therefore stay the same
        // for any resolution of one aspect ratio: 562,500 for 16:9.
        float unit = MathF.Max(width, height) / 1000f;

        // Ids are matched exactly; the "eingebaut:nacht" entry of All has no case of its own and,
        // like any unmatched id, lands in the default branch.
        switch (id)
        {
            case "eingebaut:gold":
                Gradient(canvas, width, height, "#1B1008", "#3B2612");
                // Gold: 34 blurred discs with radii of 20 to 69 units over a two-colour vertical
                // gradient.
                Bokeh(canvas, random, width, height, unit, 34,
                    new[] { "#F6C76A", "#FFE3A3", "#E09A3E" }, 20, 70);
                break;

            case "eingebaut:konfetti":
                Gradient(canvas, width, height, "#FFF9F0", "#FCEBDD");
                Confetti(canvas, random, width, height, unit);
                break;

            case "eingebaut:sonnenuntergang":
                Gradient(canvas, width, height, "#3E2A6B", "#C2577A", "#FFB36B");
                // Sunset: one Glow low in the middle with a 260-unit radius, so its halo spans 650
                // units.
                Glow(canvas, width * 0.5f, height * 0.78f, 260 * unit, "#FFE8A8");
                break;

            case "eingebaut:pastell":
                Gradient(canvas, width, height, "#FBE3EC", "#E4F3EE", "#E8E2F8");
                // Pastel uses fewer, larger discs: 14 with radii of 80 to 179 units.
                Bokeh(canvas, random, width, height, unit, 14,
                    new[] { "#FFFFFF", "#F7C9DA", "#C8EBDD" }, 80, 180);
                break;

            case "eingebaut:studio":
                // Studio builds its radial gradient inline, centred slightly above the middle and
                // reaching 0.75 of the longer side; Clamp keeps the last colour anywhere beyond
                // that radius.
                using (var fill = new SKPaint())
                {
                    fill.Shader = SKShader.CreateRadialGradient(
                        new SKPoint(width * 0.5f, height * 0.42f),
                        MathF.Max(width, height) * 0.75f,
                        new[] { SKColor.Parse("#A6A6A6"), SKColor.Parse("#5C5C5C"), SKColor.Parse("#2E2E2E") },
                        new[] { 0f, 0.6f, 1f }, SKShaderTileMode.Clamp);
                    canvas.DrawRect(0, 0, width, height, fill);
                }
                break;

            case "eingebaut:lichtervorhang":
                LightCurtain(canvas, random, width, height, unit);
                break;

            case "eingebaut:champagner":
                Champagne(canvas, random, width, height, unit);
                break;

            case "eingebaut:pfingstrosen":
                Peonies(canvas, random, width, height, unit);
                break;

            case "eingebaut:eukalyptus":
                Eucalyptus(canvas, random, width, height, unit);
                break;

            case "eingebaut:weinberg":
                Vineyard(canvas, random, width, height, unit);
                break;

            case "eingebaut:meer":
                Sea(canvas, random, width, height, unit);
                break;

            case "eingebaut:scheune":
                Barn(canvas, random, width, height, unit);
                break;

            case "eingebaut:artdeco":
                ArtDeco(canvas, width, height, unit);
                break;

            case "eingebaut:buehne":
                Stage(canvas, random, width, height, unit);
                break;

            case "eingebaut:winter":
                Winter(canvas, random, width, height, unit);
                break;

            // The default branch draws the starry night and also serves every id not listed above.
            default: // Sternennacht
                Gradient(canvas, width, height, "#070B1F", "#1A1640", "#3A2257");
                Stars(canvas, random, width, height, unit);
                Glow(canvas, width * 0.8f, height * 0.18f, 90 * unit, "#FFF6DA");
                break;
        }

        // The canvas from the using declaration is disposed when the method exits, after all
        // drawing; the bitmap stays valid for the caller.
        return bitmap;
    }

    /// <summary>
    /// Top-to-bottom linear gradient over the whole canvas; null positions spread the colours
    /// evenly, so three colours sit at 0, 0.5 and 1.
    /// </summary>
    private static void Gradient(SKCanvas canvas, int width, int height, params string[] colors)
    {
        using var paint = new SKPaint();
        paint.Shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0), new SKPoint(0, height),
            colors.Select(SKColor.Parse).ToArray(), null, SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, width, height, paint);
    }

    /// <summary>
    /// Radial halo whose visible extent is 2.5 times the given radius: full colour at the centre,
    /// alpha 110 at 35 % and transparent at the edge. The circle is drawn exactly as large as the
    /// gradient, so no clamped colour shows outside it. Example: the night sky passes 90 units, so
    /// at unit 1.92 the halo reaches 432 pixels.
    /// </summary>
    private static void Glow(SKCanvas canvas, float x, float y, float radius, string color)
    {
        var c = SKColor.Parse(color);
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateRadialGradient(new SKPoint(x, y), radius * 2.5f,
            new[] { c, c.WithAlpha(110), c.WithAlpha(0) }, new[] { 0f, 0.35f, 1f },
            SKShaderTileMode.Clamp);
        canvas.DrawCircle(x, y, radius * 2.5f, paint);
    }

    /// <summary>
    /// Always 420 stars whatever the size, placed in the top 85 % of the height with radii of 0.6
    /// to 2.4 units and alpha 60 to 254, since Next's upper bound is exclusive.
    /// </summary>
    private static void Stars(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        for (int i = 0; i < 420; i++)
        {
            paint.Color = SKColors.White.WithAlpha((byte)random.Next(60, 255));
            canvas.DrawCircle(random.NextSingle() * width, random.NextSingle() * height * 0.85f,
                (0.6f + random.NextSingle() * 1.8f) * unit, paint);
        }
    }

    /// <summary>
    /// All discs share one 6-unit blur; colour, alpha (50 to 149) and radius are drawn per disc.
    /// maxRadius is exclusive, so gold gets 20 to 69 units.
    /// </summary>
    private static void Bokeh(SKCanvas canvas, Random random, int width, int height, float unit, int count,
        string[] colors, int minRadius, int maxRadius)
    {
        using var paint = new SKPaint { IsAntialias = true };
        paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6 * unit);
        for (int i = 0; i < count; i++)
        {
            paint.Color = SKColor.Parse(colors[random.Next(colors.Length)]).WithAlpha((byte)random.Next(50, 150));
            canvas.DrawCircle(random.NextSingle() * width, random.NextSingle() * height,
                random.Next(minRadius, maxRadius) * unit, paint);
        }
    }

    /// <summary>
    /// Always 260 pieces at random positions and angles; each is drawn around the origin after
    /// Translate and RotateDegrees.
    /// </summary>
    private static void Confetti(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        string[] colors = ["#E84C6A", "#F5B83D", "#3BB2A0", "#4A7BE0", "#9A5BD6", "#F28C38"];
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < 260; i++)
        {
            paint.Color = SKColor.Parse(colors[random.Next(colors.Length)]);
            // Save with the matching Restore keeps each piece's translation and rotation from
            // piling onto the next one.
            canvas.Save();
            canvas.Translate(random.NextSingle() * width, random.NextSingle() * height);
            canvas.RotateDegrees(random.Next(360));
            // One piece in three is a 5-unit dot; the rest are rounded 18 × 8-unit strips centred
            // on the origin, so they turn about their middle.
            if (random.Next(3) == 0)
                canvas.DrawCircle(0, 0, 5 * unit, paint);
            else
                canvas.DrawRoundRect(-9 * unit, -4 * unit, 18 * unit, 8 * unit, 2 * unit, 2 * unit, paint);
            canvas.Restore();
        }
    }

    // --- Raffinierte Hintergründe ----------------------------------------

    private static void LightCurtain(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        // Light-curtain scene in four layers: gradient and a broad glow, 46 soft background blurs,
        // hanging strands of bulbs, then vignette and grain.
        Gradient(canvas, width, height, "#1E130B", "#170E08", "#0F0905");
        // Broad glow centred above the middle with a radius of 55 % of the longer side and alpha
        // 120.
        Light(canvas, width * 0.5f, height * 0.32f, MathF.Max(width, height) * 0.55f, C("#6A4222"), 120);

        // Two sprites rendered once and scaled per bulb: a wider outer glow and a brighter core;
        // both are disposed when the method ends.
        using var bulb = GlowSprite(C("#FFB257"), 0.12f);
        using var star = GlowSprite(C("#FFF1D2"), 0.25f);

        // Screen blending only lightens, so overlapping glows brighten each other instead of
        // covering.
        using var glowPaint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Screen };
        glowPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 9 * unit);
        for (int i = 0; i < 46; i++)
        {
            float y = random.NextSingle() * height * 0.85f;
            // Smooth fades the background glows toward the bottom: full strength above 45 % of the
            // height, gone below 90 %; at 67.5 % the fade is exactly 0.5.
            float fade = 1f - Smooth(0.45f, 0.9f, y / height);
            glowPaint.Color = Pick(random, "#E89A45", "#F6C374", "#C9772F")
                .WithAlpha((byte)(random.Next(30, 75) * fade));
            canvas.DrawCircle(random.NextSingle() * width, y, random.Next(14, 42) * unit, glowPaint);
        }
        // The blur has to come off here because the same paint then draws the bulb sprites; left
        // on, every sprite would be smeared by 9 units.
        glowPaint.MaskFilter = null;

        // One strand per 36 units of width, at least six: any landscape image gives 1000 / 36 ≈
        // 27.8, rounded to 28, while a 1080 × 1920 portrait gives 15.6, rounded to 16.
        int strandCount = Math.Max(6, (int)Math.Round(width / (36 * unit)));
        using var wire = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.7f * unit,
            Color = C("#7A5634").WithAlpha(60)
        };
        for (int i = 0; i < strandCount; i++)
        {
            // Each strand hangs from the middle of its equal slot, shifted by up to ±7 units, and
            // is 62 to 92 % of the height long.
            float x0 = (i + 0.5f) / strandCount * width + (random.NextSingle() - 0.5f) * 14 * unit;
            float len = height * (0.62f + random.NextSingle() * 0.3f);
            float phase = random.NextSingle() * MathF.PI * 2;

            // Local function for the strand's x at depth y: a sine sway of ±4 units with a period
            // of 2π × 140 units and the strand's own phase; wire and bulbs both use it, so the
            // bulbs stay on the wire.
            float X(float y) => x0 + MathF.Sin(y / (140 * unit) + phase) * 4 * unit;

            // One strand in four is fancy, with larger bulbs and wider spacing.
            bool fancy = random.Next(4) == 0;

            using (var path = new SKPath())
            {
                path.MoveTo(X(0), 0);
                // The wire is sampled every 20 units; the last point is the last multiple of 20
                // units not past len.
                for (float y = 20 * unit; y <= len; y += 20 * unit)
                    path.LineTo(X(y), y);
                canvas.DrawPath(path, wire);
            }

            float spacing = (fancy ? 34 : 26) * unit;
            // The first bulb starts at a random depth within one spacing so strands don't line up;
            // each later step is 85 to 115 % of the spacing.
            float y2 = random.NextSingle() * spacing;
            while (y2 < len)
            {
                // Bulbs fade from 35 % of the strand's length to its end and flicker between 60
                // and 100 % brightness; the products stay at or below 150 and 255, so the byte
                // casts can't wrap.
                float fade = 1f - Smooth(0.35f, 1f, y2 / len);
                float flicker = 0.6f + random.NextSingle() * 0.4f;
                float x = X(y2);
                DrawSprite(canvas, bulb, glowPaint, x, y2, (fancy ? 16 : 10) * unit,
                    (byte)(150 * fade * flicker));
                DrawSprite(canvas, star, glowPaint, x, y2, (fancy ? 4.5f : 3.2f) * unit,
                    (byte)(255 * fade * flicker));
                y2 += spacing * (0.85f + random.NextSingle() * 0.3f);
            }
        }

        // Vignette and grain come last so they also darken and texture the bulbs.
        Vignette(canvas, width, height, 150);
        Grain(canvas, width, height, 20);
    }

    private static void Champagne(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        // Cremige Papierfläche als diagonaler Verlauf.
        using (var paint = new SKPaint())
        {
            paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0),
                new SKPoint(width, height),
                new[] { C("#F8EDDA"), C("#EDD8B3"), C("#DDC195") },
                new[] { 0f, 0.55f, 1f }, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, width, height, paint);
        }
        // A broad soft light above centre, laid over the paper gradient.
        Light(canvas, width * 0.5f, height * 0.3f, MathF.Max(width, height) * 0.55f, C("#FFFBF2"), 210);

        using var blur = new SKPaint { IsAntialias = true };
        for (int i = 0; i < 40; i++)
        {
            float r = random.Next(14, 60) * unit;
            // Zur Tiefе hin dichter und schwächer — Bokeh-Perspektive.
            float v = height * MathF.Pow(random.NextSingle(), 1.5f) * 0.9f;
            // Each disc gets its own blur, 8 % of its radius plus 2 units, so larger discs soften
            // more; v = 0.9 × height × r^1.5 pushes the discs toward the top.
            blur.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, r * 0.08f + 2 * unit);
            BokehDisc(canvas, blur, random.NextSingle() * width, v, r,
                Pick(random, "#FFFFFF", "#FFF4DC", "#F1D08E", "#E9C27A"), (byte)random.Next(40, 110));
        }

        using var dot = new SKPaint { IsAntialias = true };
        // Candidate count scales with area in units: 0.022 × 562,500 = 12,375 for 16:9, most of
        // them rejected below.
        int dots = (int)(width * height / (unit * unit) * 0.022f);
        for (int i = 0; i < dots; i++)
        {
            float cx = random.NextSingle();
            float nv = random.NextSingle();
            // The keep probability is the larger of a top term, (1 − y)^3.2, and a side term, 0.6
            // × (distance from centre × 2)^4. A dot in the exact middle gets 0.5^3.2 ≈ 0.109, so
            // about one in nine survives there; the top row keeps all and the side edges about 60
            // %.
            float falloff = MathF.Max(MathF.Pow(1 - nv, 3.2f), MathF.Pow(MathF.Abs(cx - 0.5f) * 2, 4f) * 0.6f);
            // The rejection test also draws from the shared random, so every candidate consumes
            // draws whether or not it is kept.
            if (random.NextSingle() > falloff) continue;

            float x = cx * width;
            float y = nv * height;
            // One dot in fourteen becomes a bead of 1.1 to 2 units with a small highlight shifted
            // up and left by 30 % of its radius.
            if (random.Next(14) == 0)
            {
                float r = (1.1f + random.NextSingle() * 0.9f) * unit;
                dot.Color = Pick(random, "#DDB877", "#E6C68A", "#D2A862")
                    .WithAlpha((byte)random.Next(170, 235));
                canvas.DrawCircle(x, y, r, dot);
                dot.Color = C("#FFF8E6").WithAlpha(220);
                canvas.DrawCircle(x - r * 0.3f, y - r * 0.3f, r * 0.45f, dot);
            }
            else
            {
                dot.Color = Pick(random, "#D4AF6A", "#E8CB8E", "#F5E2B5", "#FFFFFF", "#CDA25E")
                    .WithAlpha((byte)random.Next(90, 220));
                canvas.DrawCircle(x, y, (0.4f + random.NextSingle() * 0.8f) * unit, dot);
            }
        }

        using var sprite = GlowSprite(SKColors.White, 0.2f);
        using var sparkle = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Screen };
        for (int i = 0; i < 34; i++)
        {
            float x = random.NextSingle() * width;
            // y = 0.8 × height × r^1.8 keeps the sparkles in the upper part, denser toward the
            // top.
            float y = height * MathF.Pow(random.NextSingle(), 1.8f) * 0.8f;
            // Sparkles in the middle 40 % of the width and below 30 % of the height are skipped,
            // so fewer than 34 appear and the centre stays clear.
            if (MathF.Abs(x / width - 0.5f) < 0.2f && y > height * 0.3f) continue;
            Sparkle(canvas, sparkle, sprite, x, y, (6 + random.NextSingle() * 12) * unit,
                (byte)random.Next(150, 240));
        }

        Grain(canvas, width, height, 14);
    }

    private static void Peonies(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        // Peony scene built in separate passes over the same flower list: halos, then leaves, then
        // blooms or buds, then specks, so every leaf lies under every bloom.
        Gradient(canvas, width, height, "#FAF4EC", "#F6EEE4", "#F2E7DB");

        // Zartrosa Aquarell-Nebel, der jede Pfingstrose weich umschimmert —
        // die Ausleuchtung macht die gemalten Blüten räumlich.
        for (int i = 0; i < 26; i++)
            Light(canvas, random.NextSingle() * width, random.NextSingle() * height,
                random.Next(80, 220) * unit, Pick(random, "#EBD9CC", "#FFFFFF", "#F1DED6"),
                (byte)random.Next(25, 60));

        // Each tuple is (x, y, radius, angle in degrees); x uses the width while y and radius use
        // the height, so the blooms keep to corners and edges in any aspect ratio, some partly
        // outside the canvas.
        float a = height;
        var flowers = new[]
        {
            (0.06f * width, 0.10f * a, 0.20f * a, -20f), (0.21f * width, 0.04f * a, 0.12f * a, 15f),
            (0.13f * width, 0.30f * a, 0.09f * a, 40f),  (0.95f * width, 0.08f * a, 0.17f * a, 25f),
            (0.82f * width, 0.03f * a, 0.09f * a, -10f), (0.02f * width, 0.93f * a, 0.13f * a, 10f),
            (0.97f * width, 0.95f * a, 0.15f * a, -30f), (0.88f * width, 0.99f * a, 0.08f * a, 0f)
        };

        // A halo 1.5 times each flower's radius goes down first, under its leaves.
        foreach (var (x, y, r, _) in flowers)
            Light(canvas, x, y, r * 1.5f, C("#EFC3BF"), 70);

        // Eukalyptuszweige mit runden, lederigen Blättern.
        foreach (var (x, y, r, angle) in flowers)
        {
            // Three to five leaves per flower, since Next(3) gives 0 to 2.
            int branches = 3 + random.Next(3);
            for (int b = 0; b < branches; b++)
            {
                // Leaf direction in degrees: the flower's own angle plus the direction from the
                // flower toward the canvas centre (Atan2 turned into degrees by 180/π), spread by
                // up to ±85°.
                float a0 = angle + MathF.Atan2(height * 0.5f - y, width * 0.5f - x) * 57.295776f +
                           (random.NextSingle() - 0.5f) * 170;
                float len = r * (0.7f + random.NextSingle() * 0.4f);
                // The leaf starts 40 % of len out along that direction, so it reaches out from
                // under the bloom; len is used only for this offset.
                float hx = x + MathF.Cos(a0 * MathF.PI / 180) * len * 0.4f;
                float hy = y + MathF.Sin(a0 * MathF.PI / 180) * len * 0.4f;
                WatercolorLeaf(canvas, hx, hy, r * (0.9f + random.NextSingle() * 0.5f), a0,
                    Pick(random, "#9FAF98", "#8B9E8A", "#B3BFA8"), unit);
            }
        }

        // Die Blüten — mittlere und eine kleine davon als geschlossene Knospe.
        foreach (var (x, y, r, angle) in flowers)
        {
            // Only the three flowers with radius under 0.1 × height (0.09, 0.09 and 0.08) can
            // become buds, each with even odds and at 55 % size; because && short-circuits, the
            // larger flowers consume no draw here.
            if (r < 0.1f * a && random.Next(2) == 0)
                Bud(canvas, random, x, y, r * 0.55f, angle, unit);
            else
                Peony(canvas, random, x, y, r, angle, unit);
        }

        // Heller Staub rund um die Blüten.
        using var speck = new SKPaint { IsAntialias = true };
        foreach (var (x, y, r, _) in flowers)
            for (int i = 0; i < 9; i++)
            {
                // Nine specks per flower on a ring between 1.1 and 2 radii from its centre, with
                // the vertical offset squashed to 80 %.
                float angle = random.NextSingle() * MathF.PI * 2;
                float dist = r * (1.1f + random.NextSingle() * 0.9f);
                speck.Color = Pick(random, "#C9A063", "#E3C08F", "#B88A4A")
                    .WithAlpha((byte)random.Next(140, 230));
                canvas.DrawCircle(x + MathF.Cos(angle) * dist, y + MathF.Sin(angle) * dist * 0.8f,
                    (0.8f + random.NextSingle() * 2f) * unit, speck);
            }

        Grain(canvas, width, height, 18);
    }

    private static void Peony(SKCanvas canvas, Random random, float x, float y, float size,
        float angle, float unit)
    {
        // Petals and stamens are built around the origin; Translate, RotateDegrees and a vertical
        // squash to 84 % place and tilt the bloom, and the closing Restore undoes all three.
        canvas.Save();
        canvas.Translate(x, y);
        canvas.RotateDegrees(angle);
        canvas.Scale(1, 0.84f);

        using var fill = new SKPaint { IsAntialias = true };
        using var ink = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.3f * unit,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 0.7f * unit)
        };
        // Both paints are slightly blurred for a painted edge: 1.1 units on fills, 0.7 on the
        // outline.
        fill.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.1f * unit);

        // Äußere Blätter einmal kegelförmig gefächert, je weiter innen, desto
        // kelchförmiger zugeknöpft — so entsteht die aufgeschlagene Blüte.
        int[] rings = { 8, 7, 7, 6, 5, 5 };
        // Six rings with 38 petals in all, outermost first so inner rings cover outer ones. depth
        // runs from 0 to 1 across the rings, petal length drops by 14 % of size per ring down to
        // 30 % at the innermost, and both colours shift from the first value toward the second.
        for (int r = 0; r < rings.Length; r++)
        {
            float depth = (float)r / (rings.Length - 1);
            float petal = size * (1 - r * 0.14f);
            var light = Mix(C("#F9E1DA"), C("#EDB9B7"), depth);
            var dark = Mix(C("#E2A2A3"), C("#C27482"), depth);
            // A random start angle per ring keeps petals of neighbouring rings from lining up.
            float offset = random.NextSingle() * MathF.PI * 2;

            for (int p = 0; p < rings[r]; p++)
            {
                // Petal direction is evenly spaced around the ring plus ±0.15 rad of jitter.
                // spread is half the petal's angular width and exceeds half a slot by 20 to 55 %,
                // so neighbouring petals overlap.
                float a = offset + p * MathF.PI * 2 / rings[r] + (random.NextSingle() - 0.5f) * 0.3f;
                float spread = MathF.PI / rings[r] * (1.2f + random.NextSingle() * 0.35f);
                using var path = Petal(random, a, spread, petal * (0.9f + random.NextSingle() * 0.12f));
                // Alpha rises inward from 190 on the outer ring to 240 on the innermost; the
                // gradient runs from the petal base at 15 % of its length to the tip.
                byte fade = (byte)(190 + r * 10);
                fill.Shader = SKShader.CreateRadialGradient(SKPoint.Empty, petal,
                    new[] { dark.WithAlpha(fade), light.WithAlpha((byte)(fade * 0.8f)) },
                    new[] { 0.15f, 1f }, SKShaderTileMode.Clamp);
                canvas.DrawPath(path, fill);
                ink.Color = dark.WithAlpha(90);
                canvas.DrawPath(path, ink);
            }
        }

        // Staubgefäße: vom Griffel aus nach außen gefaltet.
        fill.Shader = null;
        // The shader was cleared just above so that fill.Color, not the last petal gradient,
        // paints the stamens. All 22 stamens sit within 20 % of size from the centre; the square
        // root spreads them evenly over that disc instead of bunching them in the middle.
        for (int i = 0; i < 22; i++)
        {
            float ra = random.NextSingle() * MathF.PI * 2;
            float rd = size * 0.2f * MathF.Sqrt(random.NextSingle());
            float r = size * (0.06f + random.NextSingle() * 0.07f);
            float cx = MathF.Cos(ra) * rd;
            float cy = MathF.Sin(ra) * rd;
            // facing points back toward the bloom centre with ±0.4 rad of jitter, so the thick
            // side of each crescent leans inward.
            float facing = ra + MathF.PI + (random.NextSingle() - 0.5f) * 0.8f;

            using var anther = Crescent(cx, cy, r, facing);
            fill.Color = Mix(C("#E4A3A7"), C("#B9616F"), random.NextSingle())
                .WithAlpha((byte)random.Next(110, 180));
            canvas.DrawPath(anther, fill);
            ink.Color = C("#A94E60").WithAlpha(60);
            canvas.DrawPath(anther, ink);
        }

        canvas.Restore();
    }

    private static void Bud(SKCanvas canvas, Random random, float x, float y, float size,
        float angle, float unit)
    {
        // Same origin-based pattern as Peony but without the squash: Save, move, rotate, draw,
        // Restore.
        canvas.Save();
        canvas.Translate(x, y);
        canvas.RotateDegrees(angle);

        using var fill = new SKPaint { IsAntialias = true };
        fill.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.1f * unit);
        // The gradient centre sits 20 % of size below the origin; the oval is centred on the
        // origin with radii of 0.75 and 0.62 times size.
        fill.Shader = SKShader.CreateRadialGradient(new SKPoint(0, size * 0.2f), size,
            new[] { C("#C9798A").WithAlpha(220), C("#F0C2C0").WithAlpha(190) },
            null, SKShaderTileMode.Clamp);
        canvas.DrawOval(0, 0, size * 0.75f, size * 0.62f, fill);

        fill.Shader = null;
        // Three crescents facing roughly +y in the rotated frame (π/2 ± 0.5 rad) mark the closed
        // petals; the shader was cleared first so the flat colour shows.
        for (int i = 0; i < 3; i++)
        {
            using var path = Crescent((random.NextSingle() - 0.5f) * size * 0.4f,
                (random.NextSingle() - 0.3f) * size * 0.3f, size * 0.45f,
                MathF.PI / 2 + (random.NextSingle() - 0.5f));
            fill.Color = C("#B5606F").WithAlpha(120);
            canvas.DrawPath(path, fill);
        }

        // Zwei Eukalyptusblätter schmücken die Knospe.
        WatercolorLeaf(canvas, 0, size * 0.4f, size * 0.9f, 60, C("#93A58F"), unit);
        // Both leaves start 40 % of size below the centre, at 60° and 120°, and are drawn after
        // the bud so they lie over it.
        WatercolorLeaf(canvas, 0, size * 0.4f, size * 0.8f, 120, C("#A3B29C"), unit);
        canvas.Restore();
    }

    /// <summary>Blütenblatt: Kugelschnitt in Blattrichtung, nach außen breit
    /// gerundet, oben spitz ausgezackt — wie gemalt.</summary>
    private static SKPath Petal(Random random, float theta, float spread, float length)
    {
        var path = new SKPath();
        float freq = random.NextSingle() * MathF.PI * 2;
        float serr = 2.5f + random.NextSingle() * 2f;

        // The outline starts on the centre line at 8 % of length, which keeps the petal base off
        // the origin.
        path.MoveTo(Polar(length * 0.08f, theta));
        const int steps = 32;
        // 33 samples sweep t from −1 to 1 across the angle range theta ± spread. reach follows (1
        // − |t|³)^0.45: full length in the middle, about 94 % at |t| = 0.5 and zero at the sides,
        // times a ±4.5 % sine ripple for the ragged rim. Max lifts the flanks back to the 8 % base
        // radius.
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (steps / 2f) - 1f; // -1 … 1
            float reach = length * MathF.Pow(1 - MathF.Pow(MathF.Abs(t), 3), 0.45f) *
                          (1 + 0.045f * MathF.Sin(t * serr * MathF.PI + freq));
            path.LineTo(Polar(MathF.Max(reach, length * 0.08f), theta + t * spread));
        }
        // Close returns to the start point; the caller gets a closed shape and disposes it.
        path.Close();
        return path;
    }

    private static SKPath Crescent(float x, float y, float r, float facing)
    {
        // The crescent is an outer circle minus a 90 % circle shifted by 35 % of r away from
        // facing, so the thickest part of the rim points in the facing direction.
        using var outer = new SKPath();
        outer.AddCircle(x, y, r);
        using var inner = new SKPath();
        inner.AddCircle(x - MathF.Cos(facing) * r * 0.35f, y - MathF.Sin(facing) * r * 0.35f, r * 0.9f);
        // Op can return null when the boolean operation fails; an empty path is returned then, so
        // callers always get a path to dispose. The two temporary circles are disposed on exit.
        return outer.Op(inner, SKPathOp.Difference) ?? new SKPath();
    }

    /// <summary>Aquarellierte Eukalyptusfeder.
    /// Matt und lederig: lange, schmale Spitzblätter mit deutlicher Mittelrippe.</summary>
    private static void WatercolorLeaf(SKCanvas canvas, float x, float y, float length,
        float angle, SKColor color, float unit)
    {
        // The leaf is built along +x from the origin, then moved and rotated into place; the
        // Restore at the end undoes both.
        canvas.Save();
        canvas.Translate(x, y);
        canvas.RotateDegrees(angle);

        using var path = new SKPath();
        path.MoveTo(0, 0);
        // Both curves meet at the tip (length, 0) but use different control points, so the upper
        // and lower halves are not mirror images.
        path.CubicTo(length * 0.25f, -length * 0.22f, length * 0.7f, -length * 0.2f, length, 0);
        path.CubicTo(length * 0.7f, length * 0.16f, length * 0.25f, length * 0.2f, 0, 0);
        using var paint = new SKPaint { IsAntialias = true };
        paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.2f * unit);
        // The gradient runs from base to tip: darkened colour at alpha 225 to the plain colour at
        // 185.
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(length, 0),
            new[] { Darker(color, 0.85f).WithAlpha(225), color.WithAlpha(185) }, null, SKShaderTileMode.Clamp);
        canvas.DrawPath(path, paint);

        using var rib = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.2f * unit, Color = SKColors.White.WithAlpha(45), StrokeCap = SKStrokeCap.Round
        };
        // A faint white midrib from 12 % to 70 % of the length, tilting slightly upward.
        canvas.DrawLine(length * 0.12f, 0, length * 0.7f, -length * 0.02f, rib);
        canvas.Restore();
    }

    private static void Eucalyptus(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        // Weiße, fast kahle Wand, seitlich vom Licht getroffen.
        Gradient(canvas, width, height, "#F8F4EC", "#F4EEE3", "#EEE6D8");
        // Broad soft light just above the middle, radius 45 % of the longer side.
        Light(canvas, width * 0.5f, height * 0.45f, MathF.Max(width, height) * 0.45f, C("#FFFDF8"), 160);

        // Zweige meist von außen hinter den Bildrand geführt, wie im Moodboard:
        // jeder Zweig ein einziges Serpentin aus Gelenk und Blattpaaren.
        float w = width, h = height;
        // Each tuple is one cubic stem (start, two control points, end), the base leaf size in
        // units and whether its leaves are round; most starts lie slightly outside the canvas, so
        // stems enter from beyond the edge.
        var branches = new[]
        {
            (new SKPoint(-0.02f * w, 0.02f * h), new SKPoint(0.12f * w, 0.08f * h), new SKPoint(0.20f * w, 0.05f * h), new SKPoint(0.33f * w, 0.10f * h), 26f, true),
            (new SKPoint(-0.02f * w, 0.05f * h), new SKPoint(0.05f * w, 0.20f * h), new SKPoint(0.02f * w, 0.32f * h), new SKPoint(0.07f * w, 0.48f * h), 24f, true),
            (new SKPoint(0f * w, 0f * h), new SKPoint(0.10f * w, 0.18f * h), new SKPoint(0.17f * w, 0.20f * h), new SKPoint(0.22f * w, 0.30f * h), 20f, false),
            (new SKPoint(1.02f * w, 0.03f * h), new SKPoint(0.88f * w, 0.06f * h), new SKPoint(0.80f * w, 0.03f * h), new SKPoint(0.68f * w, 0.08f * h), 24f, true),
            (new SKPoint(1.02f * w, 0.06f * h), new SKPoint(0.95f * w, 0.20f * h), new SKPoint(0.98f * w, 0.33f * h), new SKPoint(0.93f * w, 0.45f * h), 22f, false),
            (new SKPoint(1.0f * w, 0f * h), new SKPoint(0.90f * w, 0.15f * h), new SKPoint(0.84f * w, 0.18f * h), new SKPoint(0.79f * w, 0.27f * h), 18f, true),
            (new SKPoint(-0.02f * w, 1.02f * h), new SKPoint(0.05f * w, 0.88f * h), new SKPoint(0.03f * w, 0.80f * h), new SKPoint(0.10f * w, 0.70f * h), 20f, true),
            (new SKPoint(1.02f * w, 1.02f * h), new SKPoint(0.94f * w, 0.90f * h), new SKPoint(0.97f * w, 0.80f * h), new SKPoint(0.90f * w, 0.72f * h), 18f, false),
            (new SKPoint(-0.02f * w, 0.98f * h), new SKPoint(0.06f * w, 0.95f * h), new SKPoint(0.12f * w, 0.99f * h), new SKPoint(0.20f * w, 0.93f * h), 16f, false),
            (new SKPoint(1.02f * w, 0.97f * h), new SKPoint(0.95f * w, 0.93f * h), new SKPoint(0.90f * w, 0.97f * h), new SKPoint(0.83f * w, 0.92f * h), 18f, true),
            (new SKPoint(0.12f * w, -0.02f * h), new SKPoint(0.16f * w, 0.05f * h), new SKPoint(0.26f * w, 0f * h), new SKPoint(0.42f * w, 0.04f * h), 16f, false),
            (new SKPoint(0.9f * w, -0.02f * h), new SKPoint(0.85f * w, 0.05f * h), new SKPoint(0.74f * w, 0f * h), new SKPoint(0.60f * w, 0.03f * h), 16f, false)
        };

        // Die Äste selbst, rund und moosig — einmal als weiches Schattenbett,
        // dann die Zweige darüber, deren Mitte von den Blüten überstrahlt wird.
        foreach (bool shadow in new[] { true, false })
        {
            // Shadow pass first, then the branches over it. A fresh Random(7) per pass replays
            // identical leaf sizes, jitter and colour picks, so each shadow matches its branch;
            // this also makes the branches the same for every seed and leaves the shared random
            // untouched.
            var branchRandom = new Random(7);
            foreach (var (a, b, c, d, leaf, round) in branches)
                Branch(canvas, branchRandom, a, b, c, d, leaf * unit, round, unit, shadow);
        }

        // Blüten an den Enden, wie aus dem Ast geschnitten.
        using var bud = new SKPaint { IsAntialias = true };
        // Up to 70 small dots; those in the middle 60 % of the width and below the top 15 % are
        // skipped, so they only land in the top strip and the side bands.
        for (int i = 0; i < 70; i++)
        {
            float tx = random.NextSingle(), ty = random.NextSingle();
            if (MathF.Abs(tx - 0.5f) < 0.3f && ty > 0.15f) continue;
            bud.Color = Pick(random, "#C9A063", "#E3C08F", "#B88A4A").WithAlpha((byte)random.Next(120, 220));
            canvas.DrawCircle(tx * w, ty * h, (0.8f + random.NextSingle() * 1.8f) * unit, bud);
        }

        Grain(canvas, width, height, 12);
    }

    private static void Branch(SKCanvas canvas, Random random, SKPoint a, SKPoint b, SKPoint c, SKPoint d,
        float leaf, bool round, float unit, bool shadow)
    {
        // A branch is drawn in one of two modes: shadow, where every paint is a translucent
        // blurred flat colour shifted by (4, 6) units, or normal, with gradient-shaded leaves and
        // veins.
        using var wood = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.4f * unit, StrokeCap = SKStrokeCap.Round, Color = C("#8F7B6A")
        };
        using var paint = new SKPaint { IsAntialias = true };
        using var vein = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.9f * unit, StrokeCap = SKStrokeCap.Round, Color = C("#E9EEE6").WithAlpha(120)
        };

        // In shadow mode wood and leaves share colour and blur, and no shader is ever set, so the
        // flat colour shows. This Save is matched by the conditional Restore at the end of the
        // method.
        if (shadow)
        {
            paint.Color = C("#5B4A3A").WithAlpha(46);
            paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5 * unit);
            wood.Color = paint.Color;
            wood.MaskFilter = paint.MaskFilter;
            canvas.Save();
            canvas.Translate(4 * unit, 6 * unit);
        }

        using (var path = new SKPath())
        {
            path.MoveTo(a);
            path.CubicTo(b, c, d);
            canvas.DrawPath(path, wood);
        }

        // Leaf positions t run from 0.06 to 1.0 along the curve: with 11 positions, i = 0 gives
        // 0.06 and i = 10 gives 1.
        int pairs = round ? 11 : 14;
        for (int i = 0; i < pairs; i++)
        {
            float t = 0.06f + 0.94f * i / (pairs - 1);
            var p = Bezier(a, b, c, d, t);
            // The heading comes from a point 0.01 further along the curve, capped at 1.
            var next = Bezier(a, b, c, d, MathF.Min(1, t + 0.01f));
            float heading = MathF.Atan2(next.Y - p.Y, next.X - p.X);
            // Leaves shrink toward the tip to 45 % of leaf at t = 1, with ±10 % jitter.
            float length = leaf * (1 - 0.55f * t) * (0.9f + random.NextSingle() * 0.2f);

            foreach (int side in new[] { -1, 1 })
            {
                // Einseitige Sprossen ohne Gegenblatt wirken erst einmal gewollt —
                // die Versetzung der Paare macht das Muster lebendig.
                if (round && side == 1 && i % 2 == 0) continue;
                // Round branches alternate sides: even positions keep only side −1, odd positions
                // only side 1; pointed branches keep both, forming opposite pairs. The skip comes
                // before any random draw, so both passes consume the same sequence.
                if (round && side == -1 && i % 2 == 1) continue;

                // Colour and wobble are drawn in both passes even though the shadow ignores the
                // colour; dropping either draw in one pass would shift the shadow away from its
                // branch.
                var green = Pick(random, "#A9B9AF", "#96A99F", "#B8C5BB", "#8A9E95", "#A2B3B0");
                float wobble = (random.NextSingle() - 0.5f) * 0.5f;
                canvas.Save();
                canvas.Translate(p.X, p.Y);
                if (round)
                {
                    // Rundliche, lederige Eukalyptusfeder.
                    canvas.RotateRadians(heading + side * 1.2f + wobble);
                    // Only the normal pass sets a shader; in shadow mode the paint's flat colour
                    // is used.
                    if (!shadow)
                        paint.Shader = SKShader.CreateRadialGradient(new SKPoint(length * 0.6f, -length * 0.3f),
                            length * 1.3f,
                            new[] { Lighter(green, 0.18f), green, Darker(green, 0.88f) }, new[] { 0f, 0.6f, 1f },
                            SKShaderTileMode.Clamp);
                    // Round leaf: an oval centred 0.6 × length out along the rotated axis, turned
                    // 1.2 rad off the stem heading.
                    canvas.DrawOval(length * 0.6f, 0, length * 0.85f, length * 0.75f, paint);
                    if (!shadow) canvas.DrawLine(length * 0.1f, 0, length * 1.2f, 0, vein);
                }
                else
                {
                    // Schmales Spitzblatt am Zweig.
                    canvas.RotateRadians(heading + side * 0.65f + wobble);
                    // Pointed leaf: 2.6 times the leaf length, angled 0.65 rad off the stem.
                    float len = length * 2.6f;
                    using var path = new SKPath();
                    path.MoveTo(0, 0);
                    path.CubicTo(len * 0.3f, -length * 0.42f, len * 0.75f, -length * 0.3f, len, 0);
                    path.CubicTo(len * 0.75f, length * 0.22f, len * 0.3f, length * 0.32f, 0, 0);
                    if (!shadow)
                        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, -length * 0.4f),
                            new SKPoint(0, length * 0.4f),
                            new[] { Lighter(green, 0.12f), Darker(green, 0.86f) }, null,
                            SKShaderTileMode.Clamp);
                    canvas.DrawPath(path, paint);
                    if (!shadow) canvas.DrawLine(0, 0, len * 0.9f, 0, vein);
                }
                canvas.Restore();
            }
        }

        if (shadow) canvas.Restore();
    }

    // --- Fotografische Orte -----------------------------------------------

    private static void Vineyard(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        // Blauviolette Stunde über einem Weinberg, mit Bergreihen —
        // weich aufgelöst, für den Fernblick.
        float w = width, h = height;
        using (var sky = new SKPaint())
        {
            // The sky gradient ends at 72 % of the height; Clamp repeats the last colour below,
            // where the ridges cover it.
            sky.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h * 0.72f),
                new[] { C("#0A1029"), C("#1A2050"), C("#3D3466"), C("#8C5A72"), C("#D99A7A") },
                new[] { 0f, 0.4f, 0.68f, 0.88f, 1f }, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, w, h, sky);
        }

        // Nine soft lights along a diagonal from (5 %, 42 %) to (95 %, 6 %) with up to ±20 units
        // of vertical jitter form a glowing band; the dust below follows the same line.
        for (int i = 0; i < 9; i++)
        {
            float f = i / 8f;
            Light(canvas, w * (0.05f + 0.9f * f), h * (0.42f - 0.36f * f) + (random.NextSingle() - 0.5f) * 40 * unit,
                (90 + random.Next(60)) * unit, Pick(random, "#8F86C4", "#C4A5B8", "#A79BD0"), 32);
        }

        // Sternenstaub und Sternbilder-Funken.
        using var dot = new SKPaint { IsAntialias = true };
        // Dust count is 0.004 × area in units, 2,250 for 16:9. Each grain picks a place f on the
        // band and a normal offset with a standard deviation of 55 units, applied fully to y and
        // at 55 % to x.
        int dust = (int)(w * h / (unit * unit) * 0.004f);
        for (int i = 0; i < dust; i++)
        {
            float f = random.NextSingle();
            float off = Gauss(random) * 55 * unit;
            dot.Color = SKColors.White.WithAlpha((byte)random.Next(40, 170));
            canvas.DrawCircle(w * (0.05f + 0.9f * f) + off * 0.55f, h * (0.42f - 0.36f * f) + off,
                (0.35f + random.NextSingle() * 0.7f) * unit, dot);
        }
        // 0.0011 × area stars, 618 for 16:9, all in the top 62 %; the power 1.4 bunches them
        // upward and alpha falls with depth.
        int stars = (int)(w * h / (unit * unit) * 0.0011f);
        for (int i = 0; i < stars; i++)
        {
            float f = MathF.Pow(random.NextSingle(), 1.4f) * 0.62f; // nach oben hin dichter
            dot.Color = Pick(random, "#FFFFFF", "#FFF4DE", "#DCE6FF")
                .WithAlpha((byte)(random.Next(70, 255) * (1 - f)));
            canvas.DrawCircle(random.NextSingle() * w, f * h, (0.5f + random.NextSingle() * 1.4f) * unit, dot);
        }
        using var sprite = GlowSprite(C("#FFF6E2"), 0.2f);
        using var paint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Screen };
        // Kleine Sternbilder über den Weinbergen.
        for (int i = 0; i < 9; i++)
            Sparkle(canvas, paint, sprite, random.NextSingle() * w, random.NextSingle() * h * 0.4f,
                (7 + random.NextSingle() * 7) * unit, 200);
        // The moon is a Light halo plus a crescent facing −0.5 rad, filled with the dust paint.
        Light(canvas, w * 0.84f, h * 0.15f, 60 * unit, C("#FFF1D0"), 70);
        using (var moon = Crescent(w * 0.84f, h * 0.15f, 20 * unit, -0.5f))
        {
            dot.Color = C("#FFF3DA");
            canvas.DrawPath(moon, dot);
        }

        // Each tuple holds the baseline as a fraction of the height, the amplitude, top and bottom
        // colour, and whether vine rows are drawn. Ridges go from far to near; each lies lower and
        // covers the one before.
        var ridges = new[]
        {
            (0.60f, 0.030f, "#4A3A62", "#3A2E52", false), (0.66f, 0.040f, "#332844", "#281F38", true),
            (0.74f, 0.050f, "#221A2E", "#1A1424", true), (0.84f, 0.040f, "#15101C", "#0E0A13", false)
        };
        for (int i = 0; i < ridges.Length; i++)
        {
            var (low, amp, c1, c2, reb) = ridges[i];
            // Jeden Kamm aus zwei Sinuswellen mit eigenen Phasen bauen und
            // Punkt für Punkt abtasten.
            float p1 = random.NextSingle() * MathF.PI * 2;
            float p2 = random.NextSingle() * MathF.PI * 2;
            float f1 = 1.4f + random.NextSingle() * 1.2f;
            // Y sums two sines, amplitude amp at f1 × 0.5 cycles per width and 0.45 × amp at f1 ×
            // 1.3 cycles, so the crest strays at most 1.45 × amp from the baseline, e.g. 0.0435 of
            // the height for the first ridge.
            float Y(float e) => h * (low + amp * MathF.Sin(e / w * MathF.PI * 2 * f1 * 0.5f + p1) +
                                     amp * 0.45f * MathF.Sin(e / w * MathF.PI * 2 * f1 * 1.3f + p2));
            using (var ridge = new SKPath())
            {
                ridge.MoveTo(0, h);
                // Samples every 8 units, one step past the width so the last segment reaches the
                // right edge; the path then closes along the bottom.
                for (float e = 0; e <= w + 8 * unit; e += 8 * unit)
                    ridge.LineTo(e, Y(e));
                ridge.LineTo(w, h);
                ridge.Close();
                using var body = new SKPaint { IsAntialias = true };
                // The gradient starts 1.5 amplitudes above the baseline, just above the highest
                // possible crest, and runs to the bottom edge.
                body.Shader = SKShader.CreateLinearGradient(new SKPoint(0, h * (low - amp * 1.5f)),
                    new SKPoint(0, h), new[] { C(c1), C(c2) }, null, SKShaderTileMode.Clamp);
                canvas.DrawPath(ridge, body);
            }

            // Only the farthest ridge gets nine lights, grouped within 70 units and set 4 to 14
            // units below its crest; they reuse the Screen paint.
            if (i == 0)
            {
                // Lichter auf dem Kamm der fernsten Erhebung.
                using var glow = GlowSprite(C("#FFC27A"), 0.2f);
                float start = w * (0.12f + random.NextSingle() * 0.1f);
                for (int s = 0; s < 9; s++)
                {
                    float x = start + random.NextSingle() * 70 * unit;
                    DrawSprite(canvas, glow, paint, x, Y(x) + (4 + random.NextSingle() * 10) * unit, 4 * unit,
                        (byte)random.Next(150, 255));
                }
            }

            if (reb)
            {
                // Weinreben als Reihen kurzer Pfosten.
                using var vine = new SKPaint { IsAntialias = true };
                vine.Color = Lighter(C(c1), 0.1f).WithAlpha(150);
                // Seven rows of posts below the crest: the row offset grows as row² × 1.6 units
                // (1.6 up to 78.4) and the post size with the row, so rows spread apart and
                // thicken toward the viewer; posts are 7 + row units apart.
                for (int row = 1; row <= 7; row++)
                {
                    float step = row * row * 1.6f * unit;
                    float ht = (0.8f + row * 0.18f) * unit;
                    float cx = random.NextSingle() * 9 * unit;
                    while (cx < w)
                    {
                        canvas.DrawRect(cx, Y(cx) + 6 * unit + step - ht * 2f, ht, ht * 2.4f, vine);
                        cx += (7 + row) * unit;
                    }
                }
            }
        }

        Grain(canvas, width, height, 18);
    }

    private static void Sea(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        float w = width, h = height;
        // The horizon sits at 60 % of the height: sky above, sea below, and the sun is placed on
        // this line.
        float horizon = h * 0.6f;
        using (var paint = new SKPaint())
        {
            paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, horizon),
                new[] { C("#3A3767"), C("#76537D"), C("#C46F80"), C("#F0A27C"), C("#FFD49C") },
                new[] { 0f, 0.3f, 0.6f, 0.85f, 1f }, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, w, horizon, paint);
        }

        // Die Sonne sinkt rechts in den Horizont, halbversteckt hinter
        // Wolkenbändern.
        float sunX = w * 0.78f;
        // The sun glow is centred on the horizon, so the opaque sea painted later covers its lower
        // half.
        Light(canvas, sunX, horizon, 280 * unit, C("#FFD9A0"), 150);
        using var cloud = new SKPaint { IsAntialias = true };
        for (int i = 0; i < 14; i++)
        {
            // Fourteen clouds between 18 and 80 % of the sky height, each blurred by 60 % of its
            // thickness. t = y / horizon shifts the colours toward the second value the lower a
            // cloud sits; a thinner band goes just under each body.
            float y = horizon * (0.18f + random.NextSingle() * 0.62f);
            float x = random.NextSingle() * w;
            float len = (180 + random.Next(320)) * unit, thick = (8 + random.Next(16)) * unit;
            cloud.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, thick * 0.6f);
            float t = y / horizon;
            cloud.Color = Mix(C("#9C6C93"), C("#FFC09A"), t).WithAlpha((byte)random.Next(90, 160));
            // DrawOval takes a centre and radii, so len and thick are half-extents.
            canvas.DrawOval(x, y, len, thick, cloud);
            cloud.Color = Mix(C("#E9A0A0"), C("#FFE2B8"), t).WithAlpha(110);
            canvas.DrawOval(x, y + thick * 0.45f, len * 0.8f, thick * 0.35f, cloud);
        }
        // The cloud paint is reused for the sun disc with the blur removed for a sharp edge;
        // clipped to the sky, the disc centred 6 units below the horizon shows as partly sunk.
        cloud.MaskFilter = null;
        cloud.Color = C("#FFF0C8");
        canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, w, horizon));
        canvas.DrawCircle(sunX, horizon + 6 * unit, 48 * unit, cloud);
        canvas.Restore();

        using (var sea = new SKPaint())
        {
            sea.Shader = SKShader.CreateLinearGradient(new SKPoint(0, horizon), new SKPoint(0, h),
                new[] { C("#9A6E8A"), C("#5A4A78"), C("#2E2A52"), C("#1C1A38") },
                new[] { 0f, 0.2f, 0.6f, 1f }, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, horizon, w, h - horizon, sea);
        }

        // A blurred strip across the horizon softens the seam between sky and sea; the using
        // statement disposes the paint after this single draw.
        var backlight = new SKPaint();
        backlight.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6 * unit);
        backlight.Color = C("#FFD0A8").WithAlpha(120);
        using (backlight) canvas.DrawRect(0, horizon - 2 * unit, w, 5 * unit, backlight);

        using var streak = new SKPaint { IsAntialias = true, StrokeCap = SKStrokeCap.Round, Style = SKPaintStyle.Stroke };
        // 0.006 × area streaks, 3,375 for 16:9. d = r^1.6 favours small values, so streaks crowd
        // near the horizon and grow longer and thicker toward the bottom.
        int streaks = (int)(w * h / (unit * unit) * 0.006f);
        for (int i = 0; i < streaks; i++)
        {
            float d = MathF.Pow(random.NextSingle(), 1.6f);
            float y = horizon + 2 * unit + d * (h - horizon);
            float spread = w * (0.02f + 0.16f * d);
            float x = random.NextSingle() * w;
            // Gaussian falloff around the sun's x: reach is 1 straight below it and e^−1 ≈ 0.37
            // one spread away. spread widens with depth, from 2 % of the width at the horizon to
            // 18 % at the bottom, so the reflection fans out.
            float reach = MathF.Exp(-MathF.Pow((x - sunX) / spread, 2));
            float len = (6 + random.NextSingle() * 22) * unit * (0.4f + d * 1.4f);
            streak.StrokeWidth = (0.6f + d * 2) * unit;
            // With probability reach a streak is a bright reflection, its alpha cut by up to half
            // near the bottom; otherwise it is a faint coloured ripple.
            if (random.NextSingle() < reach)
                streak.Color = Pick(random, "#FFE7B8", "#FFD08F", "#FFF4DA")
                    .WithAlpha((byte)(random.Next(120, 230) * (1 - d * 0.5f)));
            else
                streak.Color = Pick(random, "#B583A0", "#8070A0", "#E3A2A0").WithAlpha((byte)random.Next(20, 60));
            canvas.DrawLine(x - len / 2, y, x + len / 2, y, streak);
        }

        Grain(canvas, width, height, 16);
    }

    private static void Barn(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        float w = width, h = height;
        // One board per 120 units of width, at least four: any landscape image gives 1000 / 120 ≈
        // 8.3, rounded to 8.
        int boards = Math.Max(4, (int)Math.Round(w / (120 * unit)));
        float bw = w / boards;

        using (var layer = new SKPaint())
        {
            // All board detail goes into one layer that is blurred by 0.9 units when Restore
            // composites it, softening every edge together; the light, vignette and bulbs come
            // after the layer and stay sharp.
            layer.ImageFilter = SKImageFilter.CreateBlur(0.9f * unit, 0.9f * unit);
            canvas.SaveLayer(layer);

            using var fill = new SKPaint { IsAntialias = true };
            using var woodgrain = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };

            for (int i = 0; i < boards; i++)
            {
                float x = i * bw;
                var wood = Pick(random, "#7A5638", "#6A4930", "#8A6442", "#5E402A", "#76533A", "#82603F");
                // Each board is shaded across its width, darker at both edges; the shader is
                // cleared afterwards so later fill.Color draws take effect.
                fill.Shader = SKShader.CreateLinearGradient(new SKPoint(x, 0), new SKPoint(x + bw, 0),
                    new[] { Darker(wood, 0.85f), wood, Lighter(wood, 0.06f), Darker(wood, 0.8f) },
                    new[] { 0f, 0.25f, 0.7f, 1f }, SKShaderTileMode.Clamp);
                canvas.DrawRect(x, 0, bw, h, fill);
                fill.Shader = null;

                // Maserung in Fließrichtung.
                for (int g = 0; g < 46; g++)
                {
                    // 46 wavy grain lines per board: each starts in the top 60 %, runs 30 to 110 %
                    // of the height and sways by 1 to 5 units; per is the inverse of a 160 to
                    // 419-unit length. One line in three uses the lighter colour.
                    float gx = x + random.NextSingle() * bw;
                    float phase = random.NextSingle() * MathF.PI * 2;
                    float amp = (1 + random.NextSingle() * 4) * unit;
                    float per = 1f / ((160 + random.Next(260)) * unit);
                    woodgrain.StrokeWidth = (0.5f + random.NextSingle() * 1.8f) * unit;
                    woodgrain.Color = (random.Next(3) == 0 ? C("#B8916A") : C("#2E1C10")).WithAlpha((byte)random.Next(40, 110));
                    using var path = new SKPath();
                    float y0 = random.NextSingle() * h * 0.6f;
                    float len = h * (0.3f + random.NextSingle() * 0.8f);
                    path.MoveTo(gx + MathF.Sin(y0 * per + phase) * amp, y0);
                    for (float yy = y0; yy < y0 + len; yy += 12 * unit)
                        path.LineTo(gx + MathF.Sin(yy * per + phase) * amp, yy);
                    canvas.DrawPath(path, woodgrain);
                }

                // Ein Astloch im mittleren Teil der Brettbreite.
                if (random.Next(3) > 0)
                {
                    // Two boards in three get a knot in the middle half of their width: five
                    // outline rings growing to radii of 25 × 54 units with fading alpha, then a
                    // dark core.
                    float kx = x + bw * (0.25f + random.NextSingle() * 0.5f);
                    float cy = random.NextSingle() * h;
                    for (int ring = 0; ring < 5; ring++)
                    {
                        woodgrain.StrokeWidth = (1 + ring * 0.3f) * unit;
                        woodgrain.Color = C("#3A2516").WithAlpha((byte)(120 - ring * 20));
                        canvas.DrawOval(kx, cy, (5 + ring * 5) * unit, (10 + ring * 11) * unit, woodgrain);
                    }
                    fill.Color = C("#2E1C10").WithAlpha(200);
                    canvas.DrawOval(kx, cy, 4 * unit, 8 * unit, fill);
                }

                // Bretterfuge, heller Kantenstreif und zwei Schrauben je Brett.
                fill.Color = C("#1E120A");
                // The seam is 3 units wide and centred on the board's left edge, so half of the
                // first seam falls off the canvas; a faint stripe follows to its right, and two
                // screws sit at 12 % and 88 % of the height.
                canvas.DrawRect(x - 1.5f * unit, 0, 3 * unit, h, fill);
                fill.Color = C("#A07A52").WithAlpha(60);
                canvas.DrawRect(x + 1.5f * unit, 0, 1.5f * unit, h, fill);
                fill.Color = C("#2A2420").WithAlpha(200);
                foreach (float yy in new[] { 0.12f, 0.88f })
                    canvas.DrawCircle(x + bw * 0.5f, h * yy, 2.6f * unit, fill);
            }

            canvas.Restore();
        }

        // Light and vignette go over the blurred boards, outside the layer.
        Light(canvas, w * 0.5f, h * 0.2f, MathF.Max(w, h) * 0.5f, C("#FFB46A"), 60);
        Vignette(canvas, width, height, 190);

        // Lichterketten: mehrere Girlanden hängen wie ein lockerer Vorhang.
        using var bulb = GlowSprite(C("#FFB45C"), 0.12f);
        using var star = GlowSprite(C("#FFF3D6"), 0.3f);
        using var paint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Screen };

        using var cord = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.6f * unit, Color = C("#1A120C").WithAlpha(220)
        };
        using var socket = new SKPaint { IsAntialias = true };

        // Three cords: two halves meeting in the middle and one long lower swag across the full
        // width; each tuple is left end, right end and sag at the midpoint.
        var swags = new (SKPoint left, SKPoint right, float sag)[]
        {
            (new SKPoint(-0.02f * w, 0.05f * h), new SKPoint(0.5f * w, 0.07f * h), 0.16f * h),
            (new SKPoint(0.5f * w, 0.07f * h), new SKPoint(1.02f * w, 0.05f * h), 0.16f * h),
            (new SKPoint(-0.02f * w, 0.16f * h), new SKPoint(1.02f * w, 0.14f * h), 0.2f * h)
        };

        foreach (var (left, right, sag) in swags)
        {
            using (var path = new SKPath())
            {
                path.MoveTo(left);
                // Sampled every 0.02 of the span; the 1.001 bound keeps the final sample near t =
                // 1 despite float rounding.
                for (float step = 0.02f; step <= 1.001f; step += 0.02f)
                    path.LineTo(Swag(left, right, sag, step));
                canvas.DrawPath(path, cord);
            }

            // The span is divided into 60-unit pieces, and bulbs sit only at the inner division
            // points, skipping both ends. For the first half cord 0.52 × 1000 / 60 ≈ 8.7 truncates
            // to 8, giving 7 bulbs.
            int sockets = (int)(MathF.Abs(right.X - left.X) / (60 * unit));
            for (int s = 1; s < sockets; s++)
            {
                var p = Swag(left, right, sag, s / (float)sockets);
                float cy = p.Y + 9 * unit;
                socket.Color = C("#1A120C");
                canvas.DrawRect(p.X - 2.2f * unit, p.Y, 4.4f * unit, 6 * unit, socket);
                // Draw order per bulb: socket, a large 46-unit glow sprite, the bulb oval, then
                // the small bright core on top.
                DrawSprite(canvas, bulb, paint, p.X, cy, 46 * unit, (byte)random.Next(150, 200));
                socket.Color = C("#FFD48A").WithAlpha(230);
                canvas.DrawOval(p.X, cy, 4.2f * unit, 5.4f * unit, socket);
                DrawSprite(canvas, star, paint, p.X, cy, 5 * unit, 255);
            }
        }

        Grain(canvas, width, height, 18);
    }

    private static void ArtDeco(SKCanvas canvas, int width, int height, float unit)
    {
        float w = width, h = height;
        using (var paint = new SKPaint())
        {
            paint.Shader = SKShader.CreateRadialGradient(new SKPoint(w * 0.5f, h * 0.55f),
                MathF.Max(w, h) * 0.7f, new[] { C("#2A2119"), C("#15110E"), C("#0B0908") },
                new[] { 0f, 0.55f, 1f }, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, w, h, paint);
        }

        using var gold = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        // Stroke paint whose repeating diagonal gradient is shared by rays, stipple dots, frames
        // and fans. With a shader set, only the paint colour's alpha matters, so setting Color to
        // white with some alpha changes just the opacity.
        gold.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w * 0.35f, h * 0.5f),
            new[] { C("#8C6A3A"), C("#E3C08F"), C("#FFF0CC"), C("#C9A266"), C("#8C6A3A") },
            new[] { 0f, 0.3f, 0.5f, 0.7f, 1f }, SKShaderTileMode.Repeat);

        float inset = 0.04f * h; // gerahmte Fläche, an der die Zierleiste klebt
        // Inner frame distance: the sunburst is clipped to it and the corner fans sit on its
        // corners.
        float margin = 0.058f * h;

        // Sonnenstrahlen: weiße, versetzt offene Sektoren unter der Mittelachse.
        canvas.Save();
        canvas.ClipRect(new SKRect(margin, margin, w - margin, h - margin));
        // The sun centre lies just below the bottom edge, so only the upper half of its rays and
        // rings shows.
        var sun = new SKPoint(w * 0.5f, h * 1.02f);
        using (var rays = new SKPaint { IsAntialias = true })
        {
            rays.Shader = gold.Shader;
            // Alpha 12 leaves only a faint trace of the gold shader in the rays.
            rays.Color = SKColors.White.WithAlpha(12);
            int segments = 36;
            for (int i = 0; i < segments; i++)
            {
                // 36 rays across angles π to 2π, which point upward in Skia's y-down coordinates;
                // each ray fills 55 % of its 5° slot and reaches out twice the width, beyond the
                // clip.
                float a0 = MathF.PI + MathF.PI * i / segments; // von links nach rechts über die Mitte
                float a1 = a0 + MathF.PI / segments * 0.55f;
                using var path = new SKPath();
                path.MoveTo(sun);
                path.LineTo(sun.X + MathF.Cos(a0) * 2 * w, sun.Y + MathF.Sin(a0) * 2 * w);
                path.LineTo(sun.X + MathF.Cos(a1) * 2 * w, sun.Y + MathF.Sin(a1) * 2 * w);
                path.Close();
                canvas.DrawPath(path, rays);
            }
        }

        // Four rings around the sun, each (radius as a fraction of the height, stroke width in
        // units, alpha).
        foreach (var (x, y, opacity) in new[] { (0.62f, 1.6f, 200), (0.66f, 0.8f, 150), (0.86f, 0.8f, 110), (0.9f, 2.2f, 170) })
        {
            gold.StrokeWidth = y * unit;
            gold.Color = SKColors.White.WithAlpha((byte)opacity);
            canvas.DrawCircle(sun, x * h, gold);
        }

        using (var stipple = new SKPaint { IsAntialias = true })
        {
            stipple.Shader = gold.Shader;
            // 29 dots on a radius of 0.64 × height, between the rings at 0.62 and 0.66, one every
            // 6°; starting at i = 1 leaves out both horizontal end points.
            for (int i = 1; i < 30; i++)
            {
                float angle = MathF.PI + MathF.PI * i / 30;
                canvas.DrawCircle(sun.X + MathF.Cos(angle) * 0.64f * h,
                    sun.Y + MathF.Sin(angle) * 0.64f * h, 2.2f * unit, stipple);
            }
        }
        // Ends the clip so the frames and fans can reach out to the inset line.
        canvas.Restore();

        // Goldene Stufenlinie außen und dünneres Original innen.
        gold.Color = SKColors.White;
        // The outer frame sits at inset, 2.2 units thick with corner steps of 0.05 × height; the
        // thinner inner frame follows at margin with 0.035 steps.
        gold.StrokeWidth = 2.2f * unit;
        using (var path = SteppedFrame(inset, inset, w - inset, h - inset, 0.05f * h))
            canvas.DrawPath(path, gold);
        gold.StrokeWidth = 1 * unit;
        using (var path = SteppedFrame(margin, margin, w - margin, h - margin, 0.035f * h))
            canvas.DrawPath(path, gold);

        using var goldFill = new SKPaint { IsAntialias = true, Shader = gold.Shader };
        // Quarter fans on the four inner-frame corners; with Skia's clockwise angles, starts of
        // 0°, 90°, 180° and 270° each open toward the inside.
        foreach (var (x, y, angle) in new[] { (margin, margin, 0f), (w - margin, margin, 90f), (w - margin, h - margin, 180f), (margin, h - margin, 270f) })
            Fan(canvas, gold, goldFill, x, y, angle, 90, 1f, unit);

        // A half fan hangs from the top centre, 0 to 180° opening downward at 0.8 scale, with a
        // small diamond 82 units below the frame.
        Fan(canvas, gold, goldFill, w * 0.5f, margin, 0, 180, 0.8f, unit);
        using (var path = new SKPath())
        {
            float cy = margin + 82 * unit;
            path.MoveTo(w * 0.5f, cy - 9 * unit);
            path.LineTo(w * 0.5f + 6 * unit, cy);
            path.LineTo(w * 0.5f, cy + 9 * unit);
            path.LineTo(w * 0.5f - 6 * unit, cy);
            path.Close();
            canvas.DrawPath(path, goldFill);
        }

        // Side ornaments 26 units inside the inner frame: twin vertical lines from 30 % to 70 % of
        // the height and a diamond between them; the stroke width is set again because Fan changed
        // it.
        foreach (float x in new[] { margin + 26 * unit, w - margin - 26 * unit })
        {
            gold.StrokeWidth = 0.9f * unit;
            canvas.DrawLine(x - 4 * unit, h * 0.3f, x - 4 * unit, h * 0.7f, gold);
            canvas.DrawLine(x + 4 * unit, h * 0.3f, x + 4 * unit, h * 0.7f, gold);
            using var path = new SKPath();
            path.MoveTo(x, h * 0.5f - 14 * unit);
            path.LineTo(x + 8 * unit, h * 0.5f);
            path.LineTo(x, h * 0.5f + 14 * unit);
            path.LineTo(x - 8 * unit, h * 0.5f);
            path.Close();
            canvas.DrawPath(path, goldFill);
        }

        Grain(canvas, width, height, 16);
    }

    private static void Fan(SKCanvas canvas, SKPaint line, SKPaint fill, float cx, float cy,
        float start, float sweep, float scale, float unit)
    {
        // u scales the ornament's geometry, while the stroke width stays 1.2 units whatever the
        // scale and remains set on the caller's line paint.
        float u = unit * scale;
        canvas.DrawArc(new SKRect(cx - 24 * u, cy - 24 * u, cx + 24 * u, cy + 24 * u), start, sweep, true, fill);
        line.StrokeWidth = 1.2f * unit;
        foreach (float r in new[] { 34f, 80f })
            canvas.DrawArc(new SKRect(cx - r * u, cy - r * u, cx + r * u, cy + r * u), start, sweep, false, line);
        // One spoke per 10° of sweep, skipping both edges: 90° gives 9 steps and 8 spokes, 180°
        // gives 17 spokes. Each spoke runs from 40u to 74u, with a dot at 90u.
        int steps = (int)(sweep / 10);
        for (int i = 1; i < steps; i++)
        {
            float a = (start + i * sweep / steps) * MathF.PI / 180;
            canvas.DrawLine(cx + MathF.Cos(a) * 40 * u, cy + MathF.Sin(a) * 40 * u,
                cx + MathF.Cos(a) * 74 * u, cy + MathF.Sin(a) * 74 * u, line);
            canvas.DrawCircle(cx + MathF.Cos(a) * 90 * u, cy + MathF.Sin(a) * 90 * u, 1.8f * u, fill);
        }
    }

    private static SKPath SteppedFrame(float left, float top, float right, float bottom, float step)
    {
        // Rectangle whose corners are each cut by a two-step staircase: every edge stops step
        // short of the corner, goes in by half a step, across, and in again to the next edge. The
        // 20 points run clockwise from the top edge; the caller disposes the returned path.
        float inset = step / 2;
        var path = new SKPath();
        path.MoveTo(left + step, top);
        path.LineTo(right - step, top);
        path.LineTo(right - step, top + inset);
        path.LineTo(right - inset, top + inset);
        path.LineTo(right - inset, top + step);
        path.LineTo(right, top + step);
        path.LineTo(right, bottom - step);
        path.LineTo(right - inset, bottom - step);
        path.LineTo(right - inset, bottom - inset);
        path.LineTo(right - step, bottom - inset);
        path.LineTo(right - step, bottom);
        path.LineTo(left + step, bottom);
        path.LineTo(left + step, bottom - inset);
        path.LineTo(left + inset, bottom - inset);
        path.LineTo(left + inset, bottom - step);
        path.LineTo(left, bottom - step);
        path.LineTo(left, top + step);
        path.LineTo(left + inset, top + step);
        path.LineTo(left + inset, top + inset);
        path.LineTo(left + step, top + inset);
        path.Close();
        return path;
    }

    private static void Stage(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        float w = width, h = height;

        // Dunkler Bühnenraum; ein schmaler Einfall warmen Lichts über der
        // Mitte lässt die Vorhänge davor räumlich wirken.
        Gradient(canvas, width, height, "#1C0F12", "#140A0D", "#0C0607");
        // Light centred at 52 % of the height with a radius of 32 % of the height.
        Light(canvas, w * 0.5f, h * 0.52f, h * 0.32f, C("#FFE6C4"), 95);

        // Light shaft: a trapezoid from 0.47 to 0.53 of the width just above the top edge down to
        // 0.28 to 0.72 at the bottom, Screen-blended and blurred by 24 units so it only lightens.
        using (var shaft = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Screen })
        {
            shaft.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 24 * unit);
            shaft.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h),
                new[] { C("#FFF1D8").WithAlpha(90), C("#FFE3BC").WithAlpha(30) }, null, SKShaderTileMode.Clamp);
            using var path = new SKPath();
            path.MoveTo(w * 0.47f, -10 * unit);
            path.LineTo(w * 0.53f, -10 * unit);
            path.LineTo(w * 0.72f, h);
            path.LineTo(w * 0.28f, h);
            path.Close();
            canvas.DrawPath(path, shaft);
        }

        // Staub im Strahl.
        using var dust = new SKPaint { IsAntialias = true };
        for (int i = 0; i < 220; i++)
        {
            float y = random.NextSingle();
            // Dust stays inside the shaft: its half-width 0.03 + 0.19 × y matches the trapezoid's,
            // 0.03 at the top and 0.22 at the bottom.
            float spread = 0.03f + 0.19f * y;
            float x = 0.5f + (random.NextSingle() * 2 - 1) * spread;
            dust.Color = C("#FFF1DA").WithAlpha((byte)random.Next(40, 140));
            canvas.DrawCircle(x * w, y * h, (0.5f + random.NextSingle() * 1.2f) * unit, dust);
        }

        // Holz-Bühne und ihre Ausleuchtung.
        float stageTop = h * 0.86f;
        using (var wood = new SKPaint())
        {
            wood.Shader = SKShader.CreateLinearGradient(new SKPoint(0, stageTop), new SKPoint(0, h),
                new[] { C("#3A2418"), C("#1E120C") }, null, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, stageTop, w, h - stageTop, wood);
            wood.Shader = null;
            wood.Color = C("#120A07").WithAlpha(160);
            // Five dark plank joints at i²/36 of the floor depth, i.e. 1/36, 4/36, 9/36, 16/36 and
            // 25/36, spaced wider toward the front.
            for (int i = 1; i < 6; i++)
                canvas.DrawRect(0, stageTop + (h - stageTop) * i * i / 36, w, 1.2f * unit, wood);
        }
        Light(canvas, w * 0.5f, stageTop + (h - stageTop) * 0.45f, h * 0.12f, C("#FFD9A8"), 80);

        // Der Stoff: zwei große, faltige Seitenpaneele, unten nach außen gerafft,
        // darüber ein Querbehang.
        Curtain(canvas, random, 0, w * 0.2f, w * 0.15f, h, unit, left: true);
        // The right curtain mirrors the left: outer edge at the full width, inner edge from 80 %
        // at the top to 85 % at the bottom, so both panels narrow toward the bottom, drawn
        // outward.
        Curtain(canvas, random, w, w * 0.8f, w * 0.85f, h, unit, left: false);
        // The valance comes last so it overlaps the tops of both curtains.
        Valance(canvas, random, w, h * 0.12f, unit);

        Grain(canvas, width, height, 16);
    }

    /// <summary>Faltenverlauf: helle Grate und dunkle Täler im Wechsel, mit
    /// leicht zufälligen Abständen.</summary>
    private static SKShader FoldShader(Random random, float x0, float x1, int folds, bool vertical,
        float other = 0)
    {
        // One colour stop per fold edge: folds × 2 + 1 stops, odd indices ridges and even indices
        // valleys, e.g. 15 stops for seven folds.
        var colors = new SKColor[folds * 2 + 1];
        var positions = new float[folds * 2 + 1];
        for (int i = 0; i <= folds * 2; i++)
        {
            // Grate hell, Täler dunkel, damit keine gleichmäßigen Lichtbahnen stehenbleiben.
            bool ridge = i % 2 == 1;
            colors[i] = ridge
                ? Mix(C("#7C1828"), C("#A63444"), random.NextSingle())
                : Mix(C("#2C060D"), C("#48101B"), random.NextSingle());
            // Each position is its even share shifted by up to ±0.3 of a stop width, then clamped
            // to 0..1.
            positions[i] = Math.Clamp((i + (random.NextSingle() - 0.5f) * 0.6f) / (folds * 2), 0, 1);
        }
        // Pinning both ends and sorting keeps the positions rising from 0 to 1, as the gradient
        // needs.
        positions[0] = 0;
        positions[^1] = 1;
        Array.Sort(positions);

        // vertical runs the gradient along y from x0 to x1 at x = other; otherwise it runs along x
        // at y = other.
        return vertical
            ? SKShader.CreateLinearGradient(new SKPoint(other, x0), new SKPoint(other, x1), colors, positions,
                SKShaderTileMode.Clamp)
            : SKShader.CreateLinearGradient(new SKPoint(x0, other), new SKPoint(x1, other), colors, positions,
                SKShaderTileMode.Clamp);
    }

    private static void Curtain(SKCanvas canvas, Random random, float outer, float innerTop, float innerBottom,
        float h, float unit, bool left)
    {
        // path is only the inner edge, a cubic from (innerTop, 0) to (innerBottom, h); panel
        // copies it and closes along the outer edge, so shadow and sheen stroke just the inner
        // edge while the fill covers the whole panel.
        using var path = new SKPath();
        path.MoveTo(innerTop, 0);
        path.CubicTo(innerTop, h * 0.45f,
            innerBottom + (innerTop - innerBottom) * 0.2f, h * 0.75f, innerBottom, h);
        using var panel = new SKPath(path);
        panel.LineTo(outer, h);
        panel.LineTo(outer, 0);
        panel.Close();

        using (var shadow = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 30 * unit, Color = SKColors.Black.WithAlpha(110),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 18 * unit) })
        {
            canvas.Save();
            // The shadow shifts 16 units toward the stage centre: right for the left curtain, left
            // for the right one.
            canvas.Translate((left ? 1 : -1) * 16 * unit, 0);
            canvas.DrawPath(path, shadow);
            canvas.Restore();
        }

        using (var fill = new SKPaint { IsAntialias = true })
        {
            // Folds run across the panel from its outer edge to innerTop.
            fill.Shader = FoldShader(random, outer, innerTop, 7, vertical: false);
            canvas.DrawPath(panel, fill);

            // Oben und unten dunkelt der Stoff ab.
            fill.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h),
                new[] { SKColors.Black.WithAlpha(120), SKColors.Black.WithAlpha(0), SKColors.Black.WithAlpha(0),
                    SKColors.Black.WithAlpha(140) },
                new[] { 0f, 0.25f, 0.7f, 1f }, SKShaderTileMode.Clamp);
            // A second fill over the same panel darkens top and bottom: alpha 120 at the top,
            // clear between 25 % and 70 %, alpha 140 at the bottom.
            canvas.DrawPath(panel, fill);

            using var sheen = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = 5 * unit, Color = C("#E0A08A").WithAlpha(45),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 4 * unit)
            };
            canvas.DrawPath(path, sheen);
        }
    }

    /// <summary>Querbehang: oben gerade, unten in fünf Bögen durchhängend,
    /// mit goldener Borte und Fransen.</summary>
    private static void Valance(SKCanvas canvas, Random random, float w, float depth, float unit)
    {
        // Outline: straight top edge, right side down to 0.6 × depth, then five quadratic arcs
        // back to the left. With the control point at 1.45 × depth, each arc's lowest point is
        // 0.25 × 0.6 + 0.5 × 1.45 + 0.25 × 0.6 = 1.025 × depth.
        using var path = new SKPath();
        path.MoveTo(0, 0);
        path.LineTo(w, 0);
        path.LineTo(w, depth * 0.6f);
        for (int i = 5; i > 0; i--) // zurück nach links, Bogen für Bogen
        {
            float a = w * i / 5, b = w * (i - 1) / 5;
            path.QuadTo((a + b) / 2, depth * 1.45f, b, depth * 0.6f);
        }
        path.Close();

        using (var shadow = new SKPaint { IsAntialias = true, Color = SKColors.Black.WithAlpha(140),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10 * unit) })
        {
            canvas.Save();
            // The shadow sits 8 units lower than the valance.
            canvas.Translate(0, 8 * unit);
            canvas.DrawPath(path, shadow);
            canvas.Restore();
        }

        using (var fill = new SKPaint { IsAntialias = true })
        {
            // Here the folds run top to bottom, over 1.1 × depth, which covers the arcs' lowest
            // point.
            fill.Shader = FoldShader(random, 0, depth * 1.1f, 4, vertical: true);
            canvas.DrawPath(path, fill);

            using var stroke = new SKPaint { IsAntialias = true, StrokeWidth = 1.1f * unit,
                Style = SKPaintStyle.Stroke };
            // The trim gradient is mirrored beyond 0.2 × width, the width of one arc.
            stroke.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w * 0.2f, 0),
                new[] { C("#9C7840"), C("#E8C88E"), C("#9C7840") }, null, SKShaderTileMode.Mirror);

            using var gimp = new SKPaint { IsAntialias = true, StrokeWidth = 3 * unit,
                Style = SKPaintStyle.Stroke, Shader = stroke.Shader };
            for (int i = 0; i < 5; i++)
            {
                float start = w * i / 5, end = w * (i + 1) / 5;
                using var edge = new SKPath();
                edge.MoveTo(start, depth * 0.6f);
                edge.QuadTo((start + end) / 2, depth * 1.45f, end, depth * 0.6f);
                canvas.DrawPath(edge, gimp);

                // kleine Fransen an der Unterkante
                float x = start;
                // Fringes every 2.4 units along each arc. The control point's x is the arc's
                // midpoint, so x moves linearly with t; t = (x − start) / (end − start) is
                // therefore exact and yy is the arc's own height there.
                while (x <= end)
                {
                    float t = (x - start) / (end - start);
                    float yy = (1 - t) * (1 - t) * depth * 0.6f + 2 * (1 - t) * t * depth * 1.45f +
                               t * t * depth * 0.6f;
                    // Each fringe hangs 12 units straight down.
                    canvas.DrawLine(x, yy, x, yy + 12 * unit, stroke);
                    x += 2.4f * unit;
                }
            }
        }
    }

    private static void Winter(SKCanvas canvas, Random random, int width, int height, float unit)
    {
        float w = width, h = height;
        Gradient(canvas, width, height, "#16223A", "#2A3F60", "#5D7898", "#90A8C0");
        Light(canvas, w * 0.5f, h * 0.4f, MathF.Max(w, h) * 0.45f, C("#C9D9EA"), 90);

        using var blur = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Screen };
        // 24 soft discs, one in six in a contrasting colour, each with a blur scaled to its
        // radius.
        for (int i = 0; i < 24; i++)
        {
            float r = random.Next(12, 42) * unit;
            blur.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, r * 0.08f + 2 * unit);
            bool warm = random.Next(6) == 0;
            BokehDisc(canvas, blur, random.NextSingle() * w, random.NextSingle() * h * 0.85f, r,
                warm ? C("#F2D49A") : Pick(random, "#DCEBFA", "#B9D2EC", "#FFFFFF"),
                (byte)random.Next(18, 48));
        }

        // Die Tannen liegen gemeinsam auf einer weich unscharf gezogenen,
        // leicht aufgehellten Ebene — so entsteht die Tiefenstaffelung.
        var blurLayer = new SKPaint { IsAntialias = true };
        // The firs go into one layer blurred by 4 units; the layer paint's alpha of 215 makes the
        // layer appear at about 84 % opacity when Restore composites it.
        blurLayer.ImageFilter = SKImageFilter.CreateBlur(4 * unit, 4 * unit);
        blurLayer.Color = SKColors.White.WithAlpha(215);
        using (blurLayer)
        {
            canvas.SaveLayer(blurLayer);
            // Each tuple is the fir's x as a fraction of the width and its size as a fraction of
            // the height; every base sits 2 % below the bottom edge.
            var branches = new[] { (0.2f, 0.22f), (0.81f, 0.25f), (0.12f, 0.34f),
                (0.9f, 0.4f), (0.03f, 0.48f), (0.99f, 0.54f) };
            foreach (var (lean, size) in branches)
                Fir(canvas, w * lean, h * 1.02f, h * size, unit);
            canvas.Restore();
        }

        using var paint = new SKPaint { IsAntialias = true };
        float area = w * h / (unit * unit);
        // Three snow layers, each (density per unit² of area, min and max radius in units, blur,
        // max alpha). For 16:9 that gives 900 fine flakes, 281 medium and 28 large.
        foreach (var (density, min, max, blurAmount, alpha) in new[]
        {
            (0.0016f, 0.7f, 1.6f, 0f, 200), (0.0005f, 2f, 3.4f, 1f, 190), (0.00005f, 6f, 13f, 4f, 120)
        })
        {
            paint.MaskFilter = blurAmount > 0 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blurAmount * unit)
                : null;
            for (int i = 0; i < (int)(area * density); i++)
            {
                float x = random.NextSingle(), y = random.NextSingle();
                if (max > 5 && MathF.Abs(x - 0.5f) < 0.25f && y > 0.25f) continue; // Bildmitte frei
                // Alpha is drawn from alpha / 2 up to alpha − 1.
                paint.Color = SKColors.White.WithAlpha((byte)random.Next(alpha / 2, alpha));
                canvas.DrawCircle(x * w, y * h, (min + random.NextSingle() * (max - min)) * unit, paint);
            }
        }

        Grain(canvas, width, height, 16);
    }

    /// <summary>Stilisierte Tanne: gestufte, leicht hängende Astebenen mit
    /// hellem Mittelstrahl und kurzem Stamm.</summary>
    private static void Fir(SKCanvas canvas, float x, float bottom, float size, float unit)
    {
        using var ink = new SKPaint { IsAntialias = true, Color = C("#1E2D45") };
        using var light = new SKPaint { IsAntialias = true, Color = C("#C9D7E6").WithAlpha(150) };
        int levels = 6;
        // Six tiers drawn bottom to top, each higher one over the last. Tier 0 has its tip 0.433 ×
        // size above bottom and its base 0.05 × size up; the top tier's tip reaches size and its
        // base sits at 0.617 × size. half shrinks from 0.28 to about 0.093 of size.
        for (int level = 0; level < levels; level++)
        {
            float f = level / (float)levels;
            float front = bottom - size * (0.32f + 0.68f * (level + 1) / levels);
            float back = bottom - size * (0.1f + 0.68f * level / levels) + size * 0.05f;
            float half = size * 0.28f * (1 - f * 0.8f);

            using (var path = new SKPath())
            {
                path.MoveTo(x, front);
                path.QuadTo(x + half * 0.5f, back - size * 0.05f, x + half, back);
                path.QuadTo(x, back - size * 0.03f, x - half, back);
                path.QuadTo(x - half * 0.5f, back - size * 0.05f, x, front);
                canvas.DrawPath(path, ink);

                // Der hellere Mittelsträhl schimmert durch den Kegel.
                using (var strand = new SKPath())
                {
                    // The lighter strand shares the tier's tip but has slightly narrower, raised
                    // corners, so a margin of the dark tier shows around it.
                    strand.MoveTo(x, front);
                    strand.QuadTo(x + half * 0.45f, back - size * 0.07f, x + half * 0.95f, back - size * 0.012f);
                    strand.QuadTo(x, back - size * 0.06f, x - half * 0.95f, back - size * 0.012f);
                    strand.QuadTo(x - half * 0.45f, back - size * 0.07f, x, front);
                    canvas.DrawPath(strand, light);
                }
            }
        }

        // Trunk: 4 % of size wide and 12 % tall, ending at bottom.
        ink.Color = C("#1A2234");
        canvas.DrawRect(x - size * 0.02f, bottom - size * 0.12f, size * 0.04f, size * 0.12f, ink);
    }

    // --- Handwerk -----------------------------------------------------------

    private static SKColor C(string hex) => SKColor.Parse(hex);

    /// <summary>
    /// Consumes exactly one draw from random per call.
    /// </summary>
    private static SKColor Pick(Random random, params string[] colors) => C(colors[random.Next(colors.Length)]);

    /// <summary>
    /// Per-channel linear blend, alpha included; t is meant to be 0..1 and the byte casts truncate,
    /// e.g. 0 and 255 at 0.5 give 127.
    /// </summary>
    private static SKColor Mix(SKColor a, SKColor b, float t) =>
        new((byte)(a.Red + (b.Red - a.Red) * t), (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t), (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));

    /// <summary>
    /// Scales red, green and blue by factor and keeps alpha; factor 0.85 turns 200 into 170.
    /// </summary>
    private static SKColor Darker(SKColor c, float factor) => new((byte)(c.Red * factor), (byte)(c.Green * factor),
        (byte)(c.Blue * factor), c.Alpha);

    /// <summary>
    /// Moves toward white by amount through Mix, keeping the original alpha.
    /// </summary>
    private static SKColor Lighter(SKColor c, float amount) => Mix(c, new SKColor(255, 255, 255, c.Alpha), amount);

    /// <summary>
    /// Smoothstep: clamps x into the edge interval, then applies 3t² − 2t³; a quarter of the way
    /// gives 0.156, halfway gives 0.5. edge0 and edge1 must differ.
    /// </summary>
    private static float Smooth(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Box–Muller transform for a standard normal value; 1 − NextSingle lies in (0, 1], so the
    /// logarithm never gets zero.
    /// </summary>
    private static float Gauss(Random random) =>
        MathF.Sqrt(-2 * MathF.Log(1 - random.NextSingle())) * MathF.Cos(2 * MathF.PI * random.NextSingle());

    /// <summary>
    /// Point at distance r from the origin at an angle in radians.
    /// </summary>
    private static SKPoint Polar(float r, float angle) => new(MathF.Cos(angle) * r, MathF.Sin(angle) * r);

    /// <summary>
    /// Cubic Bézier in Bernstein form; t = 0 gives a and t = 1 gives d.
    /// </summary>
    private static SKPoint Bezier(SKPoint a, SKPoint b, SKPoint c, SKPoint d, float t)
    {
        float m = 1 - t;
        return new SKPoint(m * m * m * a.X + 3 * m * m * t * b.X + 3 * m * t * t * c.X + t * t * t * d.X,
            m * m * m * a.Y + 3 * m * m * t * b.Y + 3 * m * t * t * c.Y + t * t * t * d.Y);
    }

    /// <summary>
    /// Straight line from a to b plus a parabolic sag that is zero at both ends and exactly sag at
    /// t = 0.5, since 4 × 0.5 × 0.5 = 1.
    /// </summary>
    private static SKPoint Swag(SKPoint a, SKPoint b, float sag, float t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t + sag * 4 * t * (1 - t));

    /// <summary>Weicher, farbiger Nimbus als Lichtquelle.</summary>
    private static void Light(SKCanvas canvas, float x, float y, float radius, SKColor color, byte alpha)
    {
        // Full alpha at the centre, 45 % of alpha at 0.45 of the radius, transparent at the edge;
        // unlike Glow, the radius is used as given.
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateRadialGradient(new SKPoint(x, y), radius,
            new[] { color.WithAlpha(alpha), color.WithAlpha((byte)(alpha * 0.45f)), color.WithAlpha(0) },
            new[] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp);
        canvas.DrawCircle(x, y, radius, paint);
    }

    /// <summary>Ränder dunkeln ab wie unter einem Aufnahmeobjektiv.</summary>
    private static void Vignette(SKCanvas canvas, int width, int height, byte alpha)
    {
        using var paint = new SKPaint();
        // Clear within half the radius, darkening to alpha at 0.72 of the longer side, centred
        // slightly above the middle.
        paint.Shader = SKShader.CreateRadialGradient(new SKPoint(width * 0.5f, height * 0.45f),
            MathF.Max(width, height) * 0.72f,
            new[] { SKColors.Black.WithAlpha(0), SKColors.Black.WithAlpha(0), SKColors.Black.WithAlpha(alpha) },
            new[] { 0f, 0.5f, 1f }, SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, width, height, paint);
    }

    /// <summary>Feine Körnung, damit harte Verläufe nicht streifen (Banding).</summary>
    private static void Grain(SKCanvas canvas, int width, int height, byte strength)
    {
        // A 128 × 128 noise tile with the fixed seed 97, so every background gets the same grain
        // whatever its id; grey levels run from 68 to 188 around mid grey.
        using var noise = new SKBitmap(new SKImageInfo(128, 128, SKColorType.Rgba8888, SKAlphaType.Premul));
        var random = new Random(97);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                byte g = (byte)(128 + random.Next(-60, 61));
                noise.SetPixel(x, y, new SKColor(g, g, g));
            }

        // Overlay with mid grey leaves the image almost unchanged while lighter or darker pixels
        // nudge it; strength is the paint alpha, so 20 is stronger than 12. The tile repeats in
        // both directions.
        using var paint = new SKPaint { BlendMode = SKBlendMode.Overlay, Color = SKColors.White.WithAlpha(strength) };
        paint.Shader = noise.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
        canvas.DrawRect(0, 0, width, height, paint);
    }

    /// <summary>Warmes, weiches Lichtkügelchen mit schnell erlöschendem Rand —
    /// wird für jede Lichterkette und als Glanzpunkt-Schablone gewiederverwendet.</summary>
    private static SKImage GlowSprite(SKColor color, float core = 0.12f)
    {
        // Rendered once at 128 × 128 and scaled by DrawSprite; stops at 0, core, 0.45 and 1 give
        // full colour, then alpha 200, 60 and 0. The snapshot image belongs to the caller, who
        // disposes it.
        using var surface = SKSurface.Create(new SKImageInfo(128, 128, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateRadialGradient(new SKPoint(64, 64), 64f,
            new[] { color, color.WithAlpha(200), color.WithAlpha(60), color.WithAlpha(0) },
            new[] { 0f, core, 0.45f, 1f }, SKShaderTileMode.Clamp);
        surface.Canvas.DrawCircle(64, 64, 64, paint);
        return surface.Snapshot();
    }

    private static void DrawSprite(SKCanvas canvas, SKImage sprite, SKPaint paint, float x, float y,
        float radius, byte alpha)
    {
        // Overwrites paint.Color; its alpha sets the sprite's opacity while the paint's blend
        // mode, such as Screen, still applies. The sprite is stretched to a square of 2 × radius
        // with linear filtering.
        paint.Color = SKColors.White.WithAlpha(alpha);
        canvas.DrawImage(sprite, new SKRect(x - radius, y - radius, x + radius, y + radius),
            new SKSamplingOptions(SKFilterMode.Linear), paint);
    }

    /// <summary>Bokeh-Scheibe mit weichem Rand, leicht entglasst — so wirkt sie
    /// fotografisch, nicht wie ein Vektor-Kreis.</summary>
    private static void BokehDisc(SKCanvas canvas, SKPaint paint, float x, float y, float radius,
        SKColor color, byte alpha)
    {
        // Fill, then a rim stroke at 96 % of the radius, 7 % of the radius wide, at 1.5 times the
        // alpha capped at 255 (110 becomes 165, 200 becomes 255). Style goes back to Fill at the
        // end because callers reuse the paint; any blur on the paint applies to both draws.
        paint.Style = SKPaintStyle.Fill;
        paint.Color = color.WithAlpha(alpha);
        canvas.DrawCircle(x, y, radius, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = radius * 0.07f;
        paint.Color = color.WithAlpha((byte)Math.Min(255, alpha * 1.5f));
        canvas.DrawCircle(x, y, radius * 0.96f, paint);
        paint.Style = SKPaintStyle.Fill;
    }

    /// <summary>Viersträhliger Funkenstern mit weichem Schein.</summary>
    private static void Sparkle(SKCanvas canvas, SKPaint paint, SKImage glow, float x, float y,
        float size, byte alpha)
    {
        // A glow at 60 % of size and 80 % alpha, then two thin diamonds in one path: a horizontal
        // one of full size and a vertical one of 75 %, each 7 % of size thick.
        DrawSprite(canvas, glow, paint, x, y, size * 0.6f, (byte)(alpha * 0.8f));
        paint.Color = SKColors.White.WithAlpha(alpha);
        using var path = new SKPath();
        float thin = size * 0.07f;
        path.MoveTo(x - size, y);
        path.LineTo(x, y - thin);
        path.LineTo(x + size, y);
        path.LineTo(x, y + thin);
        path.Close();
        path.MoveTo(x, y - size * 0.75f);
        path.LineTo(x + thin, y);
        path.LineTo(x, y + size * 0.75f);
        path.LineTo(x - thin, y);
        path.Close();
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Ids and display names offered for selection; Exists checks against this list. Every id
    /// starts with Prefix, and the first entry has no case in Render, so the default branch draws
    /// it.
    /// </summary>
    public static IReadOnlyList<BackgroundChoice> All { get; } =
    [
        new BackgroundChoice("eingebaut:nacht", "Sternennacht"),
        new BackgroundChoice("eingebaut:gold", "Goldene Lichter"),
        new BackgroundChoice("eingebaut:konfetti", "Konfetti"),
        new BackgroundChoice("eingebaut:sonnenuntergang", "Sonnenuntergang"),
        new BackgroundChoice("eingebaut:pastell", "Pastell"),
        new BackgroundChoice("eingebaut:studio", "Studio grau"),
        new BackgroundChoice("eingebaut:lichtervorhang", "Lichtervorhang"),
        new BackgroundChoice("eingebaut:champagner", "Champagner"),
        new BackgroundChoice("eingebaut:pfingstrosen", "Pfingstrosen"),
        new BackgroundChoice("eingebaut:eukalyptus", "Eukalyptus"),
        // Fotografische Orte:
        new BackgroundChoice("eingebaut:weinberg", "Weinberg bei Nacht"),
        new BackgroundChoice("eingebaut:meer", "Abend am Meer"),
        new BackgroundChoice("eingebaut:scheune", "Scheune"),
        new BackgroundChoice("eingebaut:artdeco", "Art déco"),
        new BackgroundChoice("eingebaut:buehne", "Bühne"),
        new BackgroundChoice("eingebaut:winter", "Winterzauber")
    ];
}
