/*
 * Connects to whichever attached camera answers first, in the order Canon, Nikon, Sony, then the
 * optional Sony PTP fallback, and forwards every other call to that active camera. The chosen
 * camera is kept in _active; when it is null, StartLiveViewAsync and TakePictureAsync throw
 * through Current, while the other methods return neutral results such as a completed task, null
 * or a one-message list. Dispose does nothing, so the wrapped cameras are not disposed here.
 */
using Fotobox.Core;

namespace Fotobox.App.Camera;

/// <summary>
/// Automatische Kameraerkennung: Canon, falls eine angeschlossen ist, sonst Nikon, sonst Sony Alpha
/// über USB (bei Bedarf über den PTP-Reservekanal).
/// </summary>
public sealed class AutoCamera(ICamera canon, ICamera sony, ICamera? sonyPtp = null, ICamera? nikon = null) : ICamera
{
    public ICamera Canon { get; } = canon;
    /// <summary>Reserve-Sony über PTP; wird versucht, wenn die Sony über den ersten Kanal nicht verbunden
    /// werden kann.</summary>
    public ICamera? SonyPtp { get; } = sonyPtp;
    public ICamera? Nikon { get; } = nikon;
    public ICamera Sony { get; } = sony;
    public ICamera? Active => _active;
    private ICamera? _active;

    /// <summary>
    /// Before a connection, the text depends only on whether a Canon camera was supplied.
    /// </summary>
    public string DisplayName => _active?.DisplayName
        ?? (Canon is not null ? "Automatisch (Canon, Nikon oder Sony)" : "Sony Alpha über USB");
    public bool IsConnected => _active?.IsConnected == true;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A camera that is still connected is reused, so repeated calls don't reconnect. One that
        // has dropped is tried again from the start of the order.
        if (_active?.IsConnected == true) return;
        CameraException? canonProblem = null;
        if (Canon is not null)
        {
            // Only a NoCameraFound failure moves on to the next brand. Any other CameraException
            // means a camera was found but failed, and it propagates at once. The Canon failure is
            // kept for the combined message at the end.
            try { await Canon.ConnectAsync(cancellationToken); _active = Canon; return; }
            catch (CameraException ex) when (ex.NoCameraFound) { canonProblem = ex; }
        }
        if (Nikon is not null)
        {
            try { await Nikon.ConnectAsync(cancellationToken); _active = Nikon; return; }
            catch (CameraException ex) when (ex.NoCameraFound) { }
        }
        CameraException sonyProblem;
        try { await Sony.ConnectAsync(cancellationToken); _active = Sony; return; }
        catch (CameraException ex) when (ex.NoCameraFound || SonyPtp is not null) { sonyProblem = ex; }

        if (SonyPtp is not null)
        {
            try { await SonyPtp.ConnectAsync(cancellationToken); _active = SonyPtp; return; }
            catch (CameraException ex) when (ex.NoCameraFound)
            {
                // If PTP finds nothing but the first channel had a real error, that error wins.
                // When both channels found nothing, their messages are merged and the result stays
                // marked NoCameraFound.
                if (!sonyProblem.NoCameraFound) throw sonyProblem;
                sonyProblem = new CameraException(sonyProblem.Message + " " + ex.Message, ex) { NoCameraFound = true };
            }
        }
        if (!sonyProblem.NoCameraFound) throw sonyProblem;
        // Without a Canon attempt, the Sony failure is reported on its own.
        if (canonProblem is null) throw sonyProblem;
        throw new CameraException(
            $"Keine Kamera gefunden. Canon: {canonProblem.Message} Sony: {sonyProblem.Message}" + (Nikon is null ? "" : " Nikon: keine am USB."), sonyProblem) { NoCameraFound = true };
    }

    /// <summary>
    /// Used by the calls that need a camera; it throws instead of silently doing nothing.
    /// </summary>
    private ICamera Current => _active
        ?? throw new CameraException("Keine Verbindung zur Kamera.", null);
    public Task StartLiveViewAsync(CancellationToken cancellationToken = default) => Current.StartLiveViewAsync(cancellationToken);
    public Task StopLiveViewAsync(CancellationToken cancellationToken = default) => _active?.StopLiveViewAsync(cancellationToken) ?? Task.CompletedTask;
    public Task<byte[]?> GetLiveViewFrameAsync(CancellationToken cancellationToken = default) => _active?.GetLiveViewFrameAsync(cancellationToken) ?? Task.FromResult<byte[]?>(null);
    public Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default) => Current.TakePictureAsync(targetPath, cancellationToken);
    /// <summary>
    /// When not connected, this returns a nonempty refusal list, so callers that treat any entry as
    /// a refusal stop.
    /// </summary>
    public Task<IReadOnlyList<string>> SetExposureAsync(CameraExposure exposure, CancellationToken cancellationToken = default)
        => _active?.SetExposureAsync(exposure, cancellationToken)
        ?? Task.FromResult<IReadOnlyList<string>>(new[] { "Keine Verbindung zur Kamera." });
    public Task RestoreExposureAsync(CancellationToken cancellationToken = default) => _active?.RestoreExposureAsync(cancellationToken) ?? Task.CompletedTask;
    public Task<ExposureChoices?> GetExposureChoicesAsync(CancellationToken cancellationToken = default)
        => _active?.GetExposureChoicesAsync(cancellationToken) ?? Task.FromResult<ExposureChoices?>(null);
    public Task<CameraExposureState?> GetExposureStateAsync(CancellationToken cancellationToken = default)
        => _active?.GetExposureStateAsync(cancellationToken) ?? Task.FromResult<CameraExposureState?>(null);
    public void Dispose() { }
}
