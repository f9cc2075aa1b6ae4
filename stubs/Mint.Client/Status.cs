// Stands in for the licence client library (Mint.Client), which no registry serves.
// Written from its callers in Jot only.

namespace Mint.Client;

/// <summary>Where the licence stands. A trial that has run out has one value under both of the names
/// callers use for it, so each of them sees it.</summary>
public enum LicenceState
{
    Trial,
    TrialExpired,
    TrialEnded = TrialExpired,
    Expired,
    Licensed,
    Invalid,
}

/// <summary>What the client knows about this PC's licence. Only the client makes one, so the program
/// cannot talk itself into a licence.</summary>
public sealed class LicenceStatus
{
    internal LicenceStatus(LicenceState state, bool canRun, string message, int trialDaysLeft, bool licenceFileRejected)
    {
        State = state;
        CanRun = canRun;
        Message = message;
        TrialDaysLeft = trialDaysLeft;
        LicenceFileRejected = licenceFileRejected;
    }

    public LicenceState State { get; }

    /// <summary>Whether Jot may work: true during the trial and with a valid licence, false otherwise.</summary>
    public bool CanRun { get; }

    /// <summary>A sentence for the user saying where things stand and, when Jot cannot run, why.</summary>
    public string Message { get; }

    /// <summary>Whole days of the trial still to come, counting today; 0 once it has ended.</summary>
    public int TrialDaysLeft { get; }

    /// <summary>The licence held on this PC, or null when there is none.</summary>
    public LicenceInfo? Licence => null;

    /// <summary>True when a licence file was found on disk but was not genuine, and so was ignored.</summary>
    public bool LicenceFileRejected { get; }
}

/// <summary>The terms of a licence held on this PC. The stand-in never holds one.</summary>
public sealed class LicenceInfo
{
    LicenceInfo() { }

    /// <summary>Versions released up to this date are covered.</summary>
    public DateTimeOffset UpdatesUntil { get; }

    /// <summary>How long the licence works without reaching the licence server; null for ever.</summary>
    public DateTimeOffset? OfflineUntil { get; }
}
