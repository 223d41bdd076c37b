using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Fotobox.App.Camera;

/// <summary>
/// PTP-Datensaetze, aus denen die Sony-Verbindung besteht - Geraeteinfo, Objektinfo
/// sowie die Geraeteeigenschaften. PTP schreibt sie im eigenen Format vor;
/// normale Serialisierer kommen daher nicht in Frage.
/// </summary>
public static class SonyPtpData
{
    /// <summary>
    /// Geraeteinformationen (GetDeviceInfo) parsen: Die Modellbezeichnung, die Version und
    /// die Befehle, die die Kamera versteht.
    /// </summary>
    public static PtpDeviceInfo ParseDeviceInfo(byte[] data)
    {
        var reader = new Reader(data);
        // These fields must be read in this order even when unused, since the model name follows
        // only after all of them.
        reader.U16();                                 // Standardversion
        reader.U32();                                 // Hersteller-Erweiterung
        reader.U16();                                 // Erweiterungsversion
        reader.Text();                                // Erweiterungen
        reader.U16();                                 // Funktionsmodus
        var operations = reader.U16Array();           // unterstuetzte Befehle
        reader.U16Array();                            // Geraeteeigenschaften
        reader.U16Array();                            // aufnehmbare Objektformate
        reader.U16Array();                            // wiedergebbare Objektformate
        reader.U16Array();                            // Ereignisse
        var model = reader.Text();                    // Modellbezeichnung
        var version = reader.Text();

        return new PtpDeviceInfo(model, version, operations.ToHashSet());
    }

    /// <summary>
    /// Die erweiterte Geraeteinfo parsen: Nach der Datenversion folgen Listen von Codes,
    /// die gelesen werden, bis der Datensatz zu Ende ist. Eine abgeschnittene Liste
    /// beendet das Lesen; was bis dahin gelesen wurde, gilt.
    /// </summary>
    public static IReadOnlyCollection<ushort> ParseExtDeviceInfo(byte[] data)
    {
        var operations = new HashSet<ushort>();
        var reader = new Reader(data);

        reader.U16();                                 // Datenversion

        // Four bytes is the count prefix that every list starts with, so fewer means nothing more
        // to read.
        while (reader.Remaining >= 4)
        {
            try { operations.UnionWith(reader.U16Array()); }
            catch (EndOfStreamException) { break; }
        }

        return operations;
    }

    /// <summary>
    /// Alle Geraeteeigenschaften aus einem gemeinsamen Datensatz lesen. Die ersten acht
    /// Bytes werden uebersprungen, danach folgen die Eigenschaften bis zum Ende des Puffers.
    /// </summary>
    public static Dictionary<ushort, SonyPtpProperty> ParseAllProperties(byte[] data)
    {
        var properties = new Dictionary<ushort, SonyPtpProperty>();

        if (data.Length < 8)
        {
            return properties;
        }

        var reader = new Reader(data, 8);

        // Six bytes is the smallest entry head: code, type and the two flag bytes.
        while (reader.Remaining >= 6) // ein Satz {Code, Typ} je Eigenschaft
        {
            try
            {
                var property = ReadProperty(reader);
                // A code that appears twice keeps its later entry.
                properties[property.Code] = property;
            }
            catch (Exception ex) when (ex is EndOfStreamException or NotSupportedException)
            {
                // Der Puffer ist mitten im Eintrag zum Ende gegangen - was vor dem Abbruch
                // steht, gilt.
                break;
            }
        }

        return properties;
    }

    public static SonyPtpProperty? ParseProperty(byte[] data)
    {
        try
        {
            return ReadProperty(new Reader(data));
        }
        catch (Exception ex) when (ex is EndOfStreamException or NotSupportedException)
        {
            // PTP-GetDevicePropDesc antwortet mitunter schlicht mit einem zu kurzen Block.
            return null;
        }
    }

    private static SonyPtpProperty ReadProperty(Reader reader)
    {
        var code = reader.U16();
        var type = reader.U16();

        var writable = reader.U8() == 1;              // Aenderungsrechte (0 = RO, 1 = RW)
        // The property counts as writable only if both this byte and the previous one equal 1.
        writable &= reader.U8() == 1;                 // Freigabe

        // The default value is read only to move past it and is not kept.
        reader.Value(type);                           // Vorgabewert
        var current  = reader.Value(type);

        // Any other form value leaves the option list empty and reads nothing further.
        var formType = reader.U8();                   // 0 = keine, 1 = Bereich, 2 = Aufzaehlung
        IReadOnlyList<ulong> options = Array.Empty<ulong>();

        if (formType == 1)
        {
            var min  = reader.Value(type);
            var max  = reader.Value(type);
            var step = reader.Value(type);

            options = Range(type, min, max, step);
        }
        else if (formType == 2)
        {
            var count = reader.U16();
            var list  = new List<ulong>(count);

            for (var i = 0; i < count; i++)
            {
                list.Add(reader.Value(type));
            }

            options = list;
        }

        return new SonyPtpProperty(code, type, current, options, writable);
    }

