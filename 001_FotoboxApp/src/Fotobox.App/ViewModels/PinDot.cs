using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Fotobox.App.ViewModels;

/// <summary>Eine Stelle der PIN-Anzeige: gefüllt oder offen, optional oder Pflicht.</summary>
public sealed record PinDot(bool Filled, bool Optional);
