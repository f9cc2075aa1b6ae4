using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Jot.Core;

/// <summary>
/// Getting notes in and out.
///
/// Markdown is the form that outlasts the app. A folder of .md files with front matter is
/// readable and editable without Jot, syncs with anything, and imports straight back - so
/// export and import are the same format in both directions, which is what makes the round
/// trip a property rather than a hope.
///
/// Titles are not stored, they are the first line. So an exported note does not need a
/// title, and the file is named from that first line: the filename is what Explorer shows
/// before anyone has opened anything, and `Meeting notes.md` is findable where
/// `91c4d2.md` is not.
/// </summary>
public static class Exchange
{
    /// <summary>
    /// Characters the file system refuses in a name; FileName swaps each for a space.
    /// </summary>
    private static readonly char[] Bad = Path.GetInvalidFileNameChars();

    public sealed class Result
    {
        public int Notes;
        public int Images;
        public int Skipped;     // locked notes exported without their passphrase
        public string Folder = "";
        public override string ToString() =>
            $"{Notes} {(Notes == 1 ? "note" : "notes")}" +
            (Images > 0 ? $", {Images} {(Images == 1 ? "picture" : "pictures")}" : "") +
            (Skipped > 0 ? $"; {Skipped} locked {(Skipped == 1 ? "note" : "notes")} left out" : "");
    }

    // ---------------------------------------------------------------- export --

    /// <summary>
    /// Yields the body an export should write, and the key its pictures are read with.
    /// The caller opens a locked note and returns its key; everything else is untouched.
    ///
    /// A delegate rather than the database's own Get, because exporting something you have
    /// unlocked is allowed (you already have the key and it never reaches anywhere) while
    /// exporting something you cannot read is not.
    /// </summary>
    public delegate (string? Body, byte[]? Key)? Opener(Note note);

    /// <summary>
    /// The opener every caller wants: a plain note is its own text, a locked one only if
    /// handed a key that opens it. A wrong key returns null and the note is left out and
    /// counted.
    /// </summary>
    public static Opener With(Db db, IReadOnlyDictionary<long, byte[]>? keys = null) =>
        n => n.Locked
            ? keys != null && keys.TryGetValue(n.Id, out var k) && db.ReadLocked(n.Id, k) is { } text
                ? (text, k)
                : null
            : (n.Body, null);

    public static string FileName(string title)
    {
        var sb = new StringBuilder();
        // Forbidden and control characters become spaces before whitespace is collapsed, so
        // "a/b\tc" ends up as "a b c".
        foreach (var c in title.Trim()) sb.Append(Array.IndexOf(Bad, c) >= 0 || c < ' ' ? ' ' : c);
        // Trailing dots go as well, so "Notes..." becomes "Notes".
        var s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
        if (s.Length > 80) s = s[..80].Trim(); // a whole paragraph as a filename is not helpful
        // A title with nothing usable left, such as "...", still gets a name.
        return s.Length == 0 ? "Untitled" : s;
    }

    /// <summary>
    /// No title line at all becomes "Untitled", and on a filesystem that collides.
    /// </summary>
    private static string Unique(string folder, string name, string ext, HashSet<string> used)
    {
        var candidate = name + ext;
        // Checks both the names handed out in this run and the files already in the folder. The
        // names are lower-cased, so "Plan.md" and "plan.md" count as one. A third "Untitled"
        // becomes "Untitled (3).md".
        for (int i = 2; !used.Add(candidate.ToLowerInvariant()) || File.Exists(Path.Combine(folder, candidate)); i++)
            candidate = $"{name} ({i}){ext}";
        return Path.Combine(folder, candidate);
    }

    /// <summary>
    /// The offset is zero, so the trailing Z is accurate. The invariant culture keeps digits and
    /// separators the same on every machine: 0 gives "1970-01-01T00:00:00Z".
    /// </summary>
    private static string Iso(long unix) =>
        DateTimeOffset.FromUnixTimeSeconds(unix).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null, missing or unreadable value gives 0, which the importer takes to mean "not given". A
    /// time without a zone is read as UTC.
    /// </summary>
    private static long FromIso(string? s) =>
        DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeSeconds() : 0;

    /// <summary>
    /// JSON escaping stops colons, quotes and line breaks in a value from ending the line.
    /// ImportFile reads any value that starts with a quote back through the JSON deserializer.
    /// </summary>
    private static string Quote(string s) =>
        JsonSerializer.Serialize(s, Db.Json); // a double-quoted JSON string is also valid YAML

