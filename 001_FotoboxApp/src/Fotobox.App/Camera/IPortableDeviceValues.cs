/*
 * Declares the WPD key/value bag in exact COM vtable order, since the runtime dispatches each call
 * by slot position, not by name. Typed setters and getters store values under PropertyKey entries,
 * and enumeration pairs GetCount with GetAt. Methods marked PreserveSig return the raw HRESULT
 * instead of throwing, so callers can probe for an absent or mistyped key.
 */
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
    /// <summary>
    /// Valid indexes run from zero to one below the GetCount result.
    /// </summary>
    void GetAt(uint index, out PropertyKey pKey, out PropVariant pValue);
    void SetValue(in PropertyKey key, in PropVariant value);
    void GetValue(in PropertyKey key, out PropVariant value);
    void SetStringValue(in PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    /// <summary>
    /// Returns a CoTaskMemAlloc'd wide-string pointer that the caller must read and then free with
    /// CoTaskMemFree.
    /// </summary>
    void GetStringValue(in PropertyKey key, out nint value);
    void SetUnsignedIntegerValue(in PropertyKey key, uint value);
    /// <summary>
    /// Returns the HRESULT so a failed lookup can be checked without an exception; use value only
    /// on success.
    /// </summary>
    [PreserveSig] int GetUnsignedIntegerValue(in PropertyKey key, out uint value);
    void SetSignedIntegerValue(in PropertyKey key, int value);
    void GetSignedIntegerValue(in PropertyKey key, out int value);
    void SetUnsignedLargeIntegerValue(in PropertyKey key, ulong value);
    [PreserveSig] int GetUnsignedLargeIntegerValue(in PropertyKey key, out ulong value);
    void SetSignedLargeIntegerValue(in PropertyKey key, long value);
    void GetSignedLargeIntegerValue(in PropertyKey key, out long value);
    void SetFloatValue(in PropertyKey key, float value);
    void GetFloatValue(in PropertyKey key, out float value);
    void SetErrorValue(in PropertyKey key, int value);
    [PreserveSig] int GetErrorValue(in PropertyKey key, out int value);
    void SetKeyValue(in PropertyKey key, in PropertyKey value);
    void GetKeyValue(in PropertyKey key, out PropertyKey value);
    /// <summary>
    /// Marshaled as a 4-byte Win32 BOOL, not a 1-byte bool.
    /// </summary>
    void SetBoolValue(in PropertyKey key, [MarshalAs(UnmanagedType.Bool)] bool value);
    void GetBoolValue(in PropertyKey key, [MarshalAs(UnmanagedType.Bool)] out bool value);
    void SetIUnknownValue(in PropertyKey key, nint value);
    void GetIUnknownValue(in PropertyKey key, out nint value);
    void SetGuidValue(in PropertyKey key, ref Guid value);
    void GetGuidValue(in PropertyKey key, out Guid value);
    void SetBufferValue(in PropertyKey key, [MarshalAs(UnmanagedType.LPArray)] byte[] value, uint cbValue);
    /// <summary>
    /// Yields a native buffer pointer and its byte length; copy cb bytes out before freeing the
    /// pointer with CoTaskMemFree.
    /// </summary>
    void GetBufferValue(in PropertyKey key, out nint value, out uint cb);
    void SetIPortableDeviceValuesValue(in PropertyKey key, IPortableDeviceValues value);
    void GetIPortableDeviceValuesValue(in PropertyKey key, out IPortableDeviceValues value);
    void SetIPortableDevicePropVariantCollectionValue(in PropertyKey key, IPortableDevicePropVariantCollection value);
    /// <summary>
    /// Returns the HRESULT rather than throwing, so callers must check it before using value.
    /// </summary>
    [PreserveSig] int GetIPortableDevicePropVariantCollectionValue(in PropertyKey key, out IPortableDevicePropVariantCollection? value);
    /// <summary>
    /// Key and values collections travel as raw interface pointers rather than typed wrappers.
    /// </summary>
    void SetIPortableDeviceKeyCollectionValue(in PropertyKey key, nint value);
    void GetIPortableDeviceKeyCollectionValue(in PropertyKey key, out nint value);
    void SetIPortableDeviceValuesCollectionValue(in PropertyKey key, nint value);
    void GetIPortableDeviceValuesCollectionValue(in PropertyKey key, out nint value);
    void RemoveValue(in PropertyKey key);
    void CopyValuesFromPropertyStore(nint pIPropertyStore);
    void CopyValuesToPropertyStore(nint pIPropertyStore);
    void Clear();
}
