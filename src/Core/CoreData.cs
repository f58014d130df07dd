/*
 * Defines combinable session condition flags and the fixed status strings that the watcher reports
 * in its status.
 */
namespace Sentinel.Core;

[Flags]
public enum Flag { None = 0, Locked = 1, Idle = 2, Night = 4, Long = 8 }

public static class WatchState {
  public const string Starting = "starting";
  public const string Watching = "watching";
  public const string Unlicensed = "unlicensed";
  public const string Demo = "demo";
  public const string Viewing = "viewing";
}
