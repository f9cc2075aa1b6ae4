using System.IO;
using Mint.Client;

namespace Jot;

/// <summary>
/// The licence as the program sees it: one client and the status it last gave, kept here so that every
/// window reads the same answer and hears when it changes.
/// </summary>
public static class Licensing
{
    static MintClient? _client;
    static LicenceStatus? _status;

    /// <summary>The trial belongs to the PC's user, not to a data folder: a development copy started on a
    /// folder of its own (<c>--data</c>) counts the same trial, so it keeps the client in the usual folder.</summary>
    public static MintClient Client => _client ??=
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jot"));

    public static LicenceStatus Status => _status ??= Client.ReadStatus();

    /// <summary>Whether everything works: the trial is running or a licence is valid.</summary>
    public static bool Full => Status.CanRun;

    public static event Action? Changed;

    /// <summary>Keeps a status the client handed back and tells the windows, which lock or unlock on it.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    /// <summary>Reads the status from the client again, without telling anyone.</summary>
    public static void Reload() => _status = Client.ReadStatus();

    /// <summary>The few words the sidebar and the pages show for a status.</summary>
    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Trial => status.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {status.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Expired => "Licence expired",
        LicenceState.Licensed => "Licensed",
        _ when status.Message.Contains("clock") => "Clock set back",
        _ => "Licence not valid",
    };

    public static string Version { get; } = typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    // The shop's address is not known yet; these stand in for it.
    public const string StoreUrl = "https://example.com/jot/buy";
    public const string ManageUrl = "https://example.com/jot/licence";

    /// <summary>The update the last check found, kept so the Licence page can offer it again; null for none.</summary>
    public static Update? PendingUpdate { get; set; }
}
