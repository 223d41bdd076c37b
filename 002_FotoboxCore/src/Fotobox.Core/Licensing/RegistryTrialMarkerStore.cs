/*
 * Keeps the trial marker as a string value under a per-user registry key, so this store works only
 * on Windows.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Fotobox.Core.Licensing;

/// <summary>Sicherheitskopie der Testzeit in der Windows-Registry (HKEY_CURRENT_USER).</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryTrialMarkerStore : ITrialMarkerStore
{
    public const string DefaultSubKey = @"Software\EvsaTo\Fotobox";
    private const string ValueName = "Testzeit";

    private readonly string subKey;

    public RegistryTrialMarkerStore(string subKey = DefaultSubKey) => this.subKey = subKey;

    public string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey);
        // A missing key gives null through the null-conditional call, and so does a value stored
        // with a non-string type.
        return key?.GetValue(ValueName) as string;
    }

    public void Write(string marker)
    {
        // CreateSubKey opens the key if it already exists and otherwise creates it along with any
        // missing parent keys.
        using var key = Registry.CurrentUser.CreateSubKey(subKey)!;
        key.SetValue(ValueName, marker, RegistryValueKind.String);
    }
}
