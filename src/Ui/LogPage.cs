/*
 * Holds two pages. LogPage lists recorded sessions filtered by device, app and either a preset
 * period or a typed date range, and exports the same filters to CSV. AppsPage shows a card for
 * each app with recorded use, filtered by trust level, with a picker that stores a new trust
 * level. Its "Show in the log" link puts the app's id in LogFilter.App and navigates to the Log
 * page, whose Shown takes it up once. Both pages reset their version on Shown and reload when
 * LiveData.Version differs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Sentinel.Core;

namespace Sentinel.Ui;

public sealed class LogPage : PageBase
{
    public override string Title => "Log";

    /// <summary>
    /// This caps the rows fetched for the list; CountSessions runs separately so the count text can
    /// say how many were left out.
    /// </summary>
    const int Most = 400;

    readonly GridList _list = new([("App", 2.3, false), ("Device", 1.05, false),
        ("Started", 1.5, false), ("Ended", 1.05, false), ("Duration", 0.85, true), ("Flagged for", 1.6, false)]);
    readonly Picker _app = new(230);
    readonly StackPanel _periods;
    readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim);
    readonly TextBlock _exportNote = Kit.T("", 12.5, Kit.Good);
    readonly TextBox _from = new() { Width = 100 };
    readonly TextBox _to = new() { Width = 100 };

    List<AppRow> _apps = [];
    /// <summary>
    /// A _device of -1 means all devices; _period is a day count, with 0 meaning all time.
    /// </summary>
    int _device = -1, _period = 7;
    /// <summary>
    /// An _appId of 0 means all apps.
    /// </summary>
    long _appId, _version = -1;
    long _rangeFrom, _rangeTo;
    bool _custom;

    public LogPage()
    {
        var device = Kit.Pills([("All devices", -1), ("Microphone", 0), ("Camera", 1), ("Location", 2)], -1,
            v => { _device = v; Reload(); });
        _periods = Kit.Pills([("Today", 1), ("7 days", 7), ("30 days", 30), ("All time", 0)], 7, v =>
        {
            _period = v;
            _custom = false;
            _from.Text = _to.Text = "";
            Reload();
        });
        // Picker index 0 is "All apps", so index i maps to _apps[i - 1], the sorted list from the
        // last reload that also built the options.
        _app.Picked += i => { _appId = i <= 0 ? 0 : _apps[i - 1].Id; Reload(); };

        var apply = Kit.Btn("Show", ApplyDates);
        var export = Kit.Btn("Export to CSV", () => Kit.RunExport(_exportNote, "sentinel-log", "sessions", file =>
        {
            // The export reads the same range and filters as the list, without the Most cap.
            var (from, to) = Range();
            return Export.Sessions(App.Data, from, to, file, _device, _appId);
        }));
        _count.VerticalAlignment = VerticalAlignment.Center;

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12,
                Kit.Line_(14, device, _app),
                Kit.Line_(10, _periods, "or from", _from, "to", _to, apply, Kit.T("year-month-day", 12, Kit.Faint)),
                Kit.Bar(_count, export, _exportNote)), 16),
            Kit.Card(_list, 16));
    }

    (long, long) Range()
    {
        // A typed range wins over the period pills until a pill is picked again.
        if (_custom) return (_rangeFrom, _rangeTo);
        var to = Fmt.Ms(Fmt.Today.AddDays(1));
        // Period 0 spans from 0 to long.MaxValue. Otherwise the window ends at tomorrow's
        // midnight, so "Today" (1) covers today's midnight to tomorrow's.
        return _period == 0 ? (0, long.MaxValue) : (to - _period * 86_400_000L, to);
    }

    void ApplyDates()
    {
        // The "yyyy-M-d" pattern accepts a month and day of one or two digits.
        var ok = DateTime.TryParseExact(_from.Text.Trim(), "yyyy-M-d", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var from);
        var gotTo = DateTime.TryParseExact(_to.Text.Trim(), "yyyy-M-d", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var to);
        // The first date is required. An empty second date means a single day, while an unparsable
        // second date or one before the first is rejected.
        if (!ok || (!gotTo && _to.Text.Trim() != "") || (gotTo && to < from))
        {
            _count.Foreground = Kit.Bad;
            _count.Text = $"Enter the dates as year-month-day, for example {DateTime.Now:yyyy-MM-dd}, with the first no later than the second.";
            return;
        }

        if (!gotTo) to = from;
        _rangeFrom = Fmt.Ms(from);
        // The end is the midnight after the last day, so that whole day is included.
        _rangeTo = Fmt.Ms(to.AddDays(1));
        _custom = true;
        // Unchecking the pills keeps any period from looking selected while the typed range is in
        // use.
        foreach (var r in _periods.Children.OfType<RadioButton>()) r.IsChecked = false;
        Reload();
    }

    public override void Shown()
    {
        _exportNote.Text = "";
        _version = -1;
        // The app filter handed over from AppsPage is taken once and cleared, so later visits
        // start without it.
        if (LogFilter.App != 0)
        {
            _appId = LogFilter.App;
            LogFilter.App = 0;
        }
    }

    public override void Update(LiveData d)
    {
        if (d.Version == _version) return;
        _version = d.Version;
        Reload();
    }

    void Reload()
    {
        var (from, to) = Range();
        var device = _device;
        var app = _appId;
        Load(() => (App.Data.Apps(), App.Data.Sessions(from, to, device, app, Most),
            App.Data.CountSessions(from, to, device, app), App.Data.LoadSettings()),
            r =>
        {
            var now = Fmt.NowMs;
            _apps = [.. r.Item1.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)];
            _app.SetOptions([("All apps", null), .. _apps.Select(a => (a.Name, (System.Windows.Media.Brush?)null))],
                _appId == 0 ? 0 : _apps.FindIndex(a => a.Id == _appId) + 1);

            _list.SetRows([.. r.Item2.Select(s =>
            {
                var flag = Flags.Of(s, r.Item4, now);
                return new object[]
                {
                    Cells.AppName(r.Item1.GetValueOrDefault(s.AppId), 18, 12.5), Cells.Dev(s.Device),
                    Fmt.Local(s.Start).ToString("ddd d MMM yyyy, HH:mm:ss"), Cells.Ended(s),
                    Cells.Duration(s, now), flag == Flag.None ? "" : Kit.T(Flags.Text(flag), 12.5, Kit.Watch)
                };
            })], "Nothing matches these filters.");

            _count.Foreground = Kit.Dim;
            // When the total exceeds Most, only the newest Most rows are listed and the text
            // points to the export.
            _count.Text = r.Item3 > Most ? $"Showing the newest {Most:N0} of {r.Item3:N0} sessions. Export to CSV for all of them." : $"{r.Item3:N0} session{(r.Item3 == 1 ? "" : "s")}";
        });
    }
}

public sealed class AppsPage : PageBase
{
    public override string Title => "Apps";

    readonly StackPanel _list = new();
    readonly TextBlock _summary = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly StackPanel _filter;
    /// <summary>
    /// A _show of -1 shows every app; otherwise it is compared with each app's trust value.
    /// </summary>
    int _show = -1;
    long _version = -1;

    public AppsPage()
    {
        _filter = Kit.Pills([("All", -1), ("Needs review", 0), ("Trusted", 1), ("Not trusted", 2)], -1, v =>
        {
            _show = v;
            Reload();
        });

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(10, _filter, _summary,
                Kit.T("A new app starts as \"Needs review\". Marking an app Not trusted makes Sentinel notify " +
                    "you every time it uses the microphone or camera; it does not stop the app. To take an app's " +
                    "permission away, use Windows' privacy settings on the Controls page.", 12, Kit.Faint, wrap: true)), 16),
            _list);
    }

    public override void Shown() => _version = -1;

    public override void Update(LiveData d)
    {
        if (d.Version == _version) return;
        _version = d.Version;
        Reload();
    }

    void Reload() => Load(
        () => (App.Data.Apps(), App.Data.AppUses(Fmt.NowMs)),
        r =>
        {
            // Only apps with an AppUses entry are kept, so apps with no recorded use get no card.
            var rows = r.Item1.Values.Where(a => r.Item2.ContainsKey(a.Id)).ToList();
            _summary.Text = rows.Count == 0 ? "No app has used the microphone, camera or location yet."
                : $"{rows.Count} app{(rows.Count == 1 ? "" : "s")}: {rows.Count(a => a.Trust == Trust.Review)} to review, {rows.Count(a => a.Trust == Trust.Trusted)} trusted, {rows.Count(a => a.Trust == Trust.Untrusted)} not trusted.";

            _list.Children.Clear();
            // Apps needing review come first, because false sorts before true; within each group,
            // apps are ordered by most recent use.
            foreach (var a in rows.Where(a => _show < 0 || a.Trust == _show).OrderBy(a => a.Trust != Trust.Review).ThenByDescending(a => r.Item2[a.Id].Last))
            {
                var card = AppCard(a, r.Item2[a.Id]);
                card.Margin = new Thickness(0, 0, 0, 10);
                _list.Children.Add(card);
            }

            // The placeholder appears only when the filter hides every app, since the summary
            // already covers the case with no apps.
            if (_list.Children.Count == 0 && rows.Count > 0)
                _list.Children.Add(Kit.Card(Kit.T("No apps in this group.", 12.5, Kit.Faint), 16));
        });

    Border AppCard(AppRow a, AppUse u)
    {
        var tags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
        void Tag(string text, System.Windows.Media.SolidColorBrush color)
        {
            var tag = Kit.Tag(text, color);
            tag.Margin = new Thickness(0, 0, 6, 0);
            tags.Children.Add(tag);
        }
        Tag(a.Packaged ? "Store app" : a.Signed ? "Signed" : "Not signed", a.Packaged || a.Signed ? Kit.Good : Kit.Bad);
        for (var d = 0; d < Device.Count; d++)
            if (u.Sessions[d] > 0) Tag(Device.Names[d], Kit.DevBrush[d]);
        if (a.IsBrowser) Tag("Browser: website not known", Kit.Grey);

        var text = Kit.Stack(2, Kit.T(a.Name, 15, bold: true), Kit.T(a.Publisher == "" ? "Publisher unknown" : a.Publisher, 12.5, Kit.Dim),
            Kit.T(a.Path == "" ? a.Key : a.Path, 11.5, Kit.Faint), tags);
        text.Margin = new Thickness(14, 0, 0, 0);

        var picker = new Picker(150);
        picker.SetOptions([.. Trust.Names.Select((n, i) => (n, (System.Windows.Media.Brush?)Kit.TrustBrush(i)))], a.Trust);
        // Picking a level saves it, writes a log line and calls App.Bump.
        picker.Picked += i =>
        {
            App.Data.SetTrust(a.Id, i);
            Log.Write(a.Name + " marked " + Trust.Names[i] + ".");
            App.Bump();
        };
        picker.VerticalAlignment = VerticalAlignment.Top;

        var icon = Kit.Icon(a, 40);
        icon.VerticalAlignment = VerticalAlignment.Top;
        var head = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(picker, Dock.Right);
        head.Children.Add(icon);
        head.Children.Add(picker);
        head.Children.Add(text);

        // The per-device breakdown becomes the Sessions subtitle only when it names more than one
        // device, which is when it contains a comma.
        var devices = string.Join(", ", Enumerable.Range(0, Device.Count).Where(d => u.Sessions[d] > 0).Select(d => $"{Device.Names[d].ToLowerInvariant()} {u.Sessions[d]}"));
        var stats = Kit.Row(14, [1.2, 1.2, 1, 1],
            NewStat("First use", Fmt.When(u.First)), NewStat("Last use", Fmt.When(u.Last)),
            NewStat("Sessions", u.TotalSessions.ToString("N0"), u.TotalSessions > 0 && devices.Contains(',') ? devices : null),
            NewStat("Total time", Fmt.Span(u.TotalMs)));
        // The left margin of 54 is the 40-pixel icon plus the text's 14-pixel margin, so stats
        // line up under the app name.
        stats.Margin = new Thickness(54, 0, 0, 0);

        var show = Kit.Line_(18, Kit.Link("Show in the log", () =>
        {
            LogFilter.App = a.Id;
            Kit.Navigate?.Invoke("Log");
        }));
        show.Margin = new Thickness(54, 0, 0, 0);

        return Kit.Card(Kit.Stack(12, head, stats, show), 16);
    }

    internal static Stat NewStat(string label, string value, string? sub = null) { var s = new Stat(label, 15); s.Set(value, sub); return s; }
}
