/*
 * Runs the notes database through each kind of use the windows make of it. Every test gets a fresh
 * database file in its own temporary folder, since xUnit builds a new instance for each test and
 * disposes it afterwards. The first group covers listing, filters, search, notebooks, tags, the
 * bin, locking, versions, pictures, sticky state, export, import and backup. The last group checks
 * the rules these rest on: batches, threads, search parsing, reminders, state keys and refusing
 * files that are not Jot databases.
 */
using System.Globalization;
using System.Text;
using Jot.Core;
using Xunit;

namespace Jot.Tests;

/// <summary>The notes database, and export, import and backup on top of it, as the windows call them.</summary>
public sealed class DbTests : IDisposable
{
    /// <summary>
    /// The folder holds the database and anything a test writes, such as exports, backups and a
    /// second database, so that Dispose removes it all.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("jot-db-").FullName;
    readonly Db _db;

    public DbTests() => _db = new Db(Path.Combine(_dir, "jot.db"));

    public void Dispose()
    {
        // The database is disposed before its folder is deleted, so that its file is closed when
        // the folder goes.
        _db.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Keeps List's order, so each assertion checks both which notes match and the order they come
    /// in.
    /// </summary>
    List<long> Ids(Query q) => [.. _db.List(q).Select(r => r.Id)];

    /// <summary>
    /// A fixed byte array that the picture tests store and then compare with what is read back.
    /// </summary>
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3];

    [Fact]
    public void WriteANoteAndFindIt()
    {
        // The note starts empty with "Firefox" as its source app, and takes its text from
        // SaveBody.
        long id = _db.Create("", 0, 0, "Firefox");
        _db.SaveBody(id, "# Shopping **list**\n- [ ] milk\n- [x] bread\nfor the #Home party ![p](jot-image:a.png)\n");
        long other = _db.Create("Plain note about milkshakes");
        _db.SetDates(other, 1000, 2000);
        var n = _db.Get(id)!;
        // The title comes from the heading with its markup removed. The two task lines give 2
        // tasks, 1 of them done. The single jot-image reference gives 1 image, and #Home is
        // counted under "home".
        Assert.Equal(("Shopping list", 2, 1, 1), (n.Title, n.Tasks, n.Done, n.Images));
        Assert.Equal([("home", 1)], _db.Tags());

        // The note whose dates were set back to 1000 and 2000 comes after the new one.
        Assert.Equal([id, other], Ids(new()));
        Assert.Equal([id], Ids(new() { Tag = "home" }));
        Assert.Equal([id], Ids(new() { OpenTasks = true }));
        Assert.Equal([id], Ids(new() { HasImages = true }));
        Assert.Equal([id], Ids(new() { SrcApp = "Firefox" }));
        Assert.Equal(["Firefox"], _db.SourceApps());
        // Without ByCreated the range is tested against the edit time (2000); with it, against the
        // creation time (1000). From = 3000 leaves only the note with current dates.
        Assert.Equal([other], Ids(new() { From = 500, To = 2001 }));
        Assert.Equal([other], Ids(new() { From = 500, To = 1001, ByCreated = true }));
        Assert.Equal([id], Ids(new() { From = 3000 }));
        _db.SetReminder(other, Jot.Clock.Now + 60, "");
        _db.SetFlag(other, "favourite", true);
        _db.SetFlag(other, "pinned", true);
        // Once pinned, the older note comes first, so skipping 1 and taking 1 gives the other
        // note.
        Assert.Equal([other, id], Ids(new()));
        Assert.Equal([id], Ids(new() { Skip = 1, Limit = 1 }));
        Assert.Equal([other], Ids(new() { HasReminder = true }));
        Assert.Equal([other], Ids(new() { View = "reminders" }));
        Assert.Equal([other], Ids(new() { View = "favourites" }));
        _db.SetFlag(id, "archived", true);
        Assert.Equal([id], Ids(new() { View = "archive" }));
        Assert.Equal((1, 1, 1, 1, 0), _db.Counts());

        // Searches that follow are expected to see the saved body only after Reindex runs with
        // settle: true.
        _db.Reindex(id, settle: true);
        var hit = Assert.Single(_db.List(new() { Search = "shop MILK" }));
        Assert.Equal(id, hit.Id);
        Assert.Contains("\u0001Shopping\u0002", hit.Snippet);
        Assert.Contains("\u0001milk\u0002", hit.Snippet);
        Assert.Equal(2, _db.Count(new() { Search = "milk" }));
        // Terms splits on spaces and punctuation and keeps the original case.
        Assert.Equal(["shop", "MILK"], Db.Terms("shop, MILK!"));
    }

