/*
 * Builds a small WPF panel that parses typed text into a reminder time as the user types, reads
 * the result back below, and passes a Unix time and a repeat rule to the `set` callback before
 * calling `close`. Quick buttons skip parsing and use fixed times. The exporter gathers keys for
 * locked notes and asks for any that are missing. It then saves one note as a PDF, or writes the
 * notes into a chosen folder as Markdown, text or PDF files, using the opener from Exchange.With
 * to read each note.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jot.Core;

namespace Jot.Ui;

/// <summary>
/// Sets a reminder. The box is deliberately small: a place to start typing, a line underneath
/// that reads the answer back, and buttons for what is most likely wanted.
/// </summary>
public sealed class ReminderBox : StackPanel
{
    readonly Note note;
    /// <summary>
    /// Receives a Unix time and a repeat rule; the remove button calls it with 0 and an empty rule.
    /// </summary>
    readonly Action<long, string> set;
    readonly Action close;
    /// <summary>
    /// The repeat chosen in the pills; a rule found in the typed text takes precedence over it.
    /// </summary>
    string rule;
    TextBox input = null!;
    TextBlock reading = null!;
    WrapPanel quick = null!;
    /// <summary>
    /// Null when the input is empty or could not be read; Use relies on this to decide what to
    /// save.
    /// </summary>
    Reminders.Parsed? parsed;

    public ReminderBox(Note note, Action<long, string> set, Action close)
    {
        this.note = note;
        this.set = set;
        this.close = close;

        Width = 340;
        Margin = new Thickness(10, 8, 10, 8);

        input = Kit.Input(0, "");
        reading = Kit.T(note.Remind > 0
            ? "Now: " + Reminders.Describe(note.DueAt, note.Rule)
            : "Try: tomorrow 9am  ·  in 20 minutes  ·  15 Oct 2:30pm  ·  every weekday 8:30", 12, Kit.Dim, italic: true);

        rule = "";
        // A stored rule missing from the list gives an IndexOf of -1, which Math.Max turns into
        // Once; "weekly" selects index 3. The pill value indexes the same array to get the rule
        // back.
        var repeats = Kit.Pills(new[] { ("Once", 0), ("Daily", 1), ("Weekdays", 2), ("Weekly", 3), ("Monthly", 4) },
                                Math.Max(0, Array.IndexOf(new[] { "", "daily", "weekdays", "weekly", "monthly" }, note.Rule)),
                                v => { rule = new[] { "", "daily", "weekdays", "weekly", "monthly" }[v]; Parse(); });
        foreach (var r in repeats.Children.OfType<RadioButton>()) r.FontSize = 11.5;
        // Set again from the note after the pills are built, so the field starts out as the stored
        // rule.
        rule = note.Rule;

        input.TextChanged += (_, _) => Parse();
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Use(); } };

        var now = Clock.Local;
        quick = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        Quick("In 1 hour", now.AddHours(1));
        // Only offered before 17:00, so the 6 pm time is at least an hour away.
        if (now.Hour < 17) Quick("Today 6 pm", now.Date.AddHours(18));
        Quick("Tomorrow morning", now.Date.AddDays(1).AddHours(9));
        // Seven days from today at 9:00, not the start of the next calendar week.
        Quick("Next week", now.Date.AddDays(7).AddHours(9));

        Children.Add(Kit.T("Remind me", 14, null, bold: true));
        input.Margin = new Thickness(0, 8, 0, 6);
        Children.Add(input);
        Children.Add(reading);
        Children.Add(quick);
        var repeatLabel = Kit.T("Repeat", 12, Kit.Dim);
        repeatLabel.Margin = new Thickness(0, 6, 0, 6);
        Children.Add(repeatLabel);
        Children.Add(repeats);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bar.Margin = new Thickness(0, 14, 0, 0);
        if (note.Remind > 0) bar.Children.Add(Kit.Btn("Remove reminder", () => { set(0, ""); close(); }, true));
        var go = Kit.Btn("Set", Use); go.Margin = new Thickness(8, 0, 0, 0);
        bar.Children.Add(go);
        Children.Add(bar);

        // Focus is deferred through the dispatcher so it is requested after loading completes.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => { input.Focus(); Keyboard.Focus(input); });
    }

    void Quick(string label, DateTime when)
    {
        // The time is fixed when the button is built, but the rule field is read only when the
        // button is clicked, so the current pill choice applies.
        var b = Kit.Btn(label, () => Pick(when, rule), true); b.Margin = new Thickness(0, 0, 6, 6); b.FontSize = 12; quick.Children.Add(b);
    }

    void Parse()
    {
        // Empty text clears parsed and leaves the read-back line as it was.
        if (input.Text.Trim().Length == 0) { parsed = null; return; }
        parsed = Reminders.Parse(input.Text, Clock.Local);
        if (parsed is null)
        {
            reading.Text = "Jot does not understand that as a time yet."; reading.Foreground = Kit.Watch; return;
        }
        // A rule in the text, as in "every weekday 8:30", wins over the selected pill.
        var r = parsed.Rule.Length > 0 ? parsed.Rule : rule;
        // A past time is still accepted; the suffix only warns the user.
        reading.Text = Reminders.Describe(Fmt.Unix(parsed.When), r) + (Fmt.Unix(parsed.When) <= Clock.Now ? "  (already past: it will show straight away)" : "");
        reading.Foreground = Kit.Good;
    }

    void Pick(DateTime when, string r)
    {
        set(Fmt.Unix(when), r);
        close();
    }

    void Use()
    {
        Parse();
        // With empty text and an existing reminder, the stored time is saved again with the
        // current pill rule, so changing only the repeat works. With unreadable text nothing is
        // saved and the box stays open.
        if (parsed is null) { if (input.Text.Trim().Length == 0 && note.Remind > 0) { set(note.Remind, rule); close(); } return; }
        Pick(parsed.When, parsed.Rule.Length > 0 ? parsed.Rule : rule);
    }
}

/// <summary>Writes notes out, in any of the formats Jot can produce.</summary>
public static class Exporter
{
    /// <summary>The raw bytes of the picture with such an id, opened if it is locked: one picture.</summary>
    public static byte[]? PictureBytes(string id, IReadOnlyDictionary<long, byte[]> keys, long note)
        => App.Data.GetImage(id, keys.TryGetValue(note, out var k) ? k : null)?.bytes;

    /// <summary>
    /// Exports the notes, unlocking locked ones first and asking where to save them.
    /// Returns what happened, or null if the user changed their mind.
    /// </summary>
    public static string? Run(Window owner, IReadOnlyList<long> ids, string format, IReadOnlyDictionary<long, byte[]>? known = null)
    {
        if (ids.Count == 0) return "There is nothing to export.";

        var keys = new Dictionary<long, byte[]>();
        // Copied so the unlock dialog can add keys without changing the caller's dictionary.
        if (known is not null) foreach (var (id, key) in known) keys[id] = key;
        var lockedSet = App.Data.LockedIds().ToHashSet();
        // Asks only for locked notes that have no key yet.
        var sealedIds = ids.Where(id => lockedSet.Contains(id) && !keys.ContainsKey(id)).ToList();
        // Cancelling the unlock dialog abandons the whole export.
        if (sealedIds.Count > 0 && new UnlockManyDialog(sealedIds, keys).Ask(owner) != true) return null;
        var open = Exchange.With(App.Data, keys);

        // Only a single note exported as PDF gets a file dialog; every other case writes into a
        // folder.
        if (format == "pdf" && ids.Count == 1)
        {
            var note = App.Data.Get(ids[0]);
            var opened = note is not null ? open(note) : null;
            if (opened is null) return "The note is locked, so it was not exported.";

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = Exchange.FileName(note!.Locked ? Markdown.Title(opened.Value.Body) : note.Title) + ".pdf",
                Filter = "PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
            };
            if (dialog.ShowDialog(owner) != true) return null;

            var pages = Printing.Pdf(dialog.FileName, opened.Value.Body,
                pic => App.Data.GetImage(pic, opened.Value.Key)?.bytes);
            return $"Saved {pages} {(pages == 1 ? "page" : "pages")} to {dialog.FileName}";
        }

        var folderDialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for the exported notes" };
        if (folderDialog.ShowDialog(owner) != true) return null;

        return "Exported " + Write(ids, format, folderDialog.FolderName, keys) + " to " + folderDialog.FolderName;
    }

    public static Exchange.Result Write(IReadOnlyList<long> ids, string format, string folder, IReadOnlyDictionary<long, byte[]> keys)
    {
        var open = Exchange.With(App.Data, keys);
        if (format == "md") return Exchange.ExportMarkdown(App.Data, ids, folder, open);
        if (format == "txt") return Exchange.ExportText(App.Data, ids, folder, open);

        Directory.CreateDirectory(folder);
        var result = new Exchange.Result { Folder = folder };
        // Case-insensitive, so two notes titled "Plan" become "Plan.pdf" and "Plan (2).pdf". Names
        // already present on disk are also passed over.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            var note = App.Data.Get(id);
            // A note that no longer exists is ignored and does not count as skipped.
            if (note is null) continue;
            var opened = open(note);
            // A note that cannot be opened is counted as skipped and no file is written for it.
            if (opened is null) { result.Skipped++; continue; }

            var stem = Exchange.FileName(note.Locked ? Markdown.Title(opened.Value.Body) : note.Title);
            var name = stem + ".pdf";
            for (var n = 2; !taken.Add(name) || File.Exists(Path.Combine(folder, name)); n++)
                name = $"{stem} ({n}).pdf";

            Printing.Pdf(Path.Combine(folder, name), opened.Value.Body,
                pic => App.Data.GetImage(pic, opened.Value.Key)?.bytes);
            result.Notes++;
        }
        return result;
    }
}
