using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary>
/// <c>IPortableDeviceValues</c> — the key/value bag WPD uses for command
/// parameters and results. All methods are declared so the interface layout
/// stays complete and in order.
/// </summary>
[ComImport, Guid("6848F6F2-3155-4F86-B6F5-263EEEAB3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceValues
{
    void GetCount(out uint pcelt);
    void GetAt(uint index, out PROPERTYKEY pKey, out PROPVARIANT pValue);
    void SetValue(in PROPERTYKEY key, in PROPVARIANT value);
    void GetValue(in PROPERTYKEY key, out PROPVARIANT value);
    void SetStringValue(in PROPERTYKEY key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    void GetStringValue(in PROPERTYKEY key, out nint value);
    void SetUnsignedIntegerValue(in PROPERTYKEY key, uint value);
    void GetUnsignedIntegerValue(in PROPERTYKEY key, out uint value);
    void SetSignedIntegerValue(in PROPERTYKEY key, int value);
    void GetSignedIntegerValue(in PROPERTYKEY key, out int value);
    void SetUnsignedLargeIntegerValue(in PROPERTYKEY key, ulong value);
    void GetUnsignedLargeIntegerValue(in PROPERTYKEY key, out ulong value);
    void SetSignedLargeIntegerValue(in PROPERTYKEY key, long value);
    void GetSignedLargeIntegerValue(in PROPERTYKEY key, out long value);
    void SetFloatValue(in PROPERTYKEY key, float value);
    void GetFloatValue(in PROPERTYKEY key, out float value);
    void SetErrorValue(in PROPERTYKEY key, int value);
    void GetErrorValue(in PROPERTYKEY key, out int value);
    void SetKeyValue(in PROPERTYKEY key, in PROPERTYKEY value);
    void GetKeyValue(in PROPERTYKEY key, out PROPERTYKEY value);
    void SetBoolValue(in PROPERTYKEY key, [MarshalAs(UnmanagedType.Bool)] bool value);
    void GetBoolValue(in PROPERTYKEY key, [MarshalAs(UnmanagedType.Bool)] out bool value);
    void SetIUnknownValue(in PROPERTYKEY key, nint value);
    void GetIUnknownValue(in PROPERTYKEY key, out nint value);
    void SetGuidValue(in PROPERTYKEY key, in Guid value);
    void GetGuidValue(in PROPERTYKEY key, out Guid value);
    void SetBufferValue(in PROPERTYKEY key, nint value, uint cbValue);
    void GetBufferValue(in PROPERTYKEY key, out nint value, out uint cb);
    nint GetIPortableDeviceValuesValue(in PROPERTYKEY key);
    nint GetIPortableDevicePropVariantCollectionValue(in PROPERTYKEY key);
    void Clear();
    void RemoveValue(in PROPERTYKEY key);
    void CopyValuesFromPropertyStore(nint pIPropertyStore);
    void CopyValuesToPropertyStore(nint pIPropertyStore);
    void GetPlatformValues(out nint ppPlatformSpecificClientInfoCollection);
}
