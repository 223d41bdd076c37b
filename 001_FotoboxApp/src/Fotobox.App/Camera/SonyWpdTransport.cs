/*
 * Opens one portable device by id and runs PTP operations on it as MTP extension commands through
 * SendCommand. Each call builds a property bag that names the command, the operation code and the
 * parameters. Send submits the bag and turns any failing HRESULT into a PtpTransportException, and
 * Finish reads the response code and parameters. Read and Write first start a data phase that
 * returns a transfer context string, then move the data with ReadData or WriteData, and close the
 * phase with End. If the phase fails, TryEnd still closes it before the exception travels on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Fotobox.App.Camera;

/// <summary>
/// PTP-Verkehr über Windows Portable Devices: jeder Vorgang als MTP-Befehl mit genau
/// der OperationCode-/OperationParams-/ResponseCode-/ResponseParams-Semantik, die der
/// MTP-Treiber für die MTP-Erweiterungsbefehle dokumentiert.
///
/// Daten-Lesen läuft als Schleife über den Transferkontext; Schreiben sendet die Daten
/// in einem Block.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SonyWpdTransport : ISonyPtpTransport, IDisposable
{
    #region Schlüssel der WPD-Befehle und der MTP-Erweiterung

    /// <summary>
    /// Each key pairs a GUID with a number. SetCommand splits a command key into the category (the
    /// GUID) and the command id (the number).
    /// </summary>
    private static class Keys
    {
        private static readonly Guid Common = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        private static readonly Guid Client = new Guid("204D9F0C-2292-4080-9F42-40664E70F859");

        /// <summary>'MTPX' — Schlüssel der MTP-Erweiterung.</summary>
        private static readonly Guid MtpExt = new Guid("4D545058-1A2E-4106-A357-771E0819FC56");

        public static PropertyKey CommandCategory = new(Common, 1001);
        public static PropertyKey CommandId = new(Common, 1002);
        public static PropertyKey CommonHResult = new(Common, 1003);
        public static PropertyKey ClientName = new(Client, 2);
        public static PropertyKey ClientMajorVersion = new(Client, 3);
        public static PropertyKey ClientMinorVersion = new(Client, 4);
        public static PropertyKey ClientRevision = new(Client, 5);
        public static PropertyKey ClientSecurityQualityOfService = new(Client, 8);
        public static PropertyKey ClientDesiredAccess = new(Client, 9);
        public static readonly PropertyKey ExecuteWithoutData = new(MtpExt, 12);
        public static readonly PropertyKey ExecuteWithDataToRead = new(MtpExt, 13);
        public static readonly PropertyKey ExecuteWithDataToWrite = new(MtpExt, 14);
        public static readonly PropertyKey ReadData = new(MtpExt, 15);
        public static readonly PropertyKey WriteData = new(MtpExt, 16);
        public static readonly PropertyKey EndDataTransfer = new(MtpExt, 17);
        public static PropertyKey OperationCode = new(MtpExt, 1001);
        public static PropertyKey OperationParams = new(MtpExt, 1002);
        public static PropertyKey ResponseCode = new(MtpExt, 1003);
        public static PropertyKey ResponseParams = new(MtpExt, 1004);
        public static PropertyKey TransferContext = new(MtpExt, 1006);
        public static PropertyKey TransferTotalDataSize = new(MtpExt, 1007);
        public static PropertyKey TransferNumBytesToRead = new(MtpExt, 1008);
        public static PropertyKey TransferNumBytesRead = new(MtpExt, 1009);
        public static PropertyKey TransferNumBytesToWrite = new(MtpExt, 1010);
        public static PropertyKey TransferData = new(MtpExt, 1012);
        public static PropertyKey OptimalTransferBufferSize = new(MtpExt, 1013);
    }

    /// <summary>
    /// 1 MiB is the read chunk used when the device reports no usable optimal buffer size.
    /// </summary>
    private const uint DefaultChunk = 1048576;

    #endregion
    private IPortableDevice? _device;

    public SonyWpdTransport(string deviceId)
    {
        IPortableDeviceValues? options = null;
        try
        {
            _device = (IPortableDevice)new PortableDeviceFtmClass();
            // The client name, version numbers and access settings travel to Open in this bag,
            // which the finally block releases whether or not Open succeeds.
            options = NewValues();
            options.SetStringValue(Keys.ClientName, "Fotobox");
            options.SetUnsignedIntegerValue(Keys.ClientMajorVersion, 1);
            options.SetUnsignedIntegerValue(Keys.ClientMinorVersion, 0);
            options.SetUnsignedIntegerValue(Keys.ClientRevision, 0);
            options.SetUnsignedIntegerValue(Keys.ClientSecurityQualityOfService, 0x00020000);
            options.SetUnsignedIntegerValue(Keys.ClientDesiredAccess, 0xC0000000);
            _device.Open(deviceId, options);
        }
        catch (COMException ex)
        {
            // Dispose closes and releases the partly created device, so a constructor that throws
            // leaves no open device behind. The HRESULT is carried on in the exception.
            Dispose();
            throw new PtpTransportException(
                $"Die Kamera ließ sich nicht öffnen (0x{ex.HResult:X8}).", ex.HResult, ex);
        }
        finally
        {
            Release(options);
        }
    }

    public PtpResponse Execute(ushort operation, params uint[] parameters)
    {
        // With no data phase, the response code and parameters come straight from the results of
        // this single command.
        var values = Command(Keys.ExecuteWithoutData, operation, parameters);
        return Finish(Send(values), true);
    }

    public PtpResponse Read(ushort operation, uint[] parameters, out byte[] data)
    {
        var results = Send(Command(Keys.ExecuteWithDataToRead, operation, parameters));
        string context;
        ulong total;
        uint chunk;
        try
        {
            context = String(results, Keys.TransferContext);
            // If the total size is missing, total becomes ulong.MaxValue, and the loop below then
            // stops only when a read returns zero bytes.
            total = results.GetUnsignedLargeIntegerValue(Keys.TransferTotalDataSize, out var size) >= 0 ? size : ulong.MaxValue;
            // Example: an optimal size of 262144 gives 1048576 bytes per request, while 2097152
            // would give 8 MiB and is capped at 4194304. Zero or a failed lookup falls back to
            // DefaultChunk.
            chunk = results.GetUnsignedIntegerValue(
                        Keys.OptimalTransferBufferSize, out var optimal) >= 0 && optimal > 0
                    ? Math.Min(optimal * 4, 4 * 1024 * 1024)
                    : DefaultChunk;
        }
        finally
        {
            Release(results);
        }

        // Capacity is preset only when the total fits in an int. Otherwise the stream grows as
        // blocks arrive.
        using var buffer = new MemoryStream(total > 0 && total < int.MaxValue ? (int)total : 0);
        try
        {
            while ((ulong)buffer.Length < total)
            {
                // Example: a total of 2500000 with a chunk of 1048576 asks for 1048576, 1048576
                // and then 402848 bytes.
                var request = (uint)Math.Min(chunk, total - (ulong)buffer.Length);
                IPortableDeviceValues? values = NewValues();
                IPortableDeviceValues? part = null;
                try
                {
                    SetCommand(values, Keys.ReadData);
                    values.SetStringValue(Keys.TransferContext, context);
                    values.SetUnsignedIntegerValue(Keys.TransferNumBytesToRead, request);
                    values.SetBufferValue(Keys.TransferData, new byte[request], request);
                    // Send releases its argument, so ownership moves to sending, and values is set
                    // to null so the finally block does not release it a second time. If an
                    // exception comes before this point, the finally block releases values
                    // instead.
                    var sending = values;
                    values = null;
                    part = Send(sending);
                    part.GetUnsignedIntegerValue(Keys.TransferNumBytesRead, out var read);
                    if (read == 0)
                    {
                        break;
                    }

                    // At most the smaller of the reported count and the delivered buffer length is
                    // copied. The buffer returned by the call is then freed as CoTaskMem.
                    part.GetBufferValue(Keys.TransferData, out var pointer, out var delivered);
                    try
                    {
                        var block = new byte[Math.Min(read, delivered)];
                        Marshal.Copy(pointer, block, 0, block.Length);
                        buffer.Write(block);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(pointer);
                    }
                }
                finally
                {
                    Release(values);
                    Release(part);
                }
            }
        }
        catch
        {
            // Any failure inside the loop, including a PtpTransportException from Send, ends the
            // transfer context before the exception is rethrown.
            TryEnd(context);
            throw;
        }

        // The returned response comes from EndDataTransfer, not from the command that opened the
        // data phase.
        data = buffer.ToArray();
        return End(context);
    }

    public PtpResponse Write(ushort operation, uint[] parameters, byte[] data)
    {
        var values = Command(Keys.ExecuteWithDataToWrite, operation, parameters);
        // The full size is announced in advance, and the whole array is then sent in a single
        // WriteData command. The results of that command are released without being read.
        values.SetUnsignedLargeIntegerValue(Keys.TransferTotalDataSize, (ulong)data.Length);
        var armed = Send(values);
        string context;
        try
        {
            context = String(armed, Keys.TransferContext);
        }
        finally
        {
            Release(armed);
        }

        IPortableDeviceValues? block = NewValues();
        IPortableDeviceValues? finished = null;
        try
        {
            SetCommand(block, Keys.WriteData);
            block.SetStringValue(Keys.TransferContext, context);
            block.SetUnsignedIntegerValue(Keys.TransferNumBytesToWrite, (uint)data.Length);
            block.SetBufferValue(Keys.TransferData, data, (uint)data.Length);
            // Ownership moves to Send here, just as in Read.
            var sending = block;
            block = null;
            finished = Send(sending);
        }
        catch
        {
            TryEnd(context);
            throw;
        }
        finally
        {
            Release(block);
            Release(finished);
        }

        return End(context);
    }

    private PtpResponse End(string context)
    {
        var values = NewValues();
        SetCommand(values, Keys.EndDataTransfer);
        values.SetStringValue(Keys.TransferContext, context);
        return Finish(Send(values), true);
    }

    /// <summary>
    /// Only transport and COM errors are swallowed, so the exception caught by the caller's catch
    /// block is the one that travels on.
    /// </summary>
    private void TryEnd(string context)
    {
        try
        {
            End(context);
        }
        catch (Exception ex) when (ex is PtpTransportException or COMException)
        {
        }
    }

    private static IPortableDeviceValues Command(PropertyKey command, ushort operation, uint[] parameters)
    {
        // Each parameter becomes a VT_UI4 entry in a PropVariant collection, and an empty array
        // gives an empty collection. The local reference to the collection is released once the
        // collection has been set on the bag.
        var values = NewValues();
        SetCommand(values, command);
        values.SetUnsignedIntegerValue(Keys.OperationCode, operation);

        var list = (IPortableDevicePropVariantCollection)new PortableDevicePropVariantCollectionClass();
        try
        {
            foreach (var parameter in parameters)
            {
                var value = new PropVariant { Type = (ushort)VarEnum.VT_UI4, UInt32 = parameter };
                list.Add(ref value);
            }

            values.SetIPortableDevicePropVariantCollectionValue(Keys.OperationParams, list);
        }
        finally
        {
            Marshal.ReleaseComObject(list);
        }

        return values;
    }

    private static void SetCommand(IPortableDeviceValues values, PropertyKey command)
    {
        // The GUID of the command key goes under CommandCategory and its number under CommandId.
        var category = command.FormatId;
        values.SetGuidValue(Keys.CommandCategory, ref category);
        values.SetUnsignedIntegerValue(Keys.CommandId, command.PropertyId);
    }

    private IPortableDeviceValues Send(IPortableDeviceValues parameters)
    {
        var device = _device ?? throw new PtpTransportException(
            "Die Verbindung zur Kamera ist geschlossen.", 0);
        IPortableDeviceValues? results = null;
        try
        {
            device.SendCommand(0, parameters, out results);
            // SendCommand can succeed while the results still carry a failing HRESULT. That case
            // is thrown too, and the general catch below releases the results before rethrowing.
            if (results.GetErrorValue(Keys.CommonHResult, out var hresult) >= 0 && hresult < 0)
            {
                throw new PtpTransportException(
                    $"Windows meldet einen Fehler an der Kamera (0x{hresult:X8}).", hresult);
            }

            return results;
        }
        catch (COMException ex)
        {
            Release(results);
            throw new PtpTransportException(
                $"Windows meldet einen Fehler an der Kamera (0x{ex.HResult:X8}).", ex.HResult, ex);
        }
        catch
        {
            Release(results);
            throw;
        }
        finally
        {
            // The parameter bag is released in every path, which is why callers hand it over and
            // stop using it.
            Release(parameters);
        }
    }

    private static PtpResponse Finish(IPortableDeviceValues results, bool withResponse)
    {
        try
        {
            if (!withResponse)
            {
                return PtpResponse.Ok;
            }

            // The response code is narrowed to ushort below. Response parameters are read one by
            // one as UInt32, and each PropVariant is cleared after it is copied. If the collection
            // is missing, the parameter list is simply empty.
            results.GetUnsignedIntegerValue(Keys.ResponseCode, out var code);
            var response = new List<uint>();
            if (results.GetIPortableDevicePropVariantCollectionValue(Keys.ResponseParams, out var list) >= 0 && list != null)
            {
                try
                {
                    list.GetCount(out var count);
                    for (uint i = 0; i < count; i++)
                    {
                        var value = new PropVariant();
                        list.GetAt(i, ref value);
                        response.Add(value.UInt32);
                        PropVariantClear(ref value);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(list);
                }
            }

            return new PtpResponse((ushort)code, response);
        }
        finally
        {
            // The results bag is released in every path, including the early return when
            // withResponse is false.
            Release(results);
        }
    }

    private static string String(IPortableDeviceValues values, PropertyKey key)
    {
        values.GetStringValue(key, out var pointer);
        try
        {
            // A null string pointer yields an empty string. The pointer is freed as CoTaskMem
            // either way.
            return Marshal.PtrToStringUni(pointer) ?? "";
        }
        finally
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    private static IPortableDeviceValues NewValues() => (IPortableDeviceValues)new PortableDeviceValuesClass();

    /// <summary>
    /// Null and non-COM objects are skipped, so finally blocks can pass variables that were never
    /// assigned or were already handed to Send.
    /// </summary>
    private static void Release(object? com)
    {
        if (com != null && Marshal.IsComObject(com))
        {
            Marshal.ReleaseComObject(com);
        }
    }

    public void Dispose()
    {
        // _device is cleared before Close, so a second Dispose returns at once. A COMException
        // from Close is ignored, but the device is still released.
        var device = _device;
        _device = null;
        if (device == null)
        {
            return;
        }

        try
        {
            device.Close();
        }
        catch (COMException)
        {
        }

        Marshal.ReleaseComObject(device);
    }

    /// <summary>
    /// Frees whatever memory a PropVariant filled by GetAt still holds.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropVariant value);
}