    /// <summary>
    /// Einen Bereich (Minimum, Maximum, Schrittweite) in die Liste seiner Werte aufloesen.
    /// Ein vorzeichenloser Maximalwert oberhalb von long.MaxValue ergibt keine Liste.
    /// </summary>
    private static IReadOnlyList<ulong> Range(ushort type, ulong min, ulong max, ulong step)
    {
        // Such a value would turn negative in the cast to long below.
        if (!IsSigned(type) && max > (ulong)long.MaxValue)
        {
            return Array.Empty<ulong>();
        }

        // Signed values arrive sign-extended, so casting back restores them: an Int8 of -3, read
        // as 0xFFFFFFFFFFFFFFFD, becomes -3 again.
        var lower = unchecked((long) min);
        var upper = unchecked((long) max);
        var delta = unchecked((long) step);

        // Ungueltige Schrittweite, verdrehte Grenzen oder mehr als 400 Schritte ergeben
        // keine Liste.
        if (delta <= 0 || upper < lower || (upper - lower) / delta > 400)
        {
            return Array.Empty<ulong>();
        }

        var steps = new List<ulong>();

        for (var value = lower; value <= upper; value += delta)
        {
            steps.Add(unchecked((ulong) value));
        }

        return steps;
    }

    private static bool IsSigned(ushort type) => type is SonyPtpCodes.TypeInt8 or SonyPtpCodes.TypeInt16 or SonyPtpCodes.TypeInt32 or SonyPtpCodes.TypeInt64;

    public static PtpObjectInfo ParseObjectInfo(byte[] data)
    {
        // Twelve bytes cover storage ID, format, protection status and size. Shorter data yields
        // format 0, size 0 and no name.
        if (data.Length < 12)
        {
            return new PtpObjectInfo(0, 0, "");
        }

        var reader = new Reader(data);

        reader.U32();            // Speicher-ID
        var format           = reader.U16();
        reader.U16();             // Schutzstatus
        var compressedSize   = reader.U32();

        string filename;

        try
        {
            reader.Skip(40); // Thumbnail- und Bildfelder, Elternobjekt, Association, Sequenznummer

            filename = reader.Text();
        }
        catch (EndOfStreamException)
        {
            // A record cut off after the size keeps format and size, and only the name stays
            // empty.
            filename = "";
        }

        return new PtpObjectInfo(format, compressedSize, filename);
    }

    /// <summary>
    /// Einen Wert in den passenden PTP-Datentyp kleiden.
    /// </summary>
    public static byte[] Encode(ushort type, ulong value) => type switch
    {
        SonyPtpCodes.TypeInt8 or SonyPtpCodes.TypeUInt8 => [(byte) value],
        SonyPtpCodes.TypeInt16 or SonyPtpCodes.TypeUInt16 => BitConverter.GetBytes((ushort) value),
        SonyPtpCodes.TypeInt32 or SonyPtpCodes.TypeUInt32 => BitConverter.GetBytes((uint) value),
        SonyPtpCodes.TypeInt64 or SonyPtpCodes.TypeUInt64 => BitConverter.GetBytes(value),
        _ => throw new NotSupportedException($"Datentyp 0x{type:X4} lässt sich nicht setzen."),
    };

