namespace Fotobox.Core;

/// <summary>Was die Kamera gerade eingestellt hat, in anzeigefertigem Text.</summary>
public sealed record CameraExposureState(
    string Mode,
    string? Iso,
    string? Shutter,
    string? Aperture,
    string? Compensation,
    ExposureChoices? Choices)
{
    /// <summary>In den Halbautomatiken (P, Av, Tv) regelt die Kamera selbst, dort wirkt nur die Korrektur.</summary>
    public bool UsesCompensation => Mode.ToUpperInvariant() is "P" or "AV" or "A" or "TV" or "S";
}

/// <summary>Ein Fehler der Kamera. <see cref="GuestMessage"/> ist der Satz für die Gäste.</summary>
public sealed class CameraException : Exception
{
    public CameraException(string message) : base(message)
    {
    }

    public CameraException(string message, Exception? inner) : base(message, inner)
    {
    }

    /// <summary>Es ist keine Kamera dieser Art angeschlossen.</summary>
    public bool NoCameraFound { get; init; }

    public string? GuestMessage { get; init; }
}

/// <summary>Die Kameraarten der Einstellung „Kamera“.</summary>
public static class CameraKinds
{
    public const string Auto = "auto";
    public const string Canon = "canon";
    public const string Nikon = "nikon";
    public const string Sony = "sony";
    public const string Demo = "demo";

    /// <summary>Die wirksame Kameraart: ohne Einstellung „auto“, Unbekanntes wird zur Demo-Kamera.</summary>
    public static string Effective(AppSettings settings) =>
        settings.Camera?.Trim().ToLowerInvariant() switch
        {
            null or "" => Auto,
            Auto or Canon or Nikon or Sony => settings.Camera.Trim().ToLowerInvariant(),
            _ => Demo,
        };

    /// <summary>Ob hinter der Art eine Sony stecken kann (dann gilt der Sony-Hinweis).</summary>
    public static bool MayBeSony(string kind) => kind is Sony or Auto;
}
