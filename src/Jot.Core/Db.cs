using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Jot.Core;

/// <summary>
/// Every note, notebook, tag, version, picture, sticky note and setting, in one SQLite file. One connection
/// behind one lock serves every thread: the list loads on a worker while the window writes, and a note is
/// unlocked on another, and none of them should ever see half of a change.
///
/// What the list shows (title, preview, tasks, pictures, tags) is worked out from the body when it is saved,
/// so showing a thousand rows never means reading a thousand bodies. A locked note keeps only its sealed text
/// and the name it shows: nothing derived from what it says is stored, and it never enters the search index.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>Settings and sticky states are plain fields, and front matter is read by people, so letters
    /// outside ASCII are written as themselves.</summary>
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Raised after every change to the notes with the note's id, 0 when many or all changed. It is
    /// raised on the thread that made the change, outside the lock, so a listener may read straight away.</summary>
    public event Action<long>? Changed;

    // The search index's own secure-delete takes a locked note's words out of the index rather than only
    // marking them gone, as the file's secure_delete does for every row.
    const string Schema = """
        CREATE TABLE IF NOT EXISTS notes(id INTEGER PRIMARY KEY, kind INTEGER NOT NULL DEFAULT 0,
            body TEXT NOT NULL DEFAULT '', sealed BLOB, salt BLOB, locked INTEGER NOT NULL DEFAULT 0,
            title TEXT NOT NULL DEFAULT '', preview TEXT NOT NULL DEFAULT '', tasks INTEGER NOT NULL DEFAULT 0,
            done INTEGER NOT NULL DEFAULT 0, images INTEGER NOT NULL DEFAULT 0,
            created INTEGER NOT NULL, edited INTEGER NOT NULL, deleted INTEGER NOT NULL DEFAULT 0,
            pinned INTEGER NOT NULL DEFAULT 0, favourite INTEGER NOT NULL DEFAULT 0, archived INTEGER NOT NULL DEFAULT 0,
            sticky INTEGER NOT NULL DEFAULT 0, notebook INTEGER NOT NULL DEFAULT 0,
            remind INTEGER NOT NULL DEFAULT 0, snooze INTEGER NOT NULL DEFAULT 0, rule TEXT NOT NULL DEFAULT '',
            src_app TEXT NOT NULL DEFAULT '', src_title TEXT NOT NULL DEFAULT '', src_url TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS notes_edited ON notes(deleted, edited);
        CREATE TABLE IF NOT EXISTS notebooks(id INTEGER PRIMARY KEY, name TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS tags(note INTEGER NOT NULL, tag TEXT NOT NULL, PRIMARY KEY(note, tag)) WITHOUT ROWID;
        CREATE INDEX IF NOT EXISTS tags_tag ON tags(tag);
        CREATE TABLE IF NOT EXISTS versions(id INTEGER PRIMARY KEY, note INTEGER NOT NULL, ts INTEGER NOT NULL,
            length INTEGER NOT NULL, body TEXT, sealed BLOB);
        CREATE INDEX IF NOT EXISTS versions_note ON versions(note, id);
        CREATE TABLE IF NOT EXISTS images(name TEXT PRIMARY KEY, note INTEGER NOT NULL, mime TEXT NOT NULL,
            data BLOB NOT NULL, sealed INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS images_note ON images(note);
        CREATE TABLE IF NOT EXISTS stickies(note INTEGER PRIMARY KEY, state TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS state(key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE VIRTUAL TABLE IF NOT EXISTS fts USING fts5(body, tokenize = 'unicode61 remove_diacritics 2');
        INSERT INTO fts(fts, rank) VALUES('secure-delete', 1);
        """;

    const string NoteCols = "id, kind, title, body, created, edited, pinned, favourite, archived, deleted, notebook, " +
                            "tasks, done, images, locked, remind, snooze, sticky, src_app, src_title, src_url, rule";
    const string RowCols = "n.id, n.created, n.edited, n.deleted, n.remind, n.snooze, n.kind, n.tasks, n.done, n.images, " +
                           "n.pinned, n.favourite, n.archived, n.locked, n.sticky, n.title, n.preview, n.rule";

    readonly SqliteConnection _c;
    readonly object _gate = new();
    SqliteTransaction? _tx;
    int _depth;
    long? _told;

    /// <summary>Opens the file, making it and its schema when absent. Write-ahead logging keeps a save per
    /// keystroke cheap; secure_delete zeroes whatever a change leaves behind, so text that was locked leaves
    /// nothing readable in the file.</summary>
    public Db(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _c = new(Conn(path));
        _c.Open();
        Exec("PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL; PRAGMA secure_delete = ON;" + Schema);
    }

    // Unpooled, so a file opened briefly (a backup, one being inspected) is let go of when closed and can be
    // moved or deleted at once.
    static string Conn(string path, bool readOnly = false) => new SqliteConnectionStringBuilder
    {
        DataSource = path, Pooling = false, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
    }.ToString();

    public void Dispose()
    {
        lock (_gate) _c.Dispose();
    }

    // ------------------------------------------------------------------ plumbing

    SqliteCommand Cmd(string sql, object?[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
        return cmd;
    }

    int Exec(string sql, params object?[] args)
    {
        using var cmd = Cmd(sql, args);
        return cmd.ExecuteNonQuery();
    }

    T? Scalar<T>(string sql, params object?[] args)
    {
        using var cmd = Cmd(sql, args);
        return cmd.ExecuteScalar() switch
        {
            T t => t,
            null or DBNull => default,
            var v => (T)Convert.ChangeType(v, typeof(T)),
        };
    }

    List<T> Rows<T>(string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        using var cmd = Cmd(sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    static byte[]? Blob(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : (byte[])r.GetValue(i);

    T Read<T>(Func<T> read)
    {
        lock (_gate) return read();
    }

    /// <summary>Runs a change in a transaction (its own, or the batch's it is part of) and then tells the
    /// listeners. The work returns the note it changed, 0 for many, -1 for nothing worth telling.</summary>
    long Write(Func<long> work)
    {
        long result;
        long? tell = null;
        lock (_gate)
        {
            bool outer = _depth++ == 0;
            if (outer) { _tx = _c.BeginTransaction(); _told = null; }
            try
            {
                result = work();
                if (result >= 0) _told = _told is null || _told == result ? result : 0;
                if (outer) { _tx!.Commit(); tell = _told; }
            }
            finally
            {
                if (--_depth == 0) { _tx?.Dispose(); _tx = null; }
            }
        }
        if (tell is { } id) Changed?.Invoke(id);
        return result;
    }

    /// <summary>One transaction, and one notice, around many changes: an import of a folder is one disk sync
    /// rather than hundreds, and nothing is seen half done.</summary>
    public void Batch(Action work) => Write(() => { work(); return -1; });

    // Folds the write-ahead log into the file. Truncating it also drops the older copies of pages it held.
    void Checkpoint(string mode)
    {
        lock (_gate) if (_depth == 0) Exec($"PRAGMA wal_checkpoint({mode})");
    }

    void Derive(long id, string body)
    {
        var (tasks, done) = Markdown.Tasks(body);
        Exec("UPDATE notes SET title = $2, preview = $3, tasks = $4, done = $5, images = $6 WHERE id = $1",
            id, Markdown.Title(body), Markdown.Preview(body), tasks, done, Markdown.ImageIds(body).Count);
        Exec("DELETE FROM tags WHERE note = $1", id);
        foreach (var tag in Markdown.Tags(body)) Exec("INSERT INTO tags(note, tag) VALUES($1, $2)", id, tag);
    }

    // Null takes the note out of the index.
    void Index(long id, string? body)
    {
        Exec("DELETE FROM fts WHERE rowid = $1", id);
        if (body != null) Exec("INSERT INTO fts(rowid, body) VALUES($1, $2)", id, body);
    }

    long Insert(string body, int kind, long notebook, string srcApp, string srcTitle, string srcUrl, long created, long edited)
    {
        long now = Clock.Now;
        long id = Scalar<long>("INSERT INTO notes(kind, body, notebook, src_app, src_title, src_url, created, edited) " +
                               "VALUES($1, $2, $3, $4, $5, $6, $7, $8) RETURNING id",
            kind, body, notebook, srcApp, srcTitle, srcUrl, created == 0 ? now : created, edited == 0 ? now : edited);
        Derive(id, body);
        Index(id, body);
        return id;
    }

    static Note ToNote(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Kind = r.GetInt32(1), Title = r.GetString(2), Body = r.GetString(3),
        Created = r.GetInt64(4), Edited = r.GetInt64(5), Pinned = r.GetBoolean(6), Favourite = r.GetBoolean(7),
        Archived = r.GetBoolean(8), Deleted = r.GetInt64(9), Notebook = r.GetInt64(10), Tasks = r.GetInt32(11),
        Done = r.GetInt32(12), Images = r.GetInt32(13), Locked = r.GetBoolean(14), Remind = r.GetInt64(15),
        Snooze = r.GetInt64(16), Sticky = r.GetBoolean(17), SrcApp = r.GetString(18), SrcTitle = r.GetString(19),
        SrcUrl = r.GetString(20), Rule = r.GetString(21),
    };

    static NoteRow ToRow(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Created = r.GetInt64(1), Edited = r.GetInt64(2), Deleted = r.GetInt64(3),
        Remind = r.GetInt64(4), Snooze = r.GetInt64(5), Kind = r.GetInt32(6), Tasks = r.GetInt32(7),
        Done = r.GetInt32(8), Images = r.GetInt32(9), Pinned = r.GetBoolean(10), Favourite = r.GetBoolean(11),
        Archived = r.GetBoolean(12), Locked = r.GetBoolean(13), Sticky = r.GetBoolean(14), Title = r.GetString(15),
        Preview = r.GetString(16), Rule = r.GetString(17), Snippet = r.IsDBNull(18) ? null : r.GetString(18),
    };

    List<long> Ids(string sql, params object?[] args) => Read(() => Rows(sql, r => r.GetInt64(0), args));

    // ------------------------------------------------------------------ notes

    /// <summary>Makes a note and returns its id; dates of 0 mean now.</summary>
    public long Create(string body = "", int kind = NoteKind.Note, long notebook = 0, string srcApp = "", string srcTitle = "",
                       string srcUrl = "", long created = 0, long edited = 0) =>
        Write(() => Insert(body, kind, notebook, srcApp, srcTitle, srcUrl, created, edited));

    /// <summary>The note, or null. A locked note's body is empty and its title is the name it shows.</summary>
    public Note? Get(long id) => Read(() => Rows($"SELECT {NoteCols} FROM notes WHERE id = $1", ToNote, id).FirstOrDefault());

    /// <summary>Stores what is typed and what the list shows from it. The search index waits for
    /// <see cref="Reindex"/>, once typing has settled.</summary>
    public void SaveBody(long id, string body) => Write(() =>
    {
        Exec("UPDATE notes SET body = $2, edited = $3 WHERE id = $1", id, body, Clock.Now);
        Derive(id, body);
        return id;
    });

    /// <summary>Changes columns of one note and tells its listeners; <paramref name="set"/> reads the values as $2, $3 and on.</summary>
    void Update(long id, string set, params object?[] values) =>
        Write(() => { Exec($"UPDATE notes SET {set} WHERE id = $1", [id, .. values]); return id; });

    public void SetDates(long id, long created, long edited) => Update(id, "created = $2, edited = $3", created, edited);

    /// <summary>Brings the search index (and with <paramref name="refreshTitle"/> what the list shows) up to
    /// date with the stored body. Once typing has settled the log is folded into the file as well.</summary>
    public void Reindex(long id, bool settle = false, bool refreshTitle = false)
    {
        Write(() =>
        {
            if (Rows("SELECT body, locked FROM notes WHERE id = $1", r => (Body: r.GetString(0), Locked: r.GetBoolean(1)), id)
                is not [var n]) return -1;
            if (refreshTitle && !n.Locked) Derive(id, n.Body);
            Index(id, n.Locked ? null : n.Body);
            return id;
        });
        if (settle) Checkpoint("PASSIVE");
    }

    /// <summary>Sets "pinned", "favourite", "archived" or "sticky".</summary>
    public void SetFlag(long id, string flag, bool on)
    {
        string column = flag switch
        {
            "pinned" or "favourite" or "archived" or "sticky" => flag,
            _ => throw new ArgumentException("No such flag: " + flag),
        };
        Update(id, column + " = $2", on);
    }

    public void SetNotebook(long id, long notebook) => Update(id, "notebook = $2", notebook);

    /// <summary>At 0 takes the reminder off. A new time clears any snooze, which belonged to the old one.</summary>
    public void SetReminder(long id, long at, string rule) => Update(id, "remind = $2, rule = $3, snooze = 0", at, at == 0 ? "" : rule);

    public void Snooze(long id, long until) => Update(id, "snooze = $2", until);

    public void MoveToBin(long id) => Update(id, "deleted = $2", Clock.Now);

    public void Restore(long id) => Update(id, "deleted = 0");

    void PurgeOne(long id)
    {
        foreach (var table in (string[])["tags", "versions", "images", "stickies"]) Exec($"DELETE FROM {table} WHERE note = $1", id);
        Exec("DELETE FROM notes WHERE id = $1", id);
        Index(id, null);
    }

    /// <summary>The notes and everything of theirs gone for good.</summary>
    public void Purge(IEnumerable<long> ids) => Write(() =>
    {
        var list = ids.ToList();
        foreach (var id in list) PurgeOne(id);
        return list.Count == 1 ? list[0] : 0;
    });

    public void EmptyBin() => Write(() =>
    {
        foreach (var id in Rows("SELECT id FROM notes WHERE deleted > 0", r => r.GetInt64(0))) PurgeOne(id);
        return 0;
    });

    /// <summary>The one Scratchpad, made with its name as its first line the first time it is asked for.</summary>
    public long ScratchpadId()
    {
        long id = 0;
        Write(() =>
        {
            id = Scalar<long>("SELECT id FROM notes WHERE kind = $1 ORDER BY id LIMIT 1", NoteKind.Scratchpad);
            return id != 0 ? -1 : id = Insert("Scratchpad\n", NoteKind.Scratchpad, 0, "", "", "", 0, 0);
        });
        return id;
    }

    /// <summary>Every note's id; with <paramref name="sinceBackup"/> only those edited since the last backup.</summary>
    public List<long> AllIds(bool sinceBackup = false) =>
        sinceBackup ? Ids("SELECT id FROM notes WHERE edited > $1 ORDER BY id", GetLong("backup_at")) : Ids("SELECT id FROM notes ORDER BY id");

    public List<long> LockedIds() => Ids("SELECT id FROM notes WHERE locked = 1 ORDER BY id");

    /// <summary>Notes whose reminder (or its snooze) has come, out of the bin.</summary>
    public List<long> DueReminders(long now) =>
        Ids("SELECT id FROM notes WHERE remind > 0 AND max(remind, snooze) <= $1 AND deleted = 0 ORDER BY id", now);

    public List<long> StickyIds() => Ids("SELECT id FROM notes WHERE sticky = 1 AND deleted = 0 ORDER BY id");

    public List<long> BinnedBefore(long before) => Ids("SELECT id FROM notes WHERE deleted > 0 AND deleted < $1 ORDER BY id", before);

    // ------------------------------------------------------------------ lists

    /// <summary>The words a search looks for, each matched as the start of a word.</summary>
    public static List<string> Terms(string search) =>
        [.. Regex.Matches(search, @"[\p{L}\p{M}\p{N}]+").Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase)];

    // The part of the query a page and its count share. Under a search the archive is searched too; locked
    // notes are never found, since they are never in the index.
    (string From, object?[] Args, bool Search) Where(Query q)
    {
        var args = new List<object?>();
        string P(object? v) { args.Add(v); return "$" + args.Count; }
        var terms = Terms(q.Search);
        bool search = terms.Count > 0;
        var w = new List<string>
        {
            q.View switch
            {
                "bin" => "n.deleted > 0",
                "favourites" => "n.deleted = 0 AND n.archived = 0 AND n.favourite = 1",
                "reminders" => "n.deleted = 0 AND n.remind > 0",
                "archive" => "n.deleted = 0 AND n.archived = 1",
                _ => search ? "n.deleted = 0" : "n.deleted = 0 AND n.archived = 0",
            },
        };
        if (q.Notebook != 0) w.Add("n.notebook = " + P(q.Notebook));
        if (q.Tag.Length > 0) w.Add($"EXISTS (SELECT 1 FROM tags t WHERE t.note = n.id AND t.tag = {P(q.Tag.ToLowerInvariant())})");
        if (q.OpenTasks) w.Add("n.tasks > n.done");
        if (q.HasReminder) w.Add("n.remind > 0");
        if (q.HasImages) w.Add("n.images > 0");
        if (q.SrcApp.Length > 0) w.Add("n.src_app = " + P(q.SrcApp));
        string on = q.ByCreated ? "n.created" : "n.edited";
        if (q.From > 0) w.Add($"{on} >= {P(q.From)}");
        if (q.To > 0) w.Add($"{on} < {P(q.To)}");
        if (search) w.Add("fts MATCH " + P(string.Join(' ', terms.Select(t => "\"" + t + "\"*"))));
        return ((search ? "notes n JOIN fts ON fts.rowid = n.id" : "notes n") + " WHERE " + string.Join(" AND ", w), [.. args], search);
    }

    /// <summary>A page of the list: pinned first, then the newest (the bin: the latest binned first). Under a
    /// search each row carries the matching text with every hit between \u0001 and \u0002.</summary>
    public List<NoteRow> List(Query q)
    {
        var (from, args, search) = Where(q);
        string snippet = search ? "snippet(fts, 0, char(1), char(2), '…', 20)" : "NULL";
        string order = q.View == "bin" ? "n.deleted DESC, n.id DESC" : "n.pinned DESC, n.edited DESC, n.id DESC";
        return Read(() => Rows($"SELECT {RowCols}, {snippet} FROM {from} ORDER BY {order} LIMIT {Math.Max(0, q.Limit)} OFFSET {Math.Max(0, q.Skip)}",
            ToRow, args));
    }

    public int Count(Query q)
    {
        var (from, args, _) = Where(q);
        return Read(() => Scalar<int>($"SELECT count(*) FROM {from}", args));
    }

    /// <summary>How many notes each view holds, as the views count them.</summary>
    public (int All, int Favourites, int Reminders, int Archive, int Bin) Counts() => Read(() => Rows(
        "SELECT count(*) FILTER (WHERE deleted = 0 AND archived = 0), count(*) FILTER (WHERE deleted = 0 AND archived = 0 AND favourite = 1), " +
        "count(*) FILTER (WHERE deleted = 0 AND remind > 0), count(*) FILTER (WHERE deleted = 0 AND archived = 1), " +
        "count(*) FILTER (WHERE deleted > 0) FROM notes",
        r => (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4)))[0]);

    public List<(string Tag, int Count)> Tags() => Read(() => Rows(
        "SELECT t.tag, count(*) FROM tags t JOIN notes n ON n.id = t.note WHERE n.deleted = 0 AND n.archived = 0 GROUP BY t.tag ORDER BY t.tag",
        r => (r.GetString(0), r.GetInt32(1))));

    public List<string> SourceApps() => Read(() => Rows(
        "SELECT DISTINCT src_app FROM notes WHERE src_app <> '' ORDER BY src_app COLLATE NOCASE", r => r.GetString(0)));

    // ------------------------------------------------------------------ notebooks

    /// <summary>Every notebook by name, each with how many notes the list shows in it.</summary>
    public List<Notebook> Notebooks() => Read(() => Rows(
        "SELECT b.id, b.name, (SELECT count(*) FROM notes n WHERE n.notebook = b.id AND n.deleted = 0 AND n.archived = 0) " +
        "FROM notebooks b ORDER BY b.name COLLATE NOCASE, b.id",
        r => new Notebook { Id = r.GetInt64(0), Name = r.GetString(1), Count = r.GetInt32(2) }));

    /// <summary>The notebook of that name whatever its case, made when there is none; an empty name is none (0).</summary>
    public long NotebookId(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return 0;
        long id = 0;
        Write(() =>
        {
            id = Rows("SELECT id, name FROM notebooks ORDER BY id", r => (Id: r.GetInt64(0), Name: r.GetString(1)))
                .FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.CurrentCultureIgnoreCase)).Id;
            if (id != 0) return -1;
            id = Scalar<long>("INSERT INTO notebooks(name) VALUES($1) RETURNING id", name);
            return 0;
        });
        return id;
    }

    public string NotebookName(long id) => Read(() => Scalar<string>("SELECT name FROM notebooks WHERE id = $1", id) ?? "");

    public void RenameNotebook(long id, string name) =>
        Write(() => { Exec("UPDATE notebooks SET name = $2 WHERE id = $1", id, name.Trim()); return 0; });

    /// <summary>The notebook goes; its notes stay, in no notebook.</summary>
    public void DeleteNotebook(long id) => Write(() =>
    {
        Exec("UPDATE notes SET notebook = 0 WHERE notebook = $1", id);
        Exec("DELETE FROM notebooks WHERE id = $1", id);
        return 0;
    });

    // ------------------------------------------------------------------ locked notes

    static string NoteContext(long id) => "note:" + id;
    static string VersionContext(long note) => "version:" + note;
    static string ImageContext(string name) => "image:" + name;

    /// <summary>
    /// Seals the body, every version and every picture with a key made from the password and a salt of the
    /// note's own, takes the note out of the index and its tags, and shows <paramref name="shownName"/> in the
    /// list. The log is folded in and emptied afterwards, so no copy of the open text stays behind in it.
    /// </summary>
    public void Lock(long id, string password, string shownName)
    {
        var salt = Vault.Random(Vault.SaltBytes);
        var key = Vault.DeriveKey(password, salt, Vault.Iterations); // slow on purpose, so outside the lock
        Write(() =>
        {
            var body = Scalar<string>("SELECT body FROM notes WHERE id = $1", id) ?? "";
            Exec("UPDATE notes SET locked = 1, salt = $2, sealed = $3, body = '', title = $4, preview = '', tasks = 0, done = 0, " +
                 "images = 0 WHERE id = $1", id, salt, Vault.SealText(key, body, NoteContext(id)), shownName);
            Exec("DELETE FROM tags WHERE note = $1", id);
            Index(id, null);
            foreach (var (vid, text) in Rows("SELECT id, body FROM versions WHERE note = $1 AND body IS NOT NULL", r => (r.GetInt64(0), r.GetString(1)), id))
                Exec("UPDATE versions SET body = NULL, sealed = $2 WHERE id = $1", vid, Vault.SealText(key, text, VersionContext(id)));
            foreach (var (name, data) in Rows("SELECT name, data FROM images WHERE note = $1 AND sealed = 0", r => (r.GetString(0), Blob(r, 1)!), id))
                Exec("UPDATE images SET data = $2, sealed = 1 WHERE name = $1", name, Vault.Seal(key, data, ImageContext(name)));
            return id;
        });
        Checkpoint("TRUNCATE");
    }

    /// <summary>The note's key when the password opens it, otherwise null.</summary>
    public byte[]? Unlock(long id, string password)
    {
        var found = Read(() => Rows("SELECT salt, sealed FROM notes WHERE id = $1 AND locked = 1", r => (Salt: Blob(r, 0), Sealed: Blob(r, 1)), id));
        if (found is not [{ Salt: { } salt, Sealed: { } blob }]) return null;
        var key = Vault.DeriveKey(password, salt, Vault.Iterations);
        return Vault.Open(key, blob, NoteContext(id)) == null ? null : key;
    }

    /// <summary>The locked note's text, or null when the key does not open it.</summary>
    public string? ReadLocked(long id, byte[] key) =>
        Read(() => Scalar<byte[]>("SELECT sealed FROM notes WHERE id = $1", id)) is { } blob ? Vault.OpenText(key, blob, NoteContext(id)) : null;

    public void SaveLocked(long id, byte[] key, string body) => Write(() =>
    {
        Exec("UPDATE notes SET sealed = $2, edited = $3 WHERE id = $1 AND locked = 1", id, Vault.SealText(key, body, NoteContext(id)), Clock.Now);
        return id;
    });

    /// <summary>The name a locked note shows in the list, which is not encrypted.</summary>
    public void RenameLocked(long id, string title) =>
        Write(() => { Exec("UPDATE notes SET title = $2 WHERE id = $1 AND locked = 1", id, title); return id; });

    /// <summary>Opens the note, its versions and its pictures for good and puts it back in the index. A key
    /// that does not open it changes nothing.</summary>
    public void RemoveLock(long id, byte[] key) => Write(() =>
    {
        if (Scalar<byte[]>("SELECT sealed FROM notes WHERE id = $1 AND locked = 1", id) is not { } blob
            || Vault.OpenText(key, blob, NoteContext(id)) is not { } body) return -1;
        foreach (var (vid, sealedText) in Rows("SELECT id, sealed FROM versions WHERE note = $1 AND sealed IS NOT NULL", r => (r.GetInt64(0), Blob(r, 1)!), id))
            if (Vault.OpenText(key, sealedText, VersionContext(id)) is { } text)
                Exec("UPDATE versions SET body = $2, sealed = NULL WHERE id = $1", vid, text);
        foreach (var (name, data) in Rows("SELECT name, data FROM images WHERE note = $1 AND sealed = 1", r => (r.GetString(0), Blob(r, 1)!), id))
            if (Vault.Open(key, data, ImageContext(name)) is { } plain)
                Exec("UPDATE images SET data = $2, sealed = 0 WHERE name = $1", name, plain);
        Exec("UPDATE notes SET locked = 0, salt = NULL, sealed = NULL, body = $2 WHERE id = $1", id, body);
        Derive(id, body);
        Index(id, body);
        return id;
    });

    // ------------------------------------------------------------------ versions

    /// <summary>Keeps the text as a version (sealed when a key is given), unless it is what the newest one says.</summary>
    public void Snapshot(long id, string body, byte[]? key) => Write(() =>
    {
        var last = Rows("SELECT body, sealed FROM versions WHERE note = $1 ORDER BY id DESC LIMIT 1",
            r => r.IsDBNull(0) ? key != null && Blob(r, 1) is { } b ? Vault.OpenText(key, b, VersionContext(id)) : null : r.GetString(0), id);
        if (last is [var text] && text == body) return -1;
        Exec("INSERT INTO versions(note, ts, length, body, sealed) VALUES($1, $2, $3, $4, $5)", id, Clock.Now, body.Length,
            key == null ? body : null, key == null ? null : Vault.SealText(key, body, VersionContext(id)));
        return -1;
    });

    /// <summary>When the newest version was kept, 0 when there is none.</summary>
    public long LastVersionAt(long id) => Read(() => Scalar<long>("SELECT ifnull(max(ts), 0) FROM versions WHERE note = $1", id));

    public List<NoteVersion> Versions(long id) => Read(() => Rows(
        "SELECT id, note, ts, length, sealed IS NOT NULL FROM versions WHERE note = $1 ORDER BY id DESC",
        r => new NoteVersion { Id = r.GetInt64(0), Note = r.GetInt64(1), Ts = r.GetInt64(2), Length = r.GetInt32(3), Encrypted = r.GetBoolean(4) }, id));

    /// <summary>The version's text, or null when it is sealed and the key does not open it.</summary>
    public string? VersionBody(long versionId, byte[]? key)
    {
        var found = Read(() => Rows("SELECT note, body, sealed FROM versions WHERE id = $1",
            r => (Note: r.GetInt64(0), Body: r.IsDBNull(1) ? null : r.GetString(1), Sealed: Blob(r, 2)), versionId));
        if (found is not [var v]) return null;
        return v.Body ?? (key != null && v.Sealed != null ? Vault.OpenText(key, v.Sealed, VersionContext(v.Note)) : null);
    }

    // ------------------------------------------------------------------ pictures

    /// <summary>Stores a picture of the note and returns its name: <paramref name="preferred"/> when given,
    /// otherwise 16 random hex digits and the extension of its type, the shape Exchange knows as Jot's own.</summary>
    public string AddImage(long noteId, byte[] data, string mime, byte[]? key, string? preferred = null)
    {
        string name = preferred ?? Convert.ToHexStringLower(Vault.Random(8)) + "." + mime switch
        {
            "image/jpeg" => "jpg",
            "image/gif" => "gif",
            "image/bmp" => "bmp",
            "image/webp" => "webp",
            _ => "png",
        };
        Write(() =>
        {
            Exec("INSERT INTO images(name, note, mime, data, sealed) VALUES($1, $2, $3, $4, $5)", name, noteId, mime,
                key == null ? data : Vault.Seal(key, data, ImageContext(name)), key != null);
            return noteId;
        });
        return name;
    }

    /// <summary>The picture and its type, or null when there is none or it is sealed and the key does not open it.</summary>
    public (byte[] bytes, string mime)? GetImage(string name, byte[]? key)
    {
        var found = Read(() => Rows("SELECT data, mime, sealed FROM images WHERE name = $1", r => (Data: Blob(r, 0)!, Mime: r.GetString(1), Sealed: r.GetBoolean(2)), name));
        if (found is not [var i]) return null;
        if (!i.Sealed) return (i.Data, i.Mime);
        return key != null && Vault.Open(key, i.Data, ImageContext(name)) is { } plain ? (plain, i.Mime) : null;
    }

    public bool ImageExists(string name) => Read(() => Scalar<long>("SELECT count(*) FROM images WHERE name = $1", name) > 0);

    // ------------------------------------------------------------------ sticky notes and state

    public StickyState? GetSticky(long id) =>
        Read(() => Scalar<string>("SELECT state FROM stickies WHERE note = $1", id)) is { } json ? JsonSerializer.Deserialize<StickyState>(json, Json) : null;

    /// <summary>Where a sticky note sits and how it looks. Not a change to the note, so nobody is told.</summary>
    public void SaveSticky(long id, StickyState state) =>
        Write(() => { Exec("INSERT OR REPLACE INTO stickies(note, state) VALUES($1, $2)", id, JsonSerializer.Serialize(state, Json)); return -1; });

    public void SetState(string key, string value) =>
        Write(() => { Exec("INSERT OR REPLACE INTO state(key, value) VALUES($1, $2)", key, value); return -1; });

    public string? GetState(string key) => Read(() => Scalar<string>("SELECT value FROM state WHERE key = $1", key));

    /// <summary>A number kept in the state, 0 when there is none.</summary>
    public long GetLong(string key) => long.TryParse(GetState(key), out var v) ? v : 0;

    // ------------------------------------------------------------------ backups

    /// <summary>Writes a complete copy of the open database, as one file that needs no log beside it.</summary>
    public void BackupTo(string path)
    {
        using var to = new SqliteConnection(Conn(path));
        to.Open();
        lock (_gate) _c.BackupDatabase(to);
        using var cmd = to.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode = DELETE";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Puts the copy's contents in place of the live data, then tells everyone that all changed.</summary>
    public void RestoreFrom(string path)
    {
        using (var from = new SqliteConnection(Conn(path, readOnly: true)))
        {
            from.Open();
            lock (_gate)
            {
                from.BackupDatabase(_c);
                Exec(Schema);
            }
        }
        Changed?.Invoke(0);
    }

    /// <summary>What a backup holds: its notes and when the latest was edited; null when it is not a Jot database.</summary>
    public static (int Notes, long Edited)? Inspect(string path)
    {
        try
        {
            using var c = new SqliteConnection(Conn(path, readOnly: true));
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT count(*), ifnull(max(edited), 0) FROM notes";
            using var r = cmd.ExecuteReader();
            return r.Read() ? (r.GetInt32(0), r.GetInt64(1)) : null;
        }
        catch (SqliteException) { return null; }
    }
}
