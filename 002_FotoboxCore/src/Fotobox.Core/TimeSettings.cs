/*
 * Defines inclusive second ranges for the timing settings. Clamp pulls a value into a range, and
 * Contains checks both bounds inclusively; for example, Countdown.Clamp(45) gives 30 and
 * Countdown.Contains(30) is true.
 */
namespace Fotobox.Core;

public readonly record struct SecondsRange(int Min, int Max)
{
    public int Clamp(int seconds) => Math.Clamp(seconds, Min, Max);
    public bool Contains(int seconds) => seconds >= Min && seconds <= Max;
}

public static class TimeSettings
{
    public static readonly SecondsRange Countdown = new(1, 30);
    public static readonly SecondsRange Result = new(3, 60);
    public static readonly SecondsRange ShotPause = new(1, 10);
    public static readonly SecondsRange ShotReview = new(3, 8);
    public static readonly SecondsRange PinPrompt = new(10, 120);
    public static readonly SecondsRange Gallery = new(15, 300);
}