    [Fact]
    public void NotebooksAndTags()
    {
        // Notebook names are matched trimmed and regardless of case, and an empty name gives 0,
        // which a note's Notebook shows when it has none.
        long work = _db.NotebookId("Work");
        Assert.Equal(work, _db.NotebookId(" work "));
        Assert.Equal(0, _db.NotebookId(""));
        long a = _db.Create("a #x", notebook: work), b = _db.Create("b #x #y"), c = _db.Create("c #x #z", notebook: work);
        _db.SetNotebook(b, work);
        _db.MoveToBin(a);
        _db.SetFlag(c, "archived", true);
        // Note a is in the bin and c is archived, so only b counts: x and y once each, while z is
        // gone.
        Assert.Equal([("x", 1), ("y", 1)], _db.Tags());
        Assert.All(_db.Tags(), t => Assert.Equal(t.Count, _db.Count(new() { Tag = t.Tag })));
        Assert.Equal(1, Assert.Single(_db.Notebooks()).Count);
        Assert.Equal([b], Ids(new() { Notebook = work }));
        _db.RenameNotebook(work, "Office");
        Assert.Equal("Office", _db.NotebookName(work));
        // Deleting a notebook keeps its notes and sets their notebook to 0.
        _db.DeleteNotebook(work);
        Assert.Empty(_db.Notebooks());
        Assert.Equal(0, _db.Get(b)!.Notebook);
    }

    [Fact]
    public void TheBin()
    {
        // Note a gets a version, a picture and sticky state first, so that Purge can be seen to
        // remove all three.
        long a = _db.Create("a"), b = _db.Create("b"), c = _db.Create("c");
        _db.Snapshot(a, "a", null);
        _db.AddImage(a, Png, "image/png", null);
        _db.SaveSticky(a, new());
        _db.MoveToBin(a);
        _db.MoveToBin(b);
        Assert.Equal([c], Ids(new()));
        Assert.Equal(2, _db.Counts().Bin);
        _db.Restore(b);
        Assert.Equal([a], Ids(new() { View = "bin" }));
        _db.Purge([a]);
        Assert.Null(_db.Get(a));
        Assert.Empty(_db.Versions(a));
        Assert.Null(_db.GetSticky(a));
        _db.MoveToBin(c);
        // EmptyBin purges c, and restored b is the only note left.
        _db.EmptyBin();
        Assert.Equal([b], _db.AllIds());
    }

