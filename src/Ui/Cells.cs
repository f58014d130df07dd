using System.Windows;
using System.Windows.Controls;

namespace Sentinel.Ui;

public static class Cells
{
    /// <summary>An app and its real icon, one object, so the icon always means the app.</summary>
    public static FrameworkElement AppName(Core.AppRow? app, double icon = 18, double size = 12.5)
    {
        var name = Kit.T(app?.Name ?? "Unknown app", size);
        name.Margin = new Thickness(8, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        var p = new DockPanel { ToolTip = app is null ? null : Tip(app) };
        var i = Kit.Icon(app, icon);
        DockPanel.SetDock(i, Dock.Left);
        p.Children.Add(i); p.Children.Add(name);
        return p;
    }

    /// <summary>The tip says what is known and whether it is known at all.</summary>
    public static string Tip(Core.AppRow a) =>
        $"{a.Name}\n{(a.Publisher == "" ? "Publisher unknown" : a.Publisher)}\n{(a.Packaged ? "Store app" : a.Signed ? "Signed" : "Not signed")}\n{(a.Path == "" ? a.Key : a.Path)}";

    /// <summary>Which device, as its coloured dot and its name.</summary>
    public static FrameworkElement Dev(int device)
    {
        var t = Kit.T(Core.Device.Names[device], 12.5, Kit.Dim);
        t.Margin = new Thickness(7, 0, 0, 0);
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        p.Children.Add(Kit.Dot(Kit.DevBrush[device], 8));
        p.Children.Add(t);
        return p;
    }

    /// <summary>The trust band, whose colour is the risk colour.</summary>
    public static FrameworkElement TrustTag(int trust) => Kit.Tag(Core.Trust.Names[trust], Kit.TrustBrush(trust));

    /// <summary>When a use stopped. A use Windows never ended shows the time Sentinel
    /// last saw it in use, with "about" in front, because the true end is unknown and
    /// must not be presented as a fact.</summary>
    public static FrameworkElement Ended(Core.SessionRow s)
    {
        if (s.Open) return Kit.Tag("In use now", Kit.Bad);
        var t = Kit.T((s.EndGuessed ? "about " : "") + Core.Fmt.Local(s.End).ToString("HH:mm:ss"),
            12.5, Kit.Dim);
        if (s.EndGuessed) t.ToolTip = "Windows recorded no end for this use. This is the last moment Sentinel saw it going on.";
        return t;
    }

    /// <summary>How long a use lasted, in coarser units the longer it was.</summary>
    public static string Duration(Core.SessionRow s, long now)
    {
        var ms = s.Ms(now);
        if (ms < 1000) return "under 1s";
        if (ms < 60_000) return $"{ms / 1000}s";
        if (ms < 3_600_000)
            return ms % 60_000 >= 1000 ? $"{ms / 60_000}m {ms % 60_000 / 1000}s" : $"{ms / 60_000}m";
        return Core.Fmt.Span(ms);
    }
}
