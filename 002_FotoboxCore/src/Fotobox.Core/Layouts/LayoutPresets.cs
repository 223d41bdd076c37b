namespace Fotobox.Core.Layouts;

/// <summary>
/// The fixed layout templates. Slot and text rectangles are authored in pixel canvases and
/// converted to relative rectangles, so the same definition renders at every output resolution.
/// </summary>
public static class LayoutPresets
{
    /// <summary>
    /// Pixel canvases the templates are authored in: 1844 × 1240 for landscape, 1240 × 1844 for
    /// portrait and 600 × 1844 for a strip.
    /// </summary>
    private const double Long = 1844, Short = 1240, Strip = 600;

    public static readonly LayoutTemplate SingleBorderless = new(
        SingleBorderlessId, "Einzelfoto randlos", "Foto", false,
        new[] { new RelRect(0, 0, 1, 1) }, null, FullBleedSingle: true);

    public static readonly LayoutTemplate SingleWithText = Landscape(
        "einzel-text", "Einzelfoto mit Textleiste", "Foto mit Text",
        [new(0, 0, 1844, 1066)], new(60, 1076, 1724, 108));

    public static readonly LayoutTemplate Two = Portrait(
        "zwei", "2 Fotos", "2 Fotos",
        [new(48, 48, 1144, 763), new(48, 851, 1144, 763)], new(58, 1636, 1124, 150));

    public static readonly LayoutTemplate Three = Landscape(
        "drei", "3 Fotos", "3 Fotos",
        [new(48, 48, 1200, 800), new(1272, 48, 524, 388), new(1272, 460, 524, 388)],
        new(58, 876, 1728, 308));

    public static readonly LayoutTemplate Four = Landscape(
        "vier", "4 Fotos (2 × 2)", "4 Fotos",
        [new(207, 56, 700, 467), new(937, 56, 700, 467), new(207, 553, 700, 467), new(937, 553, 700, 467)],
        new(58, 1036, 1728, 148));

    /// <summary>2 × 6 inch print strips.</summary>
    public static readonly LayoutTemplate StripThree = StripLayout(
        "streifen-3", "Fotostreifen 2 × 6 (3 Fotos)", "Streifen · 3 Fotos",
        [new(36, 60, 528, 352), new(36, 436, 528, 352), new(36, 812, 528, 352)],
        new(36, 1200, 528, 560));

    public static readonly LayoutTemplate StripFour = StripLayout(
        "streifen-4", "Fotostreifen 2 × 6 (4 Fotos)", "Streifen · 4 Fotos",
        [new(36, 60, 528, 352), new(36, 436, 528, 352), new(36, 812, 528, 352), new(36, 1188, 528, 352)],
        new(36, 1570, 528, 214));

    /// <summary>
    /// Static initializers run in textual order, so the templates must stay above this list or it
    /// would hold nulls.
    /// </summary>
    public static IReadOnlyList<LayoutTemplate> All { get; } =
        [SingleBorderless, SingleWithText, Two, Three, Four, StripThree, StripFour];

    /// <summary>The built-in layout with this id — falls back to the borderless single layout.</summary>
    public static LayoutTemplate ById(string id)
        => All.FirstOrDefault(l => l.Id == id) ?? SingleBorderless;

    /// <summary>Whether a layout suits a print format.</summary>
    public static bool FitsFormat(LayoutTemplate layout, PrintFormat format)
        => layout.FormatId is { } f ? f == format.Id : !layout.Strip || format.Id == PrintFormats.Photo10x15.Id;

    /// <summary>The id of the built-in single borderless layout — the default arrangement.</summary>
    public const string SingleBorderlessId = "einzel-randlos";

    private static LayoutTemplate Landscape(string id, string name, string shortName,
        (double X, double Y, double W, double H)[] slots, (double X, double Y, double W, double H) text) =>
        new(id, name, shortName, false, slots.Select(s => Rel(s, Long, Short)).ToList(), Rel(text, Long, Short));

