namespace Fotobox.App.Camera;

/// The name shown for a camera: leading "Nikon " and "DSC " markers are
/// dropped and "Nikon " is put in front of what remains.
public static class NikonModels
{
    public static string DisplayName(string? model)
    {
        // Null or blank input still yields "Nikon".
        if (string.IsNullOrWhiteSpace(model)) return "Nikon";
        var rest = model.Trim();
        // Prefixes are stripped in this order, so "NIKON DSC D850" loses both and becomes "Nikon
        // D850".
        foreach (var prefix in new[] { "Nikon ", "NIKON ", "DSC ", "Nikon DSC " })
            if (rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                rest = rest[prefix.Length..].Trim();
        if (rest.StartsWith("DSC ", StringComparison.OrdinalIgnoreCase))
            rest = rest[4..].Trim();
        return "Nikon " + rest;
    }
}
