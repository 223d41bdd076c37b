/*
 * Declares the native entry points of the Canon EDSDK library, together with the named constants,
 * marshalled structs and callback delegate types those calls use. Every import returns the SDK's
 * uint status code, which callers compare against EDS_ERR_OK. Handles come back as nint out
 * parameters and are passed into later calls: camera list, then child camera, then session,
 * property, command and download calls. Event handlers are registered per camera through the
 * delegate types. The three helpers at the end wrap the property-data imports for 32-bit integer
 * and string properties.
 */
using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary>
/// Canon EDSDK-Binding (P/Invoke). Nur funktionsfähig, wenn die EDSDK-DLLs im
/// OutputVerzeichnis neben der Anwendung liegen <c>EDSDK.dll, EdsImage.dll</c>. Die
/// Konstanten sind ihren öffentlichen C-Namen nachempfunden und können gegen das
/// tatsächlich eingebundene SDK abgeglichen werden.
///
/// Vorgehen bei der Integration: <c>EdsInitializeSDK</c> → Kameras auflisten → Session öffnen →
/// Eigenschaften setzen (<c>EdsSetPropertyData</c>) → Liveview über MemoryStream abholen
/// (<c>EdsDownloadEvfImage</c> → <c>EdsCreateMemoryStream</c> → <c>EdsGetPointer</c> → JPEG)
/// → Foto via <c>EdsSendCommand</c> auslösen → Ergebnisbild per <c>EdsDownload</c> holen.
/// </summary>
internal static class Edsdk
{
    /// <summary>
    /// Every DllImport below names this library. .NET resolves it when an import is first called,
    /// so a missing DLL surfaces as an exception at that first call rather than at application
    /// start.
    /// </summary>
    private const string Dll = "EDSDK.dll";

    /// <summary>
    /// This is the length of the inline character buffers in EdsDeviceInfo and
    /// EdsDirectoryItemInfo, and the fallback buffer size in GetString. Changing it changes the
    /// struct layout the native side writes into.
    /// </summary>
    public const int EDS_MAX_NAME = 256;
    public const int EDS_TRANSFER_BLOCK_SIZE = 512;

    // --- PropertyIDs (EDSDK.h) ---
    public const uint kEdsPropID_ProductName = 0x00000002;
    /// <summary>
    /// These IDs are passed as inPropertyID to the property imports and to GetUInt32, SetUInt32 and
    /// GetString.
    /// </summary>
    public const uint kEdsPropID_BatteryLevel = 0x00000008;
    public const uint kEdsPropID_SaveTo = 0x0000000B;
    public const uint kEdsPropID_ImageQuality = 0x00000100;
    public const uint kEdsPropID_AEMode = 0x00000400;
    public const uint kEdsPropID_ISOSpeed = 0x00000402;
    public const uint kEdsPropID_AFMode = 0x00000404;
    public const uint kEdsPropID_Av = 0x00000405;
    public const uint kEdsPropID_Tv = 0x00000406;
    public const uint kEdsPropID_ExposureCompensation = 0x00000407;
    public const uint kEdsPropID_Evf_OutputDevice = 0x00000500;
    public const uint kEdsPropID_Evf_Mode = 0x00000501;
    public const uint kEdsPropID_Evf_AFMode = 0x0000050E;

    // Kamera-weite Eigenschaft: über EdsSetPropertyData setzen verhindert die
    // Canon-Selbstabschaltung im Dauerbetrieb.
    public const uint kEdsPropID_AutoPowerOffSetting = 0x0100045E;

