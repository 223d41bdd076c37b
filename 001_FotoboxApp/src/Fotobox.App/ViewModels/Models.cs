namespace Fotobox.App.ViewModels;

/// <summary>Eine wählbare Schärfstufe.</summary>
public sealed record SharpenOption(int Value, string Label);
