namespace Jot;

/// <summary>The time, in one place. It sits in namespace Jot rather than Jot.Core because WPF's animation
/// namespace has a Clock of its own that the windows import.</summary>
public static class Clock
{
    /// <summary>Now, as Unix seconds: what every date in the database is kept as.</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static DateTime Local => DateTime.Now;
}
