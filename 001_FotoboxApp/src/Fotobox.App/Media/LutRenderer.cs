/*
 * Turns a parsed CUBE table into read-only lookup tables and applies them to 8-bit photos with a
 * blend strength. PreparedLut samples the 1D channel curves at all 256 input values, using
 * identity when the table has none, and with a 3D table it passes those curve outputs through the
 * 3D domain to precompute the grid offset and interpolation fraction per channel and byte. The 1D
 * curve therefore acts before the 3D lookup. LutRenderer.Apply normalizes the pixel format and
 * clamps the strength, then Run walks row blocks in parallel; every task reads the same
 * PreparedLut, which no method changes after construction.
 */
using System.Numerics;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App.Media;

/// <summary>CUBE-Tabelle für die Lookup-Schleife aufbereitet: die 1D-Kanalkurven als 256er-Tabellen, die 3D-LUT als
/// flache Stützstellenliste mit je Kanal vorberechneten Offsets und Interpolationsanteilen.</summary>
public sealed class PreparedLut
{
    /// <summary>
    /// Null when the table has no 3D part; Is3D and Lookup both branch on this.
    /// </summary>
    private readonly Vector4[]? _grid;
    private readonly int _size;

    // 3D-Pfad: Offset und Anteil je Kanal und Eingangswert vorab berechnet.
    private readonly int[] _offR = new int[256], _offG = new int[256], _offB = new int[256];
    private readonly float[] _fracR = new float[256], _fracG = new float[256], _fracB = new float[256];
    /// <summary>
    /// Assigned only on the curve-only path and read only when _grid is null.
    /// </summary>
    private readonly float[] _curveR, _curveG, _curveB;

    public PreparedLut(CubeLut lut)
    {
        var curveR = new float[256]; var curveG = new float[256]; var curveB = new float[256];
        for (var channel = 0; channel < 3; channel++)
        {
            var table = channel == 0 ? curveR : channel == 1 ? curveG : curveB;
            for (var value = 0; value < 256; value++)
            {
                // Without a 1D table the curve is the identity, e.g. byte 51 gives 0.2.
                table[value] = lut.Has1D ? Curve(lut, channel, value / 255f) : value / 255f;
            }
        }
        if (!lut.Has3D)
        {
            _curveR = curveR; _curveG = curveG; _curveB = curveB;
            return;
        }
        // Stays 0 for curve-only tables.
        _size = lut.Size3D;
        var source = lut.Table3D;
        _grid = new Vector4[_size * _size * _size];
        for (var index = 0; index < _grid.Length; index++)
        {
            // Table3D holds three floats per grid point; W is padding so Lerp works on Vector4.
            _grid[index] = new Vector4(source[index * 3], source[index * 3 + 1], source[index * 3 + 2], 0);
        }
        var strides = new[] { 1, _size, _size * _size };
        var sources = new[] { curveR, curveG, curveB };
        var offsets = new[] { _offR, _offG, _offB };
        var fractions = new[] { _fracR, _fracG, _fracB };
        for (var channel = 0; channel < 3; channel++)
        {
            var min = lut.DomainMin3D[channel];
            var range = lut.DomainMax3D[channel] - min;
            for (var value = 0; value < 256; value++)
            {
                // Example: size 33, domain 0..1, curve value 0.5 gives position 16, index 16,
                // fraction 0; value 1.0 gives position 32, index capped to 31, fraction 1, which
                // lands exactly on the last grid point.
                var position = Math.Clamp((sources[channel][value] - min) / range, 0f, 1f) * (_size - 1);
                // Capping at size-2 keeps index+1 inside the table, so the top edge interpolates
                // fully instead of reading past it.
                var index = Math.Min((int)position, _size - 2);
                offsets[channel][value] = index * strides[channel];
                fractions[channel][value] = position - index;
            }
        }
    }

    public bool Is3D => _grid is not null;

    /// <summary>
    /// Same domain mapping as the 3D path, over Table1D stored as interleaved RGB triplets, hence
    /// index*3+channel.
    /// </summary>
    private static float Curve(CubeLut lut, int channel, float x)
    {
        var size = lut.Size1D;
        var min = lut.DomainMin1D[channel];
        var position = Math.Clamp((x - min) / (lut.DomainMax1D[channel] - min), 0f, 1f) * (size - 1);
        var index = Math.Min((int)position, size - 2);
        var fraction = position - index;
        var low = lut.Table1D[index * 3 + channel];
        var high = lut.Table1D[(index + 1) * 3 + channel];
        return low + (high - low) * fraction;
    }

    /// <summary>Ohne 3D-Tabelle die Kanalkurven, sonst trilineare Interpolation aus den Kanal-Vorwerten als
    /// <see cref="Vector4"/> (W immer 0).</summary>
    internal Vector4 Lookup(byte r, byte g, byte b)
    {
        if (_grid is null)
        {
            return new Vector4(_curveR[r], _curveG[g], _curveB[b], 0);
        }
        var grid = _grid;
        var size = _size;
        var square = size * size;
        // Sum of the three strided offsets is the flat index of the cube corner below the colour.
        var origin = _offR[r] + _offG[g] + _offB[b];
        float ri = _fracR[r], gi = _fracG[g], bi = _fracB[b];
        // Trilinear: four lerps along red on the cube edges, two along green, and a last one along
        // blue.
        var left = Vector4.Lerp(grid[origin], grid[origin + 1], ri);
        var right = Vector4.Lerp(grid[origin + size], grid[origin + size + 1], ri);
        var low = Vector4.Lerp(left, right, gi);
        left = Vector4.Lerp(grid[origin + square], grid[origin + square + 1], ri);
        right = Vector4.Lerp(grid[origin + square + size], grid[origin + square + size + 1], ri);
        var high = Vector4.Lerp(left, right, gi);
        return Vector4.Lerp(low, high, bi);
    }
}

