/*
 * Counts retakes used per shot slot within one session. The per-slot maximum is clamped to 0..3,
 * so a request of 5 allows 3. Retake increments a slot only while it is below that maximum, and
 * returns false otherwise.
 */
namespace Fotobox.Core;

/// <summary>
/// Zählt je Aufnahme die bereits verbrauchten Wiederholungen einer Sitzung.
/// </summary>
public sealed class ShotRetakes
{
    public const int MaxSetting = 3;

    private readonly Dictionary<int, int> _used = new();

    public ShotRetakes(int maxPerShot) => MaxPerShot = Math.Clamp(maxPerShot, 0, MaxSetting);

    public int MaxPerShot { get; }

    public int Used(int slot) => _used.GetValueOrDefault(slot);

    public bool CanRetake(int slot) => Used(slot) < MaxPerShot;

    public bool Retake(int slot)
    {
        if (!CanRetake(slot)) return false;
        _used[slot] = Used(slot) + 1;
        return true;
    }
}
