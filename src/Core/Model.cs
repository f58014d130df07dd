/*
 * Shared codes and row types. Device and trust values are plain ints that index their Names
 * arrays. The rows hold apps, sessions and alerts, and WatchStatus lists active uses. AppUse sums
 * per-device totals in arrays sized by Device.Count, and Flags turns a session plus Settings into
 * Flag bits and readable text.
 */
namespace Sentinel.Core;

public static class Device
{
	/// <summary>
	/// These codes index Names, StoreKeys and AppUse's arrays, so their order must match; Count
	/// sizes those arrays.
	/// </summary>
	public const int Mic = 0;
	public const int Camera = 1;
	public const int Location = 2;
	public const int Count = 3;

	public static readonly string[] Names = ["Microphone", "Camera", "Location"];

	/// <summary>The names of the devices in the Windows consent store.</summary>
	public static readonly string[] StoreKeys = ["microphone", "webcam", "location"];
}

public static class Trust
{
	/// <summary>
	/// These codes index Trust.Names.
	/// </summary>
	public const int Review = 0;
	public const int Trusted = 1;
	public const int Untrusted = 2;

	public static readonly string[] Names = ["Needs review", "Trusted", "Not trusted"];
}

public sealed class AppRow
{
	public long Id;
	public string Key = "";
	public string Name = "";
	public string Publisher = "";
	public string Path = "";
	public bool Packaged;
	public bool Signed;
	public int Trust;
	public long FirstSeen;
	public byte[]? Icon;

	/// <summary>
	/// The lowercased file name of Path is matched against the set; packaged apps have an empty
	/// path and match only through the Edge key prefix.
	/// </summary>
	public bool IsBrowser => Browsers.Contains(System.IO.Path.GetFileName(Path).ToLowerInvariant()) || Key.StartsWith("Microsoft.MicrosoftEdge", StringComparison.OrdinalIgnoreCase);

	static readonly HashSet<string> Browsers =
	[
		"chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "opera_gx.exe", "vivaldi.exe", "arc.exe",
		"chromium.exe", "librewolf.exe", "waterfox.exe", "zen.exe", "iexplore.exe", "msedgewebview2.exe",
	];
}

public sealed class SessionRow
{
	public long Id;
	public long AppId;
	public int Device;
	public long Start;
	/// <summary>0 while the session is still open.</summary>
	public long End;
	public bool Locked;
	public bool Idle;
	public bool Imported;
	public bool EndGuessed;
	public bool Paused;

	public bool Open => End == 0;

	/// <summary>
	/// Open sessions are measured up to now, but never to before Start, so Ms is not negative for
	/// them.
	/// </summary>
	public long EndOr(long now) => End != 0 ? End : Math.Max(Start, now);

	public long Ms(long now) => EndOr(now) - Start;
}

public sealed class AlertRow
{
	public long Id;
	public long Ts;
	public string Key = "";
	public string Title = "";
	public string Message = "";
}

public static class Flags
{
	/// <summary>Location lookups are too short to be suspicious, so they never carry a flag.</summary>
	public static Flag Of(SessionRow s, Settings cfg, long now)
	{
		var f = Flag.None;
		// Location returns None before any other check.
		if (s.Device == Device.Location) return f;
		if (s.Locked) f |= Flag.Locked;
		if (s.Idle) f |= Flag.Idle;
		// Only the local hour of the start decides Night.
		if (IsNight(Fmt.Local(s.Start).Hour, cfg)) f |= Flag.Night;
		// Open sessions count up to now; with LongMinutes 120 the limit is 7,200,000 ms, and
		// 60000L keeps the product in long.
		if (s.Ms(now) > cfg.LongMinutes * 60000L) f |= Flag.Long;
		return f;
	}

	/// <summary>The night may wrap past midnight; equal bounds mean no night at all.</summary>
	public static bool IsNight(int hour, Settings cfg)
	{
		if (cfg.NightFrom == cfg.NightTo) return false;
		// The bounds wrap past midnight here: from 22 to 6, hours 23 and 3 count and 12 does not.
		if (cfg.NightFrom >= cfg.NightTo) return hour >= cfg.NightFrom || hour < cfg.NightTo;
		return hour >= cfg.NightFrom && hour < cfg.NightTo;
	}

	public static string Text(Flag f)
	{
		var parts = new List<string>();
		if (f.HasFlag(Flag.Locked)) parts.Add("PC locked");
		if (f.HasFlag(Flag.Idle)) parts.Add("nobody at the PC");
		if (f.HasFlag(Flag.Night)) parts.Add("middle of the night");
		if (f.HasFlag(Flag.Long)) parts.Add("unusually long");
		// No flags give an empty string.
		return string.Join(", ", parts);
	}
}

public sealed record ActiveUse(int Device, long AppId, long Start, long SessionId, bool ConfirmedByAudio);

public sealed record WatchStatus(string State, IReadOnlyList<ActiveUse> Active, bool PcLocked, long IdleMs, long LastChange)
{
	public static readonly WatchStatus None = new(WatchState.Starting, [], false, 0, 0);

	public bool InUse(int device) => Active.Any(a => a.Device == device);
}

public sealed class AppUse
{
	public long AppId;
	public long First;
	public long Last;
	/// <summary>
	/// Both arrays are indexed by Device codes.
	/// </summary>
	public int[] Sessions = new int[Device.Count];
	public long[] Ms = new long[Device.Count];

	public int TotalSessions => Sessions.Sum();
	public long TotalMs => Ms.Sum();
}
