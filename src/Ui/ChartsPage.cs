/*
 * Draws a stacked bar chart of daily microphone, camera and location use over a chosen span of 14,
 * 30 or 90 days, with a legend of totals, and a timeline of the sessions on one picked day.
 * Changing the span or the day, or an Update with a new key, calls Reload. Reload copies the
 * current settings into locals and passes Load a query function that computes per-day totals and
 * day blocks, plus a fill function that pushes the result into the controls. Location is shown
 * only while the settings have tracking on.
 */
using System.Windows;
using System.Windows.Controls;
using Sentinel.Core;

namespace Sentinel.Ui;

public sealed class ChartsPage : PageBase
{
    public override string Title => "Charts";

    readonly StackedBars _daily = new() { Height = 240 };
    readonly DayTimeline _timeline = new();
    readonly DayBar _day = new();
    readonly TextBlock _dayNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly StackPanel _legend = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
    int _days = 14;
    long _version = -1;
    bool _location = true;

    public ChartsPage()
    {
        var span = Kit.Pills([("14 days", 14), ("30 days", 30), ("90 days", 90)], 14, v =>
        {
            _days = v;
            Reload();
        });
        _day.Changed += Reload;

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12, Kit.Caption("Use per day, by device"), span, _daily, _legend), 16),
            Kit.Card(Kit.Stack(12, Kit.Caption("When each device was active"), _day, _timeline, _dayNote), 16));
    }

    public override void Shown() => _version = -1;

    public override void Update(LiveData d)
    {
        // The key is Version times 1000, plus the minute count mod 1000 while any session is
        // active, so open sessions redraw each minute. For example, Version 5 at minute 123 gives
        // 5123; with nothing active the key changes only with Version.
        var key = d.Version * 1000 + (d.Status.Active.Count > 0 ? d.Now / 60_000 % 1000 : 0);
        _location = d.Cfg.TrackLocation;
        if (key == _version) return;
        _version = key;
        Reload();
    }

    void Reload()
    {
        // These values are copied so the query and fill closures use the settings as they were at
        // this call.
        var days = _days;
        var day = _day.Day;
        var location = _location;
        Load(() =>
        {
            var now = Fmt.NowMs;
            var to = Fmt.Ms(Fmt.Today.AddDays(1));
            // The window ends at tomorrow's midnight and reaches back days times 24 hours, so the
            // 14 setting covers today and the 13 days before it.
            var from = to - days * 86_400_000L;
            var cfg = App.Data.LoadSettings();
            var apps = App.Data.Apps();

            var totals = new double[days][];
            for (var i = 0; i < days; i++) totals[i] = new double[Device.Count];
            foreach (var s in App.Data.Sessions(from, to, -1, 0, int.MaxValue))
            {
                // Each session is clipped to the window, and an open session runs until now.
                var a = Math.Max(s.Start, from);
                var b = Math.Min(s.EndOr(now), to);
                // The clipped span is cut at each day boundary, so a session from 23:30 to 00:30
                // adds 30 minutes to each of two days.
                while (a < b)
                {
                    var i = (int)((a - from) / 86_400_000L);
                    var next = Math.Min(b, from + (i + 1) * 86_400_000L);
                    // The index is checked so time outside the window never lands in the array.
                    if (i >= 0 && i < days) totals[i][s.Device] += next - a;
                    a = next;
                }
            }

            var d0 = Fmt.Ms(day);
            var d1 = d0 + 86_400_000L;
            var blocks = App.Data.Sessions(d0, d1, -1, 0, int.MaxValue)
                .Select(s => new DayTimeline.Block(s.Device, Math.Max(s.Start, d0), Math.Min(s.EndOr(now), d1),
                    apps.GetValueOrDefault(s.AppId)?.Name ?? "Unknown app", Flags.Of(s, cfg, now) != Flag.None))
                .ToList();

            return (totals, blocks, from, d0, now);
        },
        r =>
        {
            // The devices array fixes both the order of the bar stacks and which series appear.
            var devices = location ? new[] { Device.Mic, Device.Camera, Device.Location } : new[] { Device.Mic, Device.Camera };
            var labels = Enumerable.Range(0, days).Select(i => Fmt.Local(r.from + i * 86_400_000L).ToString("d MMM")).ToArray();
            var hover = Enumerable.Range(0, days).Select(i => Fmt.Local(r.from + i * 86_400_000L).ToString("dddd d MMMM")).ToArray();
            _daily.Set(labels, hover, [.. r.totals.Select(t => devices.Select(d => t[d]).ToArray())],
                [.. devices.Select(d => Kit.DevBrush[d])], [.. devices.Select(d => Device.Names[d])]);

            _legend.Children.Clear();
            foreach (var d in devices)
            {
                var item = Kit.Line_(7, Kit.Dot(Kit.DevBrush[d], 9), Kit.T(Device.Names[d] + "  " + Fmt.Span((long)r.totals.Sum(t => t[d])), 12.5, Kit.Dim));
                item.Margin = new Thickness(0, 0, 14, 0);
                _legend.Children.Add(item);
            }

            // Blocks are filtered to the shown devices so location sessions disappear from the
            // timeline when tracking is off.
            var blocks = r.blocks.Where(b => devices.Contains(b.Device)).ToList();
            _timeline.Set(blocks, devices, r.d0, r.now);
            _dayNote.Text = blocks.Count == 0 ? "Nothing used these devices on this day."
                : $"{blocks.Count} session{(blocks.Count == 1 ? "" : "s")} on this day. Point at a block to see the app. A line along the top edge marks a flagged session.";
        });
    }
}
