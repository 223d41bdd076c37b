/*
 * Holds the built-in start-screen styles: eight colour presets and three element arrangements.
 * Each arrangement builder returns fresh elements in design fractions, using At to turn a centre
 * fraction and a pixel size into a top-left corner and a fractional size.
 * StartScreenArrangement.ApplyTo runs a builder against a design, clamps every element and merges
 * the design's own elements back in. Starter uses the first arrangement to make a new design.
 */
namespace Fotobox.Core.StartScreen;

/// <summary>
/// Hand-placed defaults for the start screen: color presets and arrangements
/// of the elements.
/// </summary>
public static class StartScreenPresets
{
    /// <summary>
    /// The arrangement is applied first because ApplyTo replaces design.Elements; only then can the
    /// names text it built get the requested font, overriding the handwritten font the centred
    /// layout sets.
    /// </summary>
    public static StartScreenDesign Starter(int width, int height, string namesFont)
    {
        var design = new StartScreenDesign { Width = width, Height = height };
        StartScreenPresets.Arrangements[0].ApplyTo(design);
        foreach (StartElement names in design.Elements.Where(e => e is { Kind: "text", Source: "namen" }))
            names.Font = namesFont;
        return design;
    }

    /// <summary>
    /// The centre is a fraction of the screen, but width and height are pixels. On a 1920×1080
    /// design, a 260×260 button centred at (0.5, 0.655) gets Width ≈ 0.1354, Height ≈ 0.2407, X ≈
    /// 0.4323 and Y ≈ 0.5346.
    /// </summary>
    static StartElement At(StartScreenDesign d, StartElement element, double centerX, double centerY, double width, double height)
    {
        element.Width = width / d.Width;
        element.Height = height / d.Height;
        element.X = centerX - element.Width / 2;
        element.Y = centerY - element.Height / 2;
        return element;
    }

    /// <summary>
    /// Builds a new element on every call, so no two layouts share an instance; it is centred and
    /// uses the modern font unless told otherwise.
    /// </summary>
    static StartElement Text(string source, double size, string align = "mitte", bool bold = false, bool upper = false, string font = "modern")
        => new()
        {
            Kind = "text",
            Source = source,
            FontSize = size,
            Align = align,
            Bold = bold,
            Uppercase = upper,
            Font = font
        };

    /// <summary>
    /// Only the shape differs between arrangements; ApplyTo later copies the design's own start
    /// look over these defaults.
    /// </summary>
    static StartElement StartButton(string shape) => new() { Kind = "start", Text = "Start", Shape = shape, FontSize = 34, Bold = true };

    // Top left: logo and gallery button. At the bottom: the studio name.
    static IEnumerable<StartElement> Corners(StartScreenDesign d)
    {
        // Centres are given in pixels from the top-left corner. The 220-wide logo centred at 134
        // px spans 24 to 244 px. The 180-wide gallery button centred at 358 px spans 268 to 448
        // px, leaving a 24 px gap. The studio line sits 34 px above the bottom, so its lower edge
        // is 16 px up.
        yield return At(d, new StartElement { Kind = "bild", ImageSource = "firma" }, 134.0 / d.Width, 64.0 / d.Height, 220, 72);
        yield return At(d, new StartElement { Kind = "galerie", Text = "Galerie", FontSize = 20, Shape = "pille" }, 358.0 / d.Width, 64.0 / d.Height, 180, 60);
        yield return At(d, Text("studio", 18), 0.5, 1.0 - 34.0 / d.Height, 700, 36);
    }

    static IReadOnlyList<StartElement> Centered(StartScreenDesign d)
    {
        // The text column is at most 1500 px wide, otherwise the screen width less 60 px on each
        // side; a 1080-wide portrait screen gives 960.
        double contentWidth = Math.Min(1500, d.Width - 120);
        var elements = new List<StartElement>
        {
            At(d, new StartElement { Kind = "bild", ImageSource = "feier" }, 0.5, 0.10, 320, 110),
            At(d, Text("anlass", 20, bold: true, upper: true), 0.5, 0.185, contentWidth, 40),
            At(d, Text("namen", 110, font: "handschrift"), 0.5, 0.275, contentWidth, 140),
            At(d, Text("datum", 24), 0.5, 0.360, contentWidth, 40),
            At(d, Text("titel", 34), 0.5, 0.425, contentWidth, 52),
            At(d, Text("untertitel", 22), 0.5, 0.475, contentWidth, 40),
            At(d, StartButton("rund"), 0.5, 0.655, 260, 260),
            // Portrait screens are tall and narrow: the two cards stacked just
            // fit between the button and the instruction. In landscape one wide
            // card stripe sits under the circle instead.
            At(d, new StartElement { Kind = "karten", FontSize = 24 }, 0.5, 0.660, d.Width - 120, d.IsPortrait ? 620 : 330),
            At(d, new StartElement { Kind = "aufgabe", FontSize = 26 }, 0.5, 0.89, Math.Min(760, d.Width - 120), 120)
        };
        // The corner elements come after the centred content in the list.
        elements.AddRange(Corners(d));
        return elements;
    }

