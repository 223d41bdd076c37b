namespace Fotobox.Core.StartScreen;

/// <summary>
/// Hand-placed defaults for the start screen: color presets and arrangements
/// of the elements.
/// </summary>
public static class StartScreenPresets
{
    public static StartScreenDesign Starter(int width, int height, string namesFont)
    {
        var design = new StartScreenDesign { Width = width, Height = height };
        StartScreenPresets.Arrangements[0].ApplyTo(design);
        foreach (StartElement names in design.Elements.Where(e => e is { Kind: "text", Source: "namen" }))
            names.Font = namesFont;
        return design;
    }

    static StartElement At(StartScreenDesign d, StartElement element, double centerX, double centerY, double width, double height)
    {
        element.Width = width / d.Width;
        element.Height = height / d.Height;
        element.X = centerX - element.Width / 2;
        element.Y = centerY - element.Height / 2;
        return element;
    }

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

    static StartElement StartButton(string shape) => new() { Kind = "start", Text = "Start", Shape = shape, FontSize = 34, Bold = true };

    // Top left: logo and gallery button. At the bottom: the studio name.
    static IEnumerable<StartElement> Corners(StartScreenDesign d)
    {
        yield return At(d, new StartElement { Kind = "bild", ImageSource = "firma" }, 134.0 / d.Width, 64.0 / d.Height, 220, 72);
        yield return At(d, new StartElement { Kind = "galerie", Text = "Galerie", FontSize = 20, Shape = "pille" }, 358.0 / d.Width, 64.0 / d.Height, 180, 60);
        yield return At(d, Text("studio", 18), 0.5, 1.0 - 34.0 / d.Height, 700, 36);
    }

    static IReadOnlyList<StartElement> Centered(StartScreenDesign d)
    {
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
        elements.AddRange(Corners(d));
        return elements;
    }

    static IReadOnlyList<StartElement> LeftSide(StartScreenDesign d)
    {
        if (d.IsPortrait)
        {
            // Text block flush left on top, both cards in one column below it.
            double textWidth = d.Width - 160;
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

    static IReadOnlyList<StartElement> ImageOnly(StartScreenDesign d)
        => new StartElement[]
        {
            At(d, StartButton("pille"), 0.5, 0.86, 440, 130),
            At(d, new StartElement { Kind = "galerie", Text = "Galerie", FontSize = 20, Shape = "pille" }, 114.0 / d.Width, 64.0 / d.Height, 180, 60)
        };

    public static readonly IReadOnlyList<StartScreenPreset> All =
    [
        new StartScreenPreset("schwarz-gold",
            "Schwarz & Gold",
            Background: "#1C1813", BackgroundEnd: "#0E0C0B", "licht",
            Foreground: "#E3C08F",
            Ink: "#F6F1E7",
            Font: "handschrift"),
        new StartScreenPreset("weiss-gold",
            "Weiß & Gold",
            Background: "#FFFFFF", BackgroundEnd: "#F3EBDC", "licht",
            Foreground: "#9A7442",
            Ink: "#2B2622",
            Font: "handschrift"),
        new StartScreenPreset("boho",
            "Boho",
            Background: "#F0E2D0", BackgroundEnd: "#DCC3A6", "senkrecht",
            Foreground: "#9C5730",
            Ink: "#46301F",
            Font: "handschrift"),
        new StartScreenPreset("salbei",
            "Salbei",
            Background: "#EEF2E9", BackgroundEnd: "#CDD8C4", "senkrecht",
            Foreground: "#55664F",
            Ink: "#2C3829",
            Font: "klassisch"),
        new StartScreenPreset("rose",
            "Rosé",
            Background: "#FDF3F1", BackgroundEnd: "#F0D6D4", "senkrecht",
            Foreground: "#A9556A",
            Ink: "#4A2A33",
            Font: "handschrift"),
        new StartScreenPreset("nachtblau",
            "Nachtblau",
            Background: "#1E2F52", BackgroundEnd: "#0B1224", "licht",
            Foreground: "#E0BE78",
            Ink: "#F4F0E6",
            Font: "klassisch"),
        new StartScreenPreset("party",
            "Party",
            Background: "#3A0CA3", BackgroundEnd: "#B5179E", "diagonal",
            Foreground: "#FFD60A",
            Ink: "#FFFFFF",
            Font: "modern"),
        new StartScreenPreset("klar",
            "Klar & Business",
            Background: "#FFFFFF", BackgroundEnd: "#E3E8F0", "senkrecht",
            Foreground: "#1F4E8C",
            Ink: "#17202B",
            Font: "modern")
    ];

    public static readonly IReadOnlyList<StartScreenArrangement> Arrangements =
    [
        new("mittig", "Mittig", Centered),
        new("links", "Links", LeftSide),
        new("bild", "Nur Bild & Knopf", ImageOnly)
    ];
}
