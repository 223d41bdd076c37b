/*
 * Loads the camera SDK's core library from a given folder and wraps its flat exports and
 * helper-class member functions behind ISonySdk. Camera enumeration walks the returned list
 * through its vtable, and each connection hands the SDK the pointer of one shared
 * SonyCallbackObject. Property reads and writes and live-view frames go through native helper
 * objects: these are allocated zero-filled here, built and torn down through their exported
 * constructor and destructor, then freed. Live-view buffers are cached per device handle and
 * dropped on ReleaseDevice, on a memory-insufficient result, or in Release, which also frees the
 * camera list and the callback table. Static helpers check for the SDK and runtime files and
 * decode property value arrays without a loaded SDK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary>
/// Binds the Sony Camera Remote SDK remote-entry layer (<c>Cr_Core.dll</c>): camera enumeration, connect,
/// the still-image save path, live view, and properties. The flat exports are called directly and the
/// <c>SCRSDK</c> helper objects the native side works on are allocated here by size.
/// </summary>
public sealed class SonyNative : ISonySdk
{
    /// <summary>The Windows remote-entry layer; the camera adapters live in <see cref="AdapterFolder"/>.</summary>
    public const string CoreDll = "Cr_Core.dll";

    /// <summary>
    /// A relative subfolder: each adapter entry in RequiredFiles is combined with it under whatever
    /// folder is being checked.
    /// </summary>
    public const string AdapterFolder = "CrAdapter";

    /// <summary>Everything the SDK needs next to the application to talk to a camera over USB.</summary>
    public static IReadOnlyList<string> RequiredFiles { get; } =
        new[]
        {
            CoreDll,
            Path.Combine(AdapterFolder, "Cr_PTP_USB.dll"),
            Path.Combine(AdapterFolder, "Cr_PTP_IP.dll"),
            Path.Combine(AdapterFolder, "libusb-1.0.dll"),
            Path.Combine(AdapterFolder, "libssh2.dll"),
        };

    /// <summary>
    /// Finds the folder that actually holds the complete SDK. <see cref="AppContext.BaseDirectory"/>
    /// counts, because a single-file self-contained publish unpacks the native libraries next to the
    /// executable.
    /// </summary>
    public static string? FindSdkFolder(string? folder = null)
    {
        // Defaults to the executable's folder. Each of the five RequiredFiles must exist there and
        // pass CanonCamera.Is64BitDll, so a single missing or failing adapter rejects the whole
        // folder and null is returned.
        folder ??= AppContext.BaseDirectory;
        return RequiredFiles.All(f => File.Exists(Path.Combine(folder, f)) && CanonCamera.Is64BitDll(Path.Combine(folder, f)))
            ? folder
            : null;
    }

    /// <summary>The Visual C++ runtime is the one part of the setup the SDK cannot meet on its own.</summary>
    public static IReadOnlyList<string> VisualCppRuntime { get; } =
        ["msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll"];

    public static string? MissingVisualCppRuntime(string? systemFolder = null)
    {
        // With no folder given and not running on Windows, nothing is checked and null reports no
        // missing DLL.
        if (systemFolder is null && !OperatingSystem.IsWindows())
        {
            return null;
        }

        systemFolder ??= Environment.SystemDirectory;
        // Returns the first runtime DLL found neither in the system folder nor beside the
        // executable; for example "vcruntime140_1.dll" when only the other two exist. Returns null
        // when all three are found in either place.
        return VisualCppRuntime.FirstOrDefault(
            dll => !File.Exists(Path.Combine(systemFolder, dll)) && !File.Exists(Path.Combine(AppContext.BaseDirectory, dll)));
    }

    /// <summary>
    /// Indices into the camera list's vtable, used with VTable.Call; on 64-bit, slot 2 is read at
    /// vtable + 16.
    /// </summary>
    private static class EnumSlots
    {
        public const int GetCount = 0;
        public const int GetCameraObjectInfo = 1;
        public const int Release = 2;
    }

    /// <summary>
    /// Indices into each camera info object's vtable, read only for the model and connection type
    /// strings.
    /// </summary>
    private static class InfoSlots
    {
        public const int GetModel = 3;
        public const int GetConnectionTypeName = 10;
    }

    // CrDeviceProperty / CrImageInfo / CrImageDataBlock are plain structs the SDK fills in, allocated here by size.
    private const int PropertySize = 128;
    /// <summary>
    /// Each block is zero-filled by AllocZeroed before the exported constructor runs on it.
    /// </summary>
    private const int ImageInfoSize = 32;
    private const int ImageBlockSize = 48;

    /// <summary>
    /// Native library handle; Api resolves every export from it once, at construction.
    /// </summary>
    private readonly nint _library;
    private readonly Api _api;
    /// <summary>
    /// The list from the last EnumCameras call, or zero; ReleaseCameraList frees it through its own
    /// vtable slot.
    /// </summary>
    private nint _cameraList;
    /// <summary>
    /// Created by the first Connect and reused for later ones; only its Events and Handle are
    /// replaced.
    /// </summary>
    private SonyCallbackObject? _callback;

    /// <summary>
    /// One reusable live-view buffer per device handle, built lazily by GetLiveViewImage.
    /// </summary>
    private readonly Dictionary<long, LiveViewBuffer> _liveView = new();

    /// <summary>Loads the remote-entry layer. Requires Visual C++ Redistributable for Visual Studio 2015+.</summary>
    public SonyNative(string folder)
    {
        _library = NativeLibrary.Load(Path.Combine(folder, CoreDll));
        _api = new Api(_library);
    }

    public bool Init() => _api.Init(0);

    /// <summary>Releases everything the SDK still holds. Call once, at shutdown, after every camera is gone.</summary>
    public void Release()
    {
        // Buffers go first because their Dispose calls the block destructor exported by the SDK.
        // The camera list and the SDK follow, and the callback table is freed last, after
        // _api.Release has run.
        foreach (LiveViewBuffer buffer in _liveView.Values)
        {
            buffer.Dispose();
        }

        _liveView.Clear();
        ReleaseCameraList();
        _api.Release();
        _callback?.Dispose();
        _callback = null;
    }

    public int EnumCameras(TimeSpan timeout, out IReadOnlyList<SonyCameraInfo> cameras)
    {
        // Any earlier list is freed before _cameraList is overwritten; cameras stays empty on
        // every failure path.
        ReleaseCameraList();
        cameras = [];

        // The timeout is turned into whole seconds, rounded up and clamped to 1..10: 2.3 s gives
        // 3, zero gives 1, 30 s gives 10.
        byte inSec = (byte)Math.Clamp((int)Math.Ceiling(timeout.TotalSeconds), 1, 10);
        int ret = _api.EnumCameraObjects(out _cameraList, inSec);
        // A nonzero code is passed through as is; a zero list with code 0 returns 0 and an empty
        // list.
        if (ret != 0 || _cameraList == nint.Zero)
        {
            return ret;
        }

        uint count = VTable.Call<VGetU32>(_cameraList, EnumSlots.GetCount)(_cameraList);
        var list = new List<SonyCameraInfo>();
        for (uint i = 0; i < count; i++)
        {
            // A null entry is skipped, but i still advances. The stored index is therefore the
            // SDK's position: with entry 1 null, the result holds indices 0 and 2.
            nint info = VTable.Call<VGetPtrU32>(_cameraList, EnumSlots.GetCameraObjectInfo)(_cameraList, i);
            if (info == nint.Zero)
            {
                continue;
            }

            nint modelPtr = VTable.Call<VGetPtr>(info, InfoSlots.GetModel)(info);
            nint typePtr = VTable.Call<VGetPtr>(info, InfoSlots.GetConnectionTypeName)(info);

            // Null strings fall back to "Sony" for the model and an empty connection name.
            string model = Marshal.PtrToStringUni(modelPtr) ?? "Sony";
            string connection = Marshal.PtrToStringUni(typePtr) ?? "";
            // The raw info pointer is kept as Native; Connect hands it back to the SDK.
            list.Add(new SonyCameraInfo((int)i, model, connection, info));
        }

        cameras = list;
        return 0;
    }

    public void ReleaseCameraList()
    {
        if (_cameraList != nint.Zero)
        {
            VTable.Call<VVoid>(_cameraList, EnumSlots.Release)(_cameraList);
            _cameraList = nint.Zero;
        }
    }

    public int Connect(SonyCameraInfo camera, ISonyEvents events, out long handle)
    {
        // The release delegate passes the result pointer by reference to
        // ReleaseOperationResultObject. SonyCallbackObject invokes it from its operation-complete
        // slot with its current Handle.
        _callback ??= new SonyCallbackObject(events, (h, resultData) => _api.ReleaseOperationResultObject(h, ref resultData));
        _callback.Events = events;

        handle = 0;
        int ret = _api.Connect(
            camera.Native,
            _callback.Pointer,
            out handle,
            openMode: SonyCodes.ControlModeRemote,
            reconnect: SonyCodes.ReconnectingOff,
            userId: nint.Zero,
            userPassword: nint.Zero,
            fingerprint: nint.Zero,
            fingerprintSize: 0,
            pairingDisplayName: nint.Zero);

        // Stored whatever ret is, so the shared callback object carries the handle from the most
        // recent Connect call.
        _callback.Handle = handle;
        return ret;
    }

    public int Disconnect(long handle) => _api.Disconnect(handle);

    public int ReleaseDevice(long handle)
    {
        // The cached buffer is disposed before the SDK releases the device.
        if (_liveView.Remove(handle, out LiveViewBuffer? buffer))
        {
            buffer.Dispose();
        }

        return _api.ReleaseDevice(handle);
    }

    public int SetSaveInfo(long handle, string folder, string prefix, int number)
        => _api.SetSaveInfo(handle, folder, prefix, number);

    public int GetProperty(long handle, uint code, out SonyProperty? property)
    {
        property = null;

        // The selected-property API fills an array we never allocate ourselves: we name the one code we
        // want, the SDK hands back a single CrDeviceProperty pointer plus how many came with it.
        uint wanted = code;
        // Passing wanted by ref gives the SDK the address of a one-element code array, matching
        // numOfCodes 1.
        int ret = _api.GetSelectDeviceProperties(handle, 1, ref wanted, out nint properties, out int count);
        if (ret != 0)
        {
            return ret;
        }

        try
        {
            // Success with nothing returned: the caller gets 0 and a null property.
            if (properties == nint.Zero || count < 1)
            {
                return 0;
            }

            nint p = properties;
            uint dataType = _api.GetValueType(p);
            // The byte length of the values array, not an element count.
            int length = (int)_api.GetValueSize(p);
            IReadOnlyList<ulong> values = ReadValues(_api.GetValues(p), length, dataType);

            property = new SonyProperty(
                _api.GetCode(p),
                dataType,
                _api.GetCurrentValue(p),
                values,
                _api.IsGetEnableCurrentValue(p),
                _api.IsSetEnableCurrentValue(p));
            return 0;
        }
        finally
        {
            // Runs on the early return, on the normal return and if a getter throws, but only when
            // the SDK handed back an array.
            if (properties != nint.Zero)
            {
                _api.ReleaseDeviceProperties(handle, properties);
            }
        }
    }

    /// <summary>
    /// <c>GetValues</c> hands back the SDK's own array of the property. The width of an entry comes from
    /// the low bits of the data type and its sign from the 0x1000 bit, so reading it blindly as
    /// <c>UInt16*</c> would scramble every byte-typed one.
    /// </summary>
    public static IReadOnlyList<ulong> ReadValues(nint data, int byteCount, uint dataType)
    {
        // The low nibble selects the entry width: 1, 2, 3 and 4 give 1, 2, 4 and 8 bytes. Any
        // other nibble gives width 0 and so an empty list.
        int stride = (dataType & 0xF) switch
        {
            0x1 => 1,
            0x2 => 2,
            0x3 => 4,
            0x4 => 8,
            _ => 0,
        };
        // A null pointer, a non-positive size or an unknown width returns empty without reading
        // native memory.
        if (data == nint.Zero || byteCount <= 0 || stride == 0)
        {
            return [];
        }

        // The bytes are copied out first, so ParseValues works only on managed data.
        var raw = new byte[byteCount];
        Marshal.Copy(data, raw, 0, byteCount);
        return ParseValues(raw, dataType);
    }

    /// <summary>The byte-level half of <see cref="ReadValues"/>, exposed so it does not need a live SDK.</summary>
    public static IReadOnlyList<ulong> ParseValues(byte[] bytes, uint dataType)
    {
        int stride = (dataType & 0xF) switch
        {
            0x1 => 1,
            0x2 => 2,
            0x3 => 4,
            0x4 => 8,
            _ => 0,
        };
        if (stride == 0)
        {
            return [];
        }

        // The sign bit decides whether narrow entries are sign-extended when widened to ulong.
        bool signed = (dataType & SonyCodes.TypeSignBit) != 0;
        var values = new List<ulong>();
        // Only whole entries are read. Example with low nibble 2 and bytes 34 12 FF FF 01: offsets
        // 0 and 2 are read and the last byte is dropped. Unsigned this gives 0x1234 and 0xFFFF;
        // signed, the second becomes -1, stored as 0xFFFFFFFFFFFFFFFF.
        for (int i = 0; i + stride <= bytes.Length; i += stride)
        {
            // BitConverter uses the machine's byte order; 8-byte entries keep the same bits signed
            // or not, so a single case covers both.
            ulong value = stride switch
            {
                1 when signed => (ulong)(sbyte)bytes[i],
                1 => bytes[i],
                2 when signed => (ulong)BitConverter.ToInt16(bytes, i),
                2 => BitConverter.ToUInt16(bytes, i),
                4 when signed => (ulong)BitConverter.ToInt32(bytes, i),
                4 => BitConverter.ToUInt32(bytes, i),
                _ => BitConverter.ToUInt64(bytes, i),
            };
            values.Add(value);
        }

        return values;
    }

    public int SetProperty(long handle, uint code, ulong value, uint dataType)
    {
        // The nested finally blocks run the destructor only after the constructor has returned,
        // always before the memory is freed; the memory is freed on every path.
        nint p = AllocZeroed(PropertySize);
        try
        {
            _api.PropertyCtor(p);
            try
            {
                _api.SetCode(p, code);
                _api.SetCurrentValue(p, value);
                _api.SetValueType(p, dataType);
                // The SDK's result is returned only after the destructor and the free have both
                // run.
                return _api.SetDeviceProperty(handle, p);
            }
            finally
            {
                _api.PropertyDtor(p);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(p);
        }
    }

    public int SendCommand(long handle, uint command, ushort parameter)
        => _api.SendCommand(handle, command, parameter);

    public int SetDeviceSetting(long handle, uint key, uint value)
        => _api.SetDeviceSetting(handle, key, value);

    public int GetLiveViewImage(long handle, out byte[]? jpeg)
    {
        jpeg = null;

        // The first call for a handle asks the SDK how large a frame buffer must be.
        if (!_liveView.TryGetValue(handle, out LiveViewBuffer? buffer))
        {
            // The info block is freed on every exit through the finally, including a failed query
            // and a zero size.
            nint info = AllocZeroed(ImageInfoSize);
            try
            {
                _api.ImageInfoCtor(info);
                int ret = _api.GetLiveViewImageInfo(handle, info);
                if (ret != 0)
                {
                    return ret;
                }

                uint size = _api.GetBufferSize(info);
                // Nothing is cached here, so the next call queries the size again.
                if (size == 0)
                {
                    return SonyCodes.WarningFrameNotUpdated;
                }

                // A buffer is cached only once the SDK has reported a nonzero size.
                buffer = new LiveViewBuffer(_api, size);
                _liveView[handle] = buffer;
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        // The block never grows, so resetting its size is all the reuse that is needed.
        _api.SetSize(buffer.Block, buffer.Size);
        // The same block and data buffer are handed over on every frame for this handle.
        int result = _api.GetLiveViewImage(handle, buffer.Block);
        // 0x8303: the buffer no longer fits, so it is dropped and built anew on the next call.
        if (result == SonyCodes.ErrorMemoryInsufficient)
        {
            _liveView.Remove(handle);
            buffer.Dispose();
            return result;
        }

        if (result != 0)
        {
            return result;
        }

        // Size and data pointer are read back from the block after the call; a zero length or null
        // data counts as no new frame.
        int len = (int)_api.GetImageSize(buffer.Block);
        nint data = _api.GetImageData(buffer.Block);
        if (len <= 0 || data == nint.Zero)
        {
            return SonyCodes.WarningFrameNotUpdated;
        }

        // Copied out because the next GetLiveViewImage call for this handle writes into the same
        // Data buffer.
        var bytes = new byte[len];
        Marshal.Copy(data, bytes, 0, len);
        jpeg = bytes;
        return 0;
    }

    private static nint AllocZeroed(int size)
    {
        // AllocHGlobal does not clear memory, so an equally sized zeroed managed array is copied
        // over it.
        nint pointer = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, pointer, size);
        return pointer;
    }

    /// <summary>
    /// Owns a native frame buffer of Size bytes and the image block that points at it; Dispose
    /// frees both.
    /// </summary>
    private sealed class LiveViewBuffer : IDisposable
    {
        private readonly Api _api;

        public LiveViewBuffer(Api api, uint size)
        {
            _api = api;
            Size = size;
            Data = Marshal.AllocHGlobal((int)size);
            Block = AllocZeroed(ImageBlockSize);
            api.ImageBlockCtor(Block);
            api.SetSize(Block, size);
            // The block's data pointer is set to Data, so the SDK writes frames into memory
            // allocated here.
            api.SetData(Block, Data);
        }

        public uint Size { get; }

        public nint Data { get; }

        public nint Block { get; }

        public void Dispose()
        {
            // The destructor runs while the block is still allocated, then the block and the frame
            // buffer are freed.
            _api.ImageBlockDtor(Block);
            Marshal.FreeHGlobal(Block);
            Marshal.FreeHGlobal(Data);
        }
    }

    /// <summary>
    /// Winapi selects the platform's default convention; on 64-bit Windows there is only one, so
    /// self simply travels as the first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint VGetPtr(nint self);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint VGetPtrU32(nint self, uint index);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint VGetU32(nint self);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void VVoid(nint self);

    /// <summary>Calls a vtable slot of an object whose first field is the vptr.</summary>
    private static class VTable
    {
        /// <summary>
        /// Reads the vptr at offset 0 and the function pointer at slot times pointer size, then
        /// wraps it in a new delegate of type T on every call.
        /// </summary>
        public static T Call<T>(nint instance, int slot) where T : Delegate
        {
            nint vtable = Marshal.ReadIntPtr(instance);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * nint.Size));
        }
    }

    /// <summary>
    /// Every property initializer runs at construction, so an export missing from the DLL throws
    /// inside the SonyNative constructor rather than on first use.
    /// </summary>
    private sealed class Api(nint library)
    {
        public InitFn Init { get; } = Load<InitFn>(library, "Init");

        public ReleaseFn Release { get; } = Load<ReleaseFn>(library, "Release");

        public EnumCameraObjectsFn EnumCameraObjects { get; } = Load<EnumCameraObjectsFn>(library, "EnumCameraObjects");

        public ConnectFn Connect { get; } = Load<ConnectFn>(library, "Connect");

        public HandleFn Disconnect { get; } = Load<HandleFn>(library, "Disconnect");

        public HandleFn ReleaseDevice { get; } = Load<HandleFn>(library, "ReleaseDevice");

        public SetSaveInfoFn SetSaveInfo { get; } = Load<SetSaveInfoFn>(library, "SetSaveInfo");

        public GetSelectDevicePropertiesFn GetSelectDeviceProperties { get; } = Load<GetSelectDevicePropertiesFn>(library, "GetSelectDeviceProperties");

        public HandlePtrFn ReleaseDeviceProperties { get; } = Load<HandlePtrFn>(library, "ReleaseDeviceProperties");

        public HandlePtrFn SetDeviceProperty { get; } = Load<HandlePtrFn>(library, "SetDeviceProperty");

        public SendCommandFn SendCommand { get; } = Load<SendCommandFn>(library, "SendCommand");

        public SetDeviceSettingFn SetDeviceSetting { get; } = Load<SetDeviceSettingFn>(library, "SetDeviceSetting");

        public HandlePtrFn GetLiveViewImageInfo { get; } = Load<HandlePtrFn>(library, "GetLiveViewImageInfo");

        public HandlePtrFn GetLiveViewImage { get; } = Load<HandlePtrFn>(library, "GetLiveViewImage");

        public ReleaseResultFn ReleaseOperationResultObject { get; } = Load<ReleaseResultFn>(library, "ReleaseOperationResultObject");

        // CrDeviceProperty (CrDeviceProperty.h)
        public ThisFn PropertyCtor { get; } = Load<ThisFn>(library, "??0CrDeviceProperty@SCRSDK@@QEAA@XZ");

        /// <summary>
        /// Member functions are looked up by their exact exported symbol strings; each must match
        /// the DLL's export table character for character.
        /// </summary>
        public ThisFn PropertyDtor { get; } = Load<ThisFn>(library, "??1CrDeviceProperty@SCRSDK@@QEAA@XZ");

        public ThisU32Fn SetCode { get; } = Load<ThisU32Fn>(library, "?SetCode@CrDeviceProperty@SCRSDK@@QEAAXI@Z");

        public ThisU64Fn SetCurrentValue { get; } = Load<ThisU64Fn>(library, "?SetCurrentValue@CrDeviceProperty@SCRSDK@@QEAAX_K@Z");

        public ThisU32Fn SetValueType { get; } = Load<ThisU32Fn>(library, "?SetValueType@CrDeviceProperty@SCRSDK@@QEAAXW4CrDataType@2@@Z");

        public GetU32Fn GetCode { get; } = Load<GetU32Fn>(library, "?GetCode@CrDeviceProperty@SCRSDK@@QEBAIXZ");

        public GetU32Fn GetValueType { get; } = Load<GetU32Fn>(library, "?GetValueType@CrDeviceProperty@SCRSDK@@QEBA?AW4CrDataType@2@XZ");

        public GetU64Fn GetCurrentValue { get; } = Load<GetU64Fn>(library, "?GetCurrentValue@CrDeviceProperty@SCRSDK@@QEBA_KXZ");

        public GetU32Fn GetValueSize { get; } = Load<GetU32Fn>(library, "?GetValueSize@CrDeviceProperty@SCRSDK@@QEBAIXZ");

        public GetPtrFn GetValues { get; } = Load<GetPtrFn>(library, "?GetValues@CrDeviceProperty@SCRSDK@@QEBAPEAEXZ");

        public GetBoolFn IsGetEnableCurrentValue { get; } = Load<GetBoolFn>(library, "?IsGetEnableCurrentValue@CrDeviceProperty@SCRSDK@@QEBA_NXZ");

        public GetBoolFn IsSetEnableCurrentValue { get; } = Load<GetBoolFn>(library, "?IsSetEnableCurrentValue@CrDeviceProperty@SCRSDK@@QEBA_NXZ");

        // CrImageInfo (CrImageInfo.h)
        public ThisFn ImageInfoCtor { get; } = Load<ThisFn>(library, "??0CrImageInfo@SCRSDK@@QEAA@XZ");

        public GetU32Fn GetBufferSize { get; } = Load<GetU32Fn>(library, "?GetBufferSize@CrImageInfo@SCRSDK@@QEBAIXZ");

        // CrImageDataBlock (CrImageDataBlock.h)
        public ThisFn ImageBlockCtor { get; } = Load<ThisFn>(library, "??0CrImageDataBlock@SCRSDK@@QEAA@XZ");

        public ThisFn ImageBlockDtor { get; } = Load<ThisFn>(library, "??1CrImageDataBlock@SCRSDK@@QEAA@XZ");

        public ThisU32Fn SetSize { get; } = Load<ThisU32Fn>(library, "?SetSize@CrImageDataBlock@SCRSDK@@QEAAXI@Z");

        public ThisPtrFn SetData { get; } = Load<ThisPtrFn>(library, "?SetData@CrImageDataBlock@SCRSDK@@QEAAXPEAE@Z");

        public GetU32Fn GetImageSize { get; } = Load<GetU32Fn>(library, "?GetImageSize@CrImageDataBlock@SCRSDK@@QEBAIXZ");

        public GetPtrFn GetImageData { get; } = Load<GetPtrFn>(library, "?GetImageData@CrImageDataBlock@SCRSDK@@QEBAPEAEXZ");

        /// <summary>
        /// NativeLibrary.GetExport throws when the name is not exported, so no property is ever
        /// left null.
        /// </summary>
        private static T Load<T>(nint library, string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

        /// <summary>
        /// U1 marshals the one-byte C++ bool; default bool marshalling would read a four-byte
        /// value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool InitFn(uint logType);

        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool ReleaseFn();

        public delegate int EnumCameraObjectsFn(out nint list, byte timeInSec);

        public delegate int ConnectFn(
            nint info,
            nint callback,
            out long handle,
            uint openMode,
            uint reconnect,
            nint userId,
            nint userPassword,
            nint fingerprint,
            uint fingerprintSize,
            nint pairingDisplayName);

        public delegate int HandleFn(long handle);

        /// <summary>
        /// ref passes the address of the pointer value rather than the pointer itself.
        /// </summary>
        public delegate int ReleaseResultFn(long handle, ref nint resultData);

        /// <summary>
        /// Both strings are marshalled as null-terminated UTF-16.
        /// </summary>
        public delegate int SetSaveInfoFn(
            long handle,
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.LPWStr)] string prefix,
            int number);

        /// <summary>
        /// codes receives a pointer to the first of numOfCodes codes; properties and count come
        /// back from the SDK.
        /// </summary>
        public delegate int GetSelectDevicePropertiesFn(
            long handle,
            uint numOfCodes,
            ref uint codes,
            out nint properties,
            out int count);

        public delegate int HandlePtrFn(long handle, nint pointer);

        public delegate int SendCommandFn(long handle, uint commandId, ushort commandParam);

        public delegate int SetDeviceSettingFn(long handle, uint key, uint value);

        /// <summary>
        /// Used for constructors and destructors, with the object pointer as the only argument;
        /// callers ignore the returned value.
        /// </summary>
        public delegate nint ThisFn(nint self);

        public delegate void ThisU32Fn(nint self, uint value);

        public delegate void ThisU64Fn(nint self, ulong value);

        public delegate void ThisPtrFn(nint self, nint value);

        public delegate uint GetU32Fn(nint self);

        public delegate ulong GetU64Fn(nint self);

        public delegate nint GetPtrFn(nint self);

        /// <summary>
        /// Same one-byte bool marshalling as InitFn, used for the two enable flags read from a
        /// property.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool GetBoolFn(nint self);
    }
}
