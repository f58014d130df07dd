namespace Sentinel.Core;

/// <summary>Where Sentinel keeps its files, and where Windows keeps its record of device use.</summary>
public static class Paths
{
    const string Consent = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    /// <summary>The folder Sentinel under the user's local application data.</summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Sentinel");

    /// <summary>Demonstration data has a file of its own, so it never mixes with the real history.</summary>
    public static string DbFile => Path.Combine(DataDir, Demo.Enabled ? "sentinel-demo.db" : "sentinel.db");

    public static string LogFile => Path.Combine(DataDir, "sentinel.log");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>The consent store under HKEY_CURRENT_USER, or the stand-in key that SENTINEL_STORE names.</summary>
    public static string StoreKey => StoreIsStandIn ? Environment.GetEnvironmentVariable("SENTINEL_STORE")! : Consent;

    public static bool StoreIsStandIn => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENTINEL_STORE"));
}

/// <summary>Sentinel's own log file: one line a message, with the time in front.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

/// <summary>Started with --demo: sample history, and nothing is watched.</summary>
public static class Demo
{
    public static bool Enabled;
}
