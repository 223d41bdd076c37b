namespace Fotobox.Core.Layouts;

/// <summary>
/// A ready-made "Haus-Design": colors, font and ornament that go together. Only builds <see cref="EventDesign"/>
/// values — nothing here writes a design itself.
/// </summary>
public sealed record DesignPreset(string Id, string Name, string BackgroundColor, string TextColor, string AccentColor,
    string Font, string Ornament)
{
    /// <summary>
    /// <paramref name="design"/> with this preset's colors, font and ornament — the rest stays as the user set it.
    /// A preset replaces the text style, so it switches NoText off. Works on a copy; the source stays untouched.
    /// </summary>
    public EventDesign ApplyTo(EventDesign design)
    {
        // The caller's design is never changed; only the copy is modified.
        var result = design.Copy();
        // Matches requires NoText to be false, so without this line an applied preset would not be
        // recognised.
        result.NoText = false;
        result.BackgroundColor = BackgroundColor;
        result.TextColor = TextColor;
        result.AccentColor = AccentColor;
        result.Font = Font;
        result.Ornament = Ornament;
        return result;
    }

    /// <summary>True if the colors, font and ornament of <paramref name="design"/> equal this preset.</summary>
    public bool Matches(EventDesign design) =>
        !design.NoText &&
        SameColor(design.BackgroundColor, BackgroundColor) &&
        SameColor(design.TextColor, TextColor) &&
        SameColor(design.AccentColor, AccentColor) &&
        design.Font == Font && design.Ornament == Ornament;

    private static bool SameColor(string? a, string? b) =>
        string.Equals(a?.Trim().TrimStart('#'), b?.Trim().TrimStart('#'), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// This is the fixed list of house designs that the lookups below search.
/// </summary>
public static class DesignPresets
{
    /// <summary>A cream background with dark type and a gold accent.</summary>
    public static readonly DesignPreset CreamGold = new("creme-gold", "Creme & Gold",
        "#F6F1E7", "#2B2622", "#8C6E45", "handschrift", "linien");

    /// <summary>A black evening design with gold type.</summary>
    public static readonly DesignPreset NightGold = new("nacht-gold", "Nacht & Gold",
        "#0E0C0B", "#E3C08F", "#E9DFCD", "klassisch", "raute");

    /// <summary>Maximum contrast, no decoration.</summary>
    public static readonly DesignPreset WhiteMinimal = new("weiss-minimal", "Weiß minimal",
        "#FFFFFF", "#1B1C20", "#6E6A64", "modern", "keiner");

    /// <summary>A soft green.</summary>
    public static readonly DesignPreset Sage = new("salbei", "Salbei",
        "#E6EBE0", "#3E4A3A", "#5F7059", "handschrift", "raute");

    /// <summary>A soft pink.</summary>
    public static readonly DesignPreset Rose = new("rose", "Rosé",
        "#F4E6E2", "#5E3F3D", "#8E655D", "klassisch", "linien");

    /// <summary>
    /// ById and Matching return the first hit in this order, so if two presets were equal, the
    /// earlier one would win.
    /// </summary>
    public static IReadOnlyList<DesignPreset> All { get; } = new[] { CreamGold, NightGold, WhiteMinimal, Sage, Rose };

    /// <summary>The palette with this id; null if unknown.</summary>
    public static DesignPreset? ById(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>The palette <paramref name="design"/> uses; null for a custom design.</summary>
    public static DesignPreset? Matching(EventDesign design) => All.FirstOrDefault(p => p.Matches(design));
}
