namespace Fotobox.Core;

/// <summary>
/// Die von der Fotobox eingestellte Belichtung. Jeder Wert darf fehlen, dann übernimmt
/// die Kamera, was an ihr selbst eingestellt ist.
/// </summary>
public sealed record CameraExposure(string? Iso = null, string? Shutter = null, string? Aperture = null, string? Compensation = null)
{
    /// <summary>
    /// Empty only when all four values are null; an empty string counts as a set value.
    /// </summary>
    public bool IsEmpty => Iso == null && Shutter == null && Aperture == null && Compensation == null;

    /// <summary>
    /// Missing values print as the camera's own setting, but a missing compensation is left out of
    /// the text entirely.
    /// </summary>
    public override string ToString() =>
        $"ISO {Iso ?? "wie an der Kamera"} · Zeit {Shutter ?? "wie an der Kamera"} · Blende {Aperture ?? "wie an der Kamera"}"
        + (Compensation == null ? "" : " · Korrektur " + Compensation);

    /// <summary>Belichtung für Fotos.</summary>
    public static CameraExposure ForPhoto(AppSettings settings) => new(settings.PhotoIso, settings.PhotoShutter, settings.PhotoAperture, settings.PhotoCompensation);

    /// <summary>
    /// Belichtung des Livebildes: eigene ISO und Zeit, Blende und Korrektur wie beim Foto.
    /// </summary>
    public static CameraExposure ForLiveView(AppSettings settings) => new(settings.LiveIso, settings.LiveShutter, settings.PhotoAperture, settings.PhotoCompensation);
}
