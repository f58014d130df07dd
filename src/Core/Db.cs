/*
 * Keeps the program's sessions, apps, alerts and JSON settings in one SQLite database, reached
 * through a single connection. Every public method takes _gate around its commands. C# locks are
 * reentrant, so Batch, EnsureApp and InsertSession can call Exec, Scalar or FindSession while
 * already holding it. A session is open while end_ms is 0: InsertSession creates it, TouchSession
 * refreshes seen_ms, CloseSession sets an end, ReopenSession clears it, and OpenSessions lists the
 * open ones with their seen_ms. Alerts are queued once per key and handed out once by
 * TakeUnshownAlerts.
 */
using Microsoft.Data.Sqlite;

namespace Sentinel.Core;

/// <summary>
/// The store. Sessions, apps, alerts and settings, in one SQLite file. One connection,
/// serialised by a lock; WAL on, so readers are not blocked by a writer.
///
/// Times are epoch milliseconds.
/// </summary>
public sealed class Db : IDisposable
{
	/// <summary>
	/// The one connection, opened in the constructor and shared by every command, so all commands
	/// on it are serialised through _gate.
	/// </summary>
	readonly SqliteConnection _c;
	/// <summary>
	/// Held around every command and reader. A nested take by the same thread succeeds, which Batch
	/// relies on when work calls back into this class.
	/// </summary>
	readonly object _gate = new();

	/// <summary>
	/// Session columns in the order Row reads them by position, so changing this list means
	/// changing Row too.
	/// </summary>
	const string Columns = "id, app_id, device, start_ms, end_ms, locked, idle, imported, guessed";

	public Db()
	{
		// The data directory has to exist before SQLite can create the file in it.
		Paths.EnsureDataDir();
		_c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
		_c.Open();
		// busy_timeout makes a locked database wait up to 5000 ms before failing, instead of
		// failing at once.
		Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
		// Tables are created only if missing, so opening an existing file keeps its rows. The
		// sessions UNIQUE key is what lets InsertSession skip a repeat of the same app, device and
		// start.
		Exec("""
			CREATE TABLE IF NOT EXISTS apps (id INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL UNIQUE, packaged INTEGER NOT NULL DEFAULT 0,
			    name TEXT NOT NULL, publisher TEXT NOT NULL DEFAULT '', path TEXT NOT NULL DEFAULT '', signed INTEGER NOT NULL DEFAULT 0,
			    trust INTEGER NOT NULL DEFAULT 0, first_seen INTEGER NOT NULL DEFAULT 0, icon BLOB);
			CREATE TABLE IF NOT EXISTS sessions (id INTEGER PRIMARY KEY AUTOINCREMENT, app_id INTEGER NOT NULL, device INTEGER NOT NULL,
			    start_ms INTEGER NOT NULL, end_ms INTEGER NOT NULL DEFAULT 0, seen_ms INTEGER NOT NULL DEFAULT 0,
			    locked INTEGER NOT NULL DEFAULT 0, idle INTEGER NOT NULL DEFAULT 0, imported INTEGER NOT NULL DEFAULT 0, guessed INTEGER NOT NULL DEFAULT 0,
			    UNIQUE (app_id, device, start_ms));
			CREATE INDEX IF NOT EXISTS sessions_start ON sessions (start_ms);
			CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
			CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL,
			    title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);
			""");
	}

	public void Dispose() => _c.Dispose();

	/// <summary>
	/// Builds a command without locking, so callers must already hold _gate. A null argument is
	/// bound as SQL NULL, which RefreshApp relies on to keep the stored icon.
	/// </summary>
	SqliteCommand Cmd(string sql, params (string, object?)[] args)
	{
		var c = _c.CreateCommand();
		c.CommandText = sql;
		foreach (var (k, v) in args)
			c.Parameters.AddWithValue(k, v ?? DBNull.Value);
		return c;
	}

