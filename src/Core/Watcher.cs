/*
 * Polls Windows' per-device consent store and turns its entries into session rows in the database,
 * keyed by device and app id. Run loops on a background thread: it calls Tick, then waits on the
 * store notifier, the wake event or the stop token. Each Tick runs under Gate. It first adopts
 * sessions left open by an earlier run, then matches every store entry against the open sessions
 * and closes those whose entries vanished. Last, it raises alerts and publishes a fresh status.
 * Forget and a lost licence clear the in-memory maps, so the next Tick rebuilds them.
 */
namespace Sentinel.Core;

/// <summary>
/// Watches the record Windows keeps itself of which apps use each device, and keeps the history
/// of every use in the database.
/// </summary>
public sealed class Watcher {
  /// <summary>
  /// Open sessions, at most one per (device, app id); Tick and LoadOpen keep that rule.
  /// </summary>
  private readonly Dictionary<(int dev, long app), SessionRow> _open = [];
  private readonly Db _db;
  /// <summary>
  /// Per key, the entry start at which the app's process was found absent and how many checks in a
  /// row found it so; two checks end the use.
  /// </summary>
  private readonly Dictionary<(int dev, long app), (long start, int checks)> _missing = [];
  /// <summary>
  /// Cache from an entry's Key to its database app id, filled by AppId and prefilled by LoadOpen.
  /// </summary>
  private readonly Dictionary<string, long> _appIds = [];
  /// <summary>
  /// Millisecond times of the last settings reload, the last periodic session touch and the last
  /// process check.
  /// </summary>
  private long _cfgAt, _touchedAt, _processesAt;
  /// <summary>
  /// Session id to the time OpenSessions gave it on adoption; LastSeen uses it as the end, and a
  /// touch drops it.
  /// </summary>
  private readonly Dictionary<long, long> _adopted = [];
  private Settings _cfg = new();
  private readonly AutoResetEvent _wake = new(false);
  /// <summary>
  /// Volatile so readers on other threads see the latest status snapshot.
  /// </summary>
  private volatile WatchStatus _status = WatchStatus.None;
  /// <summary>
  /// _wasAllowed starts true so the first unlicensed Tick closes open sessions exactly once;
  /// _loaded gates LoadOpen.
  /// </summary>
  private bool _locked, _wasAllowed = true, _loaded;

  /// <summary>
  /// Held by Tick and Forget around every change to the maps.
  /// </summary>
  public readonly object Gate = new();
  /// <summary>
  /// When set, Tick only reports demo or viewing status and records nothing.
  /// </summary>
  public bool Disabled;
  /// <summary>
  /// Licence check asked on every Tick; defaults to allowed.
  /// </summary>
  public Func<bool> Allowed = () => true;
  /// <summary>
  /// Raised outside the lock after a Tick that changed sessions or alerts.
  /// </summary>
  public event Action? Changed;

  public Watcher(Db db) => _db = db;

  public WatchStatus Status => _status;

  public void Wake() => _wake.Set();

  public void SetLocked(bool locked) {
    _locked = locked;
    // Wakes the loop so the new lock state applies at once instead of after the wait.
    Wake();
  }

  /// <summary>Throws away what has been read from Windows, so that everything is read again the next time.</summary>
  public void Forget() {
    lock (Gate) {
      _open.Clear();
      _missing.Clear();
      _adopted.Clear();
      _loaded = false;
    }
    Wake();
  }

  /// <summary>
  /// Blocks until stop is cancelled; an exception from Tick is logged and the loop carries on.
  /// </summary>
  public void Run(CancellationToken stop) {
    using StoreNotifier notifier = new();
    Log.Write($"Watching Windows' record of device access ({notifier.Watching} of 6 keys)" + (Paths.StoreIsStandIn ? " at the stand-in key " + Paths.StoreKey : "") + ".");

    long lastReopen = 0;
    while (!stop.IsCancellationRequested) {
      try { Tick(); } catch (Exception exception) { Log.Write("Watcher: " + exception); }

      // A 2 s wait while anything is open catches ends and alerts quickly, otherwise 60 s; the
      // notifier can end either wait early.
      int wait = _open.Count > 0 ? 2000 : 60000;
      notifier.Wait(wait, [_wake, stop.WaitHandle]);

      // Keys of the six that could not be opened are retried at most once a minute.
      if (notifier.Watching < 6 && Fmt.NowMs - lastReopen > 60000) {
        lastReopen = Fmt.NowMs;
        notifier.OpenMissing();
      }
    }
  }

