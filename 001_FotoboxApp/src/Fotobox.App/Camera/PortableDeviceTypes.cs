using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary><c>PROPERTYKEY</c>: Kategorie und Nummer eines WPD-Schlüssels.</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly struct PropertyKey(Guid formatId, uint propertyId)
{
    public readonly Guid FormatId = formatId;
    public readonly uint PropertyId = propertyId;
}

/// <summary>
/// <c>PROPVARIANT</c>, soweit die Fotobox ihn liest und schreibt: Typ und ein 32-Bit-Wert.
/// 24 Bytes wie unter x64, damit die Gegenseite nie über das Ende schreibt.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PropVariant
{
    [FieldOffset(0)] public ushort Type;
    [FieldOffset(8)] public uint UInt32;
}

/// <summary><c>IPortableDevicePropVariantCollection</c> — eine Liste von Werten (z. B. PTP-Parameter).
/// Die weiteren Methoden der Schnittstelle folgen in der Tabelle danach und werden nicht gebraucht.</summary>
[ComImport, Guid("89B2E422-4F1B-4316-BCEF-A44AFEA83EB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevicePropVariantCollection
{
    void GetCount(out uint count);
    void GetAt(uint index, ref PropVariant value);
    void Add(ref PropVariant value);
}

/// <summary>Die COM-Klassen von Windows Portable Devices.</summary>
[ComImport, Guid("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3")]
internal class PortableDeviceManagerClass
{
}

/// <summary><c>PortableDeviceFTM</c>: das Gerät, frei zwischen Threads verwendbar.</summary>
[ComImport, Guid("F7C0039A-4762-488A-B4B3-760EF9A1BA9B")]
internal class PortableDeviceFtmClass
{
}

[ComImport, Guid("0C15D503-D017-47CE-9016-7B3F978721CC")]
internal class PortableDeviceValuesClass
{
}

[ComImport, Guid("08A99E2F-6D6D-4B80-AF5A-BAF2BCBE4CB9")]
internal class PortableDevicePropVariantCollectionClass
{
}
