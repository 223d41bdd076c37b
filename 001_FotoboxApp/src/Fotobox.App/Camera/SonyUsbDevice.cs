/*
 * Record naming a connected Sony USB camera by id, model and kind.
 */
namespace Fotobox.App.Camera;

public sealed record SonyUsbDevice(string Id, string Model, SonyUsbKind Kind);
