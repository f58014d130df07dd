/*
 * Runs Watcher end to end against a consent record written as folders and files under each test's
 * own temporary data folder. Each test calls Tick and then checks the sessions and alerts left in
 * a Db made in that folder. XDG_DATA_HOME is pointed at the folder before the Db is made and
 * restored afterwards, so every test starts empty. Later tests cover CSV export, the separate demo
 * database, and how ConsentStore.Read parses names, times and devices.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Sentinel.Core;
using Xunit;

namespace Sentinel.Tests;

/// <summary>
/// Windows' record written as the registry stand-in keeps it (a folder per key, a file per value) in a data folder of
/// the test's own, read by Watcher.Tick as Run calls it, into a Db in that same folder.
/// </summary>
public sealed class WatcherTests : IDisposable
{
    /// <summary>Named after this process, so Watcher finds it running; off Windows '\' is no path separator.</summary>
    static readonly string Program = Process.GetCurrentProcess().ProcessName + ".exe";

    readonly string? _was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string _home = Directory.CreateTempSubdirectory("sentinel-watch").FullName;
    readonly long _start = Fmt.NowMs - 60000;
    readonly Db _db;
    readonly Watcher _watcher;

    public WatcherTests()
    {
        // This is set before new Db so that the Db and the registry files resolve under _home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        _db = new Db();
        _watcher = new Watcher(_db);
    }

    public void Dispose()
    {
        _db.Dispose();
        // Pooled SQLite connections can keep the file open after Dispose, and clearing them lets
        // the folder be deleted.
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _was);
        Directory.Delete(_home, true);
    }

    /// <summary>Writes an entry: under NonPackaged unless packaged; start and stop as FILETIMEs, 0 left as 0.</summary>
    string Entry(string device, string name, long start, long stop, bool packaged = false)
    {
        var dir = Path.Combine(_home, "registry/HKEY_CURRENT_USER/Software/Microsoft/Windows/CurrentVersion/CapabilityAccessManager/ConsentStore",
            device, packaged ? "" : "NonPackaged", name);
        Directory.CreateDirectory(dir);
        // Unix milliseconds become a UTC FILETIME, a count of 100 ns ticks since 1601, which
        // RegistryKey.GetValue reads back as a long. A 0 stays 0, meaning the time is not set.
        static string FileTime(long ms) => ms == 0 ? "0" : DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToFileTimeUtc().ToString();
        File.WriteAllText(Path.Combine(dir, "LastUsedTimeStart"), FileTime(start));
        File.WriteAllText(Path.Combine(dir, "LastUsedTimeStop"), FileTime(stop));
        return dir;
    }

    SessionRow Only() => Assert.Single(_db.Sessions(0, long.MaxValue));

    [Fact]
    public void UseInProgressOpensASessionWithAFirstUseAlertAndItsStopClosesIt()
    {
        // A stop of 0 means the use is still going, so the first Tick opens a session at the
        // written start and queues the first-use alert.
        Entry("microphone", Program, _start, 0);
        _watcher.Tick();
        Assert.True(Only().Open);
        Assert.Equal(_start, Only().Start);
        var alert = Assert.Single(_db.TakeUnshownAlerts());
        Assert.Equal("New app using the microphone", alert.Title);

        // Writing a stop closes the session at that exact time rather than a guessed one.
        Entry("microphone", Program, _start, _start + 5000);
        _watcher.Tick();
        Assert.Equal(_start + 5000, Only().End);
        Assert.False(Only().EndGuessed);
    }

    [Fact]
    public void EntryThatVanishesClosesItsSessionWithAGuessedEnd()
    {
        var dir = Entry("webcam", Program, _start, 0);
        _watcher.Tick();
        // Once the entry is gone no stop is ever read, so the session is closed with a guessed
        // end.
        Directory.Delete(dir, true);
        _watcher.Tick();
        Assert.False(Only().Open);
        Assert.True(Only().EndGuessed);
    }

    [Fact]
    public void UseThatBeganAndEndedBetweenTicksIsInsertedWholeAsImported()
    {
        // Both times being set on first sight means the use happened wholly between ticks.
        Entry("microphone", Program, _start, _start + 3000);
        _watcher.Tick();
        Assert.True(Only().Imported);
        Assert.Equal(_start + 3000, Only().End);
        Assert.False(Only().EndGuessed);
    }

    [Fact]
    public void AppMarkedNotTrustedGetsItsAlert()
    {
        // The earlier closed session makes this not the app's first use, so the single alert
        // expected is the Not trusted one.
        var app = _db.EnsureApp(Program.ToLowerInvariant(), false, () => new AppInfo("Recorder", "", Program, false, []));
        _db.SetTrust(app, Trust.Untrusted);
        _db.InsertSession(app, Device.Mic, _start - 600000, _start - 500000, imported: false);
        Entry("microphone", Program, _start, 0);
        _watcher.Tick();
        var alert = Assert.Single(_db.TakeUnshownAlerts());
        Assert.Equal("Not trusted app using the microphone", alert.Title);
        Assert.Equal("Recorder is using the microphone and is marked Not trusted.", alert.Message);
    }

    [Fact]
    public void LockingThePcMarksTheOpenSessionAndQueuesTheAwayAlert()
    {
        Entry("webcam", Program, _start, 0);
        _watcher.Tick();
        Assert.False(Only().Locked);
        // The session opened while unlocked. Locking and ticking again marks it and queues an
        // alert keyed "away:" plus its Id.
        _watcher.SetLocked(true);
        _watcher.Tick();
        Assert.True(Only().Locked);
        Assert.Contains(_db.RecentAlerts(10), a => a.Key == "away:" + Only().Id && a.Title == "Camera in use while you are away");
    }

    [Fact]
    public void LocationIsSkippedWhileNotTrackedAndNeverAlerted()
    {
        _db.SaveSettings(new Settings { TrackLocation = false });
        // This is a packaged location entry; with tracking off, Tick records nothing for it.
        Entry("location", "Microsoft.BingWeather_8wekyb3d8bbwe", _start, 0, packaged: true);
        _watcher.Tick();
        Assert.Empty(_db.Sessions(0, long.MaxValue));

        _db.SaveSettings(new Settings { TrackLocation = true });
        // A new Watcher, since a Watcher keeps the settings it read for 5 s.
        new Watcher(_db).Tick();
        Assert.Equal(Device.Location, Only().Device);
        Assert.Empty(_db.RecentAlerts(10));
    }

    [Fact]
    public void ErasedHistoryIsReadAgainAfterForget()
    {
        Entry("microphone", Program, _start, 0);
        _watcher.Tick();
        // After DeleteHistory and Forget, the entry still in use opens a new session at its
        // original start.
        _db.DeleteHistory();
        _watcher.Forget();
        _watcher.Tick();
        Assert.True(Only().Open);
        Assert.Equal(_start, Only().Start);
    }

    [Fact]
    public void ExportWritesEachSessionWithItsFlagsAndNote()
    {
        Entry("microphone", Program, _start, 0);
        // Locking before the first Tick makes the exported row carry the PC locked flag.
        _watcher.SetLocked(true);
        _watcher.Tick();
        var file = Path.Combine(_home, "log.csv");
        Assert.Equal(1, Export.Sessions(_db, 0, long.MaxValue, file));
        var lines = File.ReadAllLines(file);
        // The file holds a header line plus one row. The open session's empty end field gives the
        // ",," after the start, and its note is the last quoted field.
        Assert.Equal(2, lines.Length);
        Assert.StartsWith(Fmt.Local(_start).ToString("yyyy-MM-dd HH:mm:ss") + ",,", lines[1]);
        Assert.Contains("PC locked", lines[1]);
        Assert.EndsWith("\"Still in use when exported\"", lines[1]);
    }

    [Fact]
    public void DemoDataHasAFileOfItsOwnAndIsSeededOnce()
    {
        var real = Paths.DbFile;
        Demo.Enabled = true;
        try
        {
            // Turning on demo mode must switch to a different database file.
            Assert.NotEqual(real, Paths.DbFile);
            using var demo = new Db();
            DemoData.SeedIfEmpty(demo);
            var seeded = demo.SessionStats().count;
            Assert.True(seeded > 0);
            DemoData.SeedIfEmpty(demo);
            Assert.Equal(seeded, demo.SessionStats().count);
        }
        finally
        {
            // Demo mode is reset in finally so a failure cannot leave it on for later tests; the
            // test's own Db must still be empty.
            Demo.Enabled = false;
        }
        Assert.Empty(_db.Sessions(0, long.MaxValue));
    }

    [Fact]
    public void ConsentStoreReadsFileTimesAndNames()
    {
        Entry("webcam", "Microsoft.WindowsCamera_8wekyb3d8bbwe", _start, 0, packaged: true);
        // Here "#" stands for "\" in a non-packaged path, and ConsentStore returns it as a
        // lowercased key and as the restored path.
        Entry("microphone", @"C:#Program Files#Zoom#Zoom.exe", _start, _start + 1500);
        // An entry with no start is dropped, and location is left out when Read is passed false,
        // so two entries remain.
        Entry("microphone", "NoStart", 0, 0);
        Entry("location", "Maps_x", _start, 0, packaged: true);

        var entries = ConsentStore.Read(false).OrderBy(e => e.Device).ToList();
        Assert.Equal(2, entries.Count);
        Assert.Equal(new StoreEntry(@"c:\program files\zoom\zoom.exe", @"C:\Program Files\Zoom\Zoom.exe", false, Device.Mic, _start, _start + 1500), entries[0]);
        Assert.False(entries[0].InUse);
        Assert.Equal(new StoreEntry("Microsoft.WindowsCamera_8wekyb3d8bbwe", "Microsoft.WindowsCamera_8wekyb3d8bbwe", true, Device.Camera, _start, 0), entries[1]);
        Assert.True(entries[1].InUse);
        Assert.Contains(ConsentStore.Read(true), e => e.Device == Device.Location);
    }
}
