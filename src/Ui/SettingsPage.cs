/*
 * Shows the saved settings as check boxes, pickers and theme pills, writes each change back as
 * soon as it is made, and lists recent notifications and the size and span of the recorded
 * history, with a button to erase it. Shown copies the stored Settings into the controls while
 * _loaded is false, then sets it true. Every handler goes through Save, which reads the stored
 * settings again, changes one field and stores them. Update reloads the history section only when
 * the LiveData version differs from the one last seen, and Shown resets that version so the next
 * Update reloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>The saved settings, each change saved at once, the latest notifications, and the history kept on this PC.
/// The shortcut's settings are on the Controls page.</summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// These are the minutes offered by the idle and long-use pickers. A saved value outside these
    /// is merged in by Shown rather than dropped.
    /// </summary>
    static readonly int[] IdleChoices = { 1, 2, 5, 10, 15, 30 };
    static readonly int[] LongChoices = { 30, 60, 120, 180, 240 };
    // The badge's own order: 0 top left, 1 top right, 2 bottom right, 3 bottom left.
    static readonly string[] Corners = { "Top left", "Top right", "Bottom right", "Bottom left" };
    /// <summary>
    /// Each pair is the label shown on a pill and the value stored in Settings.Theme. A pill's
    /// index into this array is what its callback receives.
    /// </summary>
    static readonly (string Label, string Value)[] Themes = { ("Same as Windows", "system"), ("Light", "light"), ("Dark", "dark") };

    readonly CheckBox _location, _firstUse, _untrusted, _away, _long, _badge;
    /// <summary>
    /// The number is passed to each Picker's constructor. A picked index of _idle or _longFor is
    /// mapped through _idleShown or _longShown, of _nightFrom or _nightTo it is the hour itself,
    /// and of _corner it is the corner number.
    /// </summary>
    readonly Picker _idle = new(150), _longFor = new(150), _nightFrom = new(90), _nightTo = new(90), _corner = new(150);
    readonly StackPanel _theme;
    readonly GridList _alerts = new(("When", 1.3, false), ("Notification", 1.7, false), ("Message", 3.2, false));
    readonly TextBlock _size = Kit.T("", 12.5, Kit.Dim), _sessions = Kit.T("", 12.5, Kit.Dim, wrap: true), _note = Kit.T("", 12.5, Kit.Good);
    /// <summary>
    /// These are the arrays the idle and long pickers currently list, and a Picked index is a
    /// position in them, so they must match the options last set.
    /// </summary>
    int[] _idleShown = IdleChoices, _longShown = LongChoices;
    /// <summary>
    /// While this is false, Shown is writing saved values into the controls, and any handler those
    /// writes raise returns from Save without storing anything.
    /// </summary>
    bool _loaded;
    long _version = -1;

    public override string Title => "Settings";

    public SettingsPage()
    {
        _location = Kit.Check("Watch location too, not only the microphone and camera");
        _firstUse = Kit.Check("When an app uses the microphone, camera or location for the first time");
        _untrusted = Kit.Check("Every time an app marked Not trusted uses the microphone or camera");
        _away = Kit.Check("When the microphone or camera is in use while the PC is locked or nobody is at it");
        _long = Kit.Check("When the microphone or camera has been in use for longer than the long use time");
        _badge = Kit.Check("Show a badge while a device is in use");

        // There are twenty-four options, 00:00 to 23:00, so an option's index is its hour. None is
        // chosen here; Shown selects the saved hours.
        var hours = Enumerable.Range(0, 24).Select(h => ($"{h:00}:00", (Brush?)null)).ToArray();
        _nightFrom.SetOptions(hours, -1);
        _nightTo.SetOptions(hours, -1);
        _corner.SetOptions(Corners.Select(c => (c, (Brush?)null)), -1);
        _theme = Kit.Pills([.. Themes.Select((t, i) => (t.Label, i))], 0, i => Save(c => c.Theme = Themes[i].Value));

        // A CheckBox raises Click after it has toggled, so IsChecked already holds the new state
        // that is saved.
        _location.Click += (_, _) => Save(c => c.TrackLocation = _location.IsChecked == true);
        _firstUse.Click += (_, _) => Save(c => c.AlertFirstUse = _firstUse.IsChecked == true);
        _untrusted.Click += (_, _) => Save(c => c.AlertUntrusted = _untrusted.IsChecked == true);
        _away.Click += (_, _) => Save(c => c.AlertAway = _away.IsChecked == true);
        _long.Click += (_, _) => Save(c => c.AlertLong = _long.IsChecked == true);
        _badge.Click += (_, _) => Save(c => c.IndicatorOn = _badge.IsChecked == true);
        // The index is looked up in _idleShown at the moment of the pick, so a saved odd value
        // such as 7 maps back to 7.
        _idle.Picked += i => Save(c => c.IdleMinutes = _idleShown[i]);
        _longFor.Picked += i => Save(c => c.LongMinutes = _longShown[i]);
        _nightFrom.Picked += i => Save(c => c.NightFrom = i);
        _nightTo.Picked += i => Save(c => c.NightTo = i);
        _corner.Picked += i => Save(c => c.IndicatorCorner = i);

        static TextBlock Note(string text) => Kit.T(text, 12, Kit.Faint, wrap: true);

        Content = Kit.Stack(14,
            Kit.Titled("Watching", Kit.Stack(12, _location,
                Kit.Line_(8, "Nobody is at the PC after", _idle, "without keyboard or mouse"),
                Kit.Line_(8, "A use is long after", _longFor),
                Kit.Line_(8, "Night is from", _nightFrom, "to", _nightTo),
                Note("A microphone or camera session is flagged when nobody is at the PC during it, when it runs long, or when it begins at night. " +
                     "Choose the same hour twice for no night at all."))),
            Kit.Titled("Notifications", Kit.Stack(12, _firstUse, _untrusted, _away, _long,
                Kit.Caption("Latest notifications"), _alerts)),
            Kit.Titled("Badge and look", Kit.Stack(12, _badge,
                Kit.Line_(8, "Corner of the screen", _corner),
                Kit.Line_(8, "Colours", _theme))),
            Kit.Titled("History", Kit.Stack(12, _size, _sessions,
                Kit.Line_(10, Kit.Btn("Erase history…", Erase), _note),
                Note("Erasing removes every recorded use and notification from this PC. Apps keep how you marked them."))));
    }

    public override void Shown()
    {
        _loaded = false;
        var c = App.Data.LoadSettings();
        _location.IsChecked = c.TrackLocation;
        _firstUse.IsChecked = c.AlertFirstUse;
        _untrusted.IsChecked = c.AlertUntrusted;
        _away.IsChecked = c.AlertAway;
        _long.IsChecked = c.AlertLong;
        _badge.IsChecked = c.IndicatorOn;
        // A saved value that is not one of the choices is still shown, in its place among them.
        _idleShown = IdleChoices.Contains(c.IdleMinutes) ? IdleChoices : [.. IdleChoices.Append(c.IdleMinutes).Order()];
        _longShown = LongChoices.Contains(c.LongMinutes) ? LongChoices : [.. LongChoices.Append(c.LongMinutes).Order()];
        // For example, a saved 7 lists 1, 2, 5, 7, 10, 15, 30 and selects index 3; a value already
        // among the choices selects its own index.
        _idle.SetOptions(_idleShown.Select(m => (Fmt.Minutes(m), (Brush?)null)), Array.IndexOf(_idleShown, c.IdleMinutes));
        _longFor.SetOptions(_longShown.Select(m => (Fmt.Minutes(m), (Brush?)null)), Array.IndexOf(_longShown, c.LongMinutes));
        _nightFrom.Select(c.NightFrom);
        _nightTo.Select(c.NightTo);
        _corner.Select(c.IndicatorCorner);
        // FindIndex gives -1 for a stored theme not in Themes, and Math.Max turns that into 0, the
        // Same as Windows pill.
        var theme = Math.Max(0, Array.FindIndex(Themes, t => t.Value == c.Theme));
        var pills = _theme.Children.OfType<RadioButton>().ToList();
        // Only the pill at the theme's position is checked, which relies on the RadioButtons being
        // in the order Themes gave them.
        for (var i = 0; i < pills.Count; i++) pills[i].IsChecked = i == theme;
        _loaded = true;
        // This clears a History erased note left from an earlier visit.
        _note.Text = "";
        _version = -1;
    }

    public override void Update(LiveData d)
    {
        if (d.Version == _version) return;
        _version = d.Version;
        Reload();
    }

    void Save(Action<Settings> change)
    {
        if (!_loaded) return;
        // Reading afresh instead of keeping a copy means each change writes only its own field
        // over what is stored now, so values changed elsewhere are not put back to stale ones.
        var c = App.Data.LoadSettings();
        change(c);
        App.Data.SaveSettings(c);
        App.Bump();
    }

    /// <summary>
    /// Load gets one function that returns the three reads as a tuple and one that applies them.
    /// Item1 holds the alerts, Item2 the file size in bytes, and Item3 the session count and
    /// earliest start.
    /// </summary>
    void Reload() => Load(() => (App.Data.RecentAlerts(20), Db.FileSize(), App.Data.SessionStats()), r =>
    {
        // Each row holds the formatted time, the title and the message as wrapping text. The
        // second argument is what an empty list shows.
        _alerts.SetRows([.. r.Item1.Select(a => new object[] { Fmt.When(a.Ts), a.Title, Kit.T(a.Message, 12.5, Kit.Dim, wrap: true) })],
            "No notifications yet.");
        _size.Text = "The history takes " + Size(r.Item2) + " on disk.";
        var (count, earliest) = r.Item3;
        // For example, a count of 1 reads "1 session" and 2345 reads "2,345 sessions", with N0
        // grouping digits by the current culture.
        _sessions.Text = count == 0 ? "No sessions recorded."
            : $"{count:N0} session{(count == 1 ? "" : "s")} recorded since {Fmt.Local(earliest):d MMMM yyyy}.";
    });

    void Erase()
    {
        // Any answer other than OK, including closing the box, leaves the history as it is.
        if (MessageBox.Show(Window.GetWindow(this), "Erase every recorded use of the microphone, camera and location, and every notification? This cannot be undone.",
                "Sentinel", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        App.Data.DeleteHistory();
        // What is in use right now is read again, so it starts new sessions instead of closing erased ones.
        App.Watcher.Forget();
        App.Bump();
        _note.Text = "History erased.";
        // The page reloads at once so the list and the counts show the erased state here.
        Reload();
    }

    /// <summary>
    /// For example, 1023 gives 1,023 bytes, 1536 gives 1.5 KB and 1048576 gives 1 MB; the 0.#
    /// format drops a trailing .0.
    /// </summary>
    static string Size(long bytes) =>
        bytes < 1024 ? $"{bytes:N0} bytes" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / 1048576.0:0.#} MB";
}
