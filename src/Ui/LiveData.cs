/*
 * Holds the live state that every page receives through Update; Cfg starts as a default Settings,
 * Status as WatchStatus.None, and a null Muted means no value has been set.
 */
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>
/// Live state handed to every page.
/// </summary>
public sealed class LiveData
{
    public long Now;
    public WatchStatus Status = WatchStatus.None;
    public bool? Muted;
    public Settings Cfg = new();
    public long Version;
}
