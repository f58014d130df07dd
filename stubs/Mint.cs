/*
 * Stand-in for Mint.Client, the maker's licence and update client, which no package registry serves.
 * It has only the members that LicencePage and Licensing call. It keeps its own state in the folder
 * it is given: "trial" holds the first start, and the 14-day trial runs from it. It can reach no
 * licence or update server: no key activates, a licence check answers Invalid, a licence file found
 * in the folder can't be verified and is ignored, and the update calls throw MintUnreachableException.
 * Nothing lets it report a valid licence.
 */
using System.Globalization;
using System.IO;

namespace Mint.Client;

public enum LicenceState { Trial, Expired, Valid }

public enum CheckOutcome { Confirmed, Unreachable, Invalid }

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);

/// <summary>A licence as the licence server confirmed it.</summary>
public sealed record Licence(DateTime UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed class LicenceStatus
{
    public LicenceState State { get; init; }

    public bool CanRun => State is LicenceState.Trial or LicenceState.Valid;

    public string Message { get; init; } = "";

    /// <summary>The confirmed licence; the stand-in can confirm none, so this stays null.</summary>
    public Licence? Licence { get; init; }

    /// <summary>A licence file was found in the folder and could not be verified.</summary>
    public bool LicenceFileRejected { get; init; }

    public DateTimeOffset TrialEnds { get; init; }
}

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed record ActivationResult(bool Success, LicenceStatus Status, string Message);

public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);

public sealed class MintClient(string folder)
{
    static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    string TrialFile => Path.Combine(folder, "trial");

    string LicenceFile => Path.Combine(folder, "licence.key");

    /// <summary>
    /// The trial, from the first start recorded in the folder (written now if there is none). A start that can't be
    /// read or lies in the future ends the trial.
    /// </summary>
    public LicenceStatus ReadStatus()
    {
        var now = DateTimeOffset.Now;
        var rejected = File.Exists(LicenceFile);
        DateTimeOffset start;
        try
        {
            Directory.CreateDirectory(folder);
            if (!File.Exists(TrialFile))
            {
                File.WriteAllText(TrialFile, now.ToString("o", CultureInfo.InvariantCulture));
            }
            if (!DateTimeOffset.TryParseExact(File.ReadAllText(TrialFile).Trim(), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            {
                return Ended(now, rejected, "the trial's recorded start could not be read");
            }
            if (start > now)
            {
                return Ended(now, rejected, "the trial's recorded start lies in the future");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Ended(now, rejected, "the trial's recorded start could not be read");
        }
        var ends = start + TrialLength;
        return now < ends
            ? new LicenceStatus { State = LicenceState.Trial, TrialEnds = ends, LicenceFileRejected = rejected, Message = $"No licence is active on this PC. The trial runs until {ends.LocalDateTime:d MMM yyyy}." }
            : new LicenceStatus { State = LicenceState.Expired, TrialEnds = ends, LicenceFileRejected = rejected, Message = "No licence is active on this PC, and the trial has ended." };
    }

    static LicenceStatus Ended(DateTimeOffset now, bool rejected, string why) => new()
    {
        State = LicenceState.Expired,
        TrialEnds = now,
        LicenceFileRejected = rejected,
        Message = $"No licence is active on this PC, and {why}, so the trial has ended.",
    };

    public Task<ActivationResult> ActivateAsync(string key)
        => Task.FromResult(new ActivationResult(false, ReadStatus(), "The licence server could not verify this key, so it was not activated."));

    public Task<RefreshResult> RefreshAsync(bool force)
        => Task.FromResult(new RefreshResult(ReadStatus(), CheckOutcome.Invalid));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync()
        => Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress)
        => Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    /// <summary>Only a verified installer is started, and the stand-in can verify none.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool runAsAdmin)
        => throw new UpdateVerificationException("The installer could not be verified, so it was not started.");
}