    /// <summary>
    /// Only what a reader is likely to want. Everything is optional and the importer
    /// ignores what it does not know, so adding a key later breaks nothing. Only the
    /// per-note ids are dropped - a folder of exports may be imported somewhere that
    /// already has its own notes.
    /// </summary>
    public static string FrontMatter(Db db, Note n)
    {
        // "jot" is the key ImportFile looks for. A block without it is left in the note as text.
        var sb = new StringBuilder("---\njot: 1\n");
        sb.Append("created: ").Append(Iso(n.Created)).Append('\n');
        sb.Append("edited: ").Append(Iso(n.Edited)).Append('\n');
        if (n.Scratchpad) sb.Append("scratchpad: true\n");
        if (n.Pinned)     sb.Append("pinned: true\n");
        if (n.Favourite)  sb.Append("favourite: true\n");
        if (n.Archived)   sb.Append("archived: true\n");
        if (n.Deleted > 0) sb.Append("deleted: ").Append(Iso(n.Deleted)).Append('\n');
        if (n.Notebook != 0) sb.Append("notebook: ").Append(Quote(db.NotebookName(n.Notebook))).Append('\n');
        if (n.SrcApp.Length   > 0) sb.Append("source_app: ").Append(Quote(n.SrcApp)).Append('\n');
        if (n.SrcTitle.Length > 0) sb.Append("source_title: ").Append(Quote(n.SrcTitle)).Append('\n');
        if (n.SrcUrl.Length   > 0) sb.Append("source_url: ").Append(Quote(n.SrcUrl)).Append('\n');
        if (n.Remind > 0)  sb.Append("reminder: ").Append(Iso(n.Remind)).Append('\n');
        // A rule is only written with a reminder, since the importer only applies it through
        // SetReminder.
        if (n.Remind > 0 && n.Rule.Length > 0) sb.Append("repeat: ").Append(n.Rule).Append('\n');
        sb.Append("---\n");
        return sb.ToString();
    }

