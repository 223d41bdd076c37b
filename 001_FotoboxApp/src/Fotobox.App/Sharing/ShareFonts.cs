using System.Collections.Concurrent;
using System.IO;
using Avalonia.Platform;

namespace Fotobox.App.Sharing;

/// <summary>
/// Schriften der Gast-Seiten im Veranstaltungsstil, vom Server unter /s/ ausgeliefert.
/// </summary>
internal static class ShareFonts
{
    public const string Script = "pinyon-script.ttf";
    public const string Classic = "cormorant-garamond.ttf";

    /// <summary>Ort der Schriften in den eingebundenen Ressourcen der Anwendung.</summary>
    private const string Area = "avares://Fotobox/Assets/Fonts/";
    private static readonly Dictionary<string, string> Files = new()
    {
        [Script] = "PinyonScript-Regular.ttf",
        [Classic] = "CormorantGaramond-VariableFont_wght.ttf",
    };
    /// <summary>
    /// Keyed by asset file name. A failed load stores null, so it is not retried for the process
    /// lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Loaded = new();

    /// <summary>
    /// Only names in Files reach the cache. Under concurrent first calls Load may run more than
    /// once, but only one result is kept.
    /// </summary>
    public static byte[]? Bytes(string name) =>
        Files.TryGetValue(name, out var file) ? Loaded.GetOrAdd(file, Load) : null;

    /// <summary>
    /// Loads and caches the whole file.
    /// </summary>
    public static bool Available(string name) => Bytes(name) is not null;

    /// <summary>
    /// Aus dem Avalonia-Ressourcenbestand. Ohne laufende Anwendung gibt es keinen
    /// registrierten AssetLoader, dann liest ein eigener. Lesefehler ergeben null.
    /// </summary>
    private static byte[]? Load(string file)
    {
        var uri = new Uri(Area + file);
        try
        {
            Stream stream;
            // Without a running application, the registered loader throws
            // InvalidOperationException.
            try { stream = AssetLoader.Open(uri); }
            catch (InvalidOperationException) { stream = new StandardAssetLoader().Open(uri); }
            using (stream)
            {
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return null;
        }
    }
}