    [Fact]
    public void ALockedNote()
    {
        long id = _db.Create("Meet at the lighthouse\ncode pelican42 #secret");
        _db.Snapshot(id, "an older lighthouse", null);
        string pic = _db.AddImage(id, Encoding.UTF8.GetBytes("PICTUREMARKER"), "image/png", null);
        _db.Lock(id, "hunter2", "Private");

        var n = _db.Get(id)!;
        Assert.Equal(("Private", "", true), (n.Title, n.Body, n.Locked));
        Assert.Empty(_db.Tags());
        Assert.Empty(_db.List(new() { Search = "pelican42" }));
        // Reads every file in the folder with ReadWrite sharing, since the database still has them
        // open. The bytes are joined into one string so that plain words can be looked for.
        var bytes = Encoding.UTF8.GetString([.. Directory.GetFiles(_dir).SelectMany(f =>
        {
            using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        })]);
        // Once the note is locked, neither its text, its older version nor its picture may appear
        // as plain bytes anywhere in the folder.
        Assert.DoesNotContain("lighthouse", bytes);
        Assert.DoesNotContain("pelican", bytes);
        Assert.DoesNotContain("PICTUREMARKER", bytes);

        Assert.Null(_db.Unlock(id, "wrong"));
        var key = _db.Unlock(id, "hunter2")!;
        Assert.Equal("Meet at the lighthouse\ncode pelican42 #secret", _db.ReadLocked(id, key));
        // A locked note's picture cannot be read without the key the right password returns.
        Assert.Null(_db.GetImage(pic, null));
        Assert.Equal("PICTUREMARKER", Encoding.UTF8.GetString(_db.GetImage(pic, key)!.Value.bytes));
        _db.SaveLocked(id, key, "New words");
        // RenameLocked takes no key, so the title stays readable and changeable while the body is
        // sealed.
        _db.RenameLocked(id, "Renamed");
        Assert.Equal(("Renamed", "New words"), (_db.Get(id)!.Title, _db.ReadLocked(id, key)));
        Assert.Equal([id], _db.LockedIds());

        // After RemoveLock the title is taken from the body again. The earlier version and the
        // picture read without a key, and the note is found by search again.
        _db.RemoveLock(id, key);
        Assert.Equal(("New words", false), (_db.Get(id)!.Title, _db.Get(id)!.Locked));
        Assert.Equal("an older lighthouse", _db.VersionBody(_db.Versions(id)[0].Id, null));
        Assert.NotNull(_db.GetImage(pic, null));
        Assert.Single(_db.List(new() { Search = "new" }));
    }

    [Fact]
    public void Versions()
    {
        // Repeated identical snapshots count once. That leaves one plain and one keyed version of
        // 3 characters each, newest first.
        long id = _db.Create("one");
        _db.Snapshot(id, "one", null);
        _db.Snapshot(id, "one", null);
        var key = Vault.Random(Vault.KeyBytes);
        _db.Snapshot(id, "two", key);
        _db.Snapshot(id, "two", key);
        var all = _db.Versions(id);
        Assert.Equal([(true, 3), (false, 3)], all.Select(v => (v.Encrypted, v.Length)));
        Assert.True(all[0].Id > all[1].Id);
        Assert.Equal(("one", "two"), (_db.VersionBody(all[1].Id, null), _db.VersionBody(all[0].Id, key)));
        // A sealed version reads as null with no key or with a wrong one.
        Assert.Null(_db.VersionBody(all[0].Id, null));
        Assert.Null(_db.VersionBody(all[0].Id, Vault.Random(Vault.KeyBytes)));
        // LastVersionAt gives the time of the latest snapshot, and 0 for a note that has none.
        Assert.InRange(_db.LastVersionAt(id), Jot.Clock.Now - 5, Jot.Clock.Now);
        Assert.Equal(0, _db.LastVersionAt(id + 1));
    }

    [Fact]
    public void PicturesPlainAndSealed()
    {
        long id = _db.Create("p");
        // The stored name is 16 hex characters plus an extension taken from the given content type
        // rather than the bytes, so "image/jpeg" gives ".jpg".
        string plain = _db.AddImage(id, Png, "image/jpeg", null);
        Assert.Matches(@"^[0-9a-f]{16}\.jpg$", plain);
        Assert.Equal((Png, "image/jpeg"), _db.GetImage(plain, null));
        var key = Vault.Random(Vault.KeyBytes);
        // With a key and a given name, the name is kept as it is and the content is sealed.
        string locked = _db.AddImage(id, Png, "image/png", key, "0123456789abcdef.png");
        Assert.Equal("0123456789abcdef.png", locked);
        Assert.True(_db.ImageExists(locked));
        Assert.Null(_db.GetImage(locked, null));
        Assert.Null(_db.GetImage(locked, Vault.Random(Vault.KeyBytes)));
        Assert.Equal(Png, _db.GetImage(locked, key)!.Value.bytes);
        Assert.Null(_db.GetImage("missing.png", null));
    }

