/*
 * Holds a background's identifier together with its display name.
 */
namespace Fotobox.App.Media;

public sealed record BackgroundChoice(string Id, string Name);
