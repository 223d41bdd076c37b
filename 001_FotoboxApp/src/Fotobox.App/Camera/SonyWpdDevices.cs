/*
 * Lists the portable devices Windows knows and keeps each one whose lowered id contains the vendor
 * string. A USB mass-storage id (one containing "usbstor") is also kept if it holds the disk
 * vendor string. Each kept device becomes a SonyUsbDevice with a model name and a kind. Open
 * passes the chosen device's id to SonyWpdTransport. Other vendors reuse the same logic through
 * the constructor arguments, as Nikon shows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Fotobox.App.Camera;

/// <summary>
/// Spricht Geräte über dieselbe Windows-Portable-Devices-Schnittstelle an wie der Explorer.
/// Dafür braucht es keine Admin-Rechte und keinen Sony-Treiber.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SonyWpdDevices(
    string vendorId = "vid_054c", string diskVendor = "ven_sony", string fallbackModel = "Sony")
    : ISonyPtpDevices
{
    /// <summary>Nikon-Geräte über dieselbe Erkennung.</summary>
    public static SonyWpdDevices Nikon() => new("vid_04b0", "ven_nikon", "Nikon");

    /// <summary>
    /// This shape fits the manager's description and friendly-name getters. They are called once
    /// with a zero buffer to learn the length in characters, then again with a real buffer.
    /// </summary>
    private delegate int TextGetter(string id, nint buffer, ref uint length);

    public IReadOnlyList<SonyUsbDevice> Find()
    {
        var devices = new List<SonyUsbDevice>();
        IPortableDeviceManager? manager = null;
        try
        {
            manager = (IPortableDeviceManager)new PortableDeviceManagerClass();
            manager.RefreshDeviceList();
            uint count = 0;
            // This first call, with a null array, only fills count. The second call fills ids.
            manager.GetDevices(null, ref count);
            if (count == 0)
            {
                return devices;
            }

            var ids = new nint[count];
            manager.GetDevices(ids, ref count);
            for (var i = 0; i < count; i++)
            {
                var id = Marshal.PtrToStringUni(ids[i]);
                // Each id string belongs to the caller and is freed right after it is copied,
                // including for entries that are skipped later.
                Marshal.FreeCoTaskMem(ids[i]);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                // The id is lowered, so vendorId and diskVendor only match if they are lowercase.
                // Example: an id containing "vid_054c" is kept as Ptp, and one with "usbstor" and
                // "ven_sony" but no "vid_054c" is kept as UsbStorage.
                var lower = id.ToLowerInvariant();
                var diskDevice = lower.Contains("usbstor", StringComparison.Ordinal);
                if (!lower.Contains(vendorId, StringComparison.Ordinal)
                    && !(diskDevice && lower.Contains(diskVendor, StringComparison.Ordinal)))
                {
                    continue;
                }

                // The description is tried first, then the friendly name, then the constructor's
                // fallbackModel if both are unavailable or blank.
                var model = Text(manager.GetDeviceDescription, id) ?? Text(manager.GetDeviceFriendlyName, id) ?? fallbackModel;
                devices.Add(new SonyUsbDevice(
                    id, model, diskDevice ? SonyUsbKind.UsbStorage : SonyUsbKind.Ptp));
            }
        }
        catch (COMException ex)
        {
            // After a COM failure the exception is only logged, and the devices collected so far
            // are still returned, so the list may be partial.
            App.LogToFile(ex);
        }
        finally
        {
            if (manager != null)
            {
                Marshal.ReleaseComObject(manager);
            }
        }

        return devices;
    }

    private static string? Text(TextGetter getter, string id)
    {
        uint length = 0;
        getter(id, 0, ref length);
        // A length of zero or one above 4096 gives null without a second call. The buffer holds
        // two bytes per character for UTF-16.
        if (length == 0 || length > 4096)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal((int)length * 2);
        try
        {
            // A negative HRESULT means failure. Text that is blank after trimming also gives null,
            // so the caller moves on to the next getter.
            if (getter(id, buffer, ref length) >= 0)
            {
                var text = Marshal.PtrToStringUni(buffer)?.Trim();
                return text is { Length: > 0 } ? text : null;
            }

            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public ISonyPtpTransport Open(SonyUsbDevice device) => new SonyWpdTransport(device.Id);
}