    // --- Zielwerte ---
    public const uint kEdsAEMode_Program = 0;
    /// <summary>
    /// These are the values written to kEdsPropID_AEMode, for example through SetUInt32.
    /// </summary>
    public const uint kEdsAEMode_Tv = 1;
    public const uint kEdsAEMode_Av = 2;
    public const uint kEdsAEMode_Manual = 3;
    public const uint kEdsAEMode_Bulb = 4;
    /// <summary>
    /// These are the values for kEdsPropID_SaveTo.
    /// </summary>
    public const uint kEdsSaveTo_Camera = 1;
    public const uint kEdsSaveTo_Host = 2;
    public const uint kEdsSaveTo_Both = 3;
    /// <summary>
    /// These are the values for kEdsPropID_Evf_OutputDevice.
    /// </summary>
    public const uint kEdsEvfOutputDevice_TFT = 0x00000001;
    public const uint kEdsEvfOutputDevice_PC = 0x00000002;
    // Ausgabegerät für ein verkleinertes Live-View-Bild am PC.
    public const uint kEdsEvfOutputDevice_PC_Small = 0x00000008;
    /// <summary>
    /// These codes go into the inCommand argument of EdsSendCommand.
    /// </summary>
    public const uint kEdsCameraCommand_TakePicture = 0x00000000;
    // Setzt den Auto-Power-Off-Timer der Kamera im Dauerbetrieb zurück.
    public const uint kEdsCameraCommand_ExtendShutDownTimer = 0x00000001;
    public const uint kEdsCameraCommand_BulbStart = 0x00000002;
    public const uint kEdsCameraCommand_BulbEnd = 0x00000003;
    // Canon-AF/AE „Press Shutter Button“: mit Parameter „Halfway“ (1) stellt die Kamera
    // scharf bzw. misst ein, „OFF“ (0) gibt das Halbdrücken wieder frei.
    public const uint kEdsCameraCommand_PressShutterButton = 0x00000004;
    public const uint kEdsCameraCommand_DoEvfAf = 0x00000102;

    // Parameterwerte für kEdsCameraCommand_PressShutterButton.
    public const int kEdsCameraCommand_ShutterButton_OFF = 0;
    /// <summary>
    /// These are declared as int rather than uint because they are passed as the int inParam of
    /// EdsSendCommand.
    /// </summary>
    public const int kEdsCameraCommand_ShutterButton_Halfway = 1;
    public const int kEdsCameraCommand_ShutterButton_Completely = 3;
    /// <summary>
    /// The NonAF variants are the Halfway and Completely values with bit 16 set, for example 1
    /// becomes 0x00010001.
    /// </summary>
    public const int kEdsCameraCommand_ShutterButton_Halfway_NonAF = 0x00010001;
    public const int kEdsCameraCommand_ShutterButton_Completely_NonAF = 0x00010003;

    // Fernsperre (UI-Lock).
    public const uint kEdsCameraStatusCommand_UILock = 0;
    /// <summary>
    /// These values go into the inStatusCommand argument of EdsSendStatusCommand.
    /// </summary>
    public const uint kEdsCameraStatusCommand_UIUnLock = 1;

    // --- EDSDK-Ereignisarten ---
    public const uint kEdsPropertyEvent_All = 0x00000100;
    /// <summary>
    /// These event codes are passed as inEvent when registering a handler. The handler delegates
    /// receive them in their own inEvent argument.
    /// </summary>
    public const uint kEdsPropertyEvent_PropertyChanged = 0x00000101;
    public const uint kEdsPropertyEvent_PropertyDescChanged = 0x00000102;
    public const uint kEdsObjectEvent_All = 0x00000200;
    public const uint kEdsObjectEvent_DirItemCreated = 0x00000204;
    public const uint kEdsObjectEvent_DirItemRequestTransfer = 0x00000208;
    public const uint kEdsStateEvent_All = 0x00000300;
    public const uint kEdsStateEvent_Shutdown = 0x00000301;
    public const uint kEdsStateEvent_JobStatusChanged = 0x00000302;
    public const uint kEdsStateEvent_WillSoonShutDown = 0x00000303;
    public const uint kEdsStateEvent_ShutDownTimerUpdate = 0x00000304;
    public const uint kEdsStateEvent_CaptureError = 0x00000305;
    public const uint kEdsStateEvent_InternalError = 0x00000306;

    // --- Datei-Modi ---
    public const uint kEdsAccess_Read = 0;
    /// <summary>
    /// These access and disposition values are the two uint arguments of EdsCreateFileStream and
    /// EdsCreateFileStreamEx.
    /// </summary>
    public const uint kEdsAccess_Write = 1;
    public const uint kEdsAccess_ReadWrite = 2;
    public const uint kEdsFileCreateDisposition_CreateNew = 0;
    public const uint kEdsFileCreateDisposition_CreateAlways = 1;
    public const uint kEdsFileCreateDisposition_OpenExisting = 2;
    public const uint kEdsFileCreateDisposition_OpenAlways = 3;

