namespace Fotobox.App.Camera;

/// <summary>Exposure settings that can be read or changed on the camera.</summary>
public enum ExposureProperty
{
    /// <summary>
    /// Explicit values keep each setting's number fixed if members are reordered.
    /// </summary>
    Iso = 0,
    Shutter = 1,
    Aperture = 2,
    Compensation = 3,
}
