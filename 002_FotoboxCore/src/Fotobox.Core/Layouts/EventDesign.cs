namespace Fotobox.Core.Layouts;

public sealed class EventDesign
{
    public string Line1 { get; set; } = "";
    public string Line2 { get; set; } = "";
    public bool ShowDate { get; set; } = true;
    public bool NoText { get; set; }
    /// <summary>The date override; null when none is set.</summary>
    public DateOnly? EventDate { get; set; }
    public string Font { get; set; } = "modern";
    public string Ornament { get; set; } = "linien";
    /// <summary>how the date is rendered — see <see cref="DateFormats"/></summary>
    public string DateFormat { get; set; } = DateFormats.Long;
    public string? AccentColor { get; set; }
    public string BackgroundColor { get; set; } = "#FFFFFF";
    public string TextColor { get; set; } = "#1B1C20";
    /// <summary>a custom background image file</summary>
    public string? BackgroundImage { get; set; }
    public string? LogoImage { get; set; }

    /// <summary>
    /// A shallow copy is enough because every property is a string, bool or nullable DateOnly. A
    /// mutable reference property added later would be shared between the copies.
    /// </summary>
    public EventDesign Copy() => (EventDesign)MemberwiseClone();
}
