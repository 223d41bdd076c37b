using Fotobox.App.Media;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Media;
using SkiaSharp;

namespace Fotobox.App;

/// <summary>
/// Creates optional green-screen and mood renditions from saved originals. These helpers only write
/// new files, so operators can try effects without tampering with the print-safe source image.
/// </summary>
public sealed partial class EffectsService(string assetsFolder)
{
    private const int MaxBackgroundSide = 3000;
    private (string Key, SKImage Image)? _liveBackground;
    private readonly object _liveLock = new();
    private readonly Dictionary<(string, DateTime, int, int), byte[]> _smallImages = new();
    private readonly Dictionary<string, (DateTime, PreparedLut)> _looks = new();

    public string AssetsFolder { get; } = assetsFolder;

    /// <summary>Shown greenscreen and custom backgrounds whose source image is still present.</summary>
    public IReadOnlyList<BackgroundChoice> Backgrounds(AppSettings settings)
    {
        var result = settings.GreenScreenBackgrounds.Distinct().Select(Describe).OfType<BackgroundChoice>().ToList();
        // The first built-in backdrop is returned when nothing configured is usable, so callers
        // always get at least one choice.
        return result.Count > 0 ? result : [BuiltInBackgrounds.All[0]];
    }

    public BackgroundChoice? Describe(string id)
    {
        if (BuiltInBackgrounds.IsBuiltIn(id))
            return BuiltInBackgrounds.All.FirstOrDefault(b => b.Id == id);
        // Only a bare file name in the assets folder counts. An id containing a directory part
        // yields null.
        var ownFile = Path.GetFileName(id) == id && File.Exists(Path.Combine(AssetsFolder, id));
        return ownFile ? new BackgroundChoice(id, "Eigenes Bild") : null;
    }

    public string ResolveBackground(AppSettings settings, string? id)
    {
        var available = Backgrounds(settings);
        // An unknown or null id falls back to the first available backdrop. Backgrounds never
        // returns an empty list, so [0] is always present.
        return available.FirstOrDefault(b => b.Id == id)?.Id ?? available[0].Id;
    }

    /// <summary>
    /// Resolves the grading chosen for this picture. A stale or missing choice falls back to the
    /// look configured by the operator, and finally to a plain image.
    /// </summary>
    public static string ResolveFilter(AppSettings settings, string? chosen)
    {
        if (IsKnownFilter(settings, chosen)) return chosen!;
        // A stale choice falls back to the configured look, then to no filter.
        return IsKnownFilter(settings, settings.PhotoFilter) ? settings.PhotoFilter : PhotoFilters.None;
    }

    /// <summary>True when the id is a built-in mood or one of the configured custom looks.</summary>
    private static bool IsKnownFilter(AppSettings settings, string? id)
        => id is not null && (PhotoFilters.All.Any(f => f.Value == id) || settings.CustomLooks.Any(l => l.File == id));

    /// <summary>The moods shown in configuration and at the print station.</summary>
    public IReadOnlyList<(string Id, string Name)> Filters(AppSettings settings)
        => [.. PhotoFilters.All, .. settings.CustomLooks.Where(l => LookAvailable(l.File))
            .DistinctBy(l => l.File).Select(l => (l.File, l.Label))];

    /// <summary>Mood choices shown to guests — minus whatever the operator keeps at the print stand.</summary>
    public IReadOnlyList<(string Id, string Name)> GuestFilters(AppSettings settings)
    {
        var all = Filters(settings);
        var hidden = settings.GuestHiddenFilters.ToHashSet();
        var visible = all.Where(f => !hidden.Contains(f.Id)).ToList();
        if (visible.Count > 0) return visible;
        // If the operator hides every mood, guests get only the mood that resolution would pick
        // anyway.
        var fallback = ResolveFilter(settings, null);
        return all.Where(f => f.Id == fallback).ToList();
    }

    /// <summary>Grading of a mood: colour curves, black level and addable grain. Null for a LUT mood.</summary>
    public static Grading? GradingOf(AppSettings settings, string id)
        => GradingPresets.Find(id)?.Grading.Copy()
           ?? settings.CustomLooks.FirstOrDefault(l => l.File == id)?.Grading?.Copy();

