using System.Globalization;
using System.Text;

namespace Sentinel.Core;

/// <summary>
/// Spreadsheets, as CSV with a byte order mark so Excel reads UTF-8 properly. Flags are written
/// as named, not as a bitmask, so the file opens sensibly anywhere.
/// </summary>
public static class Export
{
	static string Time(long ms) => ms == 0 ? "" : Fmt.Local(ms).ToString("yyyy-MM-dd HH:mm:ss");

	static string Text(string? s) => string.IsNullOrEmpty(s) ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";

	/// <summary>Every session that overlaps the range. Returns the count written.</summary>
	public static int Sessions(Db db, long from, long to, string file, int device = -1, long appId = 0)
	{
		var apps = db.Apps();
		var s = db.LoadSettings();
		var now = Fmt.NowMs;

		var list = db.Sessions(from, to, device, appId);
		list.Reverse();

		using var w = new StreamWriter(file, false, new UTF8Encoding(true));
		w.Write("Started,Ended,Seconds,Device,App,Publisher,Signed,Trust,Path,Flags,Note\r\n");
		foreach (var r in list)
		{
			apps.TryGetValue(r.AppId, out var a);
			var note =
				r.Open ? "Still in use when exported"
				: r.EndGuessed ? "End time is the last moment Sentinel saw it; Windows recorded none"
				: r.Imported ? "Read from Windows' record afterwards"
				: "";
			w.Write(string.Join(",",
				Time(r.Start),
				Time(r.End),
				(r.Ms(now) / 1000.0).ToString("0.#", CultureInfo.InvariantCulture),
				Device.Names[r.Device],
				Text(a?.Name),
				Text(a?.Publisher),
				a is null ? "" : a.Signed ? "Yes" : "No",
				a is null ? "" : Trust.Names[a.Trust],
				Text(a?.Path is null or "" ? a?.Key : a.Path),
				Text(Flags.Text(Flags.Of(r, s, now))),
				Text(note)));
			w.Write("\r\n");
		}
		return list.Count;
	}
}
