/*
 * Stand-in for Windows' registry (Microsoft.Win32.Registry and RegistryKey), compiled in only off Windows, where there
 * is no registry. It holds only the members Sentinel calls. Each key is a folder and each value a file holding the
 * value as text: HKEY_CURRENT_USER\A\B with value V is the file
 *     <local application data>/registry/HKEY_CURRENT_USER/A/B/V
 * where local application data is $XDG_DATA_HOME, else ~/.local/share. Names match without regard to case, as in
 * Windows. A value whose text is a whole number reads back as a long (as a QWORD does), any other text as a string.
 */
using System.Globalization;
using System.IO;

namespace Microsoft.Win32;

internal static class Registry
{
    /// <summary>Found afresh on each use, so a change of XDG_DATA_HOME moves the registry with it.</summary>
    public static RegistryKey CurrentUser => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "registry", "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey : IDisposable
{
    readonly string _dir;

    internal RegistryKey(string dir) => _dir = dir;

    /// <summary>A key below this one, by a path of names separated by backslashes; null when there is none.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        string? dir = _dir;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            dir = Directory.Exists(dir) ? Find(Directory.GetDirectories(dir), part) : null;
            if (dir is null)
            {
                return null;
            }
        }
        return Directory.Exists(dir) ? new RegistryKey(dir) : null;
    }

    public string[] GetSubKeyNames() => Directory.GetDirectories(_dir).Select(d => Path.GetFileName(d)).ToArray();

    /// <summary>A whole number comes back as a long, other text as a string, and a value that is not there as null.</summary>
    public object? GetValue(string name)
    {
        var file = Find(Directory.GetFiles(_dir), name);
        if (file is null)
        {
            return null;
        }
        var text = File.ReadAllText(file).Trim();
        return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ? number : text;
    }

    /// <summary>A folder holds nothing open, so there is nothing to release.</summary>
    public void Dispose()
    {
    }

    static string? Find(string[] paths, string name) =>
        paths.FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
}