    public SKBitmap ApplyFilter(SKBitmap photo, AppSettings settings, string filter)
    {
        string id = ResolveFilter(settings, filter);
        var custom = settings.CustomLooks.FirstOrDefault(l => l.File == id);
        if (custom is not null)
        {
            // Strength is clamped to 0..100 and turned into a fraction. For example, 150 becomes
            // 1.0 and 40 becomes 0.4.
            double amount = Math.Clamp(custom.Strength, 0, 100) / 100.0;
            if (custom.Grading is not null)
                return GradingRenderer.Apply(photo, custom.Grading.Scaled(amount));
            // A LUT that cannot be prepared renders the picture as plain instead of failing.
            var lut = PreparedLook(id);
            return lut is null
                ? PhotoFilters.Apply(photo, PhotoFilters.None)
                : LutRenderer.Apply(photo, lut, amount);
        }
        return PhotoFilters.Apply(photo, id);
    }

    /// <summary>True when computing an adjusted image is needed; idle preview frames should avoid this work.</summary>
    public static bool Changes(AppSettings settings, string? filter)
        => settings.GreenScreenEnabled || ResolveFilter(settings, filter) != PhotoFilters.None;

    /// <summary>Like <see cref="Changes"/> but counts the configurable brightness lift as well.</summary>
    public static bool ChangesPhoto(AppSettings settings, string? filter)
        => Changes(settings, filter) || settings.PhotoBrighten;

    /// <summary>
    /// Pure green (0,177,64) is used when the configured colour does not parse. All sliders are
    /// clamped to 0..100.
    /// </summary>
    public static ChromaKeySettings KeySettings(AppSettings settings) => new(
        LayoutRenderer.ParseColor(settings.GreenScreenColor, new SKColor(0, 177, 64)),
        Math.Clamp(settings.GreenScreenTolerance, 0, 100),
        Math.Clamp(settings.GreenScreenSoftness, 0, 100),
        true,
        Math.Clamp(settings.GreenScreenSpill, 0, 100));

