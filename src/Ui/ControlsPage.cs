/*
 * Shows the microphone mute state and the camera devices, and lets the user set a global mute
 * shortcut that is stored in Settings. Shown copies the stored shortcut into the pickers, and any
 * later pick or checkbox click goes through SaveHotkey, which saves it, registers it with
 * App.ApplyHotkey and redraws the note. Update runs on the live tick: it redraws the mute row
 * every time but reads the camera list at most once every five seconds. ShowCameras rebuilds the
 * device rows and records whether every camera is off, which decides what the camera button asks
 * App to do.
 */
using System.Windows.Controls;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>Mute and camera switching, and where Windows keeps the rest of the controls.</summary>
public sealed class ControlsPage : PageBase
{
    /// <summary>
    /// Each entry pairs the label shown in the picker with the OR'd modifier flags stored as
    /// Settings.HotkeyMods. The order of this array is also the picker's index order.
    /// </summary>
    static readonly (string, int)[] Mods = { ("Ctrl + Alt", Native.MOD_CONTROL | Native.MOD_ALT), ("Ctrl + Shift", Native.MOD_CONTROL | Native.MOD_SHIFT),
                                             ("Alt + Shift", Native.MOD_ALT | Native.MOD_SHIFT), ("Ctrl + Alt + Shift", Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_SHIFT),
                                             ("Win + Alt", Native.MOD_WIN | Native.MOD_ALT), ("Win + Shift", Native.MOD_WIN | Native.MOD_SHIFT) };
    /// <summary>
    /// Letters and digits use their character codes, which are also their Windows virtual-key
    /// codes. F1 to F12 map to 0x6F + f, so F1 is 0x70 and F12 is 0x7B. Picker indices run 0–25 for
    /// the letters, 26–35 for the digits and 36–47 for the function keys.
    /// </summary>
    static readonly (string, int)[] Keys =
        Enumerable.Range('A', 26).Select(c => (((char)c).ToString(), c)).Concat(Enumerable.Range('0', 10).Select(c => (((char)c).ToString(), c)))
                  .Concat(Enumerable.Range(1, 12).Select(f => ($"F{f}", 0x6F + f))).ToArray();

    readonly TextBlock _muteState, _hotkeyNote, _cameraState, _cameraNote;
    readonly Button _muteButton, _cameraButton;
    readonly CheckBox _hotkeyOn;
    readonly Picker _mods, _key;
    readonly StackPanel _cameras;
    /// <summary>
    /// Stays false while Shown fills the fields, so SaveHotkey ignores anything that happens during
    /// that.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// Time of the last camera read, in the same units as LiveData.Now. Setting it to 0 makes the
    /// next Update read the cameras again.
    /// </summary>
    long _camerasAt;
    /// <summary>
    /// True only when there is at least one camera and every camera is disabled. The camera button
    /// passes it to App.SwitchCameras.
    /// </summary>
    bool _allOff;

    public override string Title => "Controls";

    /// <summary>The shortcut as the user would read it; the notification-area icon shows the same text.</summary>
    public static string HotkeyText(Settings c) =>
        (Mods.FirstOrDefault(m => m.Item2 == c.HotkeyMods).Item1 ?? "Ctrl + Alt") + " + " + (Keys.FirstOrDefault(k => k.Item2 == c.HotkeyKey).Item1 ?? "M");

