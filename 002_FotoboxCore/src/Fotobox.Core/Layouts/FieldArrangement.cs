namespace Fotobox.Core.Layouts;

/// <summary>Anordnung der Fotofelder auf dem Blatt, in relativen Koordinaten.</summary>
public sealed record FieldArrangement(
    string Id,
    string Label,
    IReadOnlyList<RelRect> Fields,
    bool Strip = false);

/// <summary>Vorgeschlagenes Layout plus Hinweise.</summary>
public sealed record CustomLayoutSuggestion(
    CustomLayout Layout,
    IReadOnlyList<string> Warnings);
