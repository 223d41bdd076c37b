/*
 * Derives the start screen's color set from a design: a page color first, then text, surface and
 * accent colors checked for contrast against that page or mixed from it.
 */
using Fotobox.Core.StartScreen;

namespace Fotobox.App.Views;

public sealed record StartScreenTheme(
    string Page,
    string Text,
    string Muted,
    string Surface,
    string SurfaceHover,
    string Accent,
    string AccentHover,
    string OnAccent,
    string LiveAccent)
{
    public static StartScreenTheme From(StartScreenDesign design)
    {
        // Any background other than farbe mixes both design colors at .5.
        var page = design.Background == "farbe"
            ? design.Color1
            : StartColor.Mix(design.Color1, design.Color2, .5);
        // The design text color stays only if its contrast on the page is at least 4.5.
        var text = StartColor.Contrast(design.TextColor, page) >= 4.5
            ? design.TextColor
            : StartColor.ReadableOn(page);
        var accent = design.AccentColor;
        var accenttext = StartColor.Contrast(accent, page) >= 2.2 ? accent : text;
        var dark = StartColor.Luminance(page) < .25;

        // LiveAccent is checked against a fixed dark color, not against the page.
        return new(
            page,
            text,
            StartColor.Mix(text, page, .32),
            dark ? StartColor.Mix(page, "#FFFFFF", .07) : StartColor.Mix(page, "#FFFFFF", .55),
            dark ? StartColor.Mix(page, "#FFFFFF", .12) : StartColor.Mix(page, "#FFFFFF", .8),
            accenttext,
            StartColor.Mix(accenttext, dark ? "#FFFFFF" : "#000000", .14),
            StartColor.ReadableOn(accenttext),
            StartColor.Contrast(accent, "#0E0C0B") >= 4 ? accent : "#F6F1E7");
    }
}
