/*
 * Simulates a camera without hardware: connecting only sets a flag, and both the live frame and
 * the capture come from Render, which draws a gradient with a circle that moves over time and
 * encodes it as JPEG. SetExposureAsync stores the requested exposure in _exposure.
 * GetExposureStateAsync reports that exposure, filling gaps with the default values, and Render
 * turns it into a brightness change of the finished image. Every step is appended to a bounded
 * protocol under a lock. The offered choices are the standard labels of the CanonExposure tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Camera;

/// <summary>
/// Eine simulierte Kamera für den Betrieb ohne Spiegelreflexkamera: erzeugt ein bewegtes
/// Farbfeld als Live-Bild und schreibt beim Auslösen ein solches Standbild. Macht den
/// gesamten Ablauf ohne angeschlossene Hardware durchspielbar. Die ausgeführten Schritte
/// werden in <see cref="Protocol"/> aufgezeichnet.
/// </summary>
public sealed class DemoCamera : ICamera, IDisposable
{
    /// <summary>
    /// Drives the circle: its centre swings by sin(t) times 30 % of the width around the middle,
    /// one full swing about every 6.3 s.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Die Belichtungswerte, die die Simulation meldet, solange keine eingestellt sind; sie
    /// sind zugleich der Bezugspunkt der simulierten Helligkeit.
    /// </summary>
    public const string DefaultIso = "400";
    public const string DefaultShutter = "1/125 s";
    public const string DefaultAperture = "f/8";

    /// <summary>
    /// Note and the Protocol getter both lock on this list, and the getter hands out a copy, so
    /// callers can enumerate it while new steps are added.
    /// </summary>
    private readonly List<string> _protocol = [];
    /// <summary>
    /// All four fields null mean "nothing set": state queries then report the defaults, and Render
    /// leaves the brightness alone.
    /// </summary>
    private CameraExposure _exposure = new(null, null, null, null);

    /// <summary>Die ausgeführten Einstellungsschritte, jüngste zuletzt (höchstens 200).</summary>
    public IReadOnlyList<string> Protocol
    {
        get
        {
            lock (_protocol)
            {
                return [.. _protocol];
            }
        }
    }

    private void Note(string step)
    {
        lock (_protocol)
        {
            // Drops the oldest entry before adding, so the list never exceeds 200 steps.
            if (_protocol.Count >= 200)
            {
                _protocol.RemoveAt(0);
            }

            _protocol.Add(step);
        }
    }

    public string DisplayName => "Demo-Kamera (ohne Hardware)";

    public bool IsConnected { get; private set; }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        IsConnected = true;
        return Task.CompletedTask;
    }

    public Task StartLiveViewAsync(CancellationToken cancellationToken = default)
    {
        Note("Live-Bild an");
        return Task.CompletedTask;
    }

    public Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        Note("Live-Bild aus");
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> SetExposureAsync(CameraExposure exposure, CancellationToken cancellationToken = default)
    {
        // Replaces the whole exposure, so a field passed as null falls back to its default again
        // instead of keeping the earlier value.
        _exposure = exposure;
        Note($"Belichtung: {exposure}");
        // Die Simulation bietet jeden Wert an, es gibt keine Abweichung zum Wunschwert.
        return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    public Task RestoreExposureAsync(CancellationToken cancellationToken = default)
    {
        _exposure = new(null, null, null, null);
        Note("Belichtung zurück");
        return Task.CompletedTask;
    }

    public Task<ExposureChoices> GetExposureChoicesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Choices);

    /// <summary>Die stufengerechten Standardwerte der Canon-Tabellen.</summary>
    private static ExposureChoices Choices => new(
        CanonExposure.StandardLabels(ExposureProperty.Iso),
        CanonExposure.StandardLabels(ExposureProperty.Shutter),
        CanonExposure.StandardLabels(ExposureProperty.Aperture),
        CanonExposure.StandardLabels(ExposureProperty.Compensation));

    /// <summary>
    /// The mode is always reported as "M". Compensation is passed through without a default, so it
    /// can be null.
    /// </summary>
    public Task<CameraExposureState> GetExposureStateAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new CameraExposureState(
            "M", _exposure.Iso ?? DefaultIso, _exposure.Shutter ?? DefaultShutter, _exposure.Aperture ?? DefaultAperture,
            _exposure.Compensation, Choices));

    /// <summary>Belichtung in Stufen gegenüber ISO 400, 1/125 s und f/8 (kann negativ sein).</summary>
    private static double ExposureEv(CameraExposure exposure)
    {
        // Values that cannot be parsed fall back to the reference value and add 0 stops.
        // Compensation is not part of the sum. Example: ISO 800 at 1/250 s and f/8 gives 1 + (−1)
        // − 0 = 0, so the image is unchanged. ISO 400 at 1/125 s and f/5,6 gives −2·log2(0.7) ≈
        // +1.03, about one stop brighter.
        double iso = BelichtungsRegler.IsoZahl(exposure.Iso) ?? 400;
        double seconds = BelichtungsRegler.Sekunden(exposure.Shutter) ?? 1d / 125;
        double aperture = FNumber(exposure.Aperture) ?? 8;
        return Math.Log2(iso / 400) + Math.Log2(seconds * 125) - 2 * Math.Log2(aperture / 8);
    }

    /// <summary>
    /// "f/5,6" becomes "5.6" and then 5.6. Only a decimal point is allowed, so signs or group
    /// separators make parsing fail. Zero, negative or non-"f/" labels give null.
    /// </summary>
    private static double? FNumber(string? label) =>
        label is not null && label.StartsWith("f/", StringComparison.Ordinal)
            && double.TryParse(label[2..].Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out double f) && f > 0
            ? f : null;

    public Task<byte[]> GetLiveViewFrameAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Render(960, 640, "DEMO-KAMERA · LIVE"));

    public async Task TakePictureAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        Note("Auslösen");
        // A cancellation during the delay throws before the write, so no file is created.
        await Task.Delay(300, cancellationToken).ConfigureAwait(false); // kurze Auslöseverzögerung
        await File.WriteAllBytesAsync(targetPath, Render(3000, 2000, "DEMO-FOTO"), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
    }

    private byte[] Render(int width, int height, string label)
    {
        // Read once, so the circle position and the clock text belong to the same moment.
        float t = (float)_clock.Elapsed.TotalSeconds;
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        SKCanvas canvas = surface.Canvas;
        using (var background = new SKPaint())
        {
            background.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(width, height),
                [new SKColor(0x2B, 0x2D, 0x35), new SKColor(0x6B, 0x55, 0x3A)], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, width, height, background);

            using var circle = new SKPaint { Color = new SKColor(0xE3, 0xC0, 0x8F, 0xAA), IsAntialias = true };
            canvas.DrawCircle(
                width / 2f + MathF.Sin(t) * width * 0.3f,
                height / 2f,
                height * 0.18f, circle);
        }

        using (var font = new SKFont(SKTypeface.Default, height * 0.07f))
        using (var paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            canvas.DrawText(label, width * 0.05f, height * 0.13f, SKTextAlign.Left, font, paint);
            canvas.DrawText(DateTime.Now.ToString("HH:mm:ss"), width * 0.05f, height * 0.92f, SKTextAlign.Left, font, paint);
            if (!_exposure.IsEmpty)
            {
                using var small = new SKFont(SKTypeface.Default, height * 0.04f);
                // Joins only the non-null parts, for example "ISO 400 · 1/125 s" when no aperture
                // is set.
                string exposureLine = string.Join(" · ", new[] { (_exposure.Iso is null ? null : $"ISO {_exposure.Iso}"), _exposure.Shutter, _exposure.Aperture }.Where(v => v is not null));
                canvas.DrawText(exposureLine, width * 0.95f, height * 0.92f, SKTextAlign.Right, small, paint);
            }

            // Die eingestellte Belichtung wird als Helligkeitsänderung auf das fertige Bild abgebildet.
            using var snapshot = surface.Snapshot();
            double? ev = _exposure.IsEmpty ? null : ExposureEv(_exposure);
            // Below 0.01 stops the table pass is skipped and the first snapshot is encoded
            // directly.
            if (ev is not null && Math.Abs(ev.Value) > 0.01)
            {
                var lut = Core.Media.Helligkeit.Verstaerkung(ev.Value);
                // The same brightness table is used for red, green and blue, while Identity leaves
                // alpha untouched. The canvas is cleared and the snapshot is redrawn through this
                // filter, so the change applies to text and overlay as well.
                using var lutted = new SKPaint { ColorFilter = SKColorFilter.CreateTable(Identity, lut, lut, lut) };
                canvas.Clear();
                canvas.DrawImage(snapshot, 0, 0, lutted);
                using var image = surface.Snapshot();
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
                return data.ToArray();
            }

            // Ohne Belichtungsabweichung bleibt das Bild unverändert.
            using var encoded = snapshot.Encode(SKEncodedImageFormat.Jpeg, 90);
            return encoded.ToArray();
        }
    }

    /// <summary>Farbtabelle ohne Helligkeitsänderung für den Alphakanal.</summary>
    private static readonly byte[] Identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
}