    [Fact]
    public void AStickyState()
    {
        long id = _db.Create("s"), binned = _db.Create("b");
        Assert.Null(_db.GetSticky(id));
        // Fields that are not set take their defaults, such as the 260 width.
        _db.SaveSticky(id, new() { X = 12.5, Colour = 3, Rolled = true });
        var s = _db.GetSticky(id)!;
        Assert.Equal((12.5, 3, true, 260.0), (s.X, s.Colour, s.Rolled, s.W));
        _db.SetFlag(id, "sticky", true);
        _db.SetFlag(binned, "sticky", true);
        _db.MoveToBin(binned);
        // Only notes flagged sticky and outside the bin are listed.
        Assert.Equal([id], _db.StickyIds());
    }

    [Fact]
    public void ExportToMarkdownAndImportIntoANewDatabase()
    {
        // Front matter reads the same whatever the machine's calendar and separators.
        var culture = CultureInfo.CurrentCulture;
        // The default calendar for th-TH is the Thai Buddhist one, so any formatting that followed
        // the current culture would show in the front matter. The finally block puts the culture
        // back.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { ExportAndImport(); } finally { CultureInfo.CurrentCulture = culture; }
    }

    void ExportAndImport()
    {
        long work = _db.NotebookId("Réunions");
        long id = _db.Create("", 0, work, "Word", "Plan.docx", "https://example.org", 1_600_000_000, 1_700_000_000);
        string pic = _db.AddImage(id, Png, "image/png", null);
        _db.SaveBody(id, $"Meeting notes\nSee ![chart](jot-image:{pic}) and **this**.\n");
        _db.SetDates(id, 1_600_000_000, 1_700_000_000);
        _db.SetFlag(id, "pinned", true);
        _db.SetReminder(id, 1_800_000_000, "weekly");
        string folder = Path.Combine(_dir, "out");

        // Writes one Markdown file per note, named after its title, with pictures referenced under
        // images/. The result reports the note and picture counts.
        var res = Exchange.ExportMarkdown(_db, [id], folder, Exchange.With(_db));
        Assert.Equal("1 note, 1 picture", res.ToString());
        string md = File.ReadAllText(Path.Combine(folder, "Meeting notes.md"));
        Assert.Contains("notebook: \"Réunions\"\n", md);
        Assert.Contains("created: 2020-09-13T12:26:40Z\n", md);
        Assert.Contains($"](images/{pic})", md);
        // A loose file in a subfolder is added so that Import must read it too, taking the folder
        // name as its notebook.
        Directory.CreateDirectory(Path.Combine(folder, "Ideas"));
        File.WriteAllText(Path.Combine(folder, "Ideas", "loose.md"), "A loose idea\n");

        using var other = new Db(Path.Combine(_dir, "other", "jot.db"));
        Assert.Equal(2, Exchange.Import(other, folder).Notes);
        var byTitle = other.AllIds().Select(i => other.Get(i)!).ToDictionary(n => n.Title);
        var n = byTitle["Meeting notes"];
        // The front matter brings back the dates, the pin, the reminder and its rule, the source
        // app and the notebook by name.
        Assert.Equal((1_600_000_000L, 1_700_000_000L, true, 1_800_000_000L, "weekly", "Word", "Réunions"),
            (n.Created, n.Edited, n.Pinned, n.Remind, n.Rule, n.SrcApp, other.NotebookName(n.Notebook)));
        // The picture keeps its name in the rewritten jot-image reference, and its bytes are
        // copied into the new database.
        Assert.Contains($"(jot-image:{pic})", n.Body);
        Assert.Equal(Png, other.GetImage(pic, null)!.Value.bytes);
        Assert.Equal("Ideas", other.NotebookName(byTitle["A loose idea"].Notebook));

        string txt = Path.Combine(_dir, "txt");
        Exchange.ExportText(_db, [id], txt, Exchange.With(_db));
        // Plain-text export drops markup, shows a picture as [alt text] and ends lines with CRLF.
        Assert.Equal("Meeting notes\r\nSee [chart] and this.\r\n", File.ReadAllText(Path.Combine(txt, "Meeting notes.txt")));
    }