    public ControlsPage()
    {
        _muteState = Kit.T("", 20, bold: true);
        _hotkeyNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _cameraState = Kit.T("", 13.5, bold: true, wrap: true);
        _cameraNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _muteButton = new Button { MinWidth = 170 };
        _cameraButton = new Button { MinWidth = 170 };
        _hotkeyOn = Kit.Check("Use a keyboard shortcut to mute and unmute from anywhere");
        _mods = new Picker(170);
        _key = new Picker(90);
        _cameras = new StackPanel();

        _muteButton.Click += (_, _) => App.ToggleMute();
        // Uses the state from the last camera refresh, so the button asks to switch on exactly
        // when the list last showed every camera off.
        _cameraButton.Click += (_, _) => App.SwitchCameras(_allOff);
        // Both pickers start at index 0 until Shown selects the stored values.
        _mods.SetOptions(Mods.Select(m => (m.Item1, (System.Windows.Media.Brush?)null)), 0);
        _key.SetOptions(Keys.Select(k => (k.Item1, (System.Windows.Media.Brush?)null)), 0);
        _mods.Picked += _ => SaveHotkey();
        _key.Picked += _ => SaveHotkey();
        _hotkeyOn.Click += (_, _) => SaveHotkey();
        // Each button opens the named Windows Settings page through an ms-settings: URI.
        static Button Settings(string text, string page) => Kit.Btn(text, () => Kit.Open("ms-settings:" + page));

        Content = Kit.Stack(14,
            Kit.Titled("Microphone", Kit.Stack(12, Kit.Row(14, new[] { 2.0, 1 }, _muteState, _muteButton),
                Kit.T("Muting here mutes the default microphone in Windows itself, so it applies to every app at once. " +
                      "The notification-area icon shows the state and its menu has the same switch.", 12.5, Kit.Dim, wrap: true),
                _hotkeyOn, Kit.Line_(8, "Shortcut", _mods, "+", _key), _hotkeyNote)),
            Kit.Titled("Windows privacy settings", Kit.Stack(12,
                Kit.T("Windows decides which apps may use each device. To take an app's permission away, open the page for the device and switch the app off there.", 12.5, Kit.Dim, wrap: true),
                Kit.Line_(10, Settings("Microphone settings", "privacy-microphone"), Settings("Camera settings", "privacy-webcam"), Settings("Location settings", "privacy-location")),
                Kit.T("Sentinel never changes these permissions itself, and it never closes or blocks another app.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Camera", Kit.Stack(12, _cameraState, _cameras, Kit.Line_(10, _cameraButton), _cameraNote)));
    }

    public override void Shown()
    {
        // The camera list is gathered on the Update tick instead; here the shortcut fields are read once.
        _loaded = false;
        var c = App.Data.LoadSettings();
        _hotkeyOn.IsChecked = c.HotkeyOn;
        // FindIndex returns -1 when the stored value is not in the table, and Math.Max turns that
        // into index 0. An unknown HotkeyMods therefore shows as "Ctrl + Alt".
        _mods.Select(Math.Max(0, Array.FindIndex(Mods, m => m.Item2 == c.HotkeyMods)));
        _key.Select(Math.Max(0, Array.FindIndex(Keys, k => k.Item2 == c.HotkeyKey)));
        _loaded = true;
        _camerasAt = 0;       // Look at the hardware again, even straight after switching a camera back on.
        ShowHotkey();
    }

    void SaveHotkey()
    {
        if (!_loaded) return;
        // The settings are read fresh each time, so fields other than the three set here keep
        // whatever the store holds.
        var c = App.Data.LoadSettings();
        c.HotkeyOn = _hotkeyOn.IsChecked == true;
        // When nothing is selected (index below 0), the stored value is left unchanged.
        if (_mods.Selected >= 0) c.HotkeyMods = Mods[_mods.Selected].Item2;
        if (_key.Selected >= 0) c.HotkeyKey = Keys[_key.Selected].Item2;
        App.Data.SaveSettings(c);
        // Register it now instead of waiting for Sentinel to start again.
        App.ApplyHotkey();
        ShowHotkey();
    }

    void ShowHotkey()
    {
        var c = App.Data.LoadSettings();
        // There are three outcomes: the shortcut is off; it works, or App does not manage it; or
        // App manages it but could not register it, which is reported as a clash.
        _hotkeyNote.Text = c.HotkeyOn
            ? (App.HotkeyWorking || !App.HotkeyManaged ? "Press " + HotkeyText(c) + " anywhere to mute or unmute." : HotkeyText(c) + " is already taken by Windows or another app. Choose a different combination.")
            : "The shortcut is off.";
        // Same three cases as the text: dim when off, good when working or unmanaged, bad when
        // registration failed.
        _hotkeyNote.Foreground = !c.HotkeyOn ? Kit.Dim : App.HotkeyWorking || !App.HotkeyManaged ? Kit.Good : Kit.Bad;
    }

    /// <summary>
    /// A null Muted means no microphone is present, so the button is disabled but keeps its mute
    /// wording.
    /// </summary>
    public override void Update(LiveData d)
    {
        (_muteState.Text, _muteState.Foreground, _muteButton.Content, _muteButton.IsEnabled) = d.Muted switch
        {
            true => ("Microphone muted", Kit.Watch, "Unmute microphone", true),
            false => ("Microphone live", Kit.Good, "Mute microphone", true),
            null => ("No microphone connected", Kit.Dim, "Mute microphone", false),
        };

        // Looking at the cameras is quick, but there is no point redoing it several times a second.
        if (d.Now - _camerasAt < 5000) return;
        // Stamping the time before the read starts keeps later ticks within the five seconds from
        // starting another read.
        _camerasAt = d.Now;
        // Native.Cameras is handed to Load, and ShowCameras is the step that receives the
        // resulting list.
        Load(Native.Cameras, ShowCameras);
    }

    void ShowCameras(List<Native.CameraDevice> cameras)
    {
        // The rows are rebuilt from scratch on every refresh, so removed devices disappear.
        _cameras.Children.Clear();
        foreach (var c in cameras)
            _cameras.Children.Add(Kit.Line_(10, Kit.T(c.Name, 13), Kit.Tag(c.Disabled ? "Switched off" : "On", c.Disabled ? Kit.Watch : Kit.Good)));

        // With two cameras where one is disabled, _allOff is false and the button offers to switch
        // off. With an empty list, All would be true, but the Count check keeps it false.
        _allOff = cameras.Count > 0 && cameras.All(c => c.Disabled);
        _cameraButton.IsEnabled = cameras.Count > 0;
        _cameraButton.Content = _allOff ? "Switch camera back on…" : "Switch camera off…";
        (_cameraState.Text, _cameraState.Foreground) = cameras.Count == 0 ? ("This PC has no camera.", Kit.Dim)
            : _allOff ? ("The camera is switched off in Windows. No app can use it.", Kit.Watch) : ("The camera is available to apps that have permission.", Kit.Fg);
        _cameraNote.Text = "Switching the camera off disables the device in Windows, exactly as Device Manager does, and it stays off until it is switched back on, " +
                           "here or in Device Manager. That needs an administrator, so Windows will ask for permission each time. Sentinel never does it without that prompt.";
    }
}
