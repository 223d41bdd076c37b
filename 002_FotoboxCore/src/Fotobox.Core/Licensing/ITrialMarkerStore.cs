namespace Fotobox.Core.Licensing;

/// <summary>Ein Ort, an dem die Testzeit ihre Markierung (Start und letzter Lauf) ablegt.</summary>
public interface ITrialMarkerStore
{
    /// <summary>Die abgelegte Markierung, <c>null</c> wenn keine da ist.</summary>
    string? Read();

    void Write(string marker);
}
