namespace Jot.Core;

/// <summary>Where Jot keeps its data. The program replaces <see cref="DataDir"/> when started with
/// <c>--data &lt;folder&gt;</c>, which also marks the copy as one for development.</summary>
public static class Paths
{
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jot");

    /// <summary>A development copy on its own data folder: it leaves Windows' settings alone.</summary>
    public static bool Scratch { get; set; }

    public static string DefaultBackupDir => Path.Combine(DataDir, "Backups");
}
