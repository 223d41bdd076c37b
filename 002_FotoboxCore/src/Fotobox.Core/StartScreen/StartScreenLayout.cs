namespace Fotobox.Core.StartScreen;

/// <summary>
/// Where and how large a start-screen element is, in ready-made numbers for the
/// screen it is shown on.
/// </summary>
/// <param name="X">Left, in pixels.</param>
/// <param name="Y">Top, in pixels.</param>
/// <param name="Scale">How much larger the element is than in the editor's designer.</param>
public readonly record struct StartPlacement(double X, double Y, double Scale);

/// <summary>
/// Which kind of start screen the currently chosen settings produce, and what else
/// is needed for it. Decides which parts of the design are shown and whether a
/// start button must be added.
/// </summary>
/// <param name="Options">The start cards that are currently shown.</param>
/// <param name="Gallery">Whether the gallery button has been chosen.</param>
/// <param name="Task">Whether the game to be played has been chosen.</param>
public sealed record StartSituation(IReadOnlyList<string> Options, bool Gallery, bool Task)
{
    /// <summary>
    /// A single option is no choice: the cards, and hiding the starting button in their favour,
    /// need at least two options.
    /// </summary>
    public bool HasChoice => Options.Count > 1;
}

/// <summary>
/// Everything for placing, sizing, showing and judging the start-screen designer.
/// </summary>
public static class StartScreenLayout
{
    /// <summary>
    /// Where the element is, in the pixels of the screen it is being shown on.
    /// Centred, and scaled like the buttons of a run.
    /// </summary>
    public static StartPlacement Place(StartElement element, int designWidth, int designHeight, double width, double height)
    {
        // Position stretches with each axis on its own, but size uses the smaller factor so the
        // element keeps its designed proportions. Example: designed 1920×1080 and shown at
        // 960×1080 gives scale 0.5. An element at X 0.4, Width 0.2 keeps its centre at 0.5 × 960 =
        // 480 px, is 0.2 × 1920 × 0.5 = 192 px wide, and so starts at 384 px.
        var scale = Math.Min(width / designWidth, height / designHeight);
        var centreX = (element.X + element.Width / 2) * width;
        var centreY = (element.Y + element.Height / 2) * height;
        return new StartPlacement(
            centreX - element.Width * designWidth * scale / 2,
            centreY - element.Height * designHeight * scale / 2,
            scale);
    }

    /// <summary>Keeps a figure in the right size and on the screen.</summary>
    /// <param name="e">The element to adjust.</param>
    /// <param name="designWidth">Width of the design area, in pixels.</param>
    /// <param name="designHeight">Height of the design area, in pixels.</param>
    public static void Clamp(StartElement e, int designWidth, int designHeight)
    {
        var (minWidth, minHeight) = MinSize(e.Kind, designWidth, designHeight);
        // Width and height are fractions of the design area. Starting buttons and the gallery may
        // be at most the whole screen; other elements may be up to twice it.
        var maxSize = e.Starts || e.Kind == "galerie" ? 1 : 2;
        e.Width = StartScreenDesign.Number(e.Width, minWidth, maxSize, 0.2);
        e.Height = StartScreenDesign.Number(e.Height, minHeight, maxSize, 0.1);
        e.X = StartScreenDesign.Number(e.X, -2, 2, 0.4);
        e.Y = StartScreenDesign.Number(e.Y, -2, 2, 0.4);
        // Starting buttons and the gallery stay wholly on the screen; for the rest
        // the centre stays visible so that the element can be grabbed again.
        if (e.Starts || e.Kind == "galerie")
        {
            // The element spans X to X + Width inside 0 to 1. With Width 0.3, X ends up between 0
            // and 0.7.
            e.X = Math.Clamp(e.X, 0, 1 - e.Width);
            e.Y = Math.Clamp(e.Y, 0, 1 - e.Height);
        }
        else
        {
            // Example: X 0.95 with Width 0.2 puts the centre at 1.05. It is pulled back to 1, so X
            // becomes 0.9 and half the element stays on the screen.
            e.X = Math.Clamp(e.X + e.Width / 2, 0, 1) - e.Width / 2;
            e.Y = Math.Clamp(e.Y + e.Height / 2, 0, 1) - e.Height / 2;
        }
    }

