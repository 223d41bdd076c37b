using Fotobox.App.Media;
using Fotobox.Core.Media;

namespace Fotobox.App;

public sealed partial class EffectsService
{
    /// <summary>Die .cube-Datei eines eigenen Looks, aufbereitet und nach Dateizeit zwischengespeichert;
    /// null, wenn die Datei fehlt oder keine gültige .cube-Datei (mehr) ist.</summary>
    private PreparedLut? PreparedLook(string id)
    {
        if (!CubeAvailable(id)) return null;
        string path = Path.Combine(AssetsFolder, id);
        try
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            lock (_looks)
            {
                if (_looks.TryGetValue(id, out var cached) && cached.Item1 == stamp) return cached.Item2;
            }
            var lut = new PreparedLut(CubeLut.Load(path));
            lock (_looks) _looks[id] = (stamp, lut);
            return lut;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
