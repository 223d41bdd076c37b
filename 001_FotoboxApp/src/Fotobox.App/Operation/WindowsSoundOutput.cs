using System.Runtime.InteropServices;
using Fotobox.Core;

namespace Fotobox.App;

/// <summary>
/// Spielt die Gäste-Klänge unter Windows über winmm ab, direkt aus dem Speicher.
/// </summary>
public sealed class WindowsSoundOutput : ISoundOutput, IDisposable
{
    /// <summary>
    /// Called with W, so a file name would be UTF-16; with SndMemory the pointer is the WAV data
    /// itself.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true)]
    private static extern bool PlaySound(nint sound, nint module, uint flags);

    private const uint SndAsync = 0x0001;   // zurück, sobald der Klang losgeht
    private const uint SndNoDefault = 0x0002; // lieber Stille als das Systemgeräusch
    private const uint SndMemory = 0x0004;  // das Argument ist ein Klang im Speicher, kein Dateiname

    // Der laufende Klang. PlaySound spielt asynchron, die Bytes müssen so lange angepinnt bleiben.
    private readonly object _lock = new();
    /// <summary>
    /// Default is unallocated, so the first Release does nothing.
    /// </summary>
    private GCHandle _playing;

    public void Play(GuestSound sound, byte[] wav)
    {
        // The lock keeps stop, free, pin and start together. Otherwise one call could free a
        // buffer another has just started.
        lock (_lock)
        {
            // PlaySound(null, nint.Zero, 0) bricht einen laufenden Klang ab; danach kann sein Puffer frei.
            PlaySound(IntPtr.Zero, IntPtr.Zero, 0);
            Release();
            // SND_MEMORY liest die Daten, solange der Klang spielt: anpinnen.
            _playing = GCHandle.Alloc(wav, GCHandleType.Pinned);
            // The return value is ignored; if playback fails, the buffer stays pinned until the
            // next Play or Dispose.
            PlaySound(_playing.AddrOfPinnedObject(), IntPtr.Zero, SndMemory | SndAsync | SndNoDefault);
        }
    }

    private void Release()
    {
        // Free on the field itself clears it, so a second Release is harmless.
        if (_playing.IsAllocated) _playing.Free();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Stop first, then unpin, the same order as in Play.
            PlaySound(IntPtr.Zero, IntPtr.Zero, 0);
            Release();
        }
    }
}

/// <summary>Ausgabe ohne Ton, für Systeme ohne winmm.</summary>
public sealed class SilentSoundOutput : ISoundOutput
{
    public void Play(GuestSound sound, byte[] wav) { }
}
