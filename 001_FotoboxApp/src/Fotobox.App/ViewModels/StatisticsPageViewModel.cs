/*
 * Pairs a label with a value, both kept as text, in an immutable record.
 */
namespace Fotobox.App.ViewModels;

public sealed record StatisticLine(string Label, string Value);
