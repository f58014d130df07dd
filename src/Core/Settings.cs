/*
 * User preferences with their defaults. Flags reads NightFrom, NightTo and LongMinutes, and
 * DemoData relies on the night defaults.
 */
namespace Sentinel.Core;

/// <summary>The user's preferences.</summary>
public sealed class Settings
{
	/// <summary>
	/// With no initializer this is 0, so together with NightTo 6 the default night is hours 0
	/// through 5.
	/// </summary>
	public int NightFrom { get; set; }
	public bool TrackLocation { get; set; } = true;
	public bool AlertFirstUse { get; set; } = true;
	public bool AlertUntrusted { get; set; } = true;
	public bool AlertAway { get; set; } = true;
	public bool AlertLong { get; set; } = true;
	public int IdleMinutes { get; set; } = 5;
	/// <summary>
	/// Sessions longer than this many minutes get the Long flag.
	/// </summary>
	public int LongMinutes { get; set; } = 120;
	public int NightTo { get; set; } = 6;
	public bool IndicatorOn { get; set; } = true;
	public int IndicatorCorner { get; set; } = 1;
	public bool HotkeyOn { get; set; } = true;
	public int HotkeyMods { get; set; } = Native.MOD_CONTROL | Native.MOD_ALT;
	public int HotkeyKey { get; set; } = 77;
	public string Theme { get; set; } = "system";
}
