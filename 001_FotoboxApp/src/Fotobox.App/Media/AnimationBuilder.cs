/*
 * Builds animated GIFs from either a list of photo files or a list of JPEG live-view frames, and
 * saves the result through SaveRetry.WriteAtomic. Each source image becomes a GifFrame via
 * ToFrame. From the second frame on, ToFrame is handed the first frame's width and height. A
 * boomerang appends the inner frames again in reverse before writing.
 */
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

public static partial class AnimationBuilder
{
    public const int MaxSide = 800;

    /// <summary>
    /// Photos are loaded upright and limited to MaxSide; delayMs applies equally to every frame.
    /// </summary>
    public static void BuildGif(IReadOnlyList<string> photos, string target, int delayMs = 600)
    {
        var frames = new List<GifFrame>();
        foreach (var path in photos)
        {
            using var bitmap = ImageTools.LoadUpright(path, MaxSide);
            frames.Add(ToFrame(bitmap, delayMs, first: false, size: frames.Count == 0 ? null : (frames[0].Width, frames[0].Height)));
        }
        Write(frames, target);
    }

    public static void BuildBoomerang(IReadOnlyList<byte[]> jpegFrames, string target, int delayMs = 70)
    {
        var live = new List<GifFrame>();
        foreach (var jpeg in jpegFrames)
        {
            // Frames that SKCodec cannot open, or that fail to decode, are skipped silently, so
            // the GIF may have fewer frames than were passed in.
            using var data = SKData.CreateCopy(jpeg);
            using var codec = SKCodec.Create(data);
            if (codec is null)
            {
                continue;
            }

            using var bitmap = SKBitmap.Decode(codec);
            if (bitmap is not null)
            {
                live.Add(ToFrame(bitmap, delayMs, first: false, size: live.Count == 0 ? null : (live[0].Width, live[0].Height)));
            }
        }

        if (live.Count == 0)
        {
            throw new InvalidDataException("Die Kamera hat keine Live-Bilder geliefert.");
        }

        // Laufweg vorwärts und rückwärts hält den Schnitt am Endpunkt unsichtbar.
        var frames = new List<GifFrame>(live);
        // With four live frames 0,1,2,3 this appends 2,1, giving 0,1,2,3,2,1. The first and last
        // frames are not repeated, so looping never shows a doubled frame.
        for (var i = live.Count - 2; i > 0; i--)
        {
            frames.Add(live[i]);
        }

        Write(frames, target);
    }

    private static void Write(IReadOnlyList<GifFrame> frames, string target)
    {
        // The target's folder is created first, so a fresh output path does not make the write
        // fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        SaveRetry.WriteAtomic("GIF oder Boomerang speichern", target,
            stream => Fotobox.Core.Media.GifEncoder.Write(stream, frames));
    }
}
