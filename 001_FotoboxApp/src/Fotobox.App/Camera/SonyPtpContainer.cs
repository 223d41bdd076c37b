/*
 * Holds the numeric PTP vocabulary of the camera code and the types that carry a command's
 * outcome. SonyPtpCodes gathers operation, response, property, data-type and button codes, plus
 * alias names for the same values. PtpResponse pairs a response code with its parameters and
 * judges success by the code alone. PtpTransportException separates a failed connection from a
 * camera that answered with a non-OK code.
 */
namespace Fotobox.App.Camera;

/// Antwort des anderen Endpunkts; <see cref="IsOk"/> ist der Maßstab für Erfolg.
public sealed record PtpResponse(ushort Code, IReadOnlyList<uint> Parameters)
{
    /// <summary>
    /// Only the code is checked; any parameters are ignored, so a 0x2001 response with data still
    /// counts as success.
    /// </summary>
    public bool IsOk => Code == SonyPtpCodes.ResponseOk;

    /// <summary>
    /// Shared instance with no parameters; record equality compares the Parameters list by
    /// reference, so a response built with its own empty list is not equal to Ok, and callers
    /// should test IsOk instead.
    /// </summary>
    public static PtpResponse Ok { get; } =
        new(SonyPtpCodes.ResponseOk, Array.Empty<uint>());
}

/// Fehler im Transport zur Kamera — kein PTP-Fehlercode.
public sealed class PtpTransportException : IOException
{
    /// <summary>
    /// Passing 0 for hresult keeps the HResult that the IOException base assigns; inner may be
    /// null.
    /// </summary>
    public PtpTransportException(
        string message, int hresult = 0, Exception? inner = null)
        : base(message, inner)
    {
        // Zero means no code was given, which is why only a non-zero value replaces the base
        // default.
        if (hresult != 0) { HResult = hresult; }
    }
}

/// Numerische Vertragswerte, die Sonys PTP-Extension verwendet.
public static class SonyPtpCodes
{
    /// <summary>
    /// Operation codes: 0x1xxx values are standard PTP; 0x92xx values are Sony vendor operations.
    /// </summary>
    public const ushort GetDeviceInfo = 0x1001;          // Standard-PTP
    public const ushort GetObjectInfo = 0x1008;
    public const ushort GetObject = 0x1009;

    public const ushort SdioConnect = 0x9201;
    public const ushort SdioGetExtDeviceInfo = 0x9202;
    public const ushort GetDevicePropDesc = 0x9203;      // Sony 0x9203
    public const ushort SetControlDeviceA = 0x9205;
    public const ushort SetControlDeviceB = 0x9207;
    public const ushort GetAllDevicePropData = 0x9209;

    /// <summary>
    /// Response codes; Describe turns each of these into text and formats any other code as four
    /// hex digits, e.g. 0x2010 becomes "0x2010".
    /// </summary>
    public const ushort ResponseOk = 0x2001;
    public const ushort GeneralError = 0x2002;
    public const ushort SessionNotOpen = 0x2003;
    public const ushort OperationNotSupported = 0x2005;
    public const ushort InvalidObjectHandle = 0x2009;
    public const ushort DevicePropNotSupported = 0x200A;
    public const ushort StoreFull = 0x200C;
    public const ushort AccessDenied = 0x200F;
    public const ushort DeviceBusy = 0x2019;
    public const ushort InvalidDevicePropValue = 0x201C;

    /// <summary>
    /// These are 32-bit uint values, unlike the ushort operation and property codes.
    /// </summary>
    public const uint CapturedImage = 0xFFFFC001;
    public const uint LiveViewImage = 0xFFFFC002;

