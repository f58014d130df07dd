using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Sentinel.Core;

/// <summary>
/// Windows audio: which apps are recording right now, and the default microphone's mute switch (the default device
/// for Role.Console, both to read and to set).
/// </summary>
public static class Audio
{
    const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// The apps with an active capture session on any microphone, in StoreEntry.Key's form: a package family, else the
    /// program's path lower-cased. Empty when it can't be read.
    /// </summary>
    public static HashSet<string> CapturingApps()
    {
        var apps = new HashSet<string>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var mic in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (mic)
                {
                    var sessions = mic.AudioSessionManager.Sessions;
                    for (var i = 0; i < sessions.Count; i++)
                    {
                        using var session = sessions[i];
                        if (!session.IsSystemSoundsSession && session.State == AudioSessionState.AudioSessionStateActive
                            && Key(session.GetProcessID) is { } key)
                        {
                            apps.Add(key);
                        }
                    }
                }
            }
        }
        catch
        {
            return [];
        }
        return apps;
    }

    /// <summary>Whether the default microphone is muted; null when there is none or it can't be read.</summary>
    public static bool? Muted
    {
        get
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var mic = DefaultMic(enumerator);
                return mic?.AudioEndpointVolume.Mute;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Mutes or unmutes the default microphone; with no microphone nothing happens.</summary>
    public static void SetMuted(bool muted)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var mic = DefaultMic(enumerator);
            if (mic is not null)
            {
                mic.AudioEndpointVolume.Mute = muted;
            }
        }
        catch (Exception e)
        {
            Log.Write("Switching the microphone's mute: " + e.Message);
        }
    }

    /// <summary>The default microphone; null when there is none.</summary>
    static MMDevice? DefaultMic(MMDeviceEnumerator enumerator) => enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
        ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console) : null;

    /// <summary>A process's package family, else its program's path lower-cased; null when the process can't be opened.</summary>
    static string? Key(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var text = new StringBuilder(1024);
            var length = text.Capacity;
            if (GetPackageFamilyName(process, ref length, text) == 0)
            {
                return text.ToString();
            }
            length = text.Capacity;
            return QueryFullProcessImageName(process, 0, text, ref length) ? text.ToString().ToLowerInvariant() : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll")]
    static extern IntPtr OpenProcess(int access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetPackageFamilyName(IntPtr process, ref int length, StringBuilder name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int length);
}