    /// <summary>
    /// Background source scaled down to its preview size. Only its dimensions decide the size —
    /// callers scale the picture's display frame by the same factor so that nothing changes shape.
    /// </summary>
    public SKBitmap LoadBackground(string id, int width, int height)
    {
        if (!BuiltInBackgrounds.IsBuiltIn(id))
        {
            string path = Path.Combine(AssetsFolder, Path.GetFileName(id));
            try
            {
                // The larger requested side is passed on, but never more than MaxBackgroundSide.
                return ImageTools.LoadUpright(path, Math.Min(MaxBackgroundSide, Math.Max(width, height)));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // The picture is gone or unreadable — fall back to the first built-in backdrop.
                id = BuiltInBackgrounds.All[0].Id;
            }
        }
        // The size is capped at 3000 on the longer side. For example, 6000×4000 gives a scale of
        // 0.5 and renders 3000×2000, while smaller requests keep scale 1. Max(1, …) keeps at least
        // one pixel.
        double scale = Math.Min(1, (double)MaxBackgroundSide / Math.Max(width, height));
        return BuiltInBackgrounds.Render(id, Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }

    /// <summary>
    /// Render one chosen arrangement: optional brightening, the backdrop keyed in behind the
    /// picture, the mood and finally sharpening.
    /// </summary>
    public SKBitmap Process(SKBitmap photo, AppSettings settings, string? backgroundId, string? filter)
    {
        SKBitmap? brightened = null;
        SKBitmap? keyed = null;
        try
        {
            if (settings.PhotoBrighten) brightened = PhotoCorrection.Apply(photo);
            SKBitmap source = brightened ?? photo;
            if (settings.GreenScreenEnabled)
            {
                // The backdrop is sized from the brightened source, which is the bitmap actually
                // keyed.
                using var background = LoadBackground(ResolveBackground(settings, backgroundId), source.Width, source.Height);
                keyed = ChromaKey.Composite(source, background, KeySettings(settings));
            }
            var result = ApplyFilter(keyed ?? source, settings, filter);
            // Sharpening changes the result bitmap in place.
            Sharpener.Apply(result, settings.Sharpening);
            return result;
        }
        finally
        {
            // Only the intermediates made here are disposed. The returned result belongs to the
            // caller, and photo stays with its owner.
            keyed?.Dispose();
            brightened?.Dispose();
        }
    }

    /// <summary>
    /// What the print stand shows for a just-taken picture: the brightness lift first, then the same
    /// keying and mood as a live frame.
    /// </summary>
    public byte[] ProcessShotPreview(byte[] jpeg, AppSettings settings, string? backgroundId, string? filter)
        => ProcessLiveFrame(settings.PhotoBrighten ? PhotoCorrection.Apply(jpeg) : jpeg, settings, backgroundId, filter);

    /// <summary>Writes the processed rendition of a saved picture to a new file.</summary>
    public void ProcessFile(string source, string target, AppSettings settings, string? backgroundId, string? filter)
    {
        using var photo = ImageTools.LoadUpright(source);
        using var result = Process(photo, settings, backgroundId, filter);
        SaveJpeg(result, target);
    }

    private static void SaveJpeg(SKBitmap bitmap, string target)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95);
        SaveRetry.WriteAtomic("Foto mit Green Screen oder Filter speichern", target, data.SaveTo);
    }

    /// <summary>
    /// For example, "IMG_1.jpg" becomes "IMG_1_Effekt.jpg" in the same folder.
    /// </summary>
    public static string EffectPath(string original)
        => Path.Combine(Path.GetDirectoryName(original)!, Path.GetFileNameWithoutExtension(original) + "_Effekt.jpg");

    /// <summary>Whole-canvas rendition for the live view. Idle frames pass through untouched.</summary>
    public byte[] ProcessLiveFrame(byte[] jpeg, AppSettings settings, string? backgroundId, string? filter)
    {
        // Idle frames return the very same array without decoding it.
        if (!Changes(settings, filter)) return jpeg;
        using var data = SKData.CreateCopy(jpeg);
        using var codec = SKCodec.Create(data);
        // An undecodable frame is passed through unchanged.
        if (codec is null) return jpeg;
        using var decoded = SKBitmap.Decode(codec);
        if (decoded is null) return jpeg;
        SKBitmap? keyed = null;
        try
        {
            if (settings.GreenScreenEnabled)
            {
                // The lock spans the cache swap and the composite, so one thread cannot dispose
                // the cached backdrop while another is still keying against it.
                lock (_liveLock)
                {
                    string id = ResolveBackground(settings, backgroundId);
                    // The frame size is part of the key, so a change in live resolution rebuilds
                    // the fitted backdrop instead of stretching the old one.
                    string key = $"{id}|{decoded.Width}x{decoded.Height}";
                    if (_liveBackground?.Key != key)
                    {
                        // The previous backdrop is disposed before its replacement is cached.
                        _liveBackground?.Image.Dispose();
                        _liveBackground = (key, FittedBackground(id, decoded.Width, decoded.Height));
                    }
                    keyed = ChromaKey.Composite(decoded, _liveBackground.Value.Image, KeySettings(settings));
                }
            }
            using var result = ApplyFilter(keyed ?? decoded, settings, filter);
            using var encoded = result.Encode(SKEncodedImageFormat.Jpeg, 85);
            return encoded.ToArray();
        }
        finally
        {
            keyed?.Dispose();
        }
    }

    private SKImage FittedBackground(string id, int width, int height)
    {
        using var background = LoadBackground(id, width, height);
        background.SetImmutable();
        using var image = SKImage.FromBitmap(background);
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        // The cropped source rectangle is drawn over the whole target, so the backdrop fills it
        // without changing shape.
        var (sx, sy, sw, sh) = PrintFormats.CoverCrop(background.Width, background.Height, width, height);
        surface.Canvas.DrawImage(image, new SKRect(sx, sy, sx + sw, sy + sh), new SKRect(0, 0, width, height), ImageTools.Sampling(sw, width));
        return surface.Snapshot();
    }

    /// <summary>A small cached backdrop preview, cover-cropped to the given size.</summary>
    public byte[] Thumbnail(string id, int width = 240, int height = 160)
        => Cached(id, width, height, () =>
        {
            using var image = FittedBackground(id, width, height);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            return data.ToArray();
        });

    /// <summary>
    /// The source file of a user backdrop or prop can be replaced by the operator, and then its stale
    /// bytes must not be served — folding the modification time into the key makes replacing the
    /// picture invalidate this cache instead of hiding the new one.
    /// </summary>
    private byte[] Cached(string id, int width, int height, Func<byte[]> create)
    {
        string source = Path.Combine(AssetsFolder, Path.GetFileName(id));
        // Built-in items and missing files share the default stamp. Only a present user file
        // contributes its write time, so replacing it yields a new key.
        var stamp = (BuiltInBackgrounds.IsBuiltIn(id) || Media.Props.IsBuiltIn(id) || !File.Exists(source))
            ? default(DateTime)
            : File.GetLastWriteTimeUtc(source);
        var key = (id, stamp, width, height);
        // The bytes are built outside the lock, so two threads may both build the same entry; the
        // later write wins and both results are equal.
        lock (_smallImages)
            if (_smallImages.TryGetValue(key, out var cached)) return cached;
        byte[] bytes = create();
        lock (_smallImages)
        {
            // Once the cache holds more than 200 entries it is emptied completely rather than
            // trimmed, which bounds memory at the cost of rebuilding.
            if (_smallImages.Count > 200) _smallImages.Clear();
            _smallImages[key] = bytes;
        }
        return bytes;
    }

    // ---------- Custom looks (imported 3D LUTs) ----------

    public bool LookAvailable(string file)
        => file.StartsWith("grading-", StringComparison.Ordinal) && !CustomLook.IsLookFile(file) || CubeAvailable(file);

    private bool CubeAvailable(string file)
        => CustomLook.IsLookFile(file) && Path.GetFileName(file) == file
           && File.Exists(Path.Combine(AssetsFolder, file));

    /// <summary>Build a colour adjustment from the sample editor, refusing a full list.</summary>
    public static CustomLook CreateGradingLook(Grading grading, string? name, AppSettings settings)
    {
        // The same limit of 12 looks applies in ImportLook.
        if (settings.CustomLooks.Count >= 12)
            throw new InvalidDataException($"Es sind schon {12} eigene Looks in der Liste. Entferne zuerst einen, den du nicht mehr brauchst.");
        string label = (name ?? "").Trim();
        // Labels are cut to 40 characters, then trailing spaces are trimmed.
        if (label.Length > 40) label = label[..40].TrimEnd();
        string baseId = "grading-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string id = baseId;
        int n = 2;
        while (settings.CustomLooks.Any(l => l.File == id)) id = $"{baseId}-{n++}";
        return new CustomLook { File = id, Name = label.Length > 0 ? label : "Eigenes Grading", Strength = 100, Grading = grading.Cleaned() };
    }

    /// <summary>
    /// Copy a .cube file into the assets folder and describe it as a selectable mood. The LUT is
    /// parsed first, oversized files are refused, and a file already in the list is rejected.
    /// </summary>
    public CustomLook ImportLook(string sourcePath, AppSettings settings)
    {
        if (!CustomLook.IsLookFile(sourcePath))
            throw new InvalidDataException("Bitte eine .cube-Datei wählen (3D-LUT, z. B. aus Lightroom, Photoshop oder Capture One exportiert).");
        if (settings.CustomLooks.Count >= 12)
            throw new InvalidDataException($"Es sind schon {12} eigene Looks in der Liste. Entferne zuerst einen, den du nicht mehr brauchst.");
        // The size is checked before the whole file is read into memory; the limit is 80 MiB.
        if (new FileInfo(sourcePath).Length > 80L * 1024 * 1024)
            throw new InvalidDataException("Die Datei ist zu groß für einen Look. Bitte als .cube mit höchstens 65 Stufen (LUT_3D_SIZE 65) exportieren.");
        byte[] data = File.ReadAllBytes(sourcePath);
        // The file is parsed before anything is copied, so an invalid LUT throws and leaves the
        // assets folder untouched.
        var lut = CubeLut.Parse(data);
        foreach (var existing in settings.CustomLooks)
        {
            string path = Path.Combine(AssetsFolder, Path.GetFileName(existing.File));
            // Comparing lengths first means only files of equal size are read back for a
            // byte-by-byte comparison.
            if (CubeAvailable(existing.File) && new FileInfo(path).Length == data.Length
                && File.ReadAllBytes(path).AsSpan().SequenceEqual(data))
                throw new InvalidDataException("Diesen Look gibt es schon in der Liste („" + existing.Label + "“).");
        }
        Directory.CreateDirectory(AssetsFolder);
        string baseName = "look-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string name = baseName + ".cube";
        // Files imported within the same second get suffixes -2, -3 and so on.
        for (int n = 2; File.Exists(Path.Combine(AssetsFolder, name)); n++) name = baseName + "-" + n + ".cube";
        string target = Path.Combine(AssetsFolder, name);
        // Writing to .tmp and then moving means a half-written file never carries the .cube name.
        File.WriteAllBytes(target + ".tmp", data);
        File.Move(target + ".tmp", target);
        // The LUT's own title is preferred, then the source file name; underscores become spaces.
        string title = (lut.Title ?? Path.GetFileNameWithoutExtension(sourcePath)).Replace('_', ' ').Trim();
        if (title.Length > 40) title = title[..40].TrimEnd();
        return new CustomLook { File = name, Name = title, Strength = 100 };
    }

    // ---------- Props ----------

    /// <summary>Everything placeable for a picture, including the operator's own photos.</summary>
    public IReadOnlyList<PropDefinition> Props(AppSettings settings)
    {
        var disabled = settings.DisabledProps.ToHashSet();
        var result = Media.Props.All.Where(p => !disabled.Contains(p.Id)).ToList();
        // Duplicate file entries are listed once, and disabling applies to own pictures as well.
        foreach (var file in settings.PropImages.Distinct())
        {
            if (disabled.Contains(file)) continue;
            if (OwnPropDefinition(file) is { } own) result.Add(own);
        }
        return result;
    }

    /// <summary>An own prop picture's upright proportions, or null when the file is missing or unreadable.</summary>
    public PropDefinition? OwnPropDefinition(string file)
    {
        // Only a bare file name is accepted, so the lookup stays inside the assets folder.
        if (Path.GetFileName(file) != file) return null;
        string path = Path.Combine(AssetsFolder, file);
        try
        {
            using var codec = File.Exists(path) ? SKCodec.Create(path) : null;
            // A zero side would make the ratio divide by zero, so such a file counts as
            // unreadable.
            if (codec is null || codec.Info.Height == 0 || codec.Info.Width == 0) return null;
            // These four orientations are stored rotated by 90°, so width and height swap. For
            // example, a 4000×3000 file tagged LeftTop yields a ratio of 3000/4000 = 0.75.
            bool rotated = codec.EncodedOrigin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            int width = rotated ? codec.Info.Height : codec.Info.Width, height = rotated ? codec.Info.Width : codec.Info.Height;
            return new PropDefinition(file, "Eigene Requisite", (float)width / height);
        }
        catch (IOException) { return null; }
    }

    public SKBitmap? LoadOwnProp(string file, int maxSide = 1600)
    {
        if (Path.GetFileName(file) != file) return null;
        try
        {
            string path = Path.Combine(AssetsFolder, file);
            return File.Exists(path) ? ImageTools.LoadUpright(path, maxSide) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>A prop rendered to transparent PNG for display in the prop chooser.</summary>
    public byte[] PropPng(string id, int width)
        => Cached(id, width, 0, () =>
        {
            if (Media.Props.IsBuiltIn(id)) return Media.Props.RenderPng(id, width);
            // The prop is loaded at up to twice the display width before being scaled down.
            using var photo = LoadOwnProp(id, width * 2);
            // A missing or unreadable own prop shows the first built-in prop instead.
            if (photo is null) return Media.Props.RenderPng(Media.Props.All[0].Id, width);
            // The aspect ratio is kept. For example, a 1200×800 picture at width 240 gives a
            // height of 160, and Max(1, …) keeps a very wide picture at least one pixel tall.
            int height = Math.Max(1, photo.Height * width / photo.Width);
            using var small = photo.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), ImageTools.Sampling(photo.Width, width))!;
            using var data = small.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        });

    /// <summary>Lay props onto the final image. Everything else about the picture stays as it is.</summary>
    public void ApplyProps(string source, string target, IReadOnlyList<PlacedProp> props, IReadOnlyList<SKRect>? areas = null)
    {
        using var photo = ImageTools.LoadUpright(source);
        using var surface = SKSurface.Create(new SKImageInfo(photo.Width, photo.Height));
        var canvas = surface.Canvas;
        canvas.DrawBitmap(photo, 0, 0);
        if (areas is null)
        {
            Media.Props.Apply(canvas, photo.Width, photo.Height, props, id =>
                LoadOwnProp(id, Math.Max(photo.Width, photo.Height)));
        }
        else
        {
            // Each picture area is given the whole prop set, clipped to that area.
            foreach (var cell in areas)
            {
                // Areas are fractions of the image. For example, a cell from 0.5 to 1.0 on a
                // 4000-pixel-wide image spans x 2000..4000.
                var area = new SKRect(cell.Left * photo.Width, cell.Top * photo.Height, cell.Right * photo.Width, cell.Bottom * photo.Height);
                canvas.Save();
                canvas.ClipRect(area);
                // Props are laid out in the cell's own coordinates. Save and Restore undo the clip
                // and the shift before the next cell.
                canvas.Translate(area.Left, area.Top);
                Media.Props.Apply(canvas, (int)Math.Round(area.Width), (int)Math.Round(area.Height), props, id =>
                    LoadOwnProp(id, Math.Max(photo.Width, photo.Height)));
                canvas.Restore();
            }
        }
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
        SaveRetry.WriteAtomic("Foto mit Requisiten speichern", target, data.SaveTo);
    }

    /// <summary>
    /// For example, "IMG_1.jpg" becomes "IMG_1_Requisiten.jpg" in the same folder.
    /// </summary>
    public static string PropsPath(string original)
        => Path.Combine(Path.GetDirectoryName(original)!, Path.GetFileNameWithoutExtension(original) + "_Requisiten.jpg");
}
