using Fotobox.Core;
using Fotobox.Core.Media;

namespace Fotobox.App.Camera;

/// <summary>One photo taken while calibrating, with the exposure it was shot at and its rating.</summary>
public sealed record CalibrationShot(int Number, string Path, BelichtungsStand Exposure, HelligkeitsBewertung Rating);

/// <summary>Outcome of a calibration run.</summary>
public sealed record CalibrationResult(
    bool Success,
    BelichtungsStand Before,
    BelichtungsStand? After,
    string Message,
    IReadOnlyList<CalibrationShot> Shots,
    bool Cancelled = false)
{
    /// <summary>
    /// The first shot is taken as the state before any correction. It is null when no shot was
    /// taken.
    /// </summary>
    public CalibrationShot? BeforeShot => Shots.FirstOrDefault();

    /// <summary>
    /// This is the last shot taken at the final exposure, matched by record equality. It is null
    /// when there is no final exposure or no shot was taken at it.
    /// </summary>
    public CalibrationShot? AfterShot => After is null ? null : Shots.LastOrDefault(s => s.Exposure == After);
}