    /// <summary>
    /// Den JPEG-Teil aus einem Aufnahme-Container lesen. Zuerst wird ein Kopf aus Offset
    /// und Laenge geprueft, sonst wird nach JPEG-Anfangs- und Endmarke gesucht.
    /// </summary>
    public static byte[]? ExtractJpeg(byte[] data)
    {
        if (data.Length >= 16)
        {
            var offset = BitConverter.ToUInt32(data, 0);
            var length = BitConverter.ToUInt32(data, 4);

            // Adding as long keeps offset plus length from wrapping past uint.MaxValue. The header
            // is used only if both ends carry the JPEG start and end markers.
            if (offset >= 8 && length >= 4 && offset + (long) length <= data.Length &&
                data[(int) offset]           == 0xFF && data[(int) offset + 1] == 0xD8 &&
                data[(int) (offset + length) - 2] == 0xFF && data[(int) (offset + length) - 1] == 0xD9)
            {
                return data.AsSpan((int) offset, (int) length).ToArray();
            }
        }

        // Ohne passenden Kopf: erste Anfangsmarke und letzte Endmarke suchen.
        var start = -1;

        for (var i = 0; i + 2 < data.Length; i++)
        {
            // Requiring a third 0xFF after the start marker cuts down accidental matches.
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
            {
                start = i;
                break;
            }
        }

        if (start < 0)
        {
            return null;
        }

        // Searching from the back takes the last end marker, so an earlier FF D9 inside the image
        // data does not cut the result short. The bound keeps the end marker after the three start
        // bytes.
        for (var i = data.Length - 2; i > start + 2; i--)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xD9)
            {
                return data.AsSpan(start, i + 2 - start).ToArray();
            }
        }

        return null;
    }

    // Lesen des Datenpuffers: Felder liegen Little-Endian vor, Zeichenketten als UTF-16
    // mit voranstehender Zeichenzahl.
    internal sealed class Reader(byte[] data, int position = 0)
    {
        public int Remaining => data.Length - position;

        private ReadOnlySpan<byte> Take(int count)
        {
            // The position moves only when all requested bytes are there, so a failed read leaves
            // the reader where it was.
            if (count < 0 || Remaining < count)
            {
                throw new EndOfStreamException();
            }

            var span = data.AsSpan(position, count);
            position += count;
            return span;
        }

        public void Skip(int count) => Take(count);

        public byte U8() => Take(1)[0];

        public ushort U16() => BitConverter.ToUInt16(Take(2));

        public uint U32() => BitConverter.ToUInt32(Take(4));

        public ulong U64() => BitConverter.ToUInt64(Take(8));

        public ushort[] U16Array()
        {
            var count = U32();

            // Jeder Eintrag nimmt zwei Bytes - eine groessere Anzahl, als der Rest des
            // Puffers fassen kann, steht fuer einen abgeschnittenen Datensatz.
            if (count > Remaining / 2)
            {
                throw new EndOfStreamException();
            }

            // The check above bounds this allocation by the buffer, so a corrupt count such as
            // 0xFFFFFFFF never reaches here.
            var items = new ushort[count];

            for (var i = 0; i < count; i++)
            {
                items[i] = U16();
            }

            return items;
        }

        public string Text()
        {
            // The length is a character count held in one byte, so at most 255 UTF-16 characters
            // (510 bytes) are read. A terminating NUL counted in it is trimmed.
            var chars = U8();

            if (chars == 0)
            {
                return "";
            }

            return Encoding.Unicode.GetString(Take(chars * 2)).TrimEnd('\0');
        }

        /// <summary>
        /// Signed types are sign-extended into the ulong. 128-bit, string and array values are only
        /// skipped and yield 0.
        /// </summary>
        public ulong Value(ushort type) => type switch
        {
            SonyPtpCodes.TypeInt8 => (ulong) (sbyte)  U8(),
            SonyPtpCodes.TypeUInt8 => U8(),
            SonyPtpCodes.TypeInt16 => (ulong) (short) U16(),
            SonyPtpCodes.TypeUInt16 => U16(),
            SonyPtpCodes.TypeInt32 => (ulong) (int)  U32(),
            SonyPtpCodes.TypeUInt32 => U32(),
            SonyPtpCodes.TypeInt64 or SonyPtpCodes.TypeUInt64 => U64(),
            // 128-Bit-Werte werden uebersprungen
            SonyPtpCodes.TypeInt128 or SonyPtpCodes.TypeUInt128 => Skipped16(),
            SonyPtpCodes.TypeString => SkipText(),

            // Felder (0x4000-Bit) werden gelesen, aber nicht ausgewertet
            _ when (type & SonyPtpCodes.TypeArray) != 0 => SkipArray((ushort) (type & ~SonyPtpCodes.TypeArray)),
            _ => throw new NotSupportedException($"Unbekannter Datentyp 0x{type:X4}"),
        };

        private ulong Skipped16()
        {
            Skip(16);
            return 0;
        }

        private ulong SkipText()
        {
            Text();
            return 0;
        }

        private ulong SkipArray(ushort type)
        {
            // Jeder Eintrag nimmt mindestens ein Byte ein, sodass eine angekuendigte Menge,
            // groesser als der Rest des Satzes, ein abgeschnittener Satz sein muss.
            var count = U32();
            if (count > Remaining)
            {
                throw new EndOfStreamException();
            }

            for (var i = 0; i < count; i++)
            {
                Value(type);
            }

            return 0;
        }
    }
}
