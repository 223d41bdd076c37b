/*
 * Collects numeric constants for the Sony camera SDK: property codes, property values, data type
 * codes, command and setting identifiers, and error and warning codes. Two records sit beside
 * them. One describes a camera that was found but is not yet connected, and the other holds a
 * single property with its current value, its allowed values and whether it can be read or
 * written. The only logic is Failed, which counts every code other than None as a failure.
 */
using System.Collections.Generic;

namespace Fotobox.App.Camera;

/// <summary>
/// Eine sichtbare USB-Kameraschnittstelle, bevor eine Verbindung besteht. Model kann noch nicht
/// dabei sein – der Tastentext zeigt in dem Fall nur den Anschlusstyp.
/// </summary>
public sealed record SonyCameraInfo(int Index, string Model, string ConnectionType, nint Native = 0);

/// <summary>
/// Eine einzelne Sony-Eigenschaft (CrGetDevicePropertyHead): aktueller Wert, mögliche Werte und
/// Fähigkeiten.
/// </summary>
public sealed record SonyProperty(
    uint Code, uint DataType, ulong Current, IReadOnlyList<ulong> Values, bool Readable, bool Writable);

/// <summary>
/// Werte aus der Sony-SDK-Spezifikation. Nur die Teilmenge, die Fotobox nutzt.
/// </summary>
public static class SonyCodes
{
    /// <summary>1 — Auslöser halb drücken.</summary>
    public const uint S1 = 0x0001;

    /// <summary>0x0100.</summary>
    public const uint FNumber = 0x0100;

    /// <summary>0x0101.</summary>
    public const uint ExposureBiasCompensation = 0x0101;

    /// <summary>0x0103.</summary>
    public const uint ShutterSpeed = 0x0103;

    /// <summary>0x0104.</summary>
    public const uint IsoSensitivity = 0x0104;

    /// <summary>0x0105.</summary>
    public const uint ExposureProgramMode = 0x0105;

    /// <summary>0x0106 — JPEG, RAW, ….</summary>
    public const uint FileType = 0x0106;

    /// <summary>0x0109.</summary>
    public const uint FocusMode = 0x0109;

    /// <summary>0x0119 — Speicherziel des Bildes.</summary>
    public const uint StillImageStoreDestination = 0x0119;

    /// <summary>0x011A — PC- oder Kamera-Priorität.</summary>
    public const uint PriorityKeySettings = 0x011A;

    /// <summary>0x0232.</summary>
    public const uint ExtendedShutterSpeed = 0x0232;

    /// <summary>0x0702 — Akkustand (Prozent).</summary>
    public const uint BatteryRemain = 0x0702;

    /// <summary>0x0707.</summary>
    public const uint FocusIndication = 0x0707;

    /// <summary>
    /// Value constants share numbers across groups. For example, 1 is StoreHostPc, Unlocked and
    /// ExposureManual, and 2 is StoreMemoryCard, Locked and ExposureProgramAuto. A value therefore
    /// only has a meaning together with the property code it was read from or written to.
    /// </summary>
    public const ulong StoreHostPc = 1;
    public const ulong StoreMemoryCard = 2;

    /// <summary>Host-PC plus Kartenkopie.</summary>
    public const ulong StoreHostPcAndMemoryCard = 3;

    public const ulong Unlocked = 1;
    public const ulong Locked = 2;
    /// <summary>
    /// The focus values pair up by their bytes: FocusedAfS 0x0102 and NotFocusedAfS 0x0202 differ
    /// only in the high byte, and the low byte 0x02 versus 0x03 separates the AfS variants from the
    /// AfC variants.
    /// </summary>
    public const ulong FocusedAfS = 0x0102;
    public const ulong FocusedAfC = 0x0103;
    public const ulong NotFocusedAfS = 0x0202;
    public const ulong NotFocusedAfC = 0x0203;
    public const ulong ExposureManual = 1;
    public const ulong ExposureProgramAuto = 2;
    public const ulong ExposureAperturePriority = 3;
    public const ulong ExposureShutterPriority = 4;
    public const ulong ShutterBulb = 0;

    /// <summary>
    /// ShutterNothing sets all 32 bits, IsoAuto sets the low 24 bits, and the three FNumber markers
    /// take the top three 16-bit values (0xFFFD to 0xFFFF).
    /// </summary>
    public const ulong ShutterNothing = 0xFFFFFFFF;

    public const ulong IsoAuto = 0xFFFFFF;

