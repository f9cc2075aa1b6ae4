// Stands in for the licence client library (Mint.Client), which no registry serves.
// Written from its callers in Jot only.

namespace Mint.Client;

/// <summary>How a check with the licence server went.</summary>
public enum CheckOutcome
{
    Refreshed,
    Unreachable,
    Problem,
}

/// <summary>The server's answer to a key, with the status that follows from it.</summary>
public sealed class ActivationResult
{
    internal ActivationResult(bool success, string message, LicenceStatus status)
    {
        Success = success;
        Message = message;
        Status = status;
    }

    public bool Success { get; }

    /// <summary>Why the key was refused, in words the user can read.</summary>
    public string Message { get; }

    public LicenceStatus Status { get; }
}

/// <summary>The result of asking the licence server to confirm this PC's licence.</summary>
public sealed class RefreshResult
{
    internal RefreshResult(CheckOutcome outcome, LicenceStatus status)
    {
        Outcome = outcome;
        Status = status;
    }

    public CheckOutcome Outcome { get; }

    public LicenceStatus Status { get; }
}
