namespace Fotobox.Core;

/// <summary>Ergebnis der Sitzungsordner-Vorbereitung: der tatsächlich verwendete Pfad und ggf. eine Warnung.</summary>
public sealed record SessionFolder(string Path, string? Warning);

/// <summary>Legt die Sitzungsordner für die aufgenommenen Fotos an.</summary>
/// <param name="defaultRoot">Basisordner, der verwendet wird, wenn keiner eingestellt ist
/// bzw. der gewählte Ordner nicht erreichbar ist.</param>
public sealed class PhotoStorage(string defaultRoot)
{
    /// <summary>Ordnername, unter dem die Anwendung auf dem Desktop eigene Fotos ablegt.</summary>
    public const string DefaultFolderName = "Fotobox";

    /// <summary>Vorgeschlagener Ordner für eigene Fotos: „Fotobox" auf dem Desktop.</summary>
    public static string DesktopRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify), DefaultFolderName);

    public string DefaultRoot { get; } = defaultRoot;

    /// <summary>Basisordner aus den Einstellungen (leer/Whitespace ⇒ <see cref="DefaultRoot"/>).</summary>
    public string RootFor(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.PhotoFolder) ? DefaultRoot : settings.PhotoFolder;

    /// <summary>
    /// Legt <c>{Basisordner}\{yyyy-MM-dd}</c> an. Ist der Basisordner nicht nutzbar (Laufwerk
    /// nicht erreichbar, keine Rechte usw.), wird auf <see cref="DefaultRoot"/> ausgewichen
    /// und eine Warnung zurückgegeben. Scheitert auch dieser, wird die Ausnahme durchgereicht.
    /// </summary>
    public SessionFolder Prepare(AppSettings settings, DateTime now)
    {
        // One folder per calendar day, so every session on the same day lands in the same folder.
        var dateFolder = now.ToString("yyyy-MM-dd");
        var root = RootFor(settings);
        try
        {
            // CreateDirectory also creates missing parent folders and succeeds if the folder
            // already exists, so repeated calls on the same day are fine.
            var dir = Directory.CreateDirectory(Path.Combine(root, dateFolder));
            return new SessionFolder(dir.FullName, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Falling back to the same root would fail the same way, so the original exception is
            // rethrown with its stack trace intact.
            if (root == DefaultRoot)
            {
                throw;
            }
            // Outside the try block, so if the default root fails too, the exception goes to the
            // caller.
            var fallback = Directory.CreateDirectory(Path.Combine(DefaultRoot, dateFolder)).FullName;
            return new SessionFolder(
                fallback,
                $"Der gewählte Ordner ist nicht erreichbar ({ex.Message}). Fotos werden in {fallback} gespeichert.");
        }
    }

    /// <summary>
    /// Dateiname <c>{prefix}_yyyy-MM-dd_HH-mm-ss{ext}</c>; bei Kollision wird im selben Sekundentakt
    /// ein Zähler angehängt (<c>_2</c>, <c>_3</c>, …). <paramref name="prefix"/> ist der Galerie-Name,
    /// <paramref name="extension"/> der Container des kodierten Bildes.
    /// </summary>
    public static string NextPhotoPath(string folder, DateTime now, string extension = ".jpg",
        string prefix = "Foto")
    {
        var baseName = $"{prefix}_{now:yyyy-MM-dd_HH-mm-ss}";
        var path = Path.Combine(folder, baseName + extension);
        // Counter starts at 2: the first photo in a second has no suffix, the second gets "_2",
        // the third "_3".
        var counter = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName}_{counter}{extension}");
            counter++;
        }
        return path;
    }
}
