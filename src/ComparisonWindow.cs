namespace EvraNex;

/// <summary>
/// How often the side-by-side review samples its two players.
/// </summary>
internal static class ComparisonWindow
{
    static readonly TimeSpan Frame = TimeSpan.FromSeconds(1 / 30d);

    /// <summary>
    /// The 200 ms the timer starts with, and a quicker 50 ms while the two takes are more than a
    /// frame apart.
    /// </summary>
    public static TimeSpan PlaybackCadence(TimeSpan left, TimeSpan right) =>
        (left - right).Duration() > Frame ? TimeSpan.FromMilliseconds(50) : TimeSpan.FromMilliseconds(200);
}
