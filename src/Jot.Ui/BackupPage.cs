/*
 * Shows the backup folder, the daily-backup switch and when the last backup was made, and lists
 * the backups found in that folder with a Restore link on each row. Shown rebuilds all of this
 * from App.S and the database. Choosing a folder, backing up and restoring each call Shown again
 * afterwards, so the display follows every change. _items holds the backups in the same order as
 * the table rows, which is how a clicked row finds its file. Backup and restore report in _note;
 * export and import hand their work to Exporter and Exchange and report in _moveNote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jot.Core;
using Microsoft.Win32;

namespace Jot.Ui;

/// <summary>Daily backups, restore, and getting notes in and out as files. Everything here works on the
/// single database file, so a backup is just a separate copy made while Jot is running.</summary>
public sealed class BackupPage : PageBase
{
    public override string Title => "Backup and export";
    /// <summary>
    /// The null-forgiving operator assumes the page is inside a window whenever a button or dialog
    /// needs an owner.
    /// </summary>
    Window Owner => Window.GetWindow(this)!;

    readonly TextBlock _folder = Kit.T("", 13, italic: true);
    readonly TextBlock _last = Kit.T("", 12.5, Kit.Dim, italic: true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, italic: true);
    readonly TextBlock _moveNote = Kit.T("", 12.5, Kit.Good, italic: true);
    /// <summary>
    /// The four columns match the four cells Shown builds for each backup: the date, the note
    /// count, the size and the Restore link.
    /// </summary>
    readonly Table _table = new(("Backup made", 2, false), ("Notes in it", 1, true), ("Size", 1, true), ("", 1.2, true));
    readonly CheckBox _auto = Kit.Check("Back up automatically once a day, keeping the last 14");
    /// <summary>
    /// Filled by Shown and read by Restore, so row n of the table is _items[n] only while both come
    /// from the same listing.
    /// </summary>
    List<Backup.Item> _items = new();

    public BackupPage()
    {
        var choose = Kit.Btn("Choose folder…", () =>
        {
            var d = new OpenFolderDialog { Title = "Choose where Jot keeps its backups" };
            if (d.ShowDialog(Owner) != true) return;
            // The new folder is saved before Shown runs, so the refresh lists the backups in the
            // chosen folder and clears old messages.
            App.S.BackupDir = d.FolderName;
            App.SaveSettings();
            Shown();
        }, ghost: true);
        var now = Kit.Btn("Back up now", () =>
        {
            try
            {
                // Backup.Run returns the path of the copy it wrote, and that path is shown to the
                // user.
                var f = Backup.Run(App.Data, Backup.Dir(App.S));
                Kit.Say(_note, "Backed up to " + f);
            }
            catch (Exception ex) { Kit.Say(_note, "The backup did not work: " + ex.Message, true); }
            // clear: false keeps the message just written while the list and the "Last backup"
            // line refresh.
            Shown(clear: false);
        }, ghost: false);
        // The folder is created first so it can be opened before any backup exists; any failure
        // here is ignored.
        var open = Kit.Link("Open the backup folder", () => { try { System.IO.Directory.CreateDirectory(Backup.Dir(App.S)); Kit.Open(Backup.Dir(App.S)); } catch { } }, 12.5);
        // The checkbox writes straight into the settings; Shown sets it back from App.S each time
        // the page opens.
        _auto.Click += (_, _) => { App.S.Backup = _auto.IsChecked == true; App.SaveSettings(); };

        var what = new Table(("", 1, false));
        what.SetRows(new[]
        {
            new[] { "Everything is stored on this PC only, in one database file. There is no cloud, no account, no sync and no telemetry. The only times Jot goes online are the licence check and the update check." },
            new[] { "A locked note is encrypted with a key made from its password (" + Vault.Describe + "). Its text is kept out of the search index, and its saved versions and pictures are encrypted too. Opening the data folder and reading the database shows a locked note as unreadable." },
            new[] { LockWords.Forgotten },
            new[] { LockWords.Unlocked },
            new[] { "Notes are ordinary Markdown text, and Export writes them out as ordinary files, so they are never trapped in Jot." },
        }, (_, _) => Kit.Fg, "Nothing to show yet.");

        var buttons = Kit.Row(Exp("Export all as Markdown", "md"), Exp("Plain text", "txt"), Exp("PDF", "pdf"));
        // The Markdown button gets the filled style and the other formats the ghost style. A null
        // message from Exporter.Run leaves _moveNote unchanged.
        Button Exp(string label, string format) =>
            Kit.Btn(label, () =>
            {
                try
                {
                    var msg = Exporter.Run(Owner, App.Data.AllIds(sinceBackup: false), format);
                    if (msg is not null) Kit.Say(_moveNote, msg);
                }
                catch (Exception ex) { Kit.Say(_moveNote, "The export did not work: " + ex.Message, true); }
            }, ghost: format != "md");

        // Import (below Export)
        var importFiles = Kit.Btn("Import files…", () =>
        {
            var d = new OpenFileDialog { Title = "Choose Markdown or text files", Filter = "Markdown and text (*.md;*.markdown;*.txt)|*.md;*.markdown;*.txt", Multiselect = true };
            if (d.ShowDialog(Owner) == true) Import(d.FileNames);
        }, ghost: true);
        var importFolder = Kit.Btn("Import a folder…", () =>
        {
            var d = new OpenFolderDialog { Title = "Choose a folder of Markdown or text files" };
            if (d.ShowDialog(Owner) == true) Import(new[] { d.FolderName });
        }, ghost: true);

        Content = Kit.Stack(14,
            Kit.Titled("Keeping notes safe", what),
            Kit.Titled("Daily backup", Kit.Stack(12,
                Kit.T("A backup is a complete copy of the notes database: every note, version, picture and setting. Locked notes stay encrypted in it.", 12.5, Kit.Dim, italic: true),
                Kit.Bar(Kit.Field("Backup folder", _folder), null, choose),
                _auto, _last, Kit.Bar(open, _note, now))),
            Kit.Titled("Restore", Kit.Stack(12,
                Kit.T("Restoring puts a backup in place of the notes as they are now. The present notes are first saved beside the database as “jot-before-restore-…”, so a restore can itself be undone.", 12.5, Kit.Dim, italic: true), _table)),
            Kit.Titled("Export and import", Kit.Stack(12,
                Kit.T("Export everything as Markdown files (pictures alongside, in an “images” folder), as plain text, or as PDF. Locked notes are exported only if you type their password when asked. One note or a selection can be exported from the notes list (right click) or from a note's ⋯ menu.", 12.5, Kit.Dim, italic: true),
                buttons,
                Kit.T("Import Markdown and text files, or a whole folder of them at once; sub-folders become notebooks, and pictures the files point to come in with them.", 12.5, Kit.Dim, italic: true),
                Kit.Row(importFiles, importFolder),
                _moveNote)));
    }

    /// <summary>
    /// Paths are imported one after another and their note and picture counts are added into one
    /// Exchange.Result, whose text forms the message. If the third path throws, notes from the
    /// first two stay imported but only the failure is reported.
    /// </summary>
    void Import(IEnumerable<string> paths)
    {
        try
        {
            var total = new Exchange.Result();
            // The wait cursor is set inside the try, so the finally block clears it even when an
            // import throws.
            Mouse.OverrideCursor = Cursors.Wait;
            foreach (var p in paths)
            {
                var r = Exchange.Import(App.Data, p);
                total.Notes += r.Notes;
                total.Images += r.Images;
            }
            Kit.Say(_moveNote, "Imported " + total);
        }
        catch (Exception ex) { Kit.Say(_moveNote, "The import did not work: " + ex.Message, true); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Opening the page clears the messages from the last visit.
    /// </summary>
    public override void Shown() => Shown(clear: true);

    void Shown(bool clear)
    {
        if (clear) _note.Text = _moveNote.Text = "";
        var dir = Backup.Dir(App.S);
        _folder.Text = dir;
        _auto.IsChecked = App.S.Backup;
        var at = App.Data.GetLong("backup_at");
        // backup_at is read from the database; a value of zero or less means no backup has been
        // made yet.
        _last.Text = at > 0 ? "Last backup: " + Fmt.When(at) + "." : "No backup has been made yet. The first one is made within a minute of Jot starting.";

        _items = Backup.List(dir);
        _table.SetRows(_items.Select(i =>
        {
            // Db.Inspect opens each backup file. A null result shows "unreadable" in that row
            // instead of stopping the whole list. The count is formatted as N0, so 1234 shows as
            // "1,234" in an English culture.
            var info = Db.Inspect(i.File);
            return new[] { i.When.ToString("ddd d MMM yyyy, HH:mm"), info is { } v ? v.Notes.ToString("N0") : "unreadable", Fmt.Size(i.Size), "Restore…" };
        }).ToList(), (_, c) => c == 3 ? Kit.Accent : c == 0 ? Kit.Fg : Kit.Dim,
        "No backups in this folder yet.", row => Restore(row), false);
    }

    void Restore(int row)
    {
        // Ignores a row index that does not fit the current list.
        if (row < 0 || row >= _items.Count) return;
        var item = _items[row];
        if (!Dialog.Confirm(Owner, "Restore this backup?", $"The notes as they were on {item.When:ddd d MMM yyyy, HH:mm} will replace the notes as they are now. The present notes are saved first, so this can be undone.", "Restore"))
            return;
        try
        {
            // App.RestoreBackup returns where the present notes were saved before the backup
            // replaced them.
            var before = App.RestoreBackup(item.File);
            Kit.Say(_note, "Restored. The notes as they were before are in " + before);
        }
        catch (Exception ex) { Kit.Say(_note, "The restore did not work: " + ex.Message, true); }
        // Refreshes the list and the last-backup line, keeping the restore message.
        Shown(clear: false);
    }
}