    /// <summary>
    /// One .md per note, images beside them, named by TITLE. Returns what was written.
    ///
    /// Image references are rewritten to where the file will land rather than left as
    /// `jot-image:id`, so the export works in any Markdown renderer - which is the whole
    /// point of having exported it.
    /// </summary>
    public static Result ExportMarkdown(Db db, IEnumerable<long> ids, string folder, Opener open)
    {
        Directory.CreateDirectory(folder);
        var res = new Result { Folder = folder };
        // Lower-cased names already given out in this export, shared by every note in it.
        var used = new HashSet<string>();
        foreach (long id in ids)
        {
            var note = db.Get(id);
            if (note == null) continue;
            // Null from the opener means the note could not be read. It is counted as skipped and
            // nothing is written.
            if (open(note) is not var (body, key)) { res.Skipped++; continue; }

            string text = Markdown.Image().Replace(body, m =>
            {
                // A picture the database cannot give back keeps its jot-image reference unchanged.
                if (db.GetImage(m.Groups[2].Value, key) is not var (data, _)) return m.Value;
                string dir = Path.Combine(folder, "images");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, m.Groups[2].Value);
                // A picture used by several notes is written and counted once. One already in the
                // folder from an earlier export is neither overwritten nor counted.
                if (!File.Exists(path)) { File.WriteAllBytes(path, data); res.Images++; }
                // The path is relative and uses forward slashes, so it resolves from the .md that
                // sits beside the images folder.
                return $"![{m.Groups[1].Value}](images/{m.Groups[2].Value})";
            });

            // The first line is what the note is CALLED (Note.Title is read from it, not
            // stored), and that is what names the file. A locked note is named from its
            // opened text rather than from what its stored title says.
            string name = note.Locked ? Markdown.Title(body) : note.Title;
            string file = Unique(folder, FileName(name), ".md", used);
            // No BOM, so the file starts with the front matter's opening ---.
            File.WriteAllText(file, FrontMatter(db, note) + text, new UTF8Encoding(false));
            res.Notes++;
        }
        return res;
    }

    /// <summary>
    /// The plain-text form: what the note says, with the formatting taken off.
    /// For sharing into something that does not read Markdown at all.
    /// </summary>
    public static Result ExportText(Db db, IEnumerable<long> ids, string folder, Opener open)
    {
        Directory.CreateDirectory(folder);
        var res = new Result { Folder = folder };
        var used = new HashSet<string>();
        foreach (long id in ids)
        {
            var note = db.Get(id);
            if (note == null) continue;
            if (open(note) is not var (body, _)) { res.Skipped++; continue; }

            string name = note.Locked ? Markdown.Title(body) : note.Title;
            // Unlike the .md, this gets CRLF line ends and a BOM. Pictures appear only as their
            // alt text or "[picture]".
            File.WriteAllText(Unique(folder, FileName(name), ".txt", used),
                Markdown.Plain(body).Replace("\n", "\r\n"),
                new UTF8Encoding(true));
            res.Notes++;
        }
        return res;
    }

    // ---------------------------------------------------------------- import --

    // Kept beside ImageExts because the two have to agree.
    private static string Mime(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "image/png",
    };
    /// <summary>
    /// Anything outside this list is never imported as a picture, so Mime's png fallback is only
    /// reached for ".png".
    /// </summary>
    private static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

    /// <summary>
    /// Imports one file (.md or .txt).
    ///
    /// A file this app wrote comes back as the note it was: same created and edited date,
    /// same notebook, flags and reminder.
    /// </summary>
    public static long ImportFile(Db db, string file, string notebookFromFolder, Result res)
    {
        // Line ends become \n first, so a file saved with CRLF still matches the "---\n" checks
        // below.
        var text = Markdown.Normalise(File.ReadAllText(file));
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..]; // a BOM left over from Notepad
        var meta = new Dictionary<string, string>();
        bool jot = false;

        if (text.StartsWith("---\n"))
        {
            // The closing marker has to be a line of exactly "---" that comes after the opening
            // one.
            int end = text.IndexOf("\n---\n", 3, StringComparison.Ordinal);
            if (end > 0)
            {
                foreach (var line in text[4..end].Split('\n'))
                {
                    int i = line.IndexOf(':');
                    // A line with no key before its colon is ignored.
                    if (i <= 0) continue;
                    var v = line[(i + 1)..].Trim();
                    if (v.StartsWith('"'))
                    {
                        // This reverses Quote: "\"a \\\"b\\\"\"" comes back as a "b". If the value
                        // is not valid JSON, the quotes are just stripped.
                        try { v = JsonSerializer.Deserialize<string>(v) ?? ""; }
                        catch (JsonException) { v = v.Trim('"'); }
                    }
                    // Keys are lower-cased and a repeated key keeps its last value. Values are not
                    // lower-cased, so "True" does not count as true below.
                    meta[line[..i].Trim().ToLowerInvariant()] = v;
                }
                jot = meta.ContainsKey("jot");
                // Five characters is the closing "\n---\n"; what follows it is the body.
                if (jot) text = text[(end + 5)..];
                else meta.Clear(); // a Markdown note's own horizontal rule is not ours
            }
        }

        // A .txt written by Windows ends with CRLF, which would give every imported
        // note a blank trailing line that was not there in the original.
        if (Path.GetExtension(file).Equals(".txt", StringComparison.OrdinalIgnoreCase) && !jot)
            text = text.TrimEnd('\n') + "\n";

        long created = FromIso(meta.GetValueOrDefault("created"));
        long edited = FromIso(meta.GetValueOrDefault("edited"));
        if (created == 0) created = new DateTimeOffset(File.GetCreationTimeUtc(file)).ToUnixTimeSeconds();
        if (edited == 0) edited = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds();
        // Missing dates fall back to the file's own times. A created time later than edited is
        // pulled back to edited.
        if (created > edited) created = edited;

        // An empty notebook value counts as none, and the folder name is used instead.
        string notebook = meta.GetValueOrDefault("notebook") is { Length: > 0 } nb
            ? nb : notebookFromFolder;

        // The fixed things ride in the INSERT: importing a hundred notes is one disk sync
        // for the whole batch rather than a hundred, and a note that exists is never
        // momentarily the wrong sort.
        // A file marked as the Scratchpad takes the place of this database's own Scratchpad
        // while that one is still unused (empty, or only its name); otherwise it comes in as
        // a note of its own.
        var scratchpad = meta.GetValueOrDefault("scratchpad") == "true"
                         ? db.Get(db.ScratchpadId()) : null;
        long id;
        // A reused Scratchpad keeps its own notebook and source fields. Only the body, dates,
        // flags and reminder below are applied to it.
        if (scratchpad != null && (scratchpad.Body.Trim() is "" or "Scratchpad"))
            id = db.ScratchpadId();
        else
            id = db.Create("", NoteKind.Note, db.NotebookId(notebook),
                           meta.GetValueOrDefault("source_app", ""),
                           meta.GetValueOrDefault("source_title", ""),
                           meta.GetValueOrDefault("source_url", ""),
                           created, edited);

        // Pictures copied beside an .md keep working; one that is not there stays a
        // reference to what it said. If the file carries Jot's own name for the image and
        // that name is free locally, the picture keeps that name on this side too.
        string dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        // Imp files pictures against id, so this has to run after the note exists.
        text = Markdown.AnyImage().Replace(text, Imp);

        // Before the dates: saving the body re-impresses the edited time, which would
        // stamp the import's "now" over the note's own history; and the flags before the
        // reindex, whose single sync then covers the whole batch.
        db.SaveBody(id, text);
        db.SetDates(id, created, edited);
        // Flags are only set here, never cleared.
        if (meta.GetValueOrDefault("pinned")    == "true") db.SetFlag(id, "pinned", true);
        if (meta.GetValueOrDefault("favourite") == "true") db.SetFlag(id, "favourite", true);
        if (meta.GetValueOrDefault("archived")  == "true") db.SetFlag(id, "archived", true);

        long reminder = FromIso(meta.GetValueOrDefault("reminder"));
        if (reminder > 0) db.SetReminder(id, reminder, meta.GetValueOrDefault("repeat", ""));

        db.Reindex(id, refreshTitle: true);
        res.Notes++;
        return id;

        string Imp(Match m)
        {
            string whole = m.Groups[2].Value;
            // Anything with a scheme, such as https: or jot-image:, stays as written. Only a drive
            // letter's colon in the second place is let through, as in "C:/pics/a.png".
            if (whole.Contains(':') && (whole.Length <= 2 || whole[1] != ':')) return m.Value;
            string full;
            // Relative targets resolve against the .md's folder, with escapes such as %20 decoded:
            // "images/My%20cat.png" becomes dir\images\My cat.png. A path that cannot be formed
            // leaves the reference as it was.
            try { full = Path.GetFullPath(Path.Combine(dir, Uri.UnescapeDataString(whole).Replace('/', Path.DirectorySeparatorChar))); }
            catch (Exception) { return m.Value; }
            // A missing file, an unlisted extension or anything over 40,000,000 bytes stays a
            // reference.
            if (!File.Exists(full) || !ImageExts.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase)
                || new FileInfo(full).Length > 40_000_000) return m.Value;
            string name = Path.GetFileName(full);
            // Only a name that is Jot's own shape is known to be Jot's own picture - an .md
            // brought in from anywhere else is free to call a picture cat.png.
            string? preferred = Regex.IsMatch(name, @"^[0-9a-f]{16}\.[a-z]{3,4}$") && !db.ImageExists(name) ? name : null;
            string stored = db.AddImage(id, File.ReadAllBytes(full), Mime(Path.GetExtension(full)), null, preferred);
            res.Images++;
            // The reference now points at the stored copy, not at the file on disk.
            return $"![{m.Groups[1].Value}]({Markdown.ImageScheme}{stored})";
        }
    }

    /// <summary>
    /// A file, or a folder - a folder of notes exported by another app counts, and so
    /// does everything Jot wrote itself.
    /// </summary>
    public static Result Import(Db db, string path)
    {
        var res = new Result { Folder = path };
        // A single file gets no notebook from a folder, though its front matter still can set one.
        if (File.Exists(path)) { ImportFile(db, path, "", res); return res; }
        if (!Directory.Exists(path)) throw new FileNotFoundException("Nothing to import at " + path);

        // Every subfolder is searched. Sorting keeps the import order the same on each run over
        // the same folder.
        var files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".md" or ".markdown" or ".txt")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // One transaction for the whole folder - importing two hundred notes is two
        // hundred disk syncs otherwise, and nothing is shown half-imported.
        db.Batch(() =>
        {
            foreach (var f in files)
            {
                string rel = Path.GetRelativePath(path, Path.GetDirectoryName(f)!);
                // Only the first folder below the root names the notebook: root\Work\Old\a.md goes
                // to "Work", and a file in the root goes to none.
                ImportFile(db, f, rel == "." ? "" : rel.Split(Path.DirectorySeparatorChar)[0], res);
            }
        });
        return res;
    }
}
