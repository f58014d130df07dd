using Mint.Client;
using Sentinel.Core;

namespace Sentinel.Ui;

/// <summary>
/// The licence as the whole program sees it: the one licence client, kept in Sentinel's data folder, the last status
/// it gave, and where a licence is bought and managed. The watcher runs only while Status lets Sentinel run.
/// </summary>
public static class Licensing
{
    static MintClient? _client;
    static volatile LicenceStatus? _status;

    public static MintClient Client => _client ??= new MintClient(Paths.DataDir);

    /// <summary>Read at first use and by Reload; a trial is read again once its end has passed, so a long run can't outlast it.</summary>
    public static LicenceStatus Status
    {
        get
        {
            var status = _status;
            if (status is null || (status.State == LicenceState.Trial && DateTimeOffset.Now >= status.TrialEnds))
            {
                _status = status = Client.ReadStatus();
            }
            return status;
        }
    }

    /// <summary>Raised by Set, on the thread that called it.</summary>
    public static event Action? Changed;

    public static UpdateInfo? PendingUpdate { get; set; }

    public static string StoreUrl => "https://sentinel.example/buy";

    public static string ManageUrl => "https://sentinel.example/account";

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    /// <summary>Reads the status again; it does not raise Changed (callers that show it call Set).</summary>
    public static void Reload() => _status = Client.ReadStatus();

    public static string ShortLabel(LicenceStatus status)
    {
        var days = (int)Math.Ceiling((status.TrialEnds - DateTimeOffset.Now).TotalDays);
        return status.State switch
        {
            LicenceState.Trial when days > 1 => $"Trial: {days} days left",
            LicenceState.Trial when days == 1 => "Trial: 1 day left",
            LicenceState.Trial or LicenceState.Expired => "Trial ended",
            LicenceState.Valid => "Licensed",
            _ => status.State.ToString(),
        };
    }
}
