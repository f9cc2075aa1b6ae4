using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Jot.Core;

namespace Jot.Ui;

/// <summary>
/// What needs to be done, around a single editor, when a note is loaded or re-loaded: wiring its
/// pictures to the attachment store (decrypting them with the note's key) and settling its versions.
/// Used by the main window for the one note it shows, and by each sticky note for its own.
/// </summary>
public sealed class NoteBinding
{
    /// <summary>
    /// The editor this binding drives; it is wired once in the constructor and never swapped.
    /// </summary>
    private readonly NoteEditor _ed;
    private byte[]? _key;
    private bool _pending;  // the editor holds changes not yet settled in the data
    private bool _touched;  // something has been changed since it was loaded
    /// <summary>
    /// Restarted on every edit, so Settle runs only once typing has paused for 450 ms.
    /// </summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Pictures by id; a null entry records a failed load, so the placeholder is served without
    /// trying again.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _pictures = new();
    /// <summary>
    /// The body as last settled. Settle compares against it to spot a large deletion, and OnChanged
    /// uses it to tell outside changes from its own.
    /// </summary>
    private string _settled = "";
    /// <summary>
    /// Makes the note on the first real change. It is cleared once used, so one editor never
    /// creates two notes.
    /// </summary>
    private Func<long>? _create;

    /// <summary>The note being edited, or 0.</summary>
    public long Id { get; private set; }
    public bool Unlocked => _key != null;
    public byte[]? Key => _key;

    /// <summary>Raised once a note that started out without one has been written to.</summary>
    public event Action<long>? Created;
    /// <summary>Raised after this editor has saved its changes.</summary>
    public event Action? Saved;

    public NoteBinding(NoteEditor editor)
    {
        _ed = editor;
        _ed.Edited += OnEdited;
        _ed.Pictures = Picture;
        _ed.StorePicture = StorePicture;
        _settle.Tick += (_, _) => Settle(false);
        // App.Data holds this handler, and so this binding, until Detach removes it.
        App.Data.Changed += OnChanged;
    }

    /// <summary>Stops reacting to the data and settles anything still pending.</summary>
    public void Detach() { Close(); App.Data.Changed -= OnChanged; }

    // ------------------------------------------------------------------ loading

    /// <summary>Opens a note (unlocking it first if it is locked), replacing whatever was open.</summary>
    public bool Open(long id, byte[]? key = null)
    {
        // The previous note is settled before any field is replaced. It happens even when this
        // open then fails, so a failed Open leaves nothing open.
        Close();
        var n = App.Data.Get(id);
        if (n == null) { return false; }
        // A locked note opens only with a key that ReadLocked accepts; a null body means no key or
        // a refused one.
        var body = n.Locked ? (key == null ? null : App.Data.ReadLocked(id, key)) : n.Body;
        if (body == null) { return false; }
        // The key is kept only for a locked note, which is what routes its saves through
        // SaveLocked.
        Id = id; _key = n.Locked ? key : null; _create = null;
        // The opened body becomes the baseline, so the first edit snapshots the note exactly as it
        // was opened.
        _settled = body;
        _touched = false;
        _ed.IsReadOnly = n.Deleted > 0; // nothing here can put a deleted note back, so a sticky shows it but won't change it
        _ed.Load(body);
        return true;
    }

    /// <summary>Puts an editor into "nothing is open yet"; <paramref name="create"/> makes the note on the first change.</summary>
    public void OpenNew(Func<long> create)
    {
        Close();
        _create = create;
        _ed.IsReadOnly = false;
        _ed.Load("");
    }

    /// <summary>Lets go of the current note, settling what was already typed first.</summary>
    public void Close()
    {
        Settle(true); // anything already typed is kept before the editor lets go
        Id = 0;
        _key = null;
        _create = null;
        _settled = "";
        _pictures.Clear();
    }

    private void OnEdited()
    {
        var body = _ed.Body;
        if (Id == 0)
        {
            // Typing only whitespace into an empty editor does not create a note.
            if (_create == null || body.Trim().Length == 0) { return; } // what the note is about comes first
            // A fresh note counts as touched from the start. No snapshot of an empty body is
            // taken, and the empty baseline never trips the deletion check.
            Id = _create(); _create = null; _settled = ""; _touched = true;
            Created?.Invoke(Id);
        }
        if (!_touched)
        {
            _touched = true;
            App.Data.Snapshot(Id, _settled, _key); // back to where you opened it, whatever happens during this visit
        }
        // Every edit is written at once; Settle only keeps versions and updates the index.
        if (_key != null) { App.Data.SaveLocked(Id, _key, body); } else { App.Data.SaveBody(Id, body); }
        App.Data.SetState("last_note", Id.ToString());
        _pending = true;
        // Stop then Start restarts the 450 ms wait rather than letting an earlier one fire.
        _settle.Stop(); _settle.Start();
        Saved?.Invoke();
    }