	void Exec(string sql, params (string, object?)[] args)
	{
		lock (_gate)
		{
			using var c = Cmd(sql, args);
			c.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Returns 0 when the query yields no row or NULL, so callers read 0 as not found.
	/// AUTOINCREMENT ids start at 1, so a real id is never 0.
	/// </summary>
	long Scalar(string sql, params (string, object?)[] args)
	{
		lock (_gate)
		{
			using var c = Cmd(sql, args);
			return c.ExecuteScalar() is long n ? n : 0;
		}
	}

	/// <summary>Several statements as one transaction.</summary>
	public void Batch(Action work)
	{
		lock (_gate)
		{
			// The lock is held through the whole transaction, so no other thread's statements land
			// inside it. If work or COMMIT throws, the transaction is rolled back and the same
			// exception is rethrown.
			Exec("BEGIN");
			try
			{
				work();
				Exec("COMMIT");
			}
			catch
			{
				Exec("ROLLBACK");
				throw;
			}
		}
	}

	// ---- state: small JSON blobs keyed by name ----

	public void SetState<T>(string key, T value)
	{
		Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
			("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));
	}

	/// <summary>
	/// Returns null when the key is absent or its JSON no longer deserialises into T.
	/// Deserialisation runs after the lock is released.
	/// </summary>
	public T? GetState<T>(string key) where T : class
	{
		string raw;
		lock (_gate)
		{
			using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
			if (c.ExecuteScalar() is not string s)
				return null;
			raw = s;
		}
		try { return System.Text.Json.JsonSerializer.Deserialize<T>(raw); }
		catch { return null; }
	}

	/// <summary>
	/// A missing or unreadable settings entry yields default Settings rather than null.
	/// </summary>
	public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
	public void SaveSettings(Settings s) => SetState("settings", s);

	// ---- apps ----

	/// <summary>Id for an app, registering it on first sight. Describe is only called when new.</summary>
	public long EnsureApp(string key, bool packaged, Func<AppInfo> describe)
	{
		// Lookup and insert run under one lock, so two threads registering the same key get one
		// row. describe runs only on the insert path, and while the lock is held.
		lock (_gate)
		{
			var id = Scalar("SELECT id FROM apps WHERE key = @k", ("@k", key));
			if (id != 0)
				return id;

			var a = describe();
			using var c = Cmd("""
				INSERT INTO apps (key, packaged, name, publisher, path, signed, trust, first_seen, icon)
				VALUES (@k, @pk, @n, @pub, @p, @s, 0, @f, @i);
				SELECT last_insert_rowid();
				""", ("@k", key), ("@pk", packaged ? 1 : 0), ("@n", a.Name), ("@pub", a.Publisher),
					 ("@p", a.Path), ("@s", a.Signed ? 1 : 0), ("@f", Fmt.NowMs), ("@i", a.Icon));
			// The second statement in the command returns the new row's id.
			return c.ExecuteScalar() is long n ? n : 0;
		}
	}

	/// <summary>
	/// A null icon leaves the stored one in place through coalesce. Trust and first_seen are not
	/// changed here.
	/// </summary>
	public void RefreshApp(long id, AppInfo a) => Exec(
		"UPDATE apps SET name = @n, publisher = @pub, path = @p, signed = @s, icon = coalesce(@i, icon) WHERE id = @id",
		("@n", a.Name), ("@pub", a.Publisher), ("@p", a.Path), ("@s", a.Signed ? 1 : 0), ("@i", a.Icon), ("@id", id));

	public Dictionary<long, AppRow> Apps()
	{
		var r = new Dictionary<long, AppRow>();
		lock (_gate)
		{
			using var c = Cmd("SELECT id, key, packaged, name, publisher, path, signed, trust, first_seen, icon FROM apps");
			using var q = c.ExecuteReader();
			while (q.Read())
				r[q.GetInt64(0)] = new AppRow
				{
					Id = q.GetInt64(0),
					Key = q.GetString(1),
					Packaged = q.GetInt64(2) != 0,
					Name = q.GetString(3),
					Publisher = q.GetString(4),
					Path = q.GetString(5),
					Signed = q.GetInt64(6) != 0,
					Trust = q.GetInt32(7), 
					FirstSeen = q.GetInt64(8),
					Icon = q.IsDBNull(9) ? null : (byte[])q[9],
				};
		}
		return r;
	}

	/// <summary>
	/// An unknown id gives trust 0, the same as the column default.
	/// </summary>
	public int TrustOf(long appId) => (int)Scalar("SELECT trust FROM apps WHERE id = @id", ("@id", appId));
	public void SetTrust(long appId, int trust) => Exec("UPDATE apps SET trust = @t WHERE id = @id", ("@t", trust), ("@id", appId));

	// ---- sessions ----

	static SessionRow Row(SqliteDataReader r) => new()
	{
		Id = r.GetInt64(0), 
		AppId = r.GetInt64(1),
		Device = r.GetInt32(2),
		Start = r.GetInt64(3),
		End = r.GetInt64(4),
		Locked = r.GetInt64(5) != 0,
		Idle = r.GetInt64(6) != 0,
		Imported = r.GetInt64(7) != 0,
		EndGuessed = r.GetInt64(8) != 0,
		Paused = r.GetInt64(8) == 2,
	};

	/// <summary>
	/// Row reads the guessed column by position: 1 sets EndGuessed, and 2 sets both EndGuessed and
	/// Paused.
	/// </summary>
	List<SessionRow> Rows(string sql, params (string, object?)[] args)
	{
		var list = new List<SessionRow>();
		lock (_gate)
		{
			using var c = Cmd(sql, args);
			using var q = c.ExecuteReader();
			while (q.Read())
				list.Add(Row(q));
		}
		return list;
	}

	/// <summary>
	/// Matches the sessions unique key exactly, so at most one row comes back, or null when none
	/// does.
	/// </summary>
	public SessionRow? FindSession(long appId, int device, long start)
		=> Rows("SELECT id, app_id, device, start_ms, end_ms, locked, idle, imported, guessed FROM sessions WHERE app_id = @a AND device = @d AND start_ms = @s",
				("@a", appId), ("@d", device), ("@s", start)).FirstOrDefault();

	public SessionRow? InsertSession(long appId, int device, long start, long end, bool imported)
	{
		lock (_gate)
		{
			// If a row with the same app, device and start exists, the insert is skipped.
			// FindSession then returns that row unchanged, keeping its end and imported flag.
			Exec("INSERT OR IGNORE INTO sessions (app_id, device, start_ms, end_ms, seen_ms, imported) VALUES (@a, @d, @s, @e, @seen, @i)",
				("@a", appId), ("@d", device), ("@s", start), ("@e", end), ("@seen", Fmt.NowMs), ("@i", imported ? 1 : 0));
			return FindSession(appId, device, start);
		}
	}

	/// <summary>
	/// The guessed column holds 0, 1 or 2. Paused wins over guessed, so CloseSession(id, t, true,
	/// true) stores 2.
	/// </summary>
	public void CloseSession(long id, long end, bool guessed, bool paused = false)
		=> Exec("UPDATE sessions SET end_ms = @e, guessed = @g WHERE id = @id",
			("@e", end), ("@g", paused ? 2 : guessed ? 1 : 0), ("@id", id));

	/// <summary>Reopen a session whose end was guessed and has been overtaken by new events.</summary>
	public void ReopenSession(long id)
		=> Exec("UPDATE sessions SET end_ms = 0, guessed = 0, seen_ms = @now WHERE id = @id", ("@now", Fmt.NowMs), ("@id", id));

	/// <summary>
	/// Only seen_ms and the locked and idle flags change. Start and end stay as they were.
	/// </summary>
	public void TouchSession(SessionRow s)
		=> Exec("UPDATE sessions SET seen_ms = @now, locked = @l, idle = @i WHERE id = @id",
			("@now", Fmt.NowMs), ("@l", s.Locked ? 1 : 0), ("@i", s.Idle ? 1 : 0), ("@id", s.Id));

	/// <summary>
	/// seen_ms is read as column 9, past what Row reads, giving the last time each open session was
	/// touched.
	/// </summary>
	public List<(SessionRow row, long seen)> OpenSessions()
	{
		var list = new List<(SessionRow, long)>();
		lock (_gate)
		{
			using var c = Cmd("SELECT id, app_id, device, start_ms, end_ms, locked, idle, imported, guessed, seen_ms FROM sessions WHERE end_ms = 0");
			using var q = c.ExecuteReader();
			while (q.Read())
				list.Add((Row(q), q.GetInt64(9)));
		}
		return list;
	}

	/// <summary>
	/// Counts every session for the app, open or closed, except those whose device is 2.
	/// </summary>
	public long PriorUses(long appId)
		=> Scalar("SELECT count(*) FROM sessions WHERE app_id = @a AND device <> 2", ("@a", appId));

	/// <summary>
	/// Sessions overlapping a range, newest first. Picked by overlap rather than by start,
	/// so a session that began before the range but ran into it still shows.
	/// </summary>
	public List<SessionRow> Sessions(long from, long to, int device = -1, long appId = 0, int limit = int.MaxValue) => Rows(
		$"""
		SELECT {Columns} FROM sessions
		WHERE start_ms < @to AND (end_ms = 0 OR end_ms > @from){(device >= 0 ? " AND device = @d" : "")}{(appId != 0 ? " AND app_id = @a" : "")}
		ORDER BY start_ms DESC, id DESC LIMIT @n
		""",
		("@from", from), ("@to", to), ("@d", device), ("@a", appId), ("@n", limit));

	/// <summary>
	/// Uses the same overlap filter as Sessions, without the limit. For the range 1000 to 2000, a
	/// session from 900 to 1100 counts, and so does an open one started at 500. One ending exactly
	/// at 1000 does not count.
	/// </summary>
	public long CountSessions(long from, long to, int device = -1, long appId = 0)
		=> Scalar(
			$"SELECT count(*) FROM sessions WHERE start_ms < @to AND (end_ms = 0 OR end_ms > @from)" +
			(device >= 0 ? " AND device = @d" : "") + (appId != 0 ? " AND app_id = @a" : ""),
			("@from", from), ("@to", to), ("@d", device), ("@a", appId));

	/// <summary>
	/// Session count and time per app, all time, split by device. Runs in SQL; open sessions
	/// count up to now.
	/// </summary>
	public Dictionary<long, AppUse> AppUses(long now)
	{
		// Each app gets one entry, filled from one row per device it was used on. An open session
		// counts from its start to now, or 0 if it starts after now: start 1000 with now 4000
		// gives 3000 ms.
		var r = new Dictionary<long, AppUse>();
		lock (_gate)
		{
			using var c = Cmd("""
				SELECT app_id, device, count(*), sum(CASE WHEN end_ms = 0 THEN max(@now, start_ms) ELSE end_ms END - start_ms), min(start_ms), max(start_ms)
				FROM sessions GROUP BY app_id, device
				""", ("@now", now));
			using var q = c.ExecuteReader();
			while (q.Read())
			{
				if (!r.TryGetValue(q.GetInt64(0), out var u))
					r[q.GetInt64(0)] = u = new AppUse { AppId = q.GetInt64(0), First = long.MaxValue };
				var d = q.GetInt32(1);
				// Counts and times are stored per device index. First and Last fold across
				// devices, and First starts at long.MaxValue so the first row sets it.
				u.Sessions[d] = q.GetInt32(2);
				u.Ms[d] = q.GetInt64(3);
				u.First = Math.Min(u.First, q.GetInt64(4));
				u.Last = Math.Max(u.Last, q.GetInt64(5));
			}
		}
		return r;
	}

	/// <summary>Total rows and the earliest start.</summary>
	public (long count, long earliest) SessionStats()
	{
		lock (_gate)
		{
			// coalesce makes the earliest start 0 for an empty table instead of NULL.
			using var c = Cmd("SELECT count(*), coalesce(min(start_ms), 0) FROM sessions");
			using var q = c.ExecuteReader();
			q.Read();
			return (q.GetInt64(0), q.GetInt64(1));
		}
	}

	/// <summary>Erase the sessions and alerts. Apps keep their trust.</summary>
	public void DeleteHistory()
	{
		Batch(() =>
		{
			Exec("DELETE FROM sessions; DELETE FROM alerts;");
		});
		// VACUUM runs after the transaction has committed, since SQLite does not allow VACUUM
		// inside a transaction. It shrinks the file after the deletes.
		Exec("VACUUM");
	}

	// ---- alerts ----

	/// <summary>Queue one, unless one with that key was queued before, shown or not: each key carries its session or app id, so it fires once.</summary>
	public bool AddAlert(string key, string title, string message)
	{
		// The check and the insert happen under one lock. The key column has no unique constraint,
		// so this check is what keeps keys from repeating.
		lock (_gate)
		{
			if (Scalar("SELECT count(*) FROM alerts WHERE key = @k", ("@k", key)) > 0)
				return false;
			Exec("INSERT INTO alerts (ts, key, title, message) VALUES (@ts, @k, @t, @m)",
				("@ts", Fmt.NowMs), ("@k", key), ("@t", title), ("@m", message));
			return true;
		}
	}

	public List<AlertRow> TakeUnshownAlerts()
	{
		var list = new List<AlertRow>();
		lock (_gate)
		{
			using (var c = Cmd("SELECT id, ts, key, title, message FROM alerts WHERE shown = 0 ORDER BY id"))
			using (var q = c.ExecuteReader())
				while (q.Read())
					list.Add(new AlertRow { Id = q.GetInt64(0), Ts = q.GetInt64(1), Key = q.GetString(2), Title = q.GetString(3), Message = q.GetString(4) });
			// Rows come in id order, so the last id is the largest. Marking everything up to it
			// under the same lock hands each alert out once, since no insert can land between the
			// read and the update.
			if (list.Count > 0)
				Exec("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", list[^1].Id));
		}
		return list;
	}

	/// <summary>
	/// Newest first, shown or not, and the shown flag is left unchanged.
	/// </summary>
	public List<AlertRow> RecentAlerts(int limit)
	{
		var list = new List<AlertRow>();
		lock (_gate)
		{
			using var c = Cmd("SELECT id, ts, key, title, message FROM alerts ORDER BY id DESC LIMIT @n", ("@n", limit));
			using var q = c.ExecuteReader();
			while (q.Read())
				list.Add(new AlertRow { Id = q.GetInt64(0), Ts = q.GetInt64(1), Key = q.GetString(2), Title = q.GetString(3), Message = q.GetString(4) });
		}
		return list;
	}

	/// <summary>Database size, counting the write-ahead log.</summary>
	public static long FileSize()
	{
		// Adds the main file and its -wal file, and a missing file adds nothing. The method is
		// static, so it works without an open Db.
		long n = 0;
		foreach (var ext in new[] { "", "-wal" })
		{
			var f = new FileInfo(Paths.DbFile + ext);
			if (f.Exists)
				n += f.Length;
		}
		return n;
	}
}
