/*
 * Brightens or darkens photos with a gentle exposure correction computed from measured brightness
 * statistics. A tone curve derived from that EV value and the median is applied to red, green and
 * blue through a colour table.
 */
using Fotobox.App.Camera;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

public static class PhotoCorrection
{
    private static readonly byte[] Identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

    public static SKBitmap? Apply(SKBitmap photo) => Apply(photo, out _);

    public static SKBitmap? Apply(SKBitmap photo, out double ev)
    {
        var statistik = PhotoMeter.Measure(photo);
        ev = Fotobox.Core.Media.Helligkeit.SanfteKorrekturEv(statistik);
        // An EV of zero means no correction is needed, so callers get null instead of a copy.
        if (ev == 0)
        {
            return null;
        }

        var curve = Fotobox.Core.Media.Helligkeit.Kurve(ev, statistik.Median);
        var output = new SKBitmap(photo.Info);
        using var canvas = new SKCanvas(output);
        using var image = SKImage.FromBitmap(photo);
        // Alpha uses the identity table, so transparency is unchanged and only the colour channels
        // follow the curve.
        using var paint = new SKPaint { ColorFilter = SKColorFilter.CreateTable(Identity, curve, curve, curve) };
        canvas.DrawImage(image, 0, 0, paint);
        return output;
    }

    public static byte[] Apply(byte[] jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        if (bitmap is null)
        {
            return jpeg;
        }

        using var corrected = Apply(bitmap);
        using var encoded = corrected?.Encode(SKEncodedImageFormat.Jpeg, 90);
        // The original bytes are returned when decoding fails or no correction applies. Otherwise
        // the result is re-encoded as JPEG at quality 90.
        return encoded?.ToArray() ?? jpeg;
    }
}
