using System.IO;

namespace Jot.Core;

/// <summary>One copy a day, the last fourteen kept. Consecutive saves do not each become a file —
/// the day is the floor.</summary>
public static class Backup
{
    /// <summary>
    /// Rotate deletes everything past the newest 14. Restore's safety copies use another prefix and
    /// folder, so they are never counted.
    /// </summary>
    public const int Keep = 14;
    const string Prefix = "jot-backup-";
    const string Ext = ".db";

    public static string Dir(Settings s) =>
        string.IsNullOrWhiteSpace(s.BackupDir) ? Paths.DefaultBackupDir : s.BackupDir.Trim();

    /// <summary>A day has passed since the last one.</summary>
    public static bool Due(Db db) => Clock.Now - db.GetLong("backup_at") >= 86400;

    /// <summary>Writes a snapshot and keeps only the newest <see cref="Keep"/>. A snapshot that fails
    /// (a full disk) leaves the older ones alone.</summary>
    public static string Run(Db db, string dir)
    {
        Directory.CreateDirectory(dir);
        // Second resolution. This 15-character stamp is what List parses back.
        string stamp = Clock.Local.ToString("yyyyMMdd-HHmmss");
        string file = Path.Combine(dir, Prefix + stamp + Ext);
        // Two backups in the same second must not overwrite each other.
        for (int i = 2; File.Exists(file); i++) file = $"{Path.Combine(dir, Prefix + stamp)}-{i}{Ext}";

        // Written to a temporary name and renamed, so a backup that dies halfway through (a full disk,
        // a folder taken away under us) is never mistaken for one that exists.
        string tmp = file + ".part";
        // If this throws, nothing after it runs: no rename, backup_at stays unchanged so Due
        // remains true, and no rotation happens.
        db.BackupTo(tmp);
        File.Move(tmp, file);
        db.SetState("backup_at", Clock.Now.ToString());
        db.SetState("backup_last", file);
        Rotate(dir);
        return file;
    }

    /// <summary>Kept backups, newest first, with when each was made and how big it is.</summary>
    public static List<Item> List(string dir)
    {
        if (!Directory.Exists(dir)) return new();
        // Copies made in the same second tie on When, and the ordinal name sort orders them.
        return Directory.GetFiles(dir, Prefix + "*" + Ext)
            .Select(f =>
            {
                string stem = Path.GetFileNameWithoutExtension(f);
                string at = stem[Prefix.Length..];
                // A "-2" style suffix falls past the first 15 characters and is ignored. Names
                // that don't parse fall back to the file's last write time.
                DateTime when = at.Length >= 15 &&
                    DateTime.TryParseExact(at[..15], "yyyyMMdd-HHmmss", null, System.Globalization.DateTimeStyles.None, out var t)
                        ? t : File.GetLastWriteTime(f);
                return new Item(f, when, new FileInfo(f).Length);
            })
            .OrderByDescending(i => i.When).ThenByDescending(i => i.File, StringComparer.Ordinal).ToList();
    }

    public static void Rotate(string dir)
    {
        foreach (var old in List(dir).Skip(Keep))
        {
            try { File.Delete(old.File); } catch (IOException) { /* a backup in use stays until it isn't */ }
        }
    }

    public sealed record Item(string File, DateTime When, long Size);

    /// <summary>Puts <paramref name="backup"/> in place of the live database.
    /// Returns the copy of the data being replaced, so restoring is never itself irreversible.</summary>
    public static string Restore(Db db, string backup)
    {
        // Rejected before anything is copied or replaced.
        if (Db.Inspect(backup) == null)
            throw new InvalidOperationException("That file is not a Jot backup.");
        var before = Path.Combine(Paths.DataDir, $"jot-before-restore-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        // Taken before RestoreFrom, so the current data is already copied if the restore fails.
        db.BackupTo(before);
        db.RestoreFrom(backup);
        return before;
    }
}
