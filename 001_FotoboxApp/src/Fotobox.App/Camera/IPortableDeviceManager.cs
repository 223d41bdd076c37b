using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary>
/// <c>IPortableDeviceManager</c> — enumerates WPD-visible devices by their
/// wide-string device ID.
/// </summary>
[ComImport, Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceManager
{
    // First call with deviceIds = null sets `count` to the device total; then
    // allocate `count` nint slots (CoTaskMemAlloc'd PWSTR handles) and call
    // again. The caller must CoTaskMemFree each returned handle.
    void GetDevices([In, Out, MarshalAs(UnmanagedType.LPArray)] nint[]? deviceIds, ref uint count);
    /// <summary>
    /// Re-scans attached devices so a camera plugged in later shows up in GetDevices.
    /// </summary>
    void RefreshDeviceList();
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing, so a sizing call with no buffer can
    /// report the needed length.
    /// </summary>
    [PreserveSig] int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint name, ref uint length);
    [PreserveSig] int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint description, ref uint length);
    [PreserveSig] int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint manufacturer, ref uint length);
}
