namespace Fotobox.App.Printing;

/// <summary>Was ein Drucker gerade kann, aus den Bits des Spoolers gelesen.</summary>
public enum PrinterState
{
    Ready,
    /// <summary>Kein Windows: es wird nicht gefragt und nicht wirklich gedruckt.</summary>
    Demo,
    Offline,
    PaperOut,
    PaperJam,
    DoorOpen,
    Paused,
    Error,
    NotFound,
}

/// <summary>Woher der Zustand des Druckers kommt: Winspool unter Windows, sonst die Vorführung.</summary>
public interface IPrinterStatusSource
{
    /// <summary>Liest den Zustand; <paramref name="queue"/> ist null, wenn kein Drucker gefunden wurde.</summary>
    PrinterStatus Read(PrinterQueue? queue);
}
