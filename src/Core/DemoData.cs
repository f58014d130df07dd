/*
 * Seeds a database that has no sessions with a month of sample app history, all inside one
 * db.Batch call. It registers each sample app through EnsureApp and sets its trust level. It then
 * walks from 30 days back to today, drawing for each app whether it ran that day and inserting one
 * session per device. Afterwards it adds fixed scenes: a morning call, a call still running, a
 * night-time microphone use, and sessions marked idle or locked through TouchSession.
 */
namespace Sentinel.Core;

/// <summary>Fills an empty database with a month of plausible sample history.</summary>
public static class DemoData
{
	public static void SeedIfEmpty(Db db)
	{
		// Seeding is skipped when any session exists; apps that are already stored do not block
		// it.
		if (db.SessionStats().count > 0) return;

		// A fixed seed makes the random draws repeat in the same order on every run.
		var rnd = new Random(51);
		(string Key, string Name, string Publisher, bool Signed, int Trust, int[] Devices, int DaysPerWeek, int Minutes)[] apps =
		[
			(@"c:\program files\zoom\bin\zoom.exe", "Zoom Meetings", "Zoom Video Communications, Inc.", true, Trust.Trusted, [Device.Mic, Device.Camera], 6, 42),
			(@"c:\program files\google\chrome\application\chrome.exe", "Google Chrome", "Google LLC", true, Trust.Trusted, [Device.Mic, Device.Camera, Device.Location], 5, 25),
			(@"c:\users\demo\appdata\local\microsoft\teams\ms-teams.exe", "Microsoft Teams", "Microsoft Corporation", true, Trust.Trusted, [Device.Mic, Device.Camera], 4, 35),
			(@"c:\program files\obs-studio\bin\64bit\obs64.exe", "OBS Studio", "OBS Project", true, Trust.Trusted, [Device.Mic], 1, 75),
			(@"c:\users\demo\appdata\local\discord\discord.exe", "Discord", "Discord Inc.", true, Trust.Review, [Device.Mic], 3, 55),
			(@"c:\users\demo\downloads\voicechanger\vcsetup.exe", "vcsetup", "", false, Trust.Untrusted, [Device.Mic], 0, 4),
			("Microsoft.WindowsCamera_8wekyb3d8bbwe", "Camera", "Microsoft Corporation", true, Trust.Trusted, [Device.Camera], 1, 3),
			("Microsoft.BingWeather_8wekyb3d8bbwe", "Weather", "Microsoft Corporation", true, Trust.Review, [Device.Location], 5, 1),
		];

		var today = Fmt.Today;
		var now = Fmt.NowMs;
		db.Batch(() =>
		{
			// Keys without a backslash are marked packaged and get an empty path. The ids array
			// lines up with apps by index, which the fixed sessions below rely on (0 Zoom, 2
			// Teams, 3 OBS, 4 Discord, 5 vcsetup, 7 Weather).
			var ids = apps.Select(a => db.EnsureApp(a.Key, !a.Key.Contains('\\'),
				() => new AppInfo(a.Name, a.Publisher, a.Key.Contains('\\') ? a.Key : "", a.Signed, null))).ToArray();
			for (var i = 0; i < apps.Length; i++) db.SetTrust(ids[i], apps[i].Trust);

			for (var back = 30; back >= 0; back--)
			{
				var day = today.AddDays(-back);
				var weekend = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
				for (var p = 0; p < apps.Length; p++)
				{
					var app = apps[p];
					// An app runs on DaysPerWeek of 7 draws on weekdays, with the value halved by
					// integer division on weekends. Zoom's 6 gives 3 of 7 on weekends, OBS's 1
					// gives none, and vcsetup's 0 never runs here.
					if (rnd.Next(7) >= (weekend ? app.DaysPerWeek / 2 : app.DaysPerWeek)) continue;

					// Starts fall between 09:30 and 18:00 on weekdays, or between 09:30 and 19:30
					// on weekends.
					var start = Fmt.Ms(day.AddHours(9.5 + rnd.NextDouble() * (weekend ? 10 : 8.5)));
					// Length is 40% to 160% of Minutes; for Zoom's 42 minutes that is 16.8 to 67.2
					// minutes.
					var length = (long)(app.Minutes * 60000 * (0.4 + rnd.NextDouble() * 1.2));
					// Sessions ending later than an hour before now are dropped, so today's random
					// sessions stay in the past.
					if (start + length > now - 3600000) continue;

					foreach (var device in app.Devices)
					{
						// The camera is left out of some calls that also used the microphone.
						if (device == Device.Camera && app.Devices.Length > 1 && rnd.Next(100) < 35) continue;
						// Location gets a fixed 5-second window. Other devices start device*2000
						// ms late, so the microphone starts at start and the camera 2 seconds
						// later, and both run until start+length.
						if (device == Device.Location) db.InsertSession(ids[p], device, start + 4000, start + 9000, false);
						else db.InsertSession(ids[p], device, start + device * 2000, start + length, false);
					}
				}
			}

			var morning = Fmt.Ms(today.AddHours(9.6));
			// The morning scene at 09:36 is added only once more than 90 minutes have passed since
			// then. Teams uses the microphone for 38 minutes and the camera for 31 minutes, and
			// Weather does a 5-second location lookup 52 minutes in.
			if (now - morning > 5400000)
			{
				db.InsertSession(ids[2], Device.Mic, morning, morning + 2280000, false);
				db.InsertSession(ids[2], Device.Camera, morning + 2000, morning + 1860000, false);
				db.InsertSession(ids[7], Device.Location, morning + 3120000, morning + 3120000 + 5000, false);
			}

			// A call that is still going on.
			db.InsertSession(ids[0], Device.Mic, now - 840000, 0, false);
			// An End of 0 leaves both Zoom sessions open; they began 14 minutes ago, with the
			// camera 3 seconds after the microphone.
			db.InsertSession(ids[0], Device.Camera, now - 840000 + 3000, 0, false);

			// 02:42 three days ago falls in the default night of hours 0 to 5, and the app is the
			// unsigned, untrusted one.
			var night = Fmt.Ms(today.AddDays(-3).AddHours(2.7));
			db.InsertSession(ids[5], Device.Mic, night, night + 240000, false);

			var idle = db.InsertSession(ids[4], Device.Mic, Fmt.Ms(today.AddDays(-6).AddHours(13.1)), Fmt.Ms(today.AddDays(-6).AddHours(16.4)), false);
			// Idle is set after insertion and saved by TouchSession; this Discord session runs
			// from 13:06 to 16:24 six days ago.
			idle.Idle = true;
			db.TouchSession(idle);

			var locked = db.InsertSession(ids[3], Device.Mic, Fmt.Ms(today.AddDays(-9).AddHours(19.2)), Fmt.Ms(today.AddDays(-9).AddHours(20.1)), false);
			// OBS, nine days ago from 19:12 to 20:06, is stored with Locked set the same way.
			locked.Locked = true;
			db.TouchSession(locked);
		});
	}
}