/// <summary>Wendet eine aufbereitete CUBE-Tabelle mit wählbarer Stärke auf ein Foto an. Andere Farbformate als
/// RGBA/BGRA 8 Bit werden vorher nach <see cref="SKColorType.Rgba8888"/> umgewandelt; vormultiplizierte Pixel werden
/// für den Lookup entmultipliziert und danach wieder vormultipliziert. Die Zeilen laufen blockweise parallel.</summary>
public static class LutRenderer
{
    /// <summary>
    /// Returns a new bitmap that the caller must dispose; the converted copy, if any, is disposed
    /// here.
    /// </summary>
    public static SKBitmap Apply(SKBitmap photo, PreparedLut lut, double strength)
    {
        using var normalized = photo.ColorType is SKColorType.Bgra8888 or SKColorType.Rgba8888
            ? null
            : photo.Copy(SKColorType.Rgba8888) ?? throw new InvalidOperationException("Bild lässt sich für den Look nicht umwandeln.");
        var source = normalized ?? photo;
        // Strength outside 0..1 is clamped, so 1.5 acts as full strength and a negative value
        // returns an unchanged copy.
        var amount = (float)Math.Clamp(strength, 0, 1);
        if (amount <= 0)
        {
            return source.Copy();
        }
        // Same Info as the source, so Run writes the same color type, alpha type and size.
        var result = new SKBitmap(source.Info);
        Run(source, result, lut, amount);
        return result;
    }

    private static unsafe void Run(SKBitmap source, SKBitmap target, PreparedLut lut, float amount)
    {
        var width = source.Width;
        var height = source.Height;
        var srcBase = source.GetPixels();
        var dstBase = target.GetPixels();
        var srcRowBytes = source.RowBytes;
        var dstRowBytes = target.RowBytes;
        // BGRA stores blue first, so the red and blue byte positions swap while green and alpha
        // stay at 1 and 3.
        var red = source.ColorType == SKColorType.Bgra8888 ? 2 : 0;
        var blue = red == 2 ? 0 : 2;
        var premultiplied = source.AlphaType == SKAlphaType.Premul;
        // Volle Stärke: keine Mischung mit dem Original nötig.
        var full = amount >= 1f;
        var scale = new Vector4(255f);
        // Blöcke von rund 16k Pixeln je Aufgabe für Parallel.For.
        var rowsPerBlock = Math.Max(1, 16_384 / Math.Max(1, width));
        var blocks = (height + rowsPerBlock - 1) / rowsPerBlock;
        Parallel.For(0, blocks, block =>
        {
            var end = Math.Min(height, (block + 1) * rowsPerBlock);
            for (var row = block * rowsPerBlock; row < end; row++)
            {
                // Row offset computed in long so very large images don't overflow int.
                var input = (byte*)(srcBase + (nint)(row * (long)srcRowBytes));
                var output = (byte*)(dstBase + (nint)(row * (long)dstRowBytes));
                for (var column = 0; column < width; column++)
                {
                    var alpha = input[3];
                    var r = input[red];
                    var g = input[1];
                    var b = input[blue];
                    // Fully transparent pixels are copied as all four bytes at once and skip the
                    // lookup, which also avoids dividing by zero alpha.
                    if (alpha == 0)
                    {
                        *(int*)output = *(int*)input;
                        input += 4;
                        output += 4;
                        continue;
                    }
                    if (premultiplied && alpha != 255)
                    {
                        // Example: r 64 at alpha 128 becomes 64*255/128 = 127.
                        r = (byte)Math.Min(255, r * 255 / alpha);
                        g = (byte)Math.Min(255, g * 255 / alpha);
                        b = (byte)Math.Min(255, b * 255 / alpha);
                    }
                    // Lookup works in 0..1, so scaling by 255 returns to byte range.
                    var mapped = lut.Lookup(r, g, b) * scale;
                    if (!full)
                    {
                        var before = new Vector4(r, g, b, 0);
                        // Linear blend, e.g. original 100, mapped 200, amount 0.25 gives 125.
                        mapped = before + (mapped - before) * amount;
                    }
                    // Clamping before re-multiplying and casting keeps out-of-range LUT values
                    // from wrapping in the byte cast.
                    mapped = Vector4.Clamp(mapped, Vector4.Zero, scale);
                    if (premultiplied && alpha != 255)
                    {
                        mapped *= alpha / 255f;       // wieder vormultiplizieren
                    }
                    mapped += new Vector4(0.5f);      // runden statt abschneiden
                    output[red] = (byte)mapped.X;
                    output[1] = (byte)mapped.Y;
                    output[blue] = (byte)mapped.Z;
                    output[3] = alpha;                // Alpha bleibt unverändert
                    input += 4;
                    output += 4;
                }
            }
        });
    }
}
