// Stands in for the licence client library (Mint.Client), which no registry serves.
// Written from its callers in Jot only.

namespace Mint.Client;

/// <summary>A newer version offered by the update server. There is no update server here, so none is
/// ever offered.</summary>
public sealed class Update
{
    Update() { }

    public string Version { get; } = "";

    /// <summary>The installer's size in bytes.</summary>
    public long Size { get; }

    public string Notes { get; } = "";
}

/// <summary>What the update server said about newer versions.</summary>
public sealed class UpdateCheck
{
    UpdateCheck() { }

    /// <summary>The update this PC may install, or null when there is none or the licence does not cover it.</summary>
    public Update? Update { get; }

    /// <summary>False when a newer version is out but the licence's update period has ended.</summary>
    public bool Entitled { get; }

    public string LatestVersion { get; } = "";

    public string RenewUrl { get; } = "";
}

/// <summary>Thrown when the licence or update server cannot be reached.</summary>
public sealed class MintUnreachableException(string message) : Exception(message);

/// <summary>Thrown when a downloaded installer is not the genuine one, so that it is never started.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);
