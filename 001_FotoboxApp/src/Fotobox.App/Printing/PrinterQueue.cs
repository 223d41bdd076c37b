namespace Fotobox.App.Printing;

/// <param name="Name">The queue name used to open the printer.</param>
/// <param name="Driver">Driver.</param>
/// <param name="Offline">Whether the queue is offline.</param>
public sealed record PrinterQueue(string Name, string Driver, bool Offline);