  private Settings Cfg(long now) {
    // Settings are reloaded at most every 5 s, so a saved change can take that long to apply.
    if (now - _cfgAt > 5000) { _cfg = _db.LoadSettings(); _cfgAt = now; }
    return _cfg;
  }

  private long AppId(StoreEntry entry) {
    if (_appIds.TryGetValue(entry.Key, out long id)) return id;
    // The description is passed as a callback, so building it is left to EnsureApp.
    return _appIds[entry.Key] = _db.EnsureApp(entry.Key, entry.Packaged, () => AppResolver.Describe(entry.Spelled, entry.Packaged));
  }

  public void Tick() {
    if (Disabled) {
      _status = new(Demo.Enabled ? WatchState.Demo : WatchState.Viewing, [], false, 0, 0);
      return;
    }

    bool changed = false;
    lock (Gate) {
      long now = Fmt.NowMs;
      Settings cfg = Cfg(now);

      if (!Allowed()) {
        // No licence: nothing more is recorded until there is one.
        if (_wasAllowed) {
          // The end is last seen, clamped between start and now: start 1000, adopted 500, now 5000
          // gives 1000.
          foreach (SessionRow open in LoadOpen().Values) _db.CloseSession(open.Id, Math.Clamp(LastSeen(open, now), open.Start, now), true, true);
          _open.Clear();
          _missing.Clear();
          _wasAllowed = false;
          changed = true;
        }
        _status = new(WatchState.Unlicensed, [], _locked, 0, now);
        if (changed) Changed?.Invoke();
        return;
      }
      _wasAllowed = true;

      // Sessions left open by an earlier run must be adopted before any entry is matched against
      // _open.
      LoadOpen();
      var entries = ConsentStore.Read(cfg.TrackLocation);
      long idleMs = Native.IdleMs();
      // Idle counts once it reaches IdleMinutes: 10 minutes needs 600000 ms without input.
      bool away = _locked || idleMs >= cfg.IdleMinutes * 60000L;
      // Processes are looked up at most every 10 s.
      bool checkProcesses = now - _processesAt > 10000;
      if (checkProcesses) _processesAt = now;
      // Keys seen in use this Tick; open sessions not in it are closed after the loop.
      var stillThere = new HashSet<(int, long)>();

      foreach (var entry in entries) {
        long appId = AppId(entry);
        var key = (entry.Device, appId);
        _open.TryGetValue(key, out SessionRow? session);

        if (session is not null && session.Start != entry.Start) {
          // Windows has started a new entry for this app and device, so the one we had has ended
          // without anything for us to go on.
          _db.CloseSession(session.Id, Math.Clamp(Math.Min(entry.Start, LastSeen(session, now)), session.Start, now), guessed: true, paused: false);
          _open.Remove(key);
          session = null;
          changed = true;
        }

        if (!entry.InUse) {
          // Max keeps the end from falling before the start, so a stop of 0 becomes the start.
          long end = Math.Max(entry.Stop, entry.Start);
          if (session is not null) {
            _db.CloseSession(session.Id, end, guessed: false, paused: false);
            _open.Remove(key);
            changed = true;
          } else {
            // A use that began and ended between Ticks is inserted whole; a row left open, or
            // whose guessed end differs from Windows' stop, is corrected.
            SessionRow? existing = _db.FindSession(appId, entry.Device, entry.Start);
            if (existing is null) { _db.InsertSession(appId, entry.Device, entry.Start, end, imported: true); changed = true; }
            else if (existing.Open || (existing.EndGuessed && existing.End != end)) { _db.CloseSession(existing.Id, end, guessed: false, paused: false); changed = true; }
          }
          // A finished entry needs no process check.
          _missing.Remove(key);
          continue;
        }

        // Windows can leave an entry reading "in use" after the program using it has gone,
        // so it has to be checked against the processes that are actually there.
        if (!entry.Packaged && entry.Device != Device.Location) {
          if (checkProcesses) {
            // The count goes on only while the entry start stays the same; a new start resets it
            // to 1, and a running process clears it. Two checks 10 s apart that both find no
            // process give checks = 2.
            if (Running(entry.Key)) _missing.Remove(key);
            else _missing[key] = _missing.TryGetValue(key, out var prev) && prev.start == entry.Start ? (prev.start, prev.checks + 1) : (entry.Start, 1);
          }
          if (_missing.TryGetValue(key, out var gone) && gone.start == entry.Start) {
            if (gone.checks >= 2 && session is not null) {
              // The end is taken as 10 s before now, but not before the session's start.
              _db.CloseSession(session.Id, Math.Max(session.Start, now - 10000), guessed: true, paused: false);
              _open.Remove(key);
              changed = true;
            } else if (gone.checks >= 2 && _db.FindSession(appId, entry.Device, entry.Start) is null) {
              // This use ran in an earlier run, before its end could be recorded.
              var lost = _db.InsertSession(appId, entry.Device, entry.Start, entry.Start, imported: true);
              _db.CloseSession(lost.Id, entry.Start, guessed: true, paused: false);
              changed = true;
            }
            // After two checks the entry is always skipped. Before that, only an entry with no
            // session is skipped, so no session opens while its process is absent.
            if (gone.checks >= 2 || session is null) continue;
          }
        }

        if (session is null) {
          SessionRow? existing = _db.FindSession(appId, entry.Device, entry.Start);
          if (existing is not null && !existing.Open && !existing.Paused) continue; // It has been recorded and finished already.
          // First use needs a brand-new row for a non-location entry and an app with no prior
          // uses.
          bool firstEver = existing is null && entry.Device != Device.Location && _db.PriorUses(appId) == 0;

          if (existing is null) session = _db.InsertSession(appId, entry.Device, entry.Start, 0, imported: false);
          else {
            // An open or paused row is resumed: reopened if closed, and its end, guessed and
            // paused fields are cleared in memory.
            if (!existing.Open) _db.ReopenSession(existing.Id);
            existing.End = 0; existing.EndGuessed = existing.Paused = false;
            session = existing;
          }
          _open[key] = session;
          changed = true;
          // Start alerts go only to newly inserted rows, not resumed ones.
          if (existing is null) Started(session, firstEver, cfg);
        }

        stillThere.Add(key);
        bool touch = false;
        // Locked and Idle are set here, not cleared, and newly setting one forces an immediate
        // write.
        if (_locked && !session.Locked) session.Locked = touch = true;
        if (!_locked && idleMs >= cfg.IdleMinutes * 60000L && !session.Idle) session.Idle = touch = true;
        // Otherwise each open session is written every 30 s; a write drops its adopted time, so
        // LastSeen falls back to now.
        if (touch || now - _touchedAt > 30000) { _db.TouchSession(session); _adopted.Remove(session.Id); }

        if (entry.Device != Device.Location) {
          // Alert keys carry the session id, so each session has its own away and long key.
          if (away && cfg.AlertAway) changed |= Alert($"away:{session.Id}", session, cfg, _locked ? "while the PC is locked" : "with nobody at the PC for " + Fmt.Minutes(cfg.IdleMinutes));
          // Long means started over LongMinutes ago: 60 minutes is 3600000 ms.
          if (now - session.Start > cfg.LongMinutes * 60000L && cfg.AlertLong) changed |= Alert($"long:{session.Id}", session, cfg, "for more than " + Fmt.Minutes(cfg.LongMinutes));
        }
      }

      // Advanced only after the loop, so every open session gets its periodic touch in the same
      // Tick.
      if (now - _touchedAt > 30000) _touchedAt = now;

      // A use whose entry disappeared was cleaned out by Windows, and its end cannot be known.
      foreach (var gone in _open.Keys.Where(k => !stillThere.Contains(k)).ToList()) {
        // Ends at last seen, but not before the start.
        _db.CloseSession(_open[gone].Id, Math.Max(_open[gone].Start, LastSeen(_open[gone], now)), guessed: true, paused: false);
        _open.Remove(gone);
        changed = true;
      }

      // Whether each active app is actually capturing; only checked while the microphone is in use somewhere.
      HashSet<string>? capturing = _open.Keys.Any(k => k.dev == Device.Mic) ? Audio.CapturingApps() : null;
      // Reverse map from app id to key, to match the names of capturing apps.
      var keys = _appIds.ToDictionary(p => p.Value, p => p.Key);
      // Sorted by start; the capturing flag is true only for microphone uses whose app key is in the
      // capture set.
      var list = _open.Values
        .OrderBy(s => s.Start)
        .Select(s => new ActiveUse(s.Device, s.AppId, s.Start, s.Id,
          s.Device == Device.Mic && capturing is not null && keys.TryGetValue(s.AppId, out string? k) && capturing.Contains(k)))
        .ToList();
      // LastChange moves only on a Tick that changed something.
      _status = new(WatchState.Watching, list, _locked, idleMs, changed ? now : _status.LastChange);
    }

    // Raised after the lock is released, so handlers do not run while Gate is held.
    if (changed) Changed?.Invoke();
  }

