namespace Fotobox.App.Camera;

/// <summary>Findet Kameras am USB und öffnet eine PTP-Verbindung zu ihnen (unter Windows: <see cref="SonyWpdDevices"/>).</summary>
public interface ISonyPtpDevices
{
    IReadOnlyList<SonyUsbDevice> Find();
    ISonyPtpTransport Open(SonyUsbDevice device);
}

/// <summary>
/// Ein PTP-Vorgang je Aufruf: ohne Daten, mit Daten von der Kamera oder mit Daten an die Kamera.
/// Ein abgerissener Draht meldet sich als <see cref="PtpTransportException"/>.
/// </summary>
public interface ISonyPtpTransport : IDisposable
{
    PtpResponse Execute(ushort operation, params uint[] parameters);
    PtpResponse Read(ushort operation, uint[] parameters, out byte[] data);
    PtpResponse Write(ushort operation, uint[] parameters, byte[] data);
}

/// <summary>Wie sich eine Kamera am USB anmeldet: steuerbar (PTP) oder als Laufwerk.</summary>
public enum SonyUsbKind
{
    Ptp,
    UsbStorage,
}

/// <summary>Die Standard-PTP-Befehle und Sonys feste Objektnummern, die beide PTP-Treiber nutzen.</summary>
public static class PtpCodes
{
    public const ushort OperationGetDeviceInfo = SonyPtpCodes.GetDeviceInfo;
    public const ushort OperationGetObjectInfo = SonyPtpCodes.GetObjectInfo;

    /// <summary>Das Live-Bild als Objekt.</summary>
    public const uint HandleLiveView = SonyPtpCodes.LiveViewImage;

    /// <summary>Die jüngste Aufnahme der Sony als Objekt.</summary>
    public const uint HandleNewestCaptureSony = SonyPtpCodes.CapturedImage;
}
