using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Sentinel.Core;

/// <summary>What Sentinel asks of Windows itself. Each call answers plainly when Windows can't be asked.</summary>
public static class Native
{
    /// <summary>The modifier keys RegisterHotKey takes.</summary>
    public const int MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;

    /// <summary>A camera as Windows' device list has it. Id is the device instance id, as pnputil takes it.</summary>
    public sealed record CameraDevice(string Name, string Id, bool Disabled);

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode checking of a file.</summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>An indirect string ("@{package?ms-resource://…}", "@file.dll,-12") resolved; null when it can't be.</summary>
    public static string? IndirectString(string text)
    {
        try
        {
            var buffer = new StringBuilder(1024);
            return SHLoadIndirectString(text, buffer, buffer.Capacity, IntPtr.Zero) == 0 ? buffer.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether the file carries a valid Authenticode signature. Nothing is shown and revocation is not checked.</summary>
    public static bool IsSigned(string path)
    {
        var name = IntPtr.Zero;
        var file = IntPtr.Zero;
        try
        {
            name = Marshal.StringToHGlobalUni(path);
            var info = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), Path = name };
            file = Marshal.AllocHGlobal(info.Size);
            Marshal.StructureToPtr(info, file, false);
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = WTD_UI_NONE, UnionChoice = WTD_CHOICE_FILE, File = file };
            var action = GenericVerifyV2;
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }

    /// <summary>Milliseconds since the last keyboard or mouse input; 0 when that can't be had, so nobody counts as away.</summary>
    public static long IdleMs()
    {
        try
        {
            var info = new LastInputInfo { Size = Marshal.SizeOf<LastInputInfo>() };
            // Both counts wrap at 2^32 ms; the unsigned difference is right across a wrap.
            return GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.Time) : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Every camera Windows knows of, with whether it is disabled (error code 22); empty when the list can't be read.</summary>
    public static List<CameraDevice> Cameras()
    {
        var list = new List<CameraDevice>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'");
            using var found = searcher.Get();
            foreach (var device in found)
            {
                using (device)
                {
                    list.Add(new(device["Name"] as string ?? "Camera", device["PNPDeviceID"] as string ?? "",
                        Convert.ToInt64(device["ConfigManagerErrorCode"] ?? 0L) == 22));
                }
            }
        }
        catch
        {
            return [];
        }
        return list;
    }

    const int WTD_UI_NONE = 2, WTD_CHOICE_FILE = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustFileInfo
    {
        public int Size;
        public IntPtr Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    /// <summary>WINTRUST_DATA; revocation checks, state action and the rest are left 0 (none, ignore).</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public int Size;
        public uint Time;
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int SHLoadIndirectString(string source, StringBuilder output, int capacity, IntPtr reserved);

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);
}
