using System.Globalization;

namespace Jot.Core;

/// <summary>Dates and sizes as the list rows, the note's info line and the reminder cards show them:
/// the nearer a time, the less it needs to say.</summary>
public static class Fmt
{
    static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>A local date and time as Unix seconds; an unspecified kind is taken as local.</summary>
    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    static string Time(DateTime t) => t.ToString("H:mm", En);

    static string Day(DateTime t) => t.ToString(t.Year == Clock.Local.Year ? "d MMM" : "d MMM yyyy", En);

    // Whole days from today to the day of the time: 0 today, -1 yesterday, 1 tomorrow.
    static int Days(DateTime t) => (t.Date - Clock.Local.Date).Days;

    /// <summary>A time in the past with its hour: "today 14:30", "yesterday 9:05", "Mon 9:00", "3 Oct".</summary>
    public static string When(long unix)
    {
        var t = Local(unix);
        return Days(t) switch
        {
            0 => "today " + Time(t),
            -1 => "yesterday " + Time(t),
            > -7 and < -1 => t.ToString("ddd ", En) + Time(t),
            _ => Day(t),
        };
    }

    /// <summary>The shortest form, for the list: "14:30", "yesterday", "Mon", "3 Oct", "3 Oct 2025".</summary>
    public static string Short(long unix)
    {
        var t = Local(unix);
        return Days(t) switch
        {
            0 => Time(t),
            -1 => "yesterday",
            > -7 and < -1 => t.ToString("ddd", En),
            _ => Day(t),
        };
    }

    /// <summary>When a reminder is due, always with its hour: "today 14:30", "tomorrow 9:00", "Fri 18:00", "3 Oct 9:00".</summary>
    public static string Due(long unix)
    {
        var t = Local(unix);
        return Days(t) switch
        {
            0 => "today " + Time(t),
            1 => "tomorrow " + Time(t),
            -1 => "yesterday " + Time(t),
            > 1 and < 7 => t.ToString("ddd ", En) + Time(t),
            _ => Day(t) + " " + Time(t),
        };
    }

    public static string Size(long bytes) =>
        bytes < 1024 ? $"{bytes} bytes"
        : bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0", En) + " KB"
        : (bytes / (1024.0 * 1024)).ToString("0.0", En) + " MB";
}
