namespace Fotobox.Core.Events;

/// <summary>An image file of an event with its display label.</summary>
public sealed record EventImage(string File, string Label);
