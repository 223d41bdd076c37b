/*
 * Declares the WPD device connection in COM vtable order, so reordering members breaks calls; Open
 * binds one device ID first.
 */
using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary>
/// <c>IPortableDevice</c> — WPD's device-level connection interface.
/// </summary>
[ComImport, Guid("625E2DF8-6392-4CF0-9AD1-3CFA5F17775C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevice
{
    void Open([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IPortableDeviceValues? clientInfo);
    void SendCommand(uint flags, IPortableDeviceValues? parameters, out IPortableDeviceValues? results);
    /// <summary>
    /// Returns a raw interface pointer that the caller must wrap and release.
    /// </summary>
    void Content(out nint content);
    void Capabilities(out nint capabilities);
    void Cancel();
    void Close();
}