    // ------------------------------------------------------------------ versions

    /// <summary>
    /// Settles the versions and the index from what is in the editor now, 450 ms after typing stops.
    /// A larger deletion keeps what used to be settled first; while editing, a new version is kept
    /// when the last one is at least five minutes old. On close the last state always ends up indexed
    /// and, when anything was touched, kept.
    /// </summary>
    public void Settle(bool closing = false)
    {
        _settle.Stop();
        // Nothing open, or nothing new: leave. A close after everything was already settled still
        // gets through when the note was touched, so the final state is kept.
        if (Id == 0 || (!_pending && (!closing || !_touched))) { return; }
        var cur = _ed.Body;
        try
        {
            if (_pending)
            {
                // Example: settled at 1000 characters, the bar is max(60, 250) = 250. Cutting it
                // to 750 or fewer snapshots the old text first. For a 100-character note the bar
                // is 60.
                if (_settled.Length - cur.Length >= Math.Max(60, _settled.Length / 4)) { App.Data.Snapshot(Id, _settled, _key); }
                // Skipped on close because the closing branch below keeps the current body anyway.
                if (!closing && Clock.Now - App.Data.LastVersionAt(Id) >= 300) { App.Data.Snapshot(Id, cur, _key); }
            }
            if (closing && _touched) { App.Data.Snapshot(Id, cur, _key); }
            // Cleared only after the snapshots succeed. If one throws, _pending and _settled stay
            // as they were and the next Settle tries again.
            _pending = false;
            _settled = cur;
            App.Data.Reindex(Id, settle: true);
        }
        catch (Exception ex) { Log.Write("Settle: " + ex.Message); }
        // Outside the try, so even a failed close resets _touched.
        if (closing) { _touched = false; } // closing twice in a row keeps only one
    }

    // ------------------------------------------------------------------ outside changes

    /// <summary>Brings the editor up to date when a capture or a widget has saved to the note behind it.</summary>
    private void OnChanged(long id)
    {
        // An id of 0 is treated as any note having changed.
        if (Id == 0 || (id != Id && id != 0)) { return; }
        // Deferred to the editor's dispatcher. By the time it runs the note may be closed or being
        // edited, hence the checks again inside.
        _ed.Dispatcher.BeginInvoke(() =>
        {
            if (Id == 0 || _pending || _ed.IsKeyboardFocusWithin) { return; } // don't fight someone who is mid-edit
            var n = App.Data.Get(Id);
            if (n == null) { return; }
            var body = n.Locked ? (_key == null ? null : App.Data.ReadLocked(Id, _key)) : n.Body;
            // && binds tighter than ||: a body that matches both the baseline and the editor is
            // left alone.
            if (body == null || body == _settled && body == _ed.Body) { return; }
            _settled = body;
            // Sync, not Load: the caret stays and no Edited is raised, so this does not save the
            // note back.
            _ed.Sync(body);
        });
    }

    // ------------------------------------------------------------------ pictures

    private ImageSource? Picture(string id)
    {
        if (_pictures.TryGetValue(id, out var made)) { return made; }
        ImageSource? src = null;
        try
        {
            // A null result, such as a missing image or one the key can't open, falls through to
            // the placeholder.
            if (App.Data.GetImage(id, _key) is var (data, _))
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not
                // needed afterwards. Freeze makes the bitmap immutable and shareable.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(data);
                bi.EndInit();
                bi.Freeze();
                src = bi;
            }
        }
        catch (Exception) { /* unreadable → a plain placeholder */ }
        return _pictures[id] = src; // misses are remembered too, so one bad image doesn't retry on every canvas change
    }

    private string? StorePicture(byte[] data, string mime)
    {
        if (Id == 0)
        {
            if (_create == null) { return null; }
            // Pasting a picture into an empty editor creates the note too, the same way typing
            // does.
            Id = _create(); _create = null; _touched = true;
            Created?.Invoke(Id);
        }
        // The note's key goes along, so a locked note's picture is stored with that key.
        return App.Data.AddImage(Id, data, mime, _key);
    }
}