    /// <summary>
    /// Device property codes; PropertyCode selects one of four of these from an ExposureProperty.
    /// </summary>
    public const ushort ImageQuality = 0x5004;
    public const ushort FNumber = 0x5007;
    public const ushort ExposureProgramMode = 0x500E;
    public const ushort ExposureBiasCompensation = 0x5010;
    public const ushort ShutterSpeed = 0xD20D;
    public const ushort FocusIndication = 0xD213;
    public const ushort ObjectInMemory = 0xD215;          // zählt auf der Speicherkarte
    public const ushort IsoSensitivity = 0xD21E;
    public const ushort ShutterHalf = 0xD2C1;
    public const ushort ShutterFull = 0xD2C2;

    public const ushort ButtonUp = 0x0001;
    public const ushort ButtonDown = 0x0002;

    /// <summary>
    /// A ulong mask with only bit 15 set (0x8000 = 32768).
    /// </summary>
    public const ulong ObjectsReady = 0x0000_0000_8000;

    /// Die Namen, unter denen <see cref="SonyPtpCamera"/> die Codes oben führt.
    public const ushort OperationGetExtDeviceInfo = SdioGetExtDeviceInfo;
    /// <summary>
    /// Each alias is the same constant as its original, so a switch cannot list both as cases;
    /// Describe therefore uses only the original names.
    /// </summary>
    public const ushort OperationGetProperty = GetDevicePropDesc;
    public const ushort OperationSetProperty = SetControlDeviceA;
    public const ushort OperationButton = SetControlDeviceB;
    public const ushort OperationGetAllProperties = GetAllDevicePropData;
    public const ushort ResponseNotSupported = OperationNotSupported;
    public const ushort ResponseDeviceBusy = DeviceBusy;
    public const ushort ButtonS1 = ShutterHalf;
    public const ushort ButtonS2 = ShutterFull;
    public const ushort PropFocusIndication = FocusIndication;
    public const ushort PropPendingChunkCount = ObjectInMemory;
    public const ulong MoreFlag = ObjectsReady;

    /// Ab diesem Wert meldet <see cref="FocusIndication"/> die Scharfstellung als beendet (1 → 2).
    public const ulong FocusLocked = 2;

    /// PTP-Objektformat-Codes für JPEG und RAW.
    public const ushort FormatJpeg = 0x3801;
    public const ushort FormatArw = 0xB101;

    /// Datentypen für <see cref="SonyPtpProperty.DataType"/>.
    public const ushort TypeInt8 = 0x0001;
    public const ushort TypeUInt8 = 0x0002;
    public const ushort TypeInt16 = 0x0003;
    public const ushort TypeUInt16 = 0x0004;
    public const ushort TypeInt32 = 0x0005;
    public const ushort TypeUInt32 = 0x0006;
    public const ushort TypeInt64 = 0x0007;
    public const ushort TypeUInt64 = 0x0008;
    public const ushort TypeInt128 = 0x0009;
    public const ushort TypeUInt128 = 0x000A;
    public const ushort TypeArray = 0x4000;
    public const ushort TypeString = 0xFFFF;

    /// SDIO-Protokollversionen für <see cref="SdioConnect"/>.
    public static IReadOnlyList<uint> SdioVersions { get; } = [200u, 300u];

    /// <summary>
    /// Falls back to FNumber for every value not listed, including undefined enum values such as
    /// (ExposureProperty)99.
    /// </summary>
    public static ushort PropertyCode(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => IsoSensitivity,
        ExposureProperty.Shutter => ShutterSpeed,
        ExposureProperty.Compensation => ExposureBiasCompensation,
        _ => FNumber,
    };

    /// Menschenlesbarer Text zu einem PTP-Antwortcode.
    public static string Describe(ushort code) => code switch
    {
        ResponseOk => "OK",
        GeneralError => "allgemeiner Fehler",
        SessionNotOpen => "keine Sitzung",
        OperationNotSupported => "Befehl nicht unterstützt",
        InvalidObjectHandle => "kein Bild",
        DevicePropNotSupported => "Eigenschaft nicht unterstützt",
        StoreFull => "Speicher voll",
        AccessDenied => "Zugriff verweigert",
        DeviceBusy => "beschäftigt",
        InvalidDevicePropValue => "Wert ungültig",
        _ => $"0x{code:X4}",
    };
}
