/*
 * Builds an AppInfo for either a desktop program file or a packaged app family. Describe picks the
 * branch and turns any exception into a minimal fallback record, so callers always get a value.
 * The desktop branch reads the file's version resource, its Authenticode signer and its associated
 * icon. The packaged branch finds the full package name in the per-user registry repository, reads
 * the install folder and manifest, resolves indirect strings through Native.IndirectString and
 * picks a logo file. Both branches pass images through Png, which scales them to 32x32 and encodes
 * them.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace Sentinel.Core;

/// <summary>
/// What a program shows for itself: its display name, its publisher, its file, whether it is signed, and its icon.
/// </summary>
public sealed record AppInfo(string Name, string Publisher, string Path, bool Signed, byte[] Icon);

/// <summary>
/// Turns a program identity - a file path or a package family - into a display name, publisher, and icon.
///
/// Package display names may be indirect resource references; <see cref="Native.IndirectString"/>
/// resolves them.
///
/// Icons are 32x32 PNGs.
/// </summary>
public static class AppResolver
{
    /// <summary>
    /// Per-user registry key whose subkey names are full package names; each subkey is read for
    /// PackageRootFolder and DisplayName values.
    /// </summary>
    const string Repository = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>Describes a program file or a package family. Never throws.</summary>
    public static AppInfo Describe(string key, bool packaged)
    {
        try
        {
            return packaged ? Packaged(key) : Desktop(key);
        }
        catch (Exception e)
        {
            Log.Write("Describing " + key + ": " + e.Message);
            // The fallback name is the text before the first underscore for a family (e.g.
            // "App_abc" gives "App") or the file name with its extension for a path; the record is
            // unsigned and has no icon.
            return new(packaged ? key.Split('_')[0] : Path.GetFileName(key), "",
                packaged ? "" : key, false, null);
        }
    }

    static AppInfo Desktop(string path)
    {
        // Default name when the version resource has neither a description nor a product name;
        // e.g. C:\Tools\scan.exe yields "scan".
        var name = Path.GetFileNameWithoutExtension(path);
        var publisher = "";

        // A missing file skips the version, signature and icon lookups and keeps the extension in
        // the name.
        if (!File.Exists(path)) { return new(Path.GetFileName(path), "", path, false, null); }

        try
        {
            // Version-resource errors are swallowed so name and publisher keep their defaults; the
            // description wins over the product name, and a null company name becomes empty.
            var v = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(v.FileDescription)) { name = v.FileDescription.Trim(); }
            else if (!string.IsNullOrWhiteSpace(v.ProductName)) { name = v.ProductName.Trim(); }
            publisher = v.CompanyName?.Trim() ?? "";
        }
        catch { }

        var signed = Native.IsSigned(path);
        // The certificate name replaces the version-resource company only when the file is signed
        // and the name is non-empty; a null from Signer fails the pattern.
        if (signed && Signer(path) is { Length: > 0 } cn) { publisher = cn; }

        return new(name, publisher, path, signed, FileIcon(path));
    }

    /// <summary>The name on a file's Authenticode certificate, null when it cannot be read.</summary>
    static string Signer(string path)
    {
        try
        {
            #pragma warning disable SYSLIB0057
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
            #pragma warning restore SYSLIB0057
            // SimpleName with false reads the subject, not the issuer; any exception while reading
            // the certificate makes the method return null.
            return cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
        }
        catch { return null; }
    }

    /// <summary>A 32x32 PNG drawn from the file's own icon.</summary>
    static byte[] FileIcon(string path)
    {
        try
        {
            // Any exception while extracting or converting ends in null, so the record simply has
            // no icon.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null){return null;}
            using var bmp = icon.ToBitmap();
            return Png(bmp);
        }
        catch { return null; }
    }

    /// <summary>Resizes an image to 32x32 and encodes it.</summary>
    static byte[] Png(System.Drawing.Image source)
    {
        // The source is stretched into a fixed 32x32 ARGB canvas cleared to transparent, so
        // non-square or larger images are scaled without padding and their transparent areas stay
        // transparent.
        using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.Clear(System.Drawing.Color.Transparent);
            g.DrawImage(source, new System.Drawing.Rectangle(0, 0, 32, 32));
        }

        using var memory = new MemoryStream();
        bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
        return memory.ToArray();
    }

    static AppInfo Packaged(string family)
    {
        // Splits at the last underscore; e.g. "Tools.Viewer_abc123" gives id "Tools.Viewer" and
        // publisher id "abc123". With no underscore, or one at index 0, the whole text is the id.
        var underscore = family.LastIndexOf('_');
        var id = underscore > 0 ? family[..underscore] : family;
        var publisherId = underscore > 0 ? family[(underscore + 1)..] : "";

        var name = id;
        var publisher = "";
        var folder = "";
        byte[] icon = null;

        using (var packages = Registry.CurrentUser.OpenSubKey(Repository))
        {
            // A subkey matches when it starts with the id plus an underscore and ends with an
            // underscore plus the publisher id; the first match wins. A missing key or no match
            // returns the tidied id, marked signed, with no folder or icon.
            var full = packages?.GetSubKeyNames()
                .FirstOrDefault(n => n.StartsWith(id + "_", StringComparison.OrdinalIgnoreCase)
                    && n.EndsWith("_" + publisherId, StringComparison.OrdinalIgnoreCase));
            if (full is null) { return new(Tidy(id), "", "", true, null); }

            using (var key = packages.OpenSubKey(full))
            {
                folder = key?.GetValue("PackageRootFolder") as string ?? "";
                // If the registry name is missing or does not resolve, name stays equal to id,
                // which later lets the manifest's DisplayName be tried.
                if (key?.GetValue("DisplayName") is string direct)
                {
                    name = Resolve(direct, full, id) ?? name;
                }
            }

            var manifest = Path.Combine(folder, "AppxManifest.xml");
            if (File.Exists(manifest))
            {
                var doc = System.Xml.Linq.XDocument.Load(manifest);
                // Matches on local name only, ignoring XML namespaces, and returns the first such
                // element anywhere in the document.
                System.Xml.Linq.XElement Find(string local) =>
                    doc.Descendants().FirstOrDefault(e => e.Name.LocalName == local);

                if (name == id
                    && Find("DisplayName")?.Value is { Length: > 0 } display)
                {
                    name = Resolve(display, full, id) ?? name;
                }

                // A manifest publisher is a certificate subject; without a display name, its
                // "CN=" part stands in.
                if (Find("PublisherDisplayName")?.Value is { Length: > 0 } pd)
                {
                    publisher = Resolve(pd, full, id) ?? "";
                }
                if (publisher == "" && Find("Identity")?.Attribute("Publisher")?.Value is { } pub)
                {
                    // Takes the CN part of the subject; e.g. "CN=Example Signer, O=Example" yields
                    // "Example Signer", and a subject without CN leaves the publisher empty.
                    publisher = pub.Split(',').Select(p => p.Trim())
                        .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))?[3..] ?? "";
                }

                // The Square44x44Logo attribute of VisualElements is preferred over the
                // package-level Logo element.
                var logo = Find("VisualElements")?.Attribute("Square44x44Logo")?.Value
                        ?? Find("Logo")?.Value;
                if (logo is not null) { icon = PackageLogo(folder, logo); }
            }
        }

        // Tidy is used only when neither the registry nor the manifest produced a name that
        // differs from the id.
        return new(name == id ? Tidy(id) : name, publisher, folder, true, icon);
    }

    /// <summary>"Microsoft.ZuneVideo" -> "Zune Video"; a last resort, used only with no name anywhere.</summary>
    static string Tidy(string id)
    {
        // keeps the last dotted segment and spaces out its camelCase/PascalCase words
        var parts = id.Split('.');
        // The lookaround pattern inserts a space between a lowercase and an uppercase letter
        // without consuming either; e.g. "Tools.PhotoViewer" gives "Photo Viewer".
        return System.Text.RegularExpressions.Regex.Replace(parts[^1], "(?<=[a-z])(?=[A-Z])", " ");
    }

    /// <summary>
    /// Resolves a manifest resource reference, trying each form a package's resources may be
    /// addressed by until one resolves.
    /// </summary>
    static string Resolve(string text, string full, string id)
    {
        // Text already in @{...} form goes straight to Native.IndirectString; plain text without
        // the ms-resource: scheme is returned as is.
        if (text.StartsWith("@{")){ return Native.IndirectString(text);}
        if (!text.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) { return text; }

        var rest = text["ms-resource:".Length..];
        var variants = rest.StartsWith("//")
            ? new[] { "ms-resource:" + rest }
            : new[]
            {
                "ms-resource://" + id + "/resources/" + rest.TrimStart('/'),
                "ms-resource://" + id + "/" + rest.TrimStart('/'),
                "ms-resource:" + rest,
            };

        return variants.Select(f => Native.IndirectString($"@{{{full}?{f}}}"))
            .FirstOrDefault(s => s is not null);
    }

    /// <summary>
    /// Finds and encodes a package's logo.
    ///
    /// A manifest logo names a file that exists on disk only in qualified variants, such as
    /// ".targetsize-32_altform-unplated.png" or ".scale-200.png". The variants are tried in order
    /// of preference; high-contrast ones are skipped.
    /// </summary>
    static byte[] PackageLogo(string folder, string logo)
    {
        try
        {
            // Logo paths are relative to the package folder; e.g. "Assets\Logo.png" searches
            // Assets for Logo*.png.
            var dir = Path.Combine(folder, Path.GetDirectoryName(logo) ?? "");
            var stem = Path.GetFileNameWithoutExtension(logo);
            var ext = Path.GetExtension(logo);
            if (!Directory.Exists(dir)){return null;}

            string[] variant =
            {
                "targetsize-32_altform-unplated", "targetsize-32", "targetsize-48",
                "scale-200", "scale-100", "",
            };

            var files = Directory.GetFiles(dir, stem + "*" + ext)
                .Where(f => !Path.GetFileName(f).Contains("contrast", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // For each qualifier in order, the first file whose name contains it followed by a dot
            // or an underscore is taken. The empty qualifier accepts any remaining file as a last
            // resort. E.g. with Logo.scale-100.png and Logo.targetsize-48.png present,
            // targetsize-48 wins.
            var chosen =
                variant.Select(w => files.FirstOrDefault(f => w == ""
                    || Path.GetFileName(f).Contains("." + w + ".", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(f).Contains("." + w + "_", StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(f => f is not null);
            if (chosen is null) { return null; }

            // Load or scaling errors fall into the catch, leaving the package without an icon.
            using var image = System.Drawing.Image.FromFile(chosen);
            return Png(image);
        }
        catch { return null; }
    }
}
