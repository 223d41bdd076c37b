using System.Runtime.CompilerServices;

namespace Fotobox.Tests;

/// <summary>Die Tests schreiben fehler.log und Co. in einen eigenen Datenordner, nie in den echten.</summary>
internal static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Use() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("fotobox-daten-").FullName);
}
