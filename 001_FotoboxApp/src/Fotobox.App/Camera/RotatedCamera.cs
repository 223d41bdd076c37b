/*
 * Wraps another camera so that live-view frames and captured photos come out turned by a fixed
 * right angle, while every other call passes straight through to the wrapped camera. Rotation
 * decodes the JPEG with SkiaSharp, draws it onto a canvas turned about its centre and re-encodes
 * it. Live frames are rotated in memory at quality 85. Captured files are read back, rotated at
 * quality 95 and rewritten through SaveRetry.WriteAtomic. Angles are normalized first, and any
 * angle other than 90, 180 or 270 becomes 0, which skips all of this work.
 */
using SkiaSharp;
using Fotobox.Core;

namespace Fotobox.App.Camera;

public sealed class RotatedCamera : ICamera
{
    public RotatedCamera(ICamera inner, int degrees)
    {
        Inner = inner;
        // Storing the normalized angle means -90 is kept as 270 and 45 as 0.
        Degrees = CameraRotation.Normalize(degrees);
    }

    public ICamera Inner { get; }
    public int Degrees { get; }
    public string DisplayName => Inner.DisplayName;
    public bool IsConnected => Inner.IsConnected;

    public Task ConnectAsync(CancellationToken cancellationToken = default) =>
        Inner.ConnectAsync(cancellationToken);

    public Task StartLiveViewAsync(CancellationToken cancellationToken = default) =>
        Inner.StartLiveViewAsync(cancellationToken);

    public Task StopLiveViewAsync(CancellationToken cancellationToken = default) =>
        Inner.StopLiveViewAsync(cancellationToken);

    public async Task<byte[]?> GetLiveViewFrameAsync(CancellationToken cancellationToken = default)
    {
        var frame = await Inner.GetLiveViewFrameAsync(cancellationToken).ConfigureAwait(false);
        if (frame == null)
        {
            return null;
        }

        // Decoding and re-encoding run on the thread pool, so the awaiting caller is not blocked
        // by image work.
        return await Task.Run(
                () => CameraRotation.Rotate(frame, Degrees, quality: 85),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        await Inner.TakePictureAsync(targetPath, cancellationToken).ConfigureAwait(false);
        // The file is rotated only after the inner camera has written it. CancellationToken.None
        // keeps a late cancellation from skipping the rotation of an already captured photo.
        await Task.Run(
                () => CameraRotation.RotateFile(targetPath, Degrees),
                CancellationToken.None)
            .ConfigureAwait(false);
    }

    public Task<IReadOnlyList<string>> SetExposureAsync(
        CameraExposure exposure,
        CancellationToken cancellationToken = default) =>
        Inner.SetExposureAsync(exposure, cancellationToken);

    public Task RestoreExposureAsync(CancellationToken cancellationToken = default) =>
        Inner.RestoreExposureAsync(cancellationToken);

    public Task<ExposureChoices> GetExposureChoicesAsync(
        CancellationToken cancellationToken = default) =>
        Inner.GetExposureChoicesAsync(cancellationToken);

    public Task<CameraExposureState> GetExposureStateAsync(
        CancellationToken cancellationToken = default) =>
        Inner.GetExposureStateAsync(cancellationToken);

    /// <summary>
    /// Disposing this wrapper does not dispose Inner.
    /// </summary>
    public void Dispose()
    {
    }
}

public static class CameraRotation
{
    public static int Normalize(int degrees)
    {
        // Adding 360 before the second modulo folds negative values: -90 % 360 is -90, plus 360
        // gives 270. Likewise, 450 reduces to 90.
        var normalized = ((degrees % 360) + 360) % 360;
        return normalized is 90 or 180 or 270 ? normalized : 0;
    }

    /// <summary>
    /// Returns a rotated JPEG. Returns the source unchanged when no rotation is needed.
    /// </summary>
    public static byte[] Rotate(byte[] jpeg, int degrees, int quality)
    {
        degrees = Normalize(degrees);
        if (degrees == 0)
        {
            return jpeg;
        }

        using var data = SKData.CreateCopy(jpeg);
        using var codec = SKCodec.Create(data);
        // Bytes that cannot be decoded yield the original array instead of an exception.
        using var source = codec == null ? null : SKBitmap.Decode(codec);
        if (source == null)
        {
            return jpeg;
        }

        // Quarter turns swap the dimensions, so a 1920x1080 frame becomes 1080x1920.
        var swap = degrees != 180;
        using var rotated = new SKBitmap(
            swap ? source.Height : source.Width,
            swap ? source.Width : source.Height,
            isOpaque: false);
        using (var canvas = new SKCanvas(rotated))
        {
            // Moving to the target centre, rotating, then shifting back by half the source size
            // places the source centre on the target centre.
            canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
            canvas.RotateDegrees(degrees);
            canvas.Translate(-source.Width / 2f, -source.Height / 2f);
            canvas.DrawBitmap(source, 0, 0);
        }

        using var encoded = rotated.Encode(SKEncodedImageFormat.Jpeg, quality);
        return encoded.ToArray();
    }

    public static void RotateFile(string path, int degrees)
    {
        // Returning early here avoids reading and rewriting the file when there is nothing to
        // rotate.
        if (Normalize(degrees) == 0)
        {
            return;
        }

        var rotated = Rotate(File.ReadAllBytes(path), degrees, quality: 95);
        SaveRetry.WriteAtomic("Gedrehtes Foto speichern", path, rotated);
    }
}