    // --- Fehlerkonstanten ---
    public const uint EDS_ERR_OK = 0x00000000;
    /// <summary>
    /// These are compared against the uint returned by every import. Only EDS_ERR_OK means success,
    /// and GetString relies on exactly that check.
    /// </summary>
    public const uint EDS_ERR_INTERNAL_ERROR = 0x00000002;
    public const uint EDS_ERR_NOT_SUPPORTED = 0x00000007;
    public const uint EDS_ERR_INVALID_HANDLE = 97u;
    public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x00000080;
    public const uint EDS_ERR_DEVICE_BUSY = 0x00000081;
    public const uint EDS_ERR_DEVICE_INVALID = 0x00000082;
    public const uint EDS_ERR_DEVICE_MEMORY_FULL = 0x00000084;
    public const uint EDS_ERR_DEVICE_STAY_AWAKE = 0x0000008C;
    public const uint EDS_ERR_DEVICE_NOT_RELEASED = 0x0000008D;
    public const uint EDS_ERR_COMM_PORT_IS_IN_USE = 0x000000C0;
    public const uint EDS_ERR_COMM_DISCONNECTED = 0x000000C1;
    public const uint EDS_ERR_COMM_USB_BUS_ERR = 0x000000C4;
    public const uint EDS_ERR_SESSION_NOT_OPEN = 0x00002003;
    public const uint EDS_ERR_OPERATION_REFUSED = 0x0000A005;
    public const uint EDS_ERR_LOW_BATTERY = 0x0000A101;
    public const uint EDS_ERR_OBJECT_NOTREADY = 0x0000A102;
    public const uint EDS_ERR_TAKE_PICTURE_AF_NG = 0x00008D01;
    public const uint EDS_ERR_TAKE_PICTURE_NO_CARD_NG = 0x00008D06;
    public const uint EDS_ERR_TAKE_PICTURE_CARD_NG = 0x00008D07;

    // --- Initialisierung / Kamera-Handles ---
    [DllImport(Dll, EntryPoint = "EdsInitializeSDK")]
    public static extern uint EdsInitializeSDK();

    /// <summary>
    /// EdsTerminateSDK is the counterpart of EdsInitializeSDK. Calls made through the other imports
    /// between the two use the SDK state that EdsInitializeSDK set up.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsTerminateSDK")]
    public static extern uint EdsTerminateSDK();

    [DllImport(Dll, EntryPoint = "EdsGetEvent")]
    public static extern uint EdsGetEvent();

    /// <summary>
    /// Retain and Release take any SDK reference handed out through the nint out parameters in this
    /// class, such as camera lists, cameras, streams and image references.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsRetain")]
    public static extern uint EdsRetain(nint inRef);

    [DllImport(Dll, EntryPoint = "EdsRelease")]
    public static extern uint EdsRelease(nint inRef);

    /// <summary>
    /// This returns a list handle. The cameras in it are counted with EdsGetChildCount and fetched
    /// with EdsGetChildAtIndex, using indexes from 0 to count minus 1.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsGetCameraList")]
    public static extern uint EdsGetCameraList(out nint outCameraListRef);

    [DllImport(Dll, EntryPoint = "EdsGetChildCount")]
    public static extern uint EdsGetChildCount(nint inRef, out int outCount);

    [DllImport(Dll, EntryPoint = "EdsGetChildAtIndex")]
    public static extern uint EdsGetChildAtIndex(nint inRef, int inIndex, out nint outRef);

    /// <summary>
    /// The struct is filled by value through out. Its ByValTStr fields are copied from fixed
    /// EDS_MAX_NAME-sized buffers into managed strings.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsGetDeviceInfo")]
    public static extern uint EdsGetDeviceInfo(nint inCameraRef, out EdsDeviceInfo outDeviceInfo);

    /// <summary>
    /// The camera handle must have a session open before property and command calls.
    /// EDS_ERR_SESSION_NOT_OPEN is the matching error code.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsOpenSession")]
    public static extern uint EdsOpenSession(nint inCameraRef);

    [DllImport(Dll, EntryPoint = "EdsCloseSession")]
    public static extern uint EdsCloseSession(nint inCameraRef);

    // --- Kamera-Eigenschaftsdatenfunktionen ---
    [DllImport(Dll, EntryPoint = "EdsGetPropertySize")]
    public static extern uint EdsGetPropertySize(nint inRef, uint inPropertyID, int inParam, out uint outDataType, out int outSize);

