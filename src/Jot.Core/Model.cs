/*
 * Plain data types for notes and their surroundings: a stored note, a lighter list row with a
 * preview and an optional search snippet, sticky-window geometry, notebooks with a count, version
 * entries, a list query and user settings with their defaults. Apart from a few derived
 * properties, the types hold public fields and no behaviour.
 */
namespace Jot.Core;

public sealed class Note
{
    public long Id;
    public int Kind;
    public string Title = "";
    public string Body = "";
    public long Created;
    public long Edited;
    public bool Pinned;
    public bool Favourite;
    public bool Archived;
    public long Deleted;
    public long Notebook;
    public int Tasks;
    public int Done;
    public int Images;
    public bool Locked;
    public long Remind;
    public long Snooze;
    public bool Sticky;
    public string SrcApp = "";
    public string SrcTitle = "";
    public string SrcUrl = "";
    public string Rule = "";

    public bool Scratchpad => Kind == NoteKind.Scratchpad;
    /// <summary>
    /// Zero means no reminder. Otherwise the later of reminder and snooze is used, so Remind 100
    /// with Snooze 150 gives 150, and with Snooze 0 it gives 100.
    /// </summary>
    public long DueAt => Remind == 0 ? 0 : Math.Max(Remind, Snooze);
}

public sealed class NoteRow
{
    public long Id, Created, Edited, Deleted, Remind, Snooze;
    public int Kind, Tasks, Done, Images;
    public bool Pinned, Favourite, Archived, Locked, Sticky;
    public string Title = "", Preview = "";
    public string? Snippet;
    public string Rule = "";
}

public sealed class StickyState
{
    /// <summary>
    /// A new sticky is 260 by 240 and fully opaque.
    /// </summary>
    public double X, Y, W = 260, H = 240, Alpha = 1;
    public int Colour;
    public bool Top, Rolled;
}

public sealed class Notebook
{
    public long Id;
    public string Name = "";
    public int Count;
}

public sealed class NoteVersion
{
    public long Id, Note, Ts;
    public int Length;
    public bool Encrypted;
}

public sealed class Query
{
    public string View = "all";
    public long Notebook;
    public string Search = "";
    public string Tag = "";
    public bool OpenTasks;
    public bool HasReminder;
    public bool HasImages;
    public string SrcApp = "";
    public long From, To;
    public bool ByCreated;
    public int Limit = 200;
    public int Skip;

    /// <summary>
    /// True when any of the listed filters is set. View, Notebook, Search, Tag, ByCreated, Limit
    /// and Skip do not count.
    /// </summary>
    public bool Filtered => OpenTasks || HasReminder || HasImages || From > 0 || To > 0 || SrcApp.Length > 0;
}

public sealed class Settings
{
    public bool Compact;
    public bool PasteFormatted;
    public bool StickiesHidden;
    public string Theme = "system";
    public string Font = "Segoe UI";
    public double FontSize = 14.5;
    public bool SinkTicked = true;
    public string HotNew = "Ctrl+Alt+N";
    public string HotLast = "Ctrl+Alt+L";
    public string HotScratch = "Ctrl+Alt+S";
    public string HotCapture = "Ctrl+Alt+J";
    public string HotSearch = "Ctrl+Alt+F";
    public string HotStickies = "Ctrl+Alt+H";
    public bool Backup = true;
    public string BackupDir = "";
}

/// <summary>What <see cref="Note.Kind"/> holds.</summary>
public static class NoteKind
{
    public const int Note = 0;
    public const int Scratchpad = 1;
}
