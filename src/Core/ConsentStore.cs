using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Sentinel.Core;

/// <summary>
/// One app's entry for one device in Windows' record. Key is how the database knows the app: a desktop program's
/// path lower-cased, or a package family. Spelled is the name as Windows writes it. Start and Stop are epoch
/// milliseconds; a Stop of 0 means the app is using the device now.
/// </summary>
public sealed record StoreEntry(string Key, string Spelled, bool Packaged, int Device, long Start, long Stop)
{
    public bool InUse => Stop == 0;
}

/// <summary>
/// Reads the record Windows keeps of which apps used each device, and when: the consent store under
/// HKEY_CURRENT_USER, one key per device. A packaged app is a subkey named by its package family; a desktop program
/// is a subkey of NonPackaged, named by its path with '#' for each '\'.
/// </summary>
public static class ConsentStore
{
    const string NonPackaged = "NonPackaged";

    /// <summary>Every entry with a start; location is left out unless it is tracked. A key that can't be read is skipped.</summary>
    public static List<StoreEntry> Read(bool trackLocation)
    {
        var list = new List<StoreEntry>();
        for (var device = 0; device < Device.Count; device++)
        {
            if (device == Device.Location && !trackLocation)
            {
                continue;
            }
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(Paths.StoreKey + "\\" + Device.StoreKeys[device]);
                if (key is null)
                {
                    continue;
                }
                foreach (var name in key.GetSubKeyNames())
                {
                    if (!name.Equals(NonPackaged, StringComparison.OrdinalIgnoreCase))
                    {
                        Add(list, key, name, device, true);
                        continue;
                    }
                    using var programs = key.OpenSubKey(name);
                    foreach (var program in programs?.GetSubKeyNames() ?? [])
                    {
                        Add(list, programs!, program, device, false);
                    }
                }
            }
            catch
            {
                // A device whose key can't be read is left out; the other devices are still read.
            }
        }
        return list;
    }

    static void Add(List<StoreEntry> list, RegistryKey parent, string name, int device, bool packaged)
    {
        try
        {
            using var key = parent.OpenSubKey(name);
            var start = Ms(key?.GetValue("LastUsedTimeStart"));
            if (key is null || start == 0)
            {
                return;
            }
            var spelled = packaged ? name : name.Replace('#', '\\');
            list.Add(new(packaged ? spelled : spelled.ToLowerInvariant(), spelled, packaged, device, start, Ms(key.GetValue("LastUsedTimeStop"))));
        }
        catch
        {
            // An entry that can't be read is left out; the rest are still read.
        }
    }

    /// <summary>A FILETIME (UTC, 100 ns steps since 1601) as epoch milliseconds; missing or 0 stays 0.</summary>
    static long Ms(object? filetime)
    {
        var ticks = filetime is null ? 0 : Convert.ToInt64(filetime);
        return ticks == 0 ? 0 : new DateTimeOffset(DateTime.FromFileTimeUtc(ticks)).ToUnixTimeMilliseconds();
    }
}

/// <summary>
/// Wakes the watcher when Windows changes its record: each device key and its NonPackaged key is watched with
/// RegNotifyChangeKeyValue. Off Windows nothing can be watched, so Watching is 0 and Wait only waits on the handles
/// it is given.
/// </summary>
public sealed class StoreNotifier : IDisposable
{
    static readonly IntPtr CurrentUser = unchecked((IntPtr)(int)0x80000001);
    const int KEY_NOTIFY = 0x0010;
    const int REG_NOTIFY_CHANGE_NAME = 0x1, REG_NOTIFY_CHANGE_LAST_SET = 0x4;

    readonly string[] _paths;
    readonly IntPtr[] _keys;
    readonly AutoResetEvent?[] _events;

    public StoreNotifier()
    {
        _paths = Device.StoreKeys.Select(d => Paths.StoreKey + "\\" + d)
            .SelectMany(k => new[] { k, k + "\\NonPackaged" }).ToArray();
        _keys = new IntPtr[_paths.Length];
        _events = new AutoResetEvent?[_paths.Length];
        OpenMissing();
    }

    /// <summary>How many of the keys are open and watched.</summary>
    public int Watching => _keys.Count(k => k != IntPtr.Zero);

    /// <summary>Opens and watches the keys not open yet; a key Windows has not made yet stays closed.</summary>
    public void OpenMissing()
    {
        for (var i = 0; i < _paths.Length; i++)
        {
            if (_keys[i] != IntPtr.Zero)
            {
                continue;
            }
            try
            {
                if (RegOpenKeyEx(CurrentUser, _paths[i], 0, KEY_NOTIFY, out var key) != 0)
                {
                    continue;
                }
                _keys[i] = key;
                _events[i] ??= new AutoResetEvent(false);
                Arm(i);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return;
            }
        }
    }

    /// <summary>Returns when a watched key changes, when one of also is set, or after ms; the key that changed is watched again.</summary>
    public void Wait(int ms, WaitHandle[] also)
    {
        var watched = Enumerable.Range(0, _keys.Length).Where(i => _keys[i] != IntPtr.Zero).ToArray();
        var fired = WaitHandle.WaitAny(watched.Select(i => (WaitHandle)_events[i]!).Concat(also).ToArray(), ms);
        if (fired != WaitHandle.WaitTimeout && fired < watched.Length)
        {
            Arm(watched[fired]);
        }
    }

    /// <summary>A key that can't be watched any more (deleted, say) is closed, so OpenMissing opens it again.</summary>
    void Arm(int i)
    {
        if (RegNotifyChangeKeyValue(_keys[i], true, REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_LAST_SET, _events[i]!.SafeWaitHandle, true) != 0)
        {
            RegCloseKey(_keys[i]);
            _keys[i] = IntPtr.Zero;
        }
    }

    public void Dispose()
    {
        for (var i = 0; i < _keys.Length; i++)
        {
            if (_keys[i] != IntPtr.Zero)
            {
                RegCloseKey(_keys[i]);
                _keys[i] = IntPtr.Zero;
            }
            _events[i]?.Dispose();
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyEx(IntPtr root, string subKey, int options, int access, out IntPtr key);

    [DllImport("advapi32.dll")]
    static extern int RegNotifyChangeKeyValue(IntPtr key, bool subtree, int filter, SafeWaitHandle changed, bool asynchronous);

    [DllImport("advapi32.dll")]
    static extern int RegCloseKey(IntPtr key);
}