    [Fact]
    public void BackupRunListRotateRestore()
    {
        Paths.DataDir = _dir;
        string dir = Path.Combine(_dir, "Backups");
        Directory.CreateDirectory(dir);
        // Fifteen empty files with backup names are made, so that Run has old backups to rotate
        // away.
        for (int i = 0; i < 15; i++) File.WriteAllText(Path.Combine(dir, $"jot-backup-20200101-0000{i:00}.db"), "");
        _db.Create("kept");
        Assert.True(Backup.Due(_db));

        string file = Backup.Run(_db, dir);
        Assert.False(Backup.Due(_db));
        var list = Backup.List(dir);
        Assert.Equal(Backup.Keep, list.Count);
        Assert.Equal(file, list[0].File);
        Assert.False(File.Exists(Path.Combine(dir, "jot-backup-20200101-000000.db")));
        Assert.Equal(1, Db.Inspect(file)!.Value.Notes);

        // This note is made after the backup. Restore must drop it, save the database as it was
        // before in a file whose path it returns, and raise Changed once with 0.
        long later = _db.Create("after the backup");
        var told = new List<long>();
        _db.Changed += told.Add;
        string before = Backup.Restore(_db, file);
        Assert.Equal([0L], told);
        Assert.Null(_db.Get(later));
        Assert.Equal(2, Db.Inspect(before)!.Value.Notes);
        // Once the backup file is deleted, the restored database still holds its one note.
        File.Delete(file);
        Assert.Single(_db.AllIds());
    }

    // ------------------------------------------------------------------ the rules they rest on

    [Fact]
    public void BatchIsOneTransactionToldOnceOutsideTheLock()
    {
        var told = new List<long>();
        _db.Changed += id =>
        {
            told.Add(id);
            // Changed must fire after the lock is released, or this read on another thread would
            // wait out the 5 seconds.
            Assert.True(Task.Run(() => _db.Get(id)).Wait(5000)); // another thread can read: the lock is let go
        };
        long a = _db.Create("a");
        // The inner Batch joins the outer one, so both changes to a give one notification. The
        // next batch touches two notes and reports 0, and the failing batch is rolled back without
        // notifying anyone.
        _db.Batch(() => { _db.SaveBody(a, "b"); _db.Batch(() => _db.SetFlag(a, "pinned", true)); });
        _db.Batch(() => { _db.Create("x"); _db.MoveToBin(a); });
        Assert.Equal([a, a, 0], told);
        Assert.Throws<InvalidOperationException>(() => _db.Batch(() => { _db.SaveBody(a, "lost"); throw new InvalidOperationException(); }));
        Assert.Equal("b", _db.Get(a)!.Body);
        Assert.Equal(3, told.Count);
    }

    [Fact]
    public void EveryThreadAtOnce()
    {
        // Eight parallel workers each create, tag and search 20 notes, so 160 tagged notes must
        // exist at the end.
        Parallel.For(0, 8, i =>
        {
            for (int k = 0; k < 20; k++)
            {
                long id = _db.Create($"note {i} {k}");
                _db.SaveBody(id, $"note {i} {k} #t");
                _db.List(new() { Search = "note" });
            }
        });
        Assert.Equal(160, _db.Count(new() { Tag = "t" }));
    }

