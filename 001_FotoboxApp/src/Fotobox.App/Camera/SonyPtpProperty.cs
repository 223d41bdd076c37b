/*
 * Immutable records holding parsed PTP data: property state, device identity, object metadata.
 */
namespace Fotobox.App.Camera;

public sealed record SonyPtpProperty(
    ushort Code,
    ushort DataType,
    ulong Current,
    IReadOnlyList<ulong> Values,
    bool Writable);

public sealed record PtpDeviceInfo(
    string Manufacturer,
    string Model,
    IReadOnlyCollection<ushort> Operations);

public sealed record PtpObjectInfo(ushort Format, uint Size, string FileName);
