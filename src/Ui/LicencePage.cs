/*
 * Shows licence status, lets the user enter a key, recheck or deactivate the licence, and checks
 * for and installs updates. Render rebuilds the status text from Licensing.Status and switches
 * between the key-entry panel, shown when there is no licence, and the owner panel. Every button
 * action runs through Busy, which lets one action run at a time and turns any exception into a
 * logged error and a red note. Each action writes the status returned by the server back through
 * Licensing.Set, and the Changed subscription re-renders. CheckUpdate stores any found update in
 * Licensing.PendingUpdate, ShowPendingUpdate displays it, and Install downloads that same update,
 * launches its installer and quits the app.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>
/// Licence status, the activation key entry (which is what a trial is converted into), and the update check. This is the only
/// page that remains when Sentinel is locked, so it has to stand alone.
/// </summary>
public sealed class LicencePage : PageBase
{
	public override string Title => "Licence";

	/// <summary>
	/// _note holds the outcome of the last action, written by Say; Render only shows or hides it.
	/// </summary>
	private readonly TextBlock _state = Kit.T("", 24, bold: true), _message = Kit.T("", 13.5, wrap: true), _detail = Kit.T("", 12.5, Kit.Dim, wrap: true), _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
	private readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, Margin = new Thickness(0, 0, 10, 0) };
	private readonly Button _activate = Btn("Activate"), _buy = Btn("Buy a licence"), _check = Btn("Check licence now"), _deactivate = Btn("Deactivate this PC"), _manage = Btn("Manage licence online");
	private readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
	private readonly Button _updateCheck = Btn("Check for updates"), _install = Btn("Download and install");
	private readonly StackPanel _keyPanel, _ownerPanel;
	private bool _busy;

	public LicencePage()
	{
		_keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to use Sentinel on this PC.", 13, Kit.Dim, wrap: true),
			Line(_key, _activate, _buy));
		// The button's visible label becomes "Enter licence key"; the "Activate" text given to Btn
		// is replaced here.
		_activate.Content = "Enter licence key";
		_ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));
		_activate.Click += async (_, _) => await Activate();
		// Pressing Return in the key box does the same as clicking the button.
		_key.KeyDown += async (_, e) => { if (e.Key == Key.Return) await Activate(); };
		_buy.Click += (_, _) => Open(Licensing.StoreUrl);
		_manage.Click += (_, _) => Open(Licensing.ManageUrl);
		_check.Click += async (_, _) => await Check();
		_deactivate.Click += async (_, _) => await Deactivate();
		_updateCheck.Click += async (_, _) => await CheckUpdate();
		_install.Click += async (_, _) => await Install();
		Content = Kit.Stack(14,
			Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
			Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
			Kit.Titled("How the licence works", Kit.Stack(10,
				Kit.T("Sentinel needs a licence. The 14-day trial has everything; when it ends without a licence, Sentinel stops watching and only this page opens. Nothing is deleted: the log stays on this PC and is shown again as soon as a licence is active.", 12.5, Kit.Dim, wrap: true),
				Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that.", 12.5, Kit.Dim, wrap: true))),
			Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));
		_updateText.Text = $"You have version {Licensing.Version}.";
		_install.Visibility = Visibility.Collapsed;
		// Any status change raised through Licensing refreshes this page, including changes made
		// by the actions below.
		Licensing.Changed += Render;
		Render();
	}

	public override void Shown()
	{
		// Opening the page drops the note left by an earlier action before re-rendering.
		_note.Text = "";
		Render();
		ShowPendingUpdate();
	}

	private void Render()
	{
		var status = Licensing.Status;
		_state.Text = Licensing.ShortLabel(status);
		// Green for a valid licence, accent for any other state that can still run, warning colour
		// when Sentinel cannot run.
		_state.Foreground = status.State == LicenceState.Valid ? Kit.Good : status.CanRun ? Kit.Accent : Kit.Watch;
		// Trial and Expired get fixed explanations; any other state other than Valid appends that
		// watching has stopped to the server's message.
		_message.Text = status.State switch
		{
			LicenceState.Trial => "Everything is unlocked during the trial. When it ends, Sentinel stops watching and opens only this page until a licence key is entered.",
			LicenceState.Expired => "The trial has ended, so Sentinel has stopped watching the microphone and camera: nothing is being logged, no notifications are sent and the badge is off. Enter a licence key, or buy one, to start it again. Everything logged so far is still on this PC.",
			LicenceState.Valid => status.Message,
			_ => status.Message + " Sentinel has stopped watching until this is put right.",
		};
		var detail = new List<string>();
		if (status.Licence is { } licence)
		{
			detail.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
			// With no offline deadline on the licence, it is described as working offline
			// indefinitely.
			detail.Add(licence.OfflineUntil is { } offline
				? $"Works without reaching the licence server until {offline.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
				: "Works without reaching the licence server indefinitely.");
		}
		if (status.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
		_detail.Text = string.Join(" ", detail);
		_detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		var owned = status.Licence is not null;
		// Owning a licence swaps key entry for the check, deactivate and manage buttons.
		_keyPanel.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;
		_ownerPanel.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
		// Render keeps whatever note Say last wrote and only hides it when it is empty.
		_note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private void Say(string text, bool problem = false)
	{
		_note.Text = text;
		_note.Foreground = problem ? Kit.Bad : Kit.Good;
		_note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void Open(string url)
	{
		try
		{
			// UseShellExecute hands the URL to the system's default handler; a failure is only
			// logged.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		}
		catch (Exception e) { Log.Write("Open link: " + e.Message); }
	}

	private async Task Busy(Func<Task> action)
	{
		// A click while another action is still running is ignored, not queued.
		if (_busy) return;
		_busy = true;
		// Any exception from the action is logged in full and shown by its message; finally clears
		// the flag even on failure so the page does not stay locked.
		try { await action(); }
		catch (Exception e)
		{
			Log.Write("Licence action: " + e);
			Say("Something went wrong: " + e.Message, true);
		}
		finally { _busy = false; }
	}

	private Task Activate() => Busy(async () =>
	{
		var key = _key.Text.Trim();
		// An empty key is rejected locally without contacting the server.
		if (key == "") { Say("Enter your licence key first.", true); return; }
		Say("");
		var result = await Licensing.Client.ActivateAsync(key);
		// The key text is kept on failure so a mistyped key can be corrected.
		if (result.Success) _key.Clear();
		// Set runs before Say, so the re-render caused by the new status does not hide the note
		// written next.
		Licensing.Set(result.Status);
		Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
	});

	private Task Check() => Busy(async () =>
	{
		var result = await Licensing.Client.RefreshAsync(force: true);
		Licensing.Set(result.Status);
		// An outcome other than these three leaves the note unchanged.
		switch (result.Outcome)
		{
			case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
			case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
			case CheckOutcome.Invalid: Say(result.Status.Message, true); break;
		}
	});

	private Task Deactivate() => Busy(async () =>
	{
		// The confirmation dialog runs inside Busy, so other actions stay blocked while it is
		// open.
		var choice = MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
			"Sentinel", MessageBoxButton.OKCancel);
		if (choice != MessageBoxResult.OK) return;
		var ok = await Licensing.Client.DeactivateAsync();
		// The status is reloaded whether or not the server call succeeded, so the page shows the
		// state actually stored on this PC.
		Licensing.Reload();
		Licensing.Set(Licensing.Status);
		Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
			: "The licence server could not be reached, so this PC is still activated.", !ok);
	});

	private void ShowPendingUpdate()
	{
		var update = Licensing.PendingUpdate;
		if (update is null) return;
		// Size is divided by 1,048,576 to give megabytes, e.g. 5,242,880 shows as "5.0 MB";
		// TrimEnd drops the trailing newline when Notes is empty.
		_updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task CheckUpdate() => Busy(async () =>
	{
		// The old pending update is cleared first, so a failed check leaves nothing installable on
		// show.
		_install.Visibility = Visibility.Collapsed;
		Licensing.PendingUpdate = null;
		// Verification and unreachable-server errors are shown in the update text; any other
		// exception falls through to Busy's generic note.
		try
		{
			var result = await Licensing.Client.CheckForUpdateAsync();
			Licensing.PendingUpdate = result.Update;
			if (result.Update is not null) { ShowPendingUpdate(); return; }
			// With no installable update, Entitled tells apart "newer version exists but the
			// update period has ended" from "already up to date".
			_updateText.Text = !result.Entitled
				? $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working."
				: $"You have the latest version ({Licensing.Version}).";
		}
		catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
		catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
	});

	private Task Install() => Busy(async () =>
	{
		// Install acts only on the update found by the last check.
		if (Licensing.PendingUpdate is not { } update) return;
		try
		{
			// Progress reports a fraction from 0 to 1, so 0.42 shows as 42%.
			var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
			var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
			_updateText.Text = "Verified. Installing…";
			Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", runAsAdmin: false);
			// The app quits straight after launching the installer; if launching throws, the catch
			// below runs instead and the app keeps going.
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
		catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
		catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
	});

	private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

	private static StackPanel Line(params UIElement[] kids)
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var child in kids)
		{
			// Centring each child vertically lines the text box up with the buttons beside it.
			if (child is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
			panel.Children.Add(child);
		}
		return panel;
	}
}
