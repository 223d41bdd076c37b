using Fotobox.Core;
using SkiaSharp;

namespace Fotobox.App.Printing;

/// <summary>
/// How a print request ended. <see cref="Printed"/> means the print is done; <see cref="Spooled"/> means a job
/// went to Windows. <see cref="Retry"/> means nothing was sent, but the job may be queued to try again;
/// <see cref="NoPrinter"/> means there is no printer at all (only for the notice, never for queueing).
/// </summary>
public sealed record PrintResult(bool Printed, string Message, string? PrintFile = null)
{
    /// <summary>
    /// What the guests see, as opposed to <see cref="Message"/> for the staff. Set when the staff text
    /// would not suit the guests.
    /// </summary>
    public string? GuestMessage { get; init; }

    /// <summary>What the guests are shown. <see cref="Message"/> is for staff, debugging and the log.</summary>
    public string ForGuests => GuestMessage ?? Message;

    /// <summary>The printer spooler has accepted the job.</summary>
    public bool Spooled { get; init; }

    /// <summary>
    /// Whether anything has started. Includes <see cref="Printed"/> and <see cref="Spooled"/>.
    /// A sent photo must not be sent again.
    /// </summary>
    public bool Sent => Printed || Spooled;

    /// <summary>
    /// Nothing was sent, and the job should be queued to try again. Only with <see cref="Sent"/> false.
    /// </summary>
    public bool Retry { get; init; }

    /// <summary>
    /// There is no printer at all. Only for the notice, never for <see cref="Retry"/>.
    /// </summary>
    public bool NoPrinter { get; init; }
}
