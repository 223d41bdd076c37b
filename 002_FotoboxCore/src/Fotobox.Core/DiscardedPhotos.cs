namespace Fotobox.Core;

/// <summary>
/// Verworfene Fotos wandern in die <c>verworfen</c>-Unterordner; <see cref="ResultLog.ForFolder"/> blendet sie aus den Ergebnissen aus.
/// </summary>
public static class DiscardedPhotos
{
    /// <summary>
    /// Both FolderFor and ResultLog's discarded check use this name, so renaming it changes which
    /// results are hidden.
    /// </summary>
    public const string FolderName = "verworfen";

    public static string FolderFor(string photoPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(photoPath))!, FolderName);

    /// <returns>Wohin die Datei verworfen wurde.</returns>
    public static string Discard(string photoPath)
    {
        // A missing file is returned unchanged and no folder is created.
        if (!File.Exists(photoPath)) return photoPath;
        string folder = Path.GetDirectoryName(Path.GetFullPath(photoPath))!;
        string stem = Path.GetFileNameWithoutExtension(photoPath);
        string target = FolderFor(photoPath);
        Directory.CreateDirectory(target);
        // The wildcard also matches names like "IMG.x.jpg". The filter keeps only files whose name
        // without extension equals the stem, so only companions sharing exactly that name move
        // along.
        var files = Directory.EnumerateFiles(folder, stem + ".*")
            .Where(f => Path.GetFileNameWithoutExtension(f).Equals(stem, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Begleitdateien behalten den gemeinsamen Namen; ist er im Zielordner belegt, wird fortlaufend nummeriert.
        string newStem = stem;
        // One suffix serves all companions, so they stay paired. It keeps counting until no
        // extension collides: stem, stem_2, stem_3.
        for (int n = 2; files.Any(f => File.Exists(Path.Combine(target, newStem + Path.GetExtension(f)))); n++)
            newStem = $"{stem}_{n}";
        string discarded = photoPath;
        foreach (string file in files)
        {
            string destination = Path.Combine(target, newStem + Path.GetExtension(file));
            // Overwrite is off, so a file that appears at the destination in the meantime makes
            // this throw.
            File.Move(file, destination, false);
            // Only the photo's own new path is returned, not the paths of its companions.
            if (Path.GetFullPath(file).Equals(Path.GetFullPath(photoPath), StringComparison.OrdinalIgnoreCase))
                discarded = destination;
        }
        return discarded;
    }
}
