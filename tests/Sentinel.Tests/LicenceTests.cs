using Microsoft.Data.Sqlite;
using Sentinel.Core;
using Sentinel.Ui;
using Xunit;

namespace Sentinel.Tests;

/// <summary>
/// Licensing is static and makes its one client from the data folder at first use, so every test that touches it is
/// here, with one data folder for the class; each test starts from an empty folder.
/// </summary>
public sealed class LicenceTests : IClassFixture<LicenceTests.DataHome>
{
    public sealed class DataHome : IDisposable
    {
        readonly string? _was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string _root = Directory.CreateTempSubdirectory("sentinel-licence").FullName;

        public DataHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _was);
            SqliteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }
    }

    readonly string _dir = Paths.DataDir;

    public LicenceTests(DataHome _)
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void EndedTrialPausesTheOpenSessionAndRecordsNothingMore()
    {
        Licensing.Reload();
        Assert.True(Licensing.Status.CanRun);
        using var db = new Db();
        var watcher = new Watcher(db) { Allowed = () => Licensing.Status.CanRun };
        var appId = db.EnsureApp(@"C:\Apps\rec.exe", false, () => new AppInfo("Rec", "", @"C:\Apps\rec.exe", false, []));
        var start = Fmt.NowMs - 60000;
        db.InsertSession(appId, Device.Mic, start, 0, imported: false);

        // The trial's start put back as fifteen days of time passing would.
        File.WriteAllText(Path.Combine(_dir, "trial"), DateTimeOffset.Now.AddDays(-15).ToString("o"));
        Licensing.Reload();
        watcher.Tick();
        var paused = db.FindSession(appId, Device.Mic, start)!;
        Assert.True(paused.Paused);
        Assert.False(paused.Open);

        watcher.Tick();
        Assert.Equal(WatchState.Unlicensed, watcher.Status.State);
        Assert.Equal(paused.End, db.FindSession(appId, Device.Mic, start)!.End);
        Assert.Equal(1, db.CountSessions(0, long.MaxValue));
        Assert.Empty(db.RecentAlerts(10));
    }
}