    /// <summary>
    /// Portrait swaps the canvas axes, so the width is divided by 1240 and the height by 1844.
    /// </summary>
    private static LayoutTemplate Portrait(string id, string name, string shortName,
        (double X, double Y, double W, double H)[] slots, (double X, double Y, double W, double H) text) =>
        new(id, name, shortName, true, slots.Select(s => Rel(s, Short, Long)).ToList(), Rel(text, Short, Long));

    /// <summary>
    /// Strips are flagged portrait and measured against a 600 px wide, 1844 px high canvas.
    /// </summary>
    private static LayoutTemplate StripLayout(string id, string name, string shortName,
        (double X, double Y, double W, double H)[] slots, (double X, double Y, double W, double H) text) =>
        new(id, name, shortName, true, slots.Select(s => Rel(s, Strip, Long)).ToList(), Rel(text, Strip, Long),
            Strip: true);

    /// <summary>
    /// Divides each pixel value by the canvas size. For example, the text bar (60, 1076, 1724, 108)
    /// on 1844 × 1240 becomes about (0.0325, 0.868, 0.935, 0.087).
    /// </summary>
    private static RelRect Rel((double X, double Y, double W, double H) r, double width, double height) =>
        new(r.X / width, r.Y / height, r.W / width, r.H / height);
}

/// <summary>A rectangle in relative canvas coordinates (0..1)</summary>
public sealed record RelRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

/// <summary>One decorative graphic of a custom layout.</summary>
public sealed record LayoutGraphic(
    string File,
    RelRect Area,
    /// <summary>layer order: true → under the photos, false → over them</summary>
    bool BelowPhotos);

/// <summary>
/// A layout arrangement shown to the guests, in resolution-independent relative coordinates:
/// the built-in layouts and — when <see cref="DesignFile"/> is set — the customer's own
/// arrangements. For a strip, <see cref="Slots"/> are the single-photo rectangles and
/// <see cref="Strip"/> flags the strip arrangement.
/// </summary>
public sealed record LayoutTemplate(
    string Id,
    string Name,
    string ShortName,
    bool Portrait,
    IReadOnlyList<RelRect> Slots,
    RelRect? TextArea,
    bool Strip = false,
    /// <summary>the single photo slot spans the whole page — it is printed fully bleeding</summary>
    bool FullBleedSingle = false,
    /// <summary>set for customer layouts: the layout's design file</summary>
    string? DesignFile = null,
    /// <summary>the photo (written slot index) of each slot, when the designer allows duplicates</summary>
    IReadOnlyList<int>? SlotPhotos = null,
    /// <summary>the print format this layout belongs to — null falls back to the strip rule</summary>
    string? FormatId = null,
    /// <summary>decorative graphics of a customer layout</summary>
    IReadOnlyList<LayoutGraphic>? Graphics = null)
{
    /// <summary>The number of distinct photos the layout takes — duplicated slots share one photo.</summary>
    public int PhotoCount => SlotPhotos is { Count: > 0 } map ? map.Max() + 1 : Slots.Count;

    public bool IsCustom => DesignFile is not null;

    /// <summary>The photo (slot index) a slot shows.</summary>
    public int PhotoFor(int slot) => SlotPhotos is { } map && slot >= 0 && slot < map.Count ? map[slot] : slot;

    /// <summary>A slot that shows the given photo — where its tap target sits.</summary>
    public int SlotFor(int photo)
    {
        // Returns the first slot whose mapped photo matches, so with duplicates the earliest slot
        // gets the tap target.
        for (var s = 0; s < Slots.Count; s++)
            if (PhotoFor(s) == photo) return s;
        // When no slot shows the photo, the photo index is clamped into the slot range. With zero
        // slots the maximum is below the minimum and Math.Clamp throws.
        return Math.Clamp(photo, 0, Slots.Count - 1);
    }
}
