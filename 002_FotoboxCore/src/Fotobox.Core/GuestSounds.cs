/*
 * Built-in guest sounds are synthesized as 16-bit mono PCM at 44.1 kHz and wrapped in a 44-byte
 * RIFF/WAVE header. Other WAV data can be inspected by `Describe` and scaled by `WithVolume`. Both
 * rely on `Chunks`, which walks the RIFF chunks to locate "fmt " and "data".
 */
using System.Buffers.Binary;

namespace Fotobox.Core;

/// <summary>Die Töne der Benutzerseite.</summary>
public enum GuestSound
{
    /// <summary>Pieps jeder Countdown-Sekunde.</summary>
    Countdown,
    /// <summary>Der höhere Pieps der letzten Sekunde.</summary>
    CountdownLast,
    /// <summary>Der Auslöser-Klick.</summary>
    Shutter,
    /// <summary>Das Bild ist fertig.</summary>
    Done,
}

/// <summary>Was sich aus einer WAV-Datei ablesen lässt.</summary>
public sealed record WavInfo(int BitsPerSample, TimeSpan Duration);

/// <summary>Die eingebauten Töne als WAV und das Nötigste zum Umgang mit WAV-Daten.</summary>
public static class GuestSounds
{
    /// <summary>
    /// Used both for synthesis and in the header's sample rate and byte rate.
    /// </summary>
    private const int Rate = 44100;

    /// <summary>Der mitgelieferte Ton als WAV (16 Bit, mono).</summary>
    public static byte[] BuiltIn(GuestSound sound) => sound switch
    {
        GuestSound.Countdown => Wav(Tone(880, 0.12)),
        GuestSound.CountdownLast => Wav(Tone(1320, 0.22)),
        GuestSound.Shutter => Wav(Click()),
        _ => Wav(Tone(660, 0.16).Concat(Tone(990, 0.32)).ToArray()),
    };

    /// <summary>Liest Format und Länge einer WAV-Datei; null, wenn es keine lesbare PCM-WAV ist.</summary>
    public static WavInfo? Describe(byte[] wav)
    {
        // Both chunks must exist, and "fmt " needs its 16-byte base part for the fields read
        // below.
        if (Chunks(wav) is not ({ } format, { } data) || format.Length < 16)
        {
            return null;
        }

        var fmt = wav.AsSpan(format.Start);
        var tag = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
        var rate = BinaryPrimitives.ReadInt32LittleEndian(fmt[4..]);
        var bytesPerSecond = BinaryPrimitives.ReadInt32LittleEndian(fmt[8..]);
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
        // Format tag 1 is plain PCM and 0xFFFE is the extensible form. Anything else is rejected.
        if (tag is not (1 or 0xFFFE) || channels == 0 || rate <= 0 || bytesPerSecond <= 0)
        {
            return null;
        }

        // Duration is data bytes divided by byte rate. The built-in countdown beep gives 10584 /
        // 88200 = 0.12 s.
        return new WavInfo(bits, TimeSpan.FromSeconds((double)data.Length / bytesPerSecond));
    }

    /// <summary>Eine Kopie in der Lautstärke 0–100; Formate außer 8 und 16 Bit bleiben, wie sie sind.</summary>
    public static byte[] WithVolume(byte[] wav, int volume)
    {
        volume = Math.Clamp(volume, 0, 100);
        // At full volume or with unreadable data, the same array is returned, not a copy.
        if (volume == 100 || Describe(wav) is not { } info || Chunks(wav) is not (_, { } data))
        {
            return wav;
        }

        var copy = (byte[])wav.Clone();
        var factor = volume / 100d;
        var end = data.Start + data.Length;
        if (info.BitsPerSample == 16)
        {
            // `i + 1 < end` skips a trailing odd byte rather than reading half a sample.
            for (var i = data.Start; i + 1 < end; i += 2)
            {
                var sample = BinaryPrimitives.ReadInt16LittleEndian(copy.AsSpan(i));
                BinaryPrimitives.WriteInt16LittleEndian(copy.AsSpan(i), (short)(sample * factor));
            }
        }
        else if (info.BitsPerSample == 8)
        {
            for (var i = data.Start; i < end; i++)
            {
                // 8-bit samples are unsigned around 128. At volume 50, the value 200 becomes 128 +
                // 72 × 0.5 = 164.
                copy[i] = (byte)(128 + (copy[i] - 128) * factor);
            }
        }

        return copy;
    }

    /// <summary>Lage der Abschnitte „fmt “ und „data“ einer RIFF-WAVE-Datei.</summary>
    private static ((int Start, int Length)?, (int Start, int Length)?) Chunks(byte[] wav)
    {
        // Without the RIFF and WAVE markers in the first 12 bytes, neither chunk is found.
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        {
            return (null, null);
        }

        (int, int)? format = null, data = null;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4));
            if (length < 0)
            {
                break;
            }

            var start = at + 8;
            // A chunk that claims more bytes than remain is cut to what the array actually holds.
            var inside = Math.Min(length, wav.Length - start);
            if (wav.AsSpan(at, 4).SequenceEqual("fmt "u8))
            {
                format = (start, inside);
            }
            else if (wav.AsSpan(at, 4).SequenceEqual("data"u8))
            {
                data = (start, inside);
            }

            // RIFF pads odd-length chunks with one byte, which is skipped here. A later chunk with
            // the same name replaces an earlier one.
            at = start + length + (length & 1);
        }

        return (format, data);
    }

    /// <summary>Ein Sinuston mit weichem Ein- und Ausklang.</summary>
    private static short[] Tone(double frequency, double seconds)
    {
        var count = (int)(Rate * seconds);
        var samples = new short[count];
        // 441 samples, so the tone ramps up over its first 10 ms and down over its last 10 ms,
        // avoiding clicks at the edges.
        var fade = Rate * 0.01;
        for (var i = 0; i < count; i++)
        {
            var envelope = Math.Min(1, Math.Min(i / fade, (count - i) / fade));
            // Peak amplitude is 60 % of full scale.
            samples[i] = (short)(Math.Sin(2 * Math.PI * frequency * i / Rate) * envelope * 0.6 * short.MaxValue);
        }

        return samples;
    }

    /// <summary>Ein kurzes, schnell abklingendes Rauschen, wie ein Verschluss.</summary>
    private static short[] Click()
    {
        // The fixed seed makes the shutter noise identical on every call.
        var random = new Random(7);
        var count = (int)(Rate * 0.08);
        var samples = new short[count];
        for (var i = 0; i < count; i++)
        {
            // Exponential decay with a time constant of 12 ms (529.2 samples), over a total of
            // 3528 samples.
            var envelope = Math.Exp(-i / (Rate * 0.012));
            samples[i] = (short)((random.NextDouble() * 2 - 1) * envelope * 0.8 * short.MaxValue);
        }

        return samples;
    }

    private static byte[] Wav(short[] samples)
    {
        var wav = new byte[44 + samples.Length * 2];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size field counts everything after its own 8-byte header.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], wav.Length - 8);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], Rate);
        // Byte rate and block align follow from mono 16-bit: 2 bytes per frame, 88200 per second.
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], Rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], samples.Length * 2);
        for (var i = 0; i < samples.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], samples[i]);
        }

        return wav;
    }
}
