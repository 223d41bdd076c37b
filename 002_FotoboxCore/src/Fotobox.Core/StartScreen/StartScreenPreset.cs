namespace Fotobox.Core.StartScreen;

/// <summary>
/// A finished combination of the background and the typography of a start screen.
/// Applying one only changes settings that already exist — it invents nothing.
/// </summary>
public sealed record StartScreenPreset(
    string Id, string Name, string Color1, string Color2, string Gradient,
    string Accent, string Text, string NamesFont)
{
    /// <summary>Sets the background, the accent and the text this preset describes.</summary>
    /// <param name="design">The design to restyle; the elements' own colours are cleared so that the preset's apply.</param>
    public void ApplyTo(StartScreenDesign design)
    {
        // The background is always a gradient, whatever it was before, so a picture or
        // single-colour background is replaced.
        design.Background = "verlauf";
        design.Color1 = Color1;
        design.Color2 = Color2;
        design.Gradient = Gradient;
        design.AccentColor = Accent;
        design.TextColor = Text;
        // And every element falls in with the scheme: individual colours would
        // otherwise keep overruling the preset.
        foreach (var e in design.Elements)
        {
            e.Color = null;
            e.BorderColor = null;
            // Only buttons lose their fill; surfaces and all other elements keep theirs.
            if (e.IsButton)
            {
                e.Fill = null;
            }
            // The handwritten style belongs to the names, not to the whole screen.
            if (e is { Kind: "text", Source: "namen" })
            {
                e.Font = NamesFont;
            }
        }
    }
}

/// <summary>A finished arrangement of the start-screen elements; applying one keeps the texts the guests will read.</summary>
public sealed record StartScreenArrangement(
    string Id, string Name, Func<StartScreenDesign, IReadOnlyList<StartElement>> Build)
{
    /// <summary>
    /// Places the elements as the layout prescribes — without the texts being
    /// replaced, since only the design knows what they say. The design's own
    /// elements stay as they are.
    /// </summary>
    public void ApplyTo(StartScreenDesign design)
    {
        // These are read before Build runs and before Elements is replaced at the end, because
        // afterwards the old elements are gone. namesFont stays null when the design has no names
        // text, and then the arrangement's font is kept.
        var namesFont = design.Elements.FirstOrDefault(e => e is { Kind: "text", Source: "namen" })?.Font;
        // Shape and font size are not copied below, so those still come from the arrangement.
        var start = design.Elements.FirstOrDefault(e => e.Kind == "start");
        // Everything not kept here is dropped and comes only from Build: the starting button, the
        // cards, the gallery, the names and the other fixed texts.
        var own = design.Elements.Where(IsOwn).ToList();
        var elements = Build(design);
        foreach (var e in elements)
        {
            if (e is { Kind: "text", Source: "namen" } && namesFont is not null)
            {
                e.Font = namesFont;
            }
            // The starting button is the design's own, with its own look — only the
            // place and size belong to the arrangement.
            if (e.Kind == "start" && start is not null)
            {
                (e.Text, e.Fill, e.Color, e.File, e.ShowIcon, e.Font, e.Bold) =
                    (start.Text, start.Fill, start.Color, start.File, start.ShowIcon, start.Font, start.Bold);
            }
            // Clamping comes after the look is copied, and every built element is clamped. So
            // positions from the layout that run off a small screen are pulled back.
            StartScreenLayout.Clamp(e, design.Width, design.Height);
        }
        // Own surfaces stay behind the arrangement; the other own elements go in
        // front of it.
        design.Elements = own.Where(e => e.Kind == "flaeche").Concat(elements)
            .Concat(own.Where(e => e.Kind != "flaeche")).ToList();
    }

    /// <summary>
    /// Whether an element belongs to one design rather than to the fixed parts of
    /// the screen — the guests' names, the gallery pictures or the task text.
    /// </summary>
    static bool IsOwn(StartElement e) => e.Kind switch
    {
        "text" => e.Source == "frei",
        "bild" => e.ImageSource == "datei",
        "flaeche" or "auswahl" => true,
        _ => false,
    };
}
