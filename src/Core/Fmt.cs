using System.Globalization;

namespace Sentinel.Core;

/// <summary>Times are epoch milliseconds; these turn them into local times and into text as people read it.</summary>
public static class Fmt
{
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Local midnight at the start of today.</summary>
    public static DateTime Today => DateTime.Today;

    public static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    /// <summary>A start: "Today 14:05", "Yesterday 09:12", "Mon 3 Nov 14:05", with the year when it is another year.</summary>
    public static string When(long ms)
    {
        var t = Local(ms);
        var days = (Today - t.Date).Days;
        var day = days == 0 ? "Today" : days == 1 ? "Yesterday"
            : t.ToString(t.Year == Today.Year ? "ddd d MMM" : "ddd d MMM yyyy", CultureInfo.CurrentCulture);
        return day + " " + Clock(ms);
    }

    /// <summary>The time of day, "14:05".</summary>
    public static string Clock(long ms) => Local(ms).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>How long a use has gone on, to the second: "45s", "12m 05s", "2h 03m".</summary>
    public static string Running(long ms)
    {
        var s = Math.Max(0, ms) / 1000;
        if (s < 60) return $"{s}s";
        if (s < 3600) return $"{s / 60}m {s % 60:00}s";
        return $"{s / 3600}h {s / 60 % 60:00}m";
    }

    /// <summary>A duration: "45s", "20m", "3h 20m", "3h".</summary>
    public static string Span(long ms)
    {
        var m = Math.Max(0, ms) / 60_000;
        if (m == 0) return ms > 0 ? $"{ms / 1000}s" : "0m";
        if (m < 60) return $"{m}m";
        return m % 60 == 0 ? $"{m / 60}h" : $"{m / 60}h {m % 60}m";
    }

    /// <summary>A number of minutes in words: "1 minute", "45 minutes", "2 hours".</summary>
    public static string Minutes(int minutes)
    {
        if (minutes >= 60 && minutes % 60 == 0) return minutes == 60 ? "1 hour" : $"{minutes / 60} hours";
        return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }
}
