/*
 * Builds the live page: one pane per device, a table of the eight latest logged uses, the default
 * microphone's mute state and the watcher's status. Update is driven by LiveData. A change in
 * Cfg.TrackLocation lays out the panes again, and a new data Version reloads the apps and recent
 * sessions through Load. Every Update call then ends with Render, which refreshes pane states,
 * running times, the mute controls and the status text. Shown resets the stored version so that
 * the next Update reloads.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sentinel.Ui;

/// <summary>
/// What is using each device now, the most recent uses from the log, the state
/// of the default microphone, and what the watcher is doing.
/// </summary>
public sealed class NowPage : PageBase
{
    /// <summary>Shown once under the watcher's status, because it holds for every browser use.</summary>
    public const string BrowserNote = "For a web browser, Windows records only that the browser used the device, not which website asked for it. Sentinel cannot tell you the site.";

    /// <summary>One device's pane. Shown is the set of uses its rows were last built for.</summary>
    sealed class DeviceCard
    {
        public readonly Border Card;
        public readonly TextBlock State;
        public readonly TextBlock Sub;
        public readonly StackPanel Apps;
        public readonly StackPanel Extra;
        /// <summary>
        /// A key built from session id and audio-flag pairs for the uses last drawn. An empty key
        /// makes the next Render rebuild the rows.
        /// </summary>
        public string Shown;

        public DeviceCard(int device)
        {
            State = Kit.T("Idle", 22, bold: true);
            Sub = Kit.T("", 12.5, Kit.Dim, italic: true);
            Apps = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            Extra = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            Shown = "";
            var head = Kit.Line_(9,
                Kit.Glyph(Kit.DevGlyph[device], 17, Kit.DevBrush[device]),
                Kit.T(Core.Device.Names[device], 13.5, Kit.Dim, bold: true));
            Card = Kit.Card(Kit.Stack(6, head, State, Sub, Apps, Extra), 16);
        }
    }

    readonly DeviceCard[] _cards;
    readonly Grid _row;
    readonly TextBlock _mute;
    readonly TextBlock _watching;
    readonly Button _muteButton;
    readonly GridList _recent;
    /// <summary>
    /// App rows by id, replaced by each load. Until the first load finishes, every lookup misses,
    /// so each use shows as "Unknown app" with Review trust.
    /// </summary>
    Dictionary<long, Core.AppRow> _apps = new();
    /// <summary>
    /// The reset value that Shown also sets, so that the next Update starts a load.
    /// </summary>
    long _version = -1;
    /// <summary>
    /// Starts true, matching the three-pane layout the constructor builds. Update lays out again on
    /// the first config that disagrees.
    /// </summary>
    bool _location = true;

    public override string Title => "Now";

    public NowPage()
    {
        // Layout keeps only the first two cards when location is off, so the card at index 2 is
        // the one hidden.
        _cards = [new DeviceCard(0), new DeviceCard(1), new DeviceCard(2)];
        _row = new Grid();
        _mute = Kit.T("", 12.5, Kit.Dim, italic: true);
        _watching = Kit.T("", 12.5, Kit.Dim, italic: true);
        _muteButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        _recent = new GridList(
            ("App", 2.4, false), ("Device", 1.1, false), ("Started", 1.4, false),
            ("Ended", 1.1, false), ("Duration", 0.9, true));
        _muteButton.Click += (_, _) => App.ToggleMute();
        _cards[0].Extra.Children.Add(Kit.Stack(8, _mute, _muteButton));

        var seeLog = Kit.Link("See the whole log", () => Kit.Navigate?.Invoke("Log"));
        seeLog.Margin = new Thickness(0, 12, 0, 0);
        Layout();
        Content = Kit.Stack(14, _row,
            Kit.Titled("Most recent uses",
                Kit.Stack(0, _recent, seeLog)),
            Kit.Card(Kit.Stack(8,
                _watching,
                Kit.T(BrowserNote, 12.5, Kit.Faint, italic: true)), 16));
    }

    /// <summary>With location tracking off there are two panes, and they share the
    /// width between them.</summary>
    void Layout()
    {
        _row.Children.Clear(); _row.ColumnDefinitions.Clear();
        var cards = _cards.Take(_location ? 3 : 2).Select(c => c.Card).ToArray();
        for (var i = 0; i < cards.Length; i++)
        {
            _row.ColumnDefinitions.Add(new ColumnDefinition());
            // With three cards the margins are (0,0,7,0), (7,0,7,0) and (7,0,0,0). That gives a 14
            // px gap between neighbours and none at the outer edges.
            cards[i].Margin = new Thickness(i == 0 ? 0 : 7, 0, i == cards.Length - 1 ? 0 : 7, 0);
            Grid.SetColumn(cards[i], i);
            _row.Children.Add(cards[i]);
        }
    }

    /// <summary>Coming back to the page reloads the apps and the recent uses.</summary>
    public override void Shown() => _version = -1;

    public override void Update(LiveData d)
    {
        if (d.Cfg.TrackLocation != _location)
        {
            _location = d.Cfg.TrackLocation;
            Layout();
        }
        if (d.Version != _version)
        {
            // The version is stored before the load completes, so later ticks carrying the same
            // Version do not start a second load.
            _version = d.Version;
            // With location off, as many more as there are location uses, so eight others remain after the filter.
            Load(() => (App.Data.Apps(), App.Data.Sessions(0, long.MaxValue, -1, 0, 8 + (_location ? 0 : (int)App.Data.CountSessions(0, long.MaxValue, Core.Device.Location)))), r =>
            {
                _apps = r.Item1;
                // The app map was just replaced, so every pane is forced to rebuild its rows with
                // the new names, icons and trust.
                foreach (var p in _cards) p.Shown = "";
                _recent.SetRows(r.Item2
                    .Where(s => _location || s.Device != Core.Device.Location).Take(8)
                    .Select(s => new object[]
                    {
                        Cells.AppName(_apps.GetValueOrDefault(s.AppId)), Cells.Dev(s.Device),
                        Core.Fmt.When(s.Start), Cells.Ended(s), Cells.Duration(s, Core.Fmt.NowMs)
                    }).ToList(), "Nothing has used the microphone, camera or location yet, as far as Windows has on record.");
                // Render is called again here so the panes use the fresh app data without waiting
                // for the next Update.
                Render(d);
            });
        }
        // Render runs on every Update, even while a load is pending, so running times keep
        // advancing.
        Render(d);
    }

    /// <summary>A pane's rows are rebuilt only when its set of uses changes, so the
    /// once a second tick only rewrites how long each use has been running.</summary>
    void Render(LiveData d)
    {
        for (var device = 0; device < Core.Device.Count; device++)
        {
            var card = _cards[device];
            var uses = d.Status.Active.Where(a => a.Device == device).ToList();
            var inUse = uses.Count > 0;
            card.State.Text = inUse ? "In use" : "Idle";
            card.State.Foreground = inUse ? Kit.DevBrush[device] : Kit.Fg;
            card.Sub.Text = inUse
                ? uses.Count == 1 ? "1 app is using it right now." : $"{uses.Count} apps are using it right now."
                : d.Status.State == Core.WatchState.Watching ? "Nothing is using it." : "";

            // For two uses with sessions 41 and 57, where only the second is confirmed by audio,
            // the key is "41:False,57:True". A change in the audio flag alone therefore rebuilds
            // the pane.
            var key = string.Join(",", uses.Select(u => $"{u.SessionId}:{u.ConfirmedByAudio}"));
            if (key != card.Shown)
            {
                card.Shown = key;
                card.Apps.Children.Clear();
                foreach (var use in uses)
                {
                    var app = _apps.GetValueOrDefault(use.AppId);
                    var since = Kit.T("", 12, Kit.Dim, italic: true);
                    // The use is stored in Tag so the timing pass below can find this line and
                    // rewrite its text without a rebuild.
                    since.Tag = use;
                    var text = Kit.Stack(2, Kit.T(app?.Name ?? "Unknown app", 13.5, bold: true), since);
                    text.Margin = new Thickness(10, 0, 0, 0);
                    var row = new DockPanel
                    {
                        Margin = new Thickness(0, 6, 0, 2),
                        ToolTip = app is null ? null : Cells.Tip(app)
                    };
                    var icon = Kit.Icon(app, 28);
                    DockPanel.SetDock(icon, Dock.Left);
                    row.Children.Add(icon);
                    // With no app row, the tag falls back to Review trust.
                    var trust = Cells.TrustTag(app?.Trust ?? Core.Trust.Review);
                    trust.Margin = new Thickness(8, 0, 0, 0);
                    DockPanel.SetDock(trust, Dock.Right);
                    row.Children.Add(trust);
                    // The icon is docked left and the trust tag right before the text is added.
                    // The last child fills the remaining middle, so this order decides the layout.
                    row.Children.Add(text);
                    card.Apps.Children.Add(row);
                    if (app?.IsBrowser == true)
                        card.Apps.Children.Add(Kit.T("A browser: the website is not known.", 12, Kit.Faint, italic: true));
                }
            }

            // Walks from each row to its text stack and then to its text blocks, keeping only
            // those tagged with a use. The bold name line has no Tag and stays as it is.
            foreach (var t in card.Apps.Children.OfType<DockPanel>()
                .SelectMany(r => r.Children.OfType<StackPanel>())
                .SelectMany(s => s.Children.OfType<TextBlock>())
                .Where(t => t.Tag is Core.ActiveUse))
            {
                var use = (Core.ActiveUse)t.Tag;
                // Elapsed time is d.Now minus the use's start, so it grows on every tick without a
                // reload.
                t.Text = "since " + Core.Fmt.Clock(use.Start) + "  ·  " + Core.Fmt.Running(d.Now - use.Start)
                    + (use.ConfirmedByAudio ? "\nWindows audio confirms it is recording" : "");
            }
        }

        // Muted is nullable: null means no microphone, so the button is disabled but still reads
        // "Mute microphone".
        var (muteText, buttonText, enabled) = d.Muted switch
        {
            true => ("The default microphone is muted for every app.", "Unmute microphone", true),
            false => ("The default microphone is live.", "Mute microphone", true),
            null => ("This PC has no microphone connected, so there is nothing to mute.", "Mute microphone", false)
        };
        _mute.Text = muteText;
        _muteButton.Content = buttonText;
        _muteButton.IsEnabled = enabled;
        // Only a definite mute gets the Watch colour. Both live and absent microphones stay dim.
        _mute.Foreground = d.Muted == true ? Kit.Watch : Kit.Dim;

        // Any state not listed falls to the last arm and shows "Starting…".
        _watching.Text = d.Status.State switch
        {
            Core.WatchState.Watching => "Sentinel reads Windows' own record of which app is using each device and is told the moment it changes. It never opens the microphone or camera itself and never records anything."
                + (Core.Paths.StoreIsStandIn ? "  (Development copy: reading a stand-in record, not the real one.)" : ""),
            Core.WatchState.Demo => "Demonstration data. Nothing is being watched.",
            Core.WatchState.Viewing => "Another copy of Sentinel is doing the watching; this one only shows the log.",
            Core.WatchState.Unlicensed => "Sentinel has stopped watching: it needs a licence.",
            _ => "Starting…"
        };
    }
}