  /// <summary>The sessions that were still open when this run started, adopted from the database.</summary>
  private Dictionary<(int, long), SessionRow> LoadOpen() {
    if (_loaded) return _open;
    _loaded = true;
    // Each row comes with its adopted time, kept for LastSeen.
    foreach (var (open, adopted) in _db.OpenSessions()) {
      var key = (open.Device, open.AppId);
      _adopted[open.Id] = adopted;
      if (_open.TryGetValue(key, out SessionRow? existing)) {
        // Two open sessions for the same thing should not happen, but if they do the newer one wins.
        var (older, newer) = existing.Start < open.Start ? (existing, open) : (open, existing);
        // The older one ends at its adopted time, clamped between its start and the newer start:
        // start 100, adopted 900, newer start 700 gives 700.
        _db.CloseSession(older.Id, Math.Clamp(_adopted[older.Id], older.Start, newer.Start), guessed: true, paused: false);
        _open[key] = newer;
      } else _open[key] = open;
    }
    // Apps maps id to row; inverting it to key to id prefills the AppId cache.
    foreach (var (key, value) in _db.Apps().ToDictionary(a => a.Value.Key, a => a.Key)) _appIds[key] = value;
    return _open;
  }

  /// <summary>
  /// The adopted time if positive, else now.
  /// </summary>
  private long LastSeen(SessionRow s, long now) => _adopted.TryGetValue(s.Id, out long t) && t > 0 ? t : now;