    [Fact]
    public void SearchRules()
    {
        // An unaccented search finds the accented note, and archived notes are searched while
        // binned ones are left out unless the bin view is asked for.
        long archived = _db.Create("Café naïve résumé"), binned = _db.Create("cafe naive"), other = _db.Create("cafeteria");
        _db.SetFlag(archived, "archived", true);
        _db.MoveToBin(binned);
        Assert.Equal([archived], Ids(new() { Search = "cafe naive" }));
        Assert.Equal([other, archived], Ids(new() { Search = "caf" }));
        Assert.Equal([binned], Ids(new() { View = "bin", Search = "naive" }));
        // Quotes and OR do not cause an error; here they match nothing. A query with no terms,
        // like ";;", gives the plain list, which leaves out archived and binned notes.
        Assert.Empty(Ids(new() { Search = "\"cafe\" OR" }));
        Assert.Equal([other], Ids(new() { Search = ";;" }));
    }

    [Fact]
    public void RemindersSnoozeAndTheBin()
    {
        long a = _db.Create("a"), b = _db.Create("b"), c = _db.Create("c");
        _db.SetReminder(a, 100, "daily");
        _db.SetReminder(b, 100, "");
        _db.SetReminder(c, 100, "");
        _db.Snooze(b, 500);
        _db.MoveToBin(c);
        // At 200, b is snoozed until 500 and c is in the bin, so only a is due. At 500, b is due
        // too.
        Assert.Equal([a], _db.DueReminders(200));
        Assert.Equal([a, b], _db.DueReminders(500));
        _db.SetReminder(b, 300, "");
        // Setting a new reminder clears the snooze, and a time of 0 clears both the reminder and
        // its rule.
        Assert.Equal(0, _db.Get(b)!.Snooze);
        _db.SetReminder(a, 0, "daily");
        Assert.Equal((0L, ""), (_db.Get(a)!.Remind, _db.Get(a)!.Rule));
        Assert.Equal([b], _db.DueReminders(300));
    }

    [Fact]
    public void BinnedBeforeAndSinceBackup()
    {
        long a = _db.Create("a"), b = _db.Create("b");
        _db.MoveToBin(a);
        Assert.Equal([a], _db.BinnedBefore(Jot.Clock.Now + 1));
        Assert.Empty(_db.BinnedBefore(Jot.Clock.Now - 1));
        // Dating a before backup_at 100 keeps it out of sinceBackup. b still has current dates, so
        // it stays in.
        _db.SetDates(a, 10, 10);
        _db.SetState("backup_at", "100");
        Assert.Equal([b], _db.AllIds(sinceBackup: true));
        Assert.Equal(("100", null), (_db.GetState("backup_at"), _db.GetState("nothing")));
    }

    [Fact]
    public void OneScratchpadAndPlainJson()
    {
        long s = _db.ScratchpadId();
        // The scratchpad is created once, and every later call returns the same id.
        Assert.Equal(s, _db.ScratchpadId());
        Assert.True(_db.Get(s)!.Scratchpad);
        // Db.Json writes non-ASCII characters without escaping them.
        Assert.Contains("\"Theme\":\"été\"", System.Text.Json.JsonSerializer.Serialize(new Settings { Theme = "été" }, Db.Json));
    }

    [Fact]
    public void WhatIsNotOursIsRefused()
    {
        string junk = Path.Combine(_dir, "junk.db"), foreign = Path.Combine(_dir, "foreign.db");
        File.WriteAllText(junk, "not a database at all, just some text long enough to be looked at");
        // Pooling=False makes the connection really close the file once it is disposed, before
        // Inspect opens it.
        using (var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE other(x)";
            cmd.ExecuteNonQuery();
        }
        // Text that is not a database, a database with an unrelated table, and a missing path all
        // give null.
        Assert.Null(Db.Inspect(junk));
        Assert.Null(Db.Inspect(foreign));
        Assert.Null(Db.Inspect(Path.Combine(_dir, "missing.db")));
        // An unknown flag name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => _db.SetFlag(1, "glued", true));
    }
}