    public const ulong FNumberIrisClose = 0xFFFD;

    public const ulong FNumberUnknown = 0xFFFE;

    public const ulong FNumberNothing = 0xFFFF;

    /// <summary>
    /// Data type codes are built from bits. UInt16Array 0x2002 is TypeArrayBit | TypeUInt16, Int16
    /// 0x1002 is TypeSignBit | TypeUInt16, and Int16Array 0x3002 sets both bits over 0x0002.
    /// Masking with the three bit constants therefore separates the sign, array and range forms
    /// from the base width.
    /// </summary>
    public const uint TypeUInt16 = 0x0002;
    public const uint TypeUInt32 = 0x0003;
    public const uint TypeInt16 = 0x1002;
    public const uint TypeSignBit = 0x1000;
    public const uint TypeArrayBit = 0x2000;
    public const uint TypeRangeBit = 0x4000;
    public const uint TypeUInt16Array = 0x2002;
    public const uint TypeUInt32Array = 0x2003;
    public const uint TypeInt16Array = 0x3002;

    /// <summary>
    /// ParamUp and ParamDown are ushort, while the command and setting codes are uint.
    /// CommandRelease, SettingEnableLiveView, ControlModeRemote and ReconnectingOff are all zero,
    /// so they can only be told apart by where they are passed.
    /// </summary>
    public const uint CommandRelease = 0;
    public const ushort ParamUp = 0;
    public const ushort ParamDown = 1;

    public const uint SettingEnableLiveView = 0;

    public const uint SettingDisable = 0x00000000;

    public const uint SettingEnable = 0x00000001;

    public const uint ControlModeRemote = 0;

    public const uint ReconnectingOff = 0;

    // Einträge aus der Sony-SDK-Spezifikation (CrError.cs); Schlüsselnamen wie dort.
    public const int None = 0;
    public const int ErrorGeneric = 0x8000;
    public const int ErrorNotSupported = 0x8003;
    public const int ErrorInvalidHandle = 0x8005;
    public const int ErrorInvalidParameter = 0x8006;
    public const int ErrorFileStorageFull = 0x8109;
    public const int ErrorFilePermissionDenied = 0x8108;
    public const int ErrorConnect = 0x8200;
    public const int ErrorConnectConnect = 0x8201;
    public const int ErrorConnectRelease = 0x8203;
    public const int ErrorConnectHandlePlugin = 0x8206;
    public const int ErrorConnectDisconnected = 0x8207;
    public const int ErrorConnectTimeOut = 0x8208;
    public const int ErrorReconnectTimeOut = 0x8209;
    public const int ErrorConnectFailRejected = 0x820A;
    public const int ErrorConnectFailBusy = 0x820B;
    public const int ErrorConnectFailUnspecified = 0x820C;
    public const int ErrorConnectSessionAlreadyOpened = 0x8210;
    public const int ErrorMemoryInsufficient = 0x8303;
    public const int ErrorApiOutOfModelList = 0x8404;
    public const int ErrorApiNotSupportModelOfUsb = 0x8405;
    public const int ErrorInit = 0x8500;
    public const int ErrorAdaptor = 0x8700;
    public const int ErrorAdaptorHandlePlugin = 0x8705;
    public const int ErrorAdaptorEnumDevice = 0x8707;
    public const int ErrorAdaptorDeviceBusy = 0x870C;
    public const int ErrorAdaptorTemporaryStorageFull = 0x8710;
    public const int ErrorAdaptorCameraStatusError = 0x8711;
    public const int ErrorAdaptorStoreFull = 0x8712;

    /// <summary>
    /// Warnings and the capture notification use the 0x2xxxx range, apart from the 0x8xxx errors.
    /// Failed still counts them as failures, because it only compares a code with None.
    /// </summary>
    public const int WarningConnectReconnected = 0x20001;
    public const int WarningConnectReconnecting = 0x20002;
    public const int WarningFileStorageFull = 0x20003;
    public const int WarningSetFileNameFailed = 0x20004;
    public const int WarningGetImageFailed = 0x20005;
    public const int NotifyCapturedEvent = 0x20011;

    /// <summary>
    /// Live-View-Frame wurde nicht aktualisiert.
    /// </summary>
    public const int WarningFrameNotUpdated = 0x20017;

    /// <summary>
    /// Example: Failed(0x8208) and Failed(WarningFrameNotUpdated) are both true, and only 0 gives
    /// false.
    /// </summary>
    public static bool Failed(int code) => code != None;
}
