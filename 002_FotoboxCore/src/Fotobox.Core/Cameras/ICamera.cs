namespace Fotobox.Core;

/// <summary>
/// Abstraktion über eine Kamera.
/// </summary>
public interface ICamera : IDisposable
{
    /// <summary>Name der Kamera, z. B. "Canon EOS 650D" oder "Simulator".</summary>
    string DisplayName { get; }

    bool IsConnected { get; }

    /// <summary>
    /// The exposure members have default bodies. An implementation that supplies none reports that
    /// nothing was rejected, restores nothing, and returns null for choices and state. Callers must
    /// handle that null.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task StartLiveViewAsync(CancellationToken cancellationToken = default);
    Task StopLiveViewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Liefert das aktuelle Vorschaubild der Liveansicht.
    /// </summary>
    Task<byte[]> GetLiveViewFrameAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Löst die Kamera aus und speichert das Foto unter dem angegebenen Zielpfad ab.
    /// </summary>
    Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Belichtung auf die angegebenen Werte stellen. Die Rückgabe zählt auf, was die
    /// Kamera nicht übernommen hat; ohne eigene Umsetzung ist sie leer.
    /// </summary>
    Task<IReadOnlyList<string>> SetExposureAsync(CameraExposure exposure, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// Belichtung wieder so herstellen, wie sie an der Kamera selbst steht.
    /// </summary>
    Task RestoreExposureAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>Was die Kamera im Moment an Belichtungswerten anbietet.</summary>
    Task<ExposureChoices?> GetExposureChoicesAsync(CancellationToken cancellationToken = default) => Task.FromResult<ExposureChoices?>(null);

    /// <summary>Was die Kamera im Moment misst, in anzeigefertigem Text.</summary>
    Task<CameraExposureState?> GetExposureStateAsync(CancellationToken cancellationToken = default) => Task.FromResult<CameraExposureState?>(null);
}

/// <summary>Welche Belichtungswerte eine Kamera anbietet.</summary>
public sealed record ExposureChoices(
    IReadOnlyList<string> Iso,
    IReadOnlyList<string> Shutter,
    IReadOnlyList<string> Aperture,
    IReadOnlyList<string>? Compensation = null);