  /// <summary>Whether a kept app is likely still the thing using the device. Unknown counts as yes.</summary>
  private static bool Running(string path) {
    try {
      // Matches by file name without extension, so any process with that name counts.
      var procs = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
      foreach (var p in procs) p.Dispose();
      return procs.Length > 0;
    } catch { return true; }
  }

  /// <summary>
  /// Logs every start, but location gets no alerts; first use takes precedence over the untrusted
  /// alert, which fires at Not trusted.
  /// </summary>
  private void Started(SessionRow s, bool first, Settings cfg) {
    string device = Device.Names[s.Device].ToLowerInvariant();
    Log.Write($"{Describe(s.AppId)} started using the {device}.");
    if (s.Device == Device.Location) return;

    int trust = _db.TrustOf(s.AppId);
    if (first && cfg.AlertFirstUse) Alert($"first:{s.AppId}", s, cfg, "for the first time");
    else if (trust == Trust.Untrusted && cfg.AlertUntrusted) Alert($"untrusted:{s.Id}", s, cfg, "and is marked Not trusted");
  }

  /// <summary>
  /// Loads the whole app table on each call.
  /// </summary>
  private string Describe(long appId) => _db.Apps().TryGetValue(appId, out AppRow? app) ? app.Name : "An app";

  /// <summary>
  /// The title comes from the key's prefix, and any other prefix gets the long-use title; Tick ORs
  /// AddAlert's result into changed.
  /// </summary>
  private bool Alert(string key, SessionRow s, Settings cfg, string how) {
    string device = Device.Names[s.Device].ToLowerInvariant();
    string app = Describe(s.AppId);
    string title = key.Split(':')[0] switch {
      "first" => "New app using the " + device,
      "untrusted" => "Not trusted app using the " + device,
      "away" => Device.Names[s.Device] + " in use while you are away",
      _ => Device.Names[s.Device] + " in use for a long time"
    };
    return _db.AddAlert(key, title, $"{app} is using the {device} {how}.");
  }
}
