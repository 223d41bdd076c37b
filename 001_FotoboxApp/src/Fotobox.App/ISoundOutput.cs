using Fotobox.Core;

namespace Fotobox.App;

/// <summary>Plays rendered WAV data.</summary>
public interface ISoundOutput
{
    /// <summary>
    /// wav holds bytes already rendered; sound only says which sound they are.
    /// </summary>
    void Play(GuestSound sound, byte[] wav);
}
