// Stands in for the licence client library (Mint.Client), which no registry serves.
// Written from its callers in Jot only.

using System.Globalization;

namespace Mint.Client;

/// <summary>
/// The licence client. It keeps a real 14-day trial, counted from the first start in the data folder it is
/// given, and plays a licence server that refuses every key, since the real one cannot be reached from here.
/// There is no update server. Nothing it is given makes Jot licensed.
/// </summary>
public sealed class MintClient(string dataDir)
{
    const int TrialDays = 14;

    /// <summary>The first start and the latest time seen, one round-trip date a line.</summary>
    readonly string _trialFile = Path.Combine(dataDir, "trial.txt");

    /// <summary>Where a licence file would sit. None is genuine here, so one found is only reported.</summary>
    readonly string _licenceFile = Path.Combine(dataDir, "licence.json");

    /// <summary>
    /// Works out the status now. The first call in a fresh data folder starts the trial. Each call keeps the
    /// latest time seen, so that a clock set back behind it is noticed rather than buying more trial.
    /// </summary>
    public LicenceStatus ReadStatus()
    {
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset first = now, last = now;
        if (File.Exists(_trialFile))
        {
            var lines = File.ReadAllLines(_trialFile);
            first = DateTimeOffset.Parse(lines[0], CultureInfo.InvariantCulture);
            last = DateTimeOffset.Parse(lines[1], CultureInfo.InvariantCulture);
        }
        var rejected = File.Exists(_licenceFile);
        var end = first.AddDays(TrialDays);

        if (now < last)
            return new(last >= end ? LicenceState.TrialExpired : LicenceState.Invalid, false,
                $"This PC's clock is set earlier than when Jot last ran ({last.ToLocalTime():d MMM yyyy HH:mm}). Set the clock right to carry on.",
                0, rejected);

        Directory.CreateDirectory(dataDir);
        File.WriteAllLines(_trialFile, [first.ToString("o", CultureInfo.InvariantCulture), now.ToString("o", CultureInfo.InvariantCulture)]);
        var left = (int)Math.Ceiling((end - now).TotalDays);
        return left > 0
            ? new(LicenceState.Trial, true, $"There is no licence on this PC. The trial has {left} {(left == 1 ? "day" : "days")} left.", left, rejected)
            : new(LicenceState.TrialExpired, false, "There is no licence on this PC, and the 14-day trial has ended.", 0, rejected);
    }

    /// <summary>Offers a key to the licence server, which here refuses every one.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "The licence server did not accept this key.", ReadStatus()));

    /// <summary>Asks the licence server to confirm this PC's licence. There is never one to confirm, so the
    /// answer is the status as it stands, as a problem; the backoff is moot with no server to spare.</summary>
    public Task<RefreshResult> RefreshAsync(bool ignoreBackoff) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Problem, ReadStatus()));

    /// <summary>Gives this PC's licence back to the server. There is none to give, so it never succeeds.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("There is no update server."));

    public Task<string> DownloadUpdateAsync(Update update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("There is no update server."));

    /// <summary>Starts a downloaded installer. Nothing downloaded here can be verified, so nothing is started.</summary>
    public void LaunchInstaller(string path, Update update, string arguments) =>
        throw new UpdateVerificationException("The installer could not be verified, so it was not started.");
}