    static IReadOnlyList<StartElement> LeftSide(StartScreenDesign d)
    {
        if (d.IsPortrait)
        {
            // Text block flush left on top, both cards in one column below it.
            double textWidth = d.Width - 160;
            // Each left-aligned text is centred at 0.5 and spans the width less 160 px, so it
            // starts 80 px from the left edge.
            var portrait = new List<StartElement>
            {
                At(d, Text("anlass", 22, align: "links", bold: true, upper: true), 0.5, 0.140, textWidth, 44),
                At(d, Text("namen", 110, align: "links", font: "handschrift"), 0.5, 0.200, textWidth, 150),
                At(d, Text("datum", 26, align: "links"), 0.5, 0.260, textWidth, 44),
                At(d, Text("titel", 38, align: "links"), 0.5, 0.320, textWidth, 100),
                At(d, Text("untertitel", 24, align: "links"), 0.5, 0.380, textWidth, 70),
                At(d, StartButton("pille"), 0.5, 0.600, 520, 150),
                At(d, new StartElement { Kind = "karten", FontSize = 24 }, 0.5, 0.61, d.Width - 120, 720),
                At(d, new StartElement { Kind = "aufgabe", FontSize = 26 }, 0.5, 0.88, d.Width - 160, 150)
            };
            portrait.AddRange(Corners(d));
            return portrait;
        }

        // In landscape the texts are centred at 0.26 with 40% of the width, covering 0.06 to 0.46.
        // The button and the cards share the right half; the cards, centred at 0.73 with 46%
        // width, span 0.50 to 0.96.
        var elements = new List<StartElement>
        {
            At(d, new StartElement { Kind = "bild", ImageSource = "feier" }, 0.16, 0.22, 300, 110),
            At(d, Text("anlass", 20, align: "links", bold: true, upper: true), 0.26, 0.32, 0.40 * d.Width, 40),
            At(d, Text("namen", 100, align: "links", font: "handschrift"), 0.26, 0.425, 0.40 * d.Width, 150),
            At(d, Text("datum", 24, align: "links"), 0.26, 0.515, 0.40 * d.Width, 40),
            At(d, Text("titel", 32, align: "links"), 0.26, 0.600, 0.40 * d.Width, 90),
            At(d, Text("untertitel", 22, align: "links"), 0.26, 0.685, 0.40 * d.Width, 70),
            At(d, StartButton("rund"), 0.74, 0.48, 340, 340),
            At(d, new StartElement { Kind = "karten", FontSize = 24 }, 0.73, 0.48, 0.46 * d.Width, 620),
            At(d, new StartElement { Kind = "aufgabe", FontSize = 26 }, 0.5, 0.89, Math.Min(760, d.Width - 120), 120)
        };
        elements.AddRange(Corners(d));
        return elements;
    }

    /// <summary>
    /// Only the start button and the gallery button are placed. The gallery is centred at 114 px,
    /// so its left edge is at 24 px, the spot the logo takes in the other layouts.
    /// </summary>
    static IReadOnlyList<StartElement> ImageOnly(StartScreenDesign d)
        => new StartElement[]
        {
            At(d, StartButton("pille"), 0.5, 0.86, 440, 130),
            At(d, new StartElement { Kind = "galerie", Text = "Galerie", FontSize = 20, Shape = "pille" }, 114.0 / d.Width, 64.0 / d.Height, 180, 60)
        };

    /// <summary>
    /// The third positional argument is the gradient style. ApplyTo always sets the background to
    /// "verlauf", so the contrast check in Problems compares Text against both Color1 and Color2
    /// and keeps the weaker result.
    /// </summary>
    public static readonly IReadOnlyList<StartScreenPreset> All =
    [
        new StartScreenPreset("schwarz-gold",
            "Schwarz & Gold",
            Color1: "#1C1813", Color2: "#0E0C0B", "licht",
            Accent: "#E3C08F",
            Text: "#F6F1E7",
            NamesFont: "handschrift"),
        new StartScreenPreset("weiss-gold",
            "Weiß & Gold",
            Color1: "#FFFFFF", Color2: "#F3EBDC", "licht",
            Accent: "#9A7442",
            Text: "#2B2622",
            NamesFont: "handschrift"),
        new StartScreenPreset("boho",
            "Boho",
            Color1: "#F0E2D0", Color2: "#DCC3A6", "senkrecht",
            Accent: "#9C5730",
            Text: "#46301F",
            NamesFont: "handschrift"),
        new StartScreenPreset("salbei",
            "Salbei",
            Color1: "#EEF2E9", Color2: "#CDD8C4", "senkrecht",
            Accent: "#55664F",
            Text: "#2C3829",
            NamesFont: "klassisch"),
        new StartScreenPreset("rose",
            "Rosé",
            Color1: "#FDF3F1", Color2: "#F0D6D4", "senkrecht",
            Accent: "#A9556A",
            Text: "#4A2A33",
            NamesFont: "handschrift"),
        new StartScreenPreset("nachtblau",
            "Nachtblau",
            Color1: "#1E2F52", Color2: "#0B1224", "licht",
            Accent: "#E0BE78",
            Text: "#F4F0E6",
            NamesFont: "klassisch"),
        new StartScreenPreset("party",
            "Party",
            Color1: "#3A0CA3", Color2: "#B5179E", "diagonal",
            Accent: "#FFD60A",
            Text: "#FFFFFF",
            NamesFont: "modern"),
        new StartScreenPreset("klar",
            "Klar & Business",
            Color1: "#FFFFFF", Color2: "#E3E8F0", "senkrecht",
            Accent: "#1F4E8C",
            Text: "#17202B",
            NamesFont: "modern")
    ];

    /// <summary>
    /// The order matters because Starter always takes index 0, which makes the centred layout the
    /// default.
    /// </summary>
    public static readonly IReadOnlyList<StartScreenArrangement> Arrangements =
    [
        new("mittig", "Mittig", Centered),
        new("links", "Links", LeftSide),
        new("bild", "Nur Bild & Knopf", ImageOnly)
    ];
}
