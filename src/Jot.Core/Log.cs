namespace Jot.Core;

/// <summary>A plain log, jot.log in the data folder, for what went wrong where nobody was watching.</summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Appends a dated line. Never throws: a log that cannot be written must not take a note with it.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.AppendAllText(Path.Combine(Paths.DataDir, "jot.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
