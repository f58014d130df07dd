/*
 * Lists microphone and camera sessions that Flags.Of marks as unusual, over the last 7 or 30 days
 * or over all time. Update reloads only when its change key moves, and Shown and the period pills
 * also trigger a reload. Reload reads the sessions, settings and apps inside Load, then fills the
 * rule text, the count and up to 400 rows.
 */
using System.Windows.Controls;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>Every microphone and camera session from the recent past that has something unusual about it.</summary>
public sealed class FlaggedPage : PageBase
{
    /// <summary>
    /// Each column is given as a header, a relative width and a flag.
    /// </summary>
    readonly GridList _list = new(("App", 2.2, false), ("Trust", 1.1, false), ("Device", 1.05, false), ("Started", 1.5, false), ("Duration", 0.85, true), ("Why", 2.0, false));
    readonly TextBlock _rules = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// 0 stands for all time; otherwise it is the number of days back.
    /// </summary>
    int _days = 30;
    /// <summary>
    /// -1 makes the next Update reload after Shown resets it.
    /// </summary>
    long _version = -1;

    public override string Title => "Flagged";

    public FlaggedPage()
    {
        var periods = Kit.Pills([("7 days", 7), ("30 days", 30), ("All time", 0)], _days, v => { _days = v; Reload(); });
        var link = Kit.Link("Change these in Settings", () => Kit.Navigate?.Invoke("Settings"));

        Content = Kit.Stack(14, Kit.Card(Kit.Stack(10, Kit.Line_(14, periods, _count), _rules, link)),
                                Kit.Card(_list));
    }

    public override void Shown() => _version = -1;

    public override void Update(LiveData d)
    {
        // While a session is running its flags can change with time, so the list is also refreshed each minute.
        var key = d.Version * 1000 + (d.Status.Active.Count > 0 ? d.Now / 60000 % 1000 : 0);
        if (key == _version) return;
        _version = key;
        Reload();
    }

    void Reload()
    {
        // Copied so the Load work uses the period chosen when the reload began.
        var days = _days;
        Load(() =>
        {
            var now = Fmt.NowMs;
            var to = long.MaxValue;
            // from is days × 86,400,000 ms before the day after Fmt.Today. For "All time" it is 0.
            var from = days == 0 ? 0 : Fmt.Ms(Fmt.Today.AddDays(1)) - days * 86_400_000L;
            var cfg = App.Data.LoadSettings();
            var flagged = App.Data.Sessions(from, to, -1, 0, int.MaxValue)
                .Select(s => (s, f: Flags.Of(s, cfg, now))).Where(x => x.f != Flag.None).ToList();
            return (flagged, App.Data.Apps(), cfg, now);
        }, r =>
        {
            _rules.Text = $"A microphone or camera session is flagged when the PC was locked during it, when nobody touched the keyboard or mouse for {Fmt.Minutes(r.cfg.IdleMinutes)} during it, " +
                          $"when it began between {r.cfg.NightFrom:00}:00 and {r.cfg.NightTo:00}:00, or when it ran longer than {Fmt.Minutes(r.cfg.LongMinutes)}. " +
                          "A long call you sat through without typing is flagged too; that is expected.";
            _count.Text = $"{r.flagged.Count:N0} flagged";
            // At most 400 rows are shown, while the count above covers every flagged session.
            _list.SetRows(r.flagged.Take(400).Select(x =>
            {
                var app = r.Item2.GetValueOrDefault(x.s.AppId);
                // An app missing from the dictionary shows with the Review trust tag.
                return new object[] { Cells.AppName(app), Cells.TrustTag(app?.Trust ?? Trust.Review), Cells.Dev(x.s.Device), Fmt.Local(x.s.Start).ToString("ddd d MMM yyyy, HH:mm"),
                                      Cells.Duration(x.s, r.now), Kit.T(Flags.Text(x.f), 12.5, Kit.Watch, wrap: true) };
            }).ToList(), "Nothing flagged in this period.");
        });
    }
}
