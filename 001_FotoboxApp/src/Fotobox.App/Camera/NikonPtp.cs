/*
 * Maps Nikon PTP operation, event, response and property codes to names, and parses two kinds of
 * data-phase payloads. ParseProperty reads a GetDevicePropDesc payload with SonyPtpData.Reader. It
 * turns a range form into an explicit value list and an enumeration form into the listed values.
 * ParseEvents reads a count followed by code/parameter pairs. Describe falls back to
 * SonyPtpCodes.Describe for codes without Nikon-specific text, and PropertyCode maps an
 * ExposureProperty to its property code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fotobox.Core;

namespace Fotobox.App.Camera;

/// <summary>
/// Nikon-PTP-Codes: Operationen, Ereignisse, Antworten und Eigenschaften.
/// </summary>
public static class NikonPtpCodes
{
    // --- Operationen ---
    public const ushort GetDeviceInfo = 0x1001;
    /// <summary>
    /// These operation codes go into the PTP operation field. The 0x90xx and 0x92xx codes lie in
    /// the vendor-extension range of PTP.
    /// </summary>
    public const ushort GetObjectInfo = 0x1008;
    public const ushort GetObject = 0x1009;
    public const ushort DeleteObject = 0x100B;
    public const ushort GetDevicePropDesc = 0x1014;
    public const ushort GetDevicePropValue = 0x1015;
    public const ushort SetDevicePropValue = 0x1016;
    public const ushort InitiateCaptureRecInSdram = 0x90C0;
    public const ushort AfDrive = 0x90C1;
    public const ushort GetEvent = 0x90C7;
    public const ushort DeviceReady = 0x90C8;
    public const ushort StartLiveView = 0x9201;
    public const ushort EndLiveView = 0x9202;
    public const ushort GetLiveViewImage = 0x9203;

    // --- Parameter ---
    public const uint SdramObject = 0xFFFF0001;
    public const uint CaptureNormal = 0xFFFFFFFF;

    // --- Ereignisse ---
    public const ushort EventObjectAdded = 0x4002;
    /// <summary>
    /// These codes are compared against the Code values returned by ParseEvents.
    /// </summary>
    public const ushort EventCaptureComplete = 0x400D;
    public const ushort EventObjectAddedInSdram = 0xC101;
    public const ushort EventCaptureCompleteRecInSdram = 0xC102;

    // --- Antworten ---
    public const ushort ResponseOk = 0x2001;
    /// <summary>
    /// Describe gives these response codes German text, and passes any other code on to the Sony
    /// table.
    /// </summary>
    public const ushort OperationNotSupported = 0x2005;
    public const ushort StoreFull = 0x200C;
    public const ushort DeviceBusy = 0x2019;
    public const ushort HardwareError = 0xA001;
    public const ushort OutOfFocus = 0xA002;
    public const ushort ChangeCameraModeFailed = 0xA003;
    public const ushort InvalidStatus = 0xA004;
    public const ushort SetPropertyNotSupported = 0xA005;
    public const ushort ShutterSpeedBulb = 0xA008;
    public const ushort MirrorUpSequence = 0xA009;
    public const ushort NotLiveView = 0xA00B;

    // --- Eigenschaften ---
    public const ushort CompressionSetting = 0x5004;
    /// <summary>
    /// PropertyCode returns four of these codes: ISO, shutter, compensation, and FNumber for any
    /// other ExposureProperty.
    /// </summary>
    public const ushort FNumber = 0x5007;
    public const ushort ExposureProgramMode = 0x500E;
    public const ushort ExposureIndex = 0x500F;
    public const ushort ExposureBiasCompensation = 0x5010;
    public const ushort ShutterSpeed = 0xD100;
    public const ushort RecordingMedia = 0xD10B;
    public const ushort LiveViewProhibitCondition = 0xD1A4;

    /// <summary>PTP-Eigenschaftscode zu einer Belichtungseinstellung.</summary>
    public static ushort PropertyCode(ExposureProperty property) => property switch
    {
        ExposureProperty.Iso => ExposureIndex,
        ExposureProperty.Shutter => ShutterSpeed,
        ExposureProperty.Compensation => ExposureBiasCompensation,
        _ => FNumber,
    };

    /// <summary>Klartext zu einem Antwortcode; allgemeine Codes wie bei Sony.</summary>
    public static string Describe(ushort code) => code switch
    {
        HardwareError => "Hardwarefehler",
        OutOfFocus => "nicht scharf",
        ChangeCameraModeFailed => "Modus ließ sich nicht wechseln",
        InvalidStatus => "Kamera nicht bereit",
        SetPropertyNotSupported => "Wert lässt sich nicht setzen",
        ShutterSpeedBulb => "Langzeitbelichtung (Bulb) eingestellt",
        MirrorUpSequence => "Spiegelvorauslösung aktiv",
        NotLiveView => "kein Live-Bild",
        _ => SonyPtpCodes.Describe(code),
    };
}

/// <summary>Beschreibung einer Nikon-Eigenschaft samt erlaubter Werte.</summary>
public sealed record NikonPtpProperty(ushort Code, ushort DataType, ulong Current, IReadOnlyList<ulong> Values, bool Writable);

/// <summary>
/// Auswertung der Nikon-PTP-Datenphasen (Eigenschaftsbeschreibung, Ereignisliste).
/// </summary>
public static class NikonPtpData
{
    /// <summary>Liest eine GetDevicePropDesc-Antwort; <c>null</c> bei unvollständigen oder unbekannten Daten.</summary>
    public static NikonPtpProperty? ParseProperty(byte[] data)
    {
        // Only EndOfStreamException and NotSupportedException are turned into null. Any other
        // exception propagates to the caller.
        try
        {
            // Reading starts at offset 0. The fields follow in order: code, data type, get/set
            // flag, factory default, current value, then an optional form.
            var reader = new SonyPtpData.Reader(data, 0);
            ushort code = reader.U16();
            ushort dataType = reader.U16();
            // The flag value 1 becomes Writable = true. Any other byte value means read-only.
            byte getSet = reader.U8();
            // The factory default is read only to advance the reader. Its width depends on
            // dataType, so it cannot be skipped by a fixed byte count.
            reader.Value(dataType); // Werksvorgabe
            // If reading a value of this dataType throws NotSupportedException, the catch below
            // returns null for the whole property.
            ulong current = reader.Value(dataType);

            IReadOnlyList<ulong> values = Array.Empty<ulong>();
            // When the payload ends after the current value, the property is still returned, with
            // an empty value list.
            if (reader.Remaining > 0)
            {
                // Form 1 is a range and form 2 an enumeration. Any other form byte leaves the
                // value list empty.
                byte form = reader.U8();
                if (form == 1)
                {
                    ulong min = reader.Value(dataType);
                    ulong max = reader.Value(dataType);
                    ulong step = reader.Value(dataType);
                    // For example, min 100, max 400 and step 100 give 100, 200, 300 and 400.
                    values = Range(min, max, step);
                }
                else if (form == 2)
                {
                    // The count is 16-bit, so at most 65535 entries are read. A truncated list
                    // throws EndOfStreamException, and the whole property becomes null.
                    ushort count = reader.U16();
                    var list = new List<ulong>(count);
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(reader.Value(dataType));
                    }
                    values = list;
                }
            }

            return new NikonPtpProperty(code, dataType, current, values, getSet == 1);
        }
        catch (Exception ex) when (ex is EndOfStreamException or NotSupportedException)
        {
            return null;
        }
    }

    private static IReadOnlyList<ulong> Range(ulong min, ulong max, ulong step)
    {
        // A step of 0 would never advance the loop, and max below min has no values. More than 400
        // steps is rejected, which allows at most 401 entries. For example, 0 to 1000 in steps of
        // 2 is 500 steps, so the result is empty.
        if (step == 0 || max < min || (max - min) / step > 400)
        {
            return Array.Empty<ulong>();
        }

        var values = new List<ulong>();
        for (ulong value = min; value <= max; value += step)
        {
            values.Add(value);
        }
        return values;
    }

    /// <summary>Liest die Ereignisliste einer GetEvent-Antwort (Code, Parameter).</summary>
    public static IReadOnlyList<(ushort Code, uint Parameter)> ParseEvents(byte[] data)
    {
        // The list is created outside the try block, so entries read before a truncation are still
        // returned.
        var events = new List<(ushort Code, uint Parameter)>();
        try
        {
            var reader = new SonyPtpData.Reader(data, 0);
            // The count is followed by 6-byte entries, each a 16-bit code and a 32-bit parameter.
            ushort count = reader.U16();
            for (int i = 0; i < count; i++)
            {
                // C# evaluates tuple elements left to right, so the code is always read before its
                // parameter.
                events.Add((reader.U16(), reader.U32()));
            }
        }
        catch (EndOfStreamException)
        {
        }
        // After truncation, only fully read entries are returned. An entry whose parameter is cut
        // off is dropped.
        return events;
    }
}
