using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Fotobox.Core;

namespace Fotobox.App;

/// <summary>Spielt die Gästetöne (Countdown, Auslöser, Abschluss) der Reihe nach
/// ab. Eigene WAV-Dateien ersetzen die eingebauten Töne.</summary>
public sealed class SoundService : IDisposable
{
    /// <summary>Die Tonausgabe; ohne Gerät bleibt sie stumm.</summary>
    public ISoundOutput Output { get; set; } = new SilentSoundOutput();

    /// <summary>Ob eine hörbare Tonausgabe eingestellt ist.</summary>
    public bool IsAudible => Output is not SilentSoundOutput;

    private readonly object _lock = new();
    // Töne werden der Reihe nach gespielt, jeder schließt an den vorigen an.
    private Task _queue = Task.CompletedTask;
    private readonly Dictionary<string, byte[]> _cache = new();
    private string _soundsFolder;
    /// <summary>Nur der erste Tonfehler wird protokolliert.</summary>
    private bool _reported;

    /// <summary>Eigene Töne liegen bei den übrigen eigenen Dateien im Bildordner.</summary>
    public SoundService(string assetsFolder) => _soundsFolder = assetsFolder;

    /// <summary>Spielt einen Gästeton, falls der Schalter das erlaubt. Der
    /// Abschluss-Ton setzt zusätzlich den eigenen Schalter voraus.</summary>
    public void Play(GuestSound sound, AppSettings settings)
    {
        if (!settings.SoundsEnabled ||
            sound == GuestSound.Done && !settings.SoundDone) return;
        Enqueue(sound, settings);
    }

    /// <summary>Spielt den Ton unabhängig vom Schalter, etwa zum Probehören
    /// in den Einstellungen.</summary>
    public void Preview(GuestSound sound, AppSettings settings)
        => Enqueue(sound, settings);

    private void Enqueue(GuestSound sound, AppSettings settings)
    {
        var volume = Math.Clamp(settings.SoundVolume, 0, 100);
        var file = CustomFile(sound, settings);
        if (volume == 0) return;
        var output = Output;
        lock (_lock) _queue = _queue.ContinueWith(
            _ =>
            {
                try { output.Play(sound, Load(sound, file, volume)); }
                catch (Exception e) { ReportOnce(e); }
            }, TaskScheduler.Default);
    }

    /// <summary>Wartet, bis alle gereihten Töne gehört sind.</summary>
    public Task Drain()
    {
        lock (_lock) return _queue;
    }

    /// <summary>Die eigene Datei für den Ton oder null: nichts eingestellt, der
    /// eingestellte Name ist kein reiner Dateiname oder die Datei ist fort.</summary>
    public string? CustomFile(GuestSound sound, AppSettings settings)
    {
        var name = sound switch
        {
            GuestSound.Countdown or GuestSound.CountdownLast => settings.SoundCountdownFile,
            GuestSound.Shutter => settings.SoundShutterFile,
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name)
            return null;
        var path = Path.Combine(_soundsFolder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Die fertigen Bytes eines Tons, zwischengespeichert nach Datei,
    /// deren Änderungszeit und Lautstärke. Der Speicher wird geleert, sobald er
    /// mehr als 32 Einträge hält.</summary>
    private byte[] Load(GuestSound sound, string? file, int volume)
    {
        var key = file is null
            ? $"{sound}|{volume}"
            : $"{file}|{File.GetLastWriteTimeUtc(file).Ticks}|{volume}";
        lock (_cache)
            if (_cache.TryGetValue(key, out var hit)) return hit;

        byte[] wav;
        if (file is not null)
        {
            var bytes = File.ReadAllBytes(file);
            wav = GuestSounds.Describe(bytes) is null ? GuestSounds.BuiltIn(sound) : bytes;
        }
        else
        {
            wav = GuestSounds.BuiltIn(sound);
        }
        wav = GuestSounds.WithVolume(wav, volume);
        lock (_cache)
        {
            if (_cache.Count > 32) _cache.Clear();
            _cache[key] = wav;
        }
        return wav;
    }

    /// <summary>Übernimmt eine kurze WAV-Datei in den Tonordner und gibt ihren
    /// neuen Dateinamen zurück.</summary>
    public string Import(string sourcePath, string kind)
    {
        if (!Path.GetExtension(sourcePath).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bitte eine WAV-Datei wählen.");
        var info = new FileInfo(sourcePath);
        if (info.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("Die Datei ist zu groß. Für einen Klick oder Pieps reicht eine kurze WAV-Datei (höchstens 2 MB).");
        var bytes = File.ReadAllBytes(sourcePath);
        var wavInfo = GuestSounds.Describe(bytes);
        if (wavInfo is null)
            throw new InvalidDataException("Die Datei lässt sich nicht als WAV-Ton lesen.");
        if (wavInfo.Duration > TimeSpan.FromSeconds(3))
            throw new InvalidDataException("Der Ton ist länger als 3 Sekunden. Bitte einen kurzen Klick oder Pieps wählen.");

        Directory.CreateDirectory(_soundsFolder);
        // Name aus Art und Zeitstempel; ist er schon vergeben, wird hochgezählt.
        var baseName = $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}";
        var name = baseName + ".wav";
        var zähler = 2;
        while (File.Exists(Path.Combine(_soundsFolder, name)))
        {
            name = $"{baseName}-{zähler}.wav";
            zähler++;
        }
        File.WriteAllBytes(Path.Combine(_soundsFolder, name), bytes);
        return name;
    }

    /// <summary>Protokolliert nur den ersten Tonfehler; der Ton entfällt
    /// trotzdem jedes Mal still.</summary>
    private void ReportOnce(Exception e)
    {
        if (_reported) return;
        _reported = true;
        App.LogError(e);
    }

    public void Dispose() => (Output as IDisposable)?.Dispose();
}
