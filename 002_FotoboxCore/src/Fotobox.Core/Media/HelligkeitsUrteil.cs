namespace Fotobox.Core.Media;

/// <summary>Das Urteil von <see cref="Helligkeit.Bewerten"/> über ein Testbild.</summary>
public enum HelligkeitsUrteil
{
    Gut,
    ZuDunkel,
    ZuHell,
    Gegenlicht,
    Schwarz,
}
