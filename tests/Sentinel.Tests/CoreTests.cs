/*
 * Checks Fmt's span, running-time and minute text at the points where their form changes, Flags'
 * night window and session flags, and how Fmt.When names days.
 */
using Sentinel.Core;
using Xunit;

namespace Sentinel.Tests;

/// <summary>The rules of Fmt's text that the pages and the alerts rely on, at their boundaries.</summary>
public sealed class CoreTests
{
    [Fact]
    public void SpanRunningAndMinutesChangeFormAtTheirBoundaries()
    {
        // A negative span of -5 clamps to 0m. One millisecond under an hour is still 59m, an hour
        // exactly is 1h, and 12,000,000 ms is 3h 20m.
        Assert.Equal(["0m", "45s", "59m", "1h", "3h 20m"], new long[] { -5, 45_000, 3_599_999, 3_600_000, 12_000_000 }.Select(Fmt.Span));
        Assert.Equal(["0s", "59s", "1m 00s", "59m 59s", "2h 03m"], new long[] { -1, 59_999, 60_000, 3_599_999, 7_380_000 }.Select(Fmt.Running));
        Assert.Equal(["1 minute", "90 minutes", "1 hour", "2 hours"], new[] { 1, 90, 60, 120 }.Select(Fmt.Minutes));
    }

    [Fact]
    public void NightWrapsPastMidnightAndLocationIsNeverFlagged()
    {
        var cfg = new Settings { NightFrom = 22, NightTo = 6, LongMinutes = 60 };
        // With night set from 22 to 6, hours 23 and 5 fall inside, while 6, the end hour, and 21
        // fall outside.
        Assert.Equal([true, true, false, false], new[] { 23, 5, 6, 21 }.Select(h => Flags.IsNight(h, cfg)));
        Assert.False(Flags.IsNight(3, new Settings { NightFrom = 4, NightTo = 4 }));

        var noon = Fmt.Ms(Fmt.Today.AddHours(12));
        var use = new SessionRow { Device = Device.Mic, Start = noon, End = noon + 7_200_000, Locked = true };
        // A two-hour use at noon with LongMinutes 60 and the PC locked is flagged Locked and Long
        // but not night. The same use on location gets no flag.
        Assert.Equal(Flag.Locked | Flag.Long, Flags.Of(use, cfg, noon));
        use.Device = Device.Location;
        Assert.Equal(Flag.None, Flags.Of(use, cfg, noon));
    }

    [Fact]
    public void WhenNamesTodayAndYesterday()
    {
        Assert.Equal("Today 14:05", Fmt.When(Fmt.Ms(Fmt.Today.AddHours(14).AddMinutes(5))));
        Assert.Equal("Yesterday 09:12", Fmt.When(Fmt.Ms(Fmt.Today.AddDays(-1).AddHours(9).AddMinutes(12))));
    }
}
