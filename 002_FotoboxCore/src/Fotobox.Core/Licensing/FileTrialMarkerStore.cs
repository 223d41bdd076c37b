/*
 * Stores the trial marker as the whole text of one file and reads it back, giving null when the
 * file is absent.
 */
namespace Fotobox.Core.Licensing;

/// <summary>Sicherheitskopie der Testzeit als Datei.</summary>
public sealed class FileTrialMarkerStore : ITrialMarkerStore
{
    public string Path { get; }

    public FileTrialMarkerStore(string path) => Path = path;

    public string? Read() => File.Exists(Path) ? File.ReadAllText(Path) : null;

    public void Write(string marker)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The marker goes to a side file first and is then moved over the target, so the target is
        // replaced in one step rather than rewritten in place.
        var tempPath = Path + ".neu";
        File.WriteAllText(tempPath, marker);
        File.Move(tempPath, Path, overwrite: true);
    }
}