    /// <summary>
    /// The smallest size an element of this kind may have, as fractions of the design
    /// area. Starting buttons are enlarged to a round figure when they are resized;
    /// smaller than that they make no sense as round buttons.
    /// </summary>
    public static (double Width, double Height) MinSize(string kind, int designWidth, int designHeight) =>
        StartElementKinds.Starts(kind) ? (90.0 / designWidth, 90.0 / designHeight)
        : kind == "galerie" ? (60.0 / designWidth, 60.0 / designHeight)
        : kind == "flaeche" ? (0.002, 0.002)
        : (0.02, 0.02);

    /// <summary>
    /// The elements that belong on this screen. Every design has one starting button,
    /// but only the chosen cards exist — never both at once — and a card has no point
    /// where there is nothing to choose between.
    /// </summary>
    public static IReadOnlyList<StartElement> Visible(StartScreenDesign design, StartSituation situation)
    {
        // This is asked of the whole design, not of the visible list. The starting button only
        // gives way when there is a choice and the design really has cards to show in its place.
        var hasCards = design.Elements.Any(e => e.Kind == "karten");
        // An option card shows only for an option that is offered now, and one without an option
        // never shows. Kinds not listed here are always shown.
        var visible = design.Elements.Where(e => e.Kind switch
        {
            "start" => !(situation.HasChoice && hasCards),
            "karten" => situation.HasChoice,
            "auswahl" => e.Option is not null && situation.Options.Contains(e.Option),
            "galerie" => situation.Gallery,
            "aufgabe" => situation.Task,
            _ => true,
        }).ToList();
        // And there must always be something to press — should no starting button
        // be visible, a default one is added.
        if (!visible.Any(e => e.Starts))
        {
            // It is appended last, after every element of the design.
            visible.Add(DefaultStart(design));
        }
        return visible;
    }

    /// <summary>A starting button in case the design offers none.</summary>
    public static StartElement DefaultStart(StartScreenDesign design)
    {
        // The size is in design pixels and is turned into fractions below. On 1920×1080 the button
        // is 0.135 wide and 0.241 high, centred across, with its centre at 72 % of the height.
        const double size = 260;
        return new StartElement
        {
            Id = "start-notfall",
            Kind = "start",
            Text = "Start",
            Shape = "rund",
            FontSize = 32,
            Bold = true,
            Width = size / design.Width,
            Height = size / design.Height,
            X = 0.5 - size / design.Width / 2,
            Y = 0.72 - size / design.Height / 2,
        };
    }

    /// <summary>
    /// Problems with the design, in human terms — empty when there are none.
    /// </summary>
    /// <param name="optionNames">Programme-card name for every start-card option.</param>
    public static IReadOnlyList<string> Problems(
        StartScreenDesign design, StartSituation situation, IReadOnlyDictionary<string, string> optionNames)
    {
        var problems = new List<string>();
        var kinds = design.Elements.Select(e => e.Kind).ToHashSet();
        // This is the same condition under which Visible keeps a starting button or the cards.
        if (!(kinds.Contains("start") || (situation.HasChoice && kinds.Contains("karten"))))
        {
            var lost = situation.Options.Where(o =>
                !design.Elements.Any(e => e.Kind == "auswahl" && e.Option == o)).ToList();
            // This is also true when no options are offered at all, since then 0 of 0 are lost.
            if (lost.Count == situation.Options.Count)
            {
                problems.Add("Es gibt keinen Knopf zum Starten. Die Fotobox zeigt deshalb von selbst einen an.");
            }
            else if (lost.Count > 0)
            {
                // An option with no entry in optionNames is shown by its own key.
                problems.Add("Ohne Knopf für die Gäste: "
                    + string.Join(", ", lost.Select(o => optionNames.GetValueOrDefault(o, o))) + ".");
            }
        }
        if (situation.Gallery && !kinds.Contains("galerie"))
        {
            problems.Add("Die Galerie ist eingeschaltet, aber es gibt keinen Galerie-Knopf.");
        }
        // A background picture has no colour to measure against, so the check is skipped. Anything
        // below 3 counts as too weak.
        if (design.Background != "bild" && TextContrast(design) < 3)
        {
            problems.Add("Die Schriftfarbe hebt sich kaum vom Hintergrund ab.");
        }
        return problems;
    }

    /// <summary>
    /// How clearly the text shows against the background colours — the weaker of the
    /// two, since that is the harder case.
    /// </summary>
    static double TextContrast(StartScreenDesign design) => design.Background == "farbe"
        ? StartColor.Contrast(design.TextColor, design.Color1)
        : Math.Min(StartColor.Contrast(design.TextColor, design.Color1),
                   StartColor.Contrast(design.TextColor, design.Color2));
}