    /// <summary>
    /// Two overloads bind the same native entry point. This one writes into caller-allocated
    /// unmanaged memory of inPropertySize bytes, which GetString uses. The next one marshals
    /// straight into a uint, which GetUInt32 uses.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsGetPropertyData")]
    public static extern uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, nint outPropertyData);

    [DllImport(Dll, EntryPoint = "EdsGetPropertyData")]
    public static extern uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, out uint outPropertyData);

    /// <summary>
    /// The same pairing applies here: a raw buffer pointer, or ref uint as used by SetUInt32. In
    /// both forms inPropertySize must match the bytes behind the pointer.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsSetPropertyData")]
    public static extern uint EdsSetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, nint inPropertyData);

    [DllImport(Dll, EntryPoint = "EdsSetPropertyData")]
    public static extern uint EdsSetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, ref uint inPropertyData);

    /// <summary>
    /// This fills EdsPropertyDesc, whose PropDesc array is always marshalled as 128 ints regardless
    /// of NumElements.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsGetPropertyDesc")]
    public static extern uint EdsGetPropertyDesc(nint inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc);

    // --- Kamera-Comandos ---
    [DllImport(Dll, EntryPoint = "EdsSendCommand")]
    public static extern uint EdsSendCommand(nint inCameraRef, uint inCommand, int inParam);

    // UI-Lock/Unlock (EdsSendStatusCommand): sperrt die Kamerabedienung während einer
    // Software-Session (Fernauslösung).
    [DllImport(Dll, EntryPoint = "EdsSendStatusCommand")]
    public static extern uint EdsSendStatusCommand(nint inCameraRef, uint inStatusCommand, int inParam);

    /// <summary>
    /// EdsCapacity is passed by value, not through a pointer, so all three of its int fields are
    /// copied onto the native call.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsSetCapacity")]
    public static extern uint EdsSetCapacity(nint inCameraRef, EdsCapacity inCapacity);

    // --- Datei-I/O ---
    [DllImport(Dll, EntryPoint = "EdsGetDirectoryItemInfo")]
    public static extern uint EdsGetDirectoryItemInfo(nint inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo);

    /// <summary>
    /// This writes inReadSize bytes of the directory item into outStream. outStream is a stream
    /// handle from EdsCreateFileStream(Ex) or EdsCreateMemoryStream. EdsDownloadComplete or
    /// EdsDownloadCancel then ends the transfer for that item.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsDownload")]
    public static extern uint EdsDownload(nint inDirItemRef, ulong inReadSize, nint outStream);

    [DllImport(Dll, EntryPoint = "EdsDownloadComplete")]
    public static extern uint EdsDownloadComplete(nint inDirItemRef);

    [DllImport(Dll, EntryPoint = "EdsDownloadCancel")]
    public static extern uint EdsDownloadCancel(nint inDirItemRef);

    /// <summary>
    /// The path is marshalled as ANSI with best-fit mapping off, so characters outside the code
    /// page are not replaced by lookalike characters. The Ex variant below takes UTF-16 paths
    /// instead.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsCreateFileStream", CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern uint EdsCreateFileStream(string inFileName, uint inCreateDisposition, uint inDesiredAccess, out nint outStream);

    [DllImport(Dll, EntryPoint = "EdsCreateFileStreamEx", CharSet = CharSet.Unicode)]
    public static extern uint EdsCreateFileStreamEx(string inFileName, uint inCreateDisposition, uint inDesiredAccess, out nint outStream);

    /// <summary>
    /// For a memory stream, EdsGetPointer and EdsGetLength together give the address and byte count
    /// of its current contents.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsCreateMemoryStream")]
    public static extern uint EdsCreateMemoryStream(ulong inBufferSize, out nint outStream);

    [DllImport(Dll, EntryPoint = "EdsGetPointer")]
    public static extern uint EdsGetPointer(nint inStreamRef, out nint outPointer);

    [DllImport(Dll, EntryPoint = "EdsGetLength")]
    public static extern uint EdsGetLength(nint inStreamRef, out ulong outLength);

    // --- Liveview ---
    [DllImport(Dll, EntryPoint = "EdsCreateEvfImageRef")]
    public static extern uint EdsCreateEvfImageRef(nint inStreamRef, out nint outEvfImageRef);

    /// <summary>
    /// This downloads the current live-view frame into the image reference created by
    /// EdsCreateEvfImageRef. The image data then sits in the stream that reference was created
    /// over.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsDownloadEvfImage")]
    public static extern uint EdsDownloadEvfImage(nint inCameraRef, nint inEvfImageRef);

    // --- Ereignis-Handler ---
    [DllImport(Dll, EntryPoint = "EdsSetObjectEventHandler")]
    public static extern uint EdsSetObjectEventHandler(nint inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, nint inContext);

    [DllImport(Dll, EntryPoint = "EdsSetPropertyEventHandler")]
    public static extern uint EdsSetPropertyEventHandler(nint inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, nint inContext);

    /// <summary>
    /// The marshaller does not keep a delegate passed to these registration calls alive, so managed
    /// code must hold a reference to it for as long as the SDK may call back.
    /// </summary>
    [DllImport(Dll, EntryPoint = "EdsSetCameraStateEventHandler")]
    public static extern uint EdsSetCameraStateEventHandler(nint inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, nint inContext);

    [DllImport(Dll, EntryPoint = "EdsSetCameraAddedHandler")]
    public static extern uint EdsSetCameraAddedHandler(EdsCameraAddedHandler inCameraAddedHandler, nint inContext);

    // --- Datentypen ---
    public struct EdsDeviceInfo
    {
        /// <summary>
        /// ByValTStr with SizeConst embeds a fixed character array in the struct. With the default
        /// ANSI struct charset, each such field takes EDS_MAX_NAME bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szPortName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szDeviceDescription;

        public uint DeviceSubType;
        public uint Reserved;
    }

    public struct EdsCapacity
    {
        /// <summary>
        /// The three ints are laid out sequentially, in the order the native struct expects.
        /// </summary>
        public int NumberOfFreeClusters;
        public int BytesPerSector;
        public int Reset; // 1 = zurücksetzen
    }

    public struct EdsPropertyDesc
    {
        /// <summary>
        /// Form, Access and NumElements precede the value array. Their order fixes where PropDesc
        /// starts.
        /// </summary>
        public int Form;
        public int Access;
        public int NumElements;

        /// <summary>
        /// The array is embedded inline as 128 ints, and the native struct size depends on this
        /// count.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public int[] PropDesc;
    }

    public struct EdsDirectoryItemInfo
    {
        /// <summary>
        /// Size is 64-bit, so the fields after it start at offsets determined by this ulong.
        /// </summary>
        public ulong Size;
        public int IsFolder;
        public uint GroupID;
        public uint Option;

        /// <summary>
        /// This is the same fixed-length inline buffer as the names in EdsDeviceInfo.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szFileName;

        public uint Format;
        public uint DateTime;
    }

    /// <summary>
    /// StdCall is used so the native SDK can invoke these delegates with its calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint EdsObjectEventHandler(uint inEvent, nint inRef, nint inContext);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, nint inContext);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint EdsStateEventHandler(uint inEvent, uint inEventData, nint inContext);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint EdsCameraAddedHandler(nint inContext);

    // --- Hilfsmethoden ---
    public static uint GetUInt32(nint inRef, uint propertyId, out uint value)
    {
        // This reads a 4-byte property with inParam 0. value is only meaningful when the returned
        // code equals EDS_ERR_OK.
        return EdsGetPropertyData(inRef, propertyId, 0, sizeof(uint), out value);
    }

    public static uint SetUInt32(nint inRef, uint propertyId, uint value)
    {
        // ref passes the address of the parameter's local copy, so the caller's variable is never
        // modified.
        return EdsSetPropertyData(inRef, propertyId, 0, sizeof(uint), ref value);
    }

    public static uint GetString(nint inRef, uint propertyId, out string value)
    {
        // value is assigned first, so the out parameter is empty rather than unassigned when an
        // error code is returned early.
        value = string.Empty;
        // The reported data type is discarded. Only the byte size is used to allocate the buffer.
        uint err = EdsGetPropertySize(inRef, propertyId, 0, out _, out int size);
        if (err != EDS_ERR_OK) return err;
        // A size of zero or below falls back to 256 bytes. For example, a reported size of 0 leads
        // to a 256-byte buffer and a read of 256 bytes.
        if (size <= 0) size = EDS_MAX_NAME;

        // The buffer is unmanaged memory, because the native call writes into it through the nint
        // overload.
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            err = EdsGetPropertyData(inRef, propertyId, 0, size, buffer);
            if (err == EDS_ERR_OK)
            {
                // The bytes are read as ANSI up to the first zero byte. The null-coalescing
                // operator keeps value non-null.
                value = Marshal.PtrToStringAnsi(buffer) ?? string.Empty;
            }
            return err;
        }
        finally
        {
            // The buffer is freed on every path, including error returns and exceptions.
            Marshal.FreeHGlobal(buffer);
        }
    }

}
