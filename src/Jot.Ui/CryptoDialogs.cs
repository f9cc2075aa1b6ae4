/*
 * Two dialogs for locked notes. LockDialog collects a password typed twice and an optional name
 * shown while the note is locked. UnlockManyDialog tries each typed password against every
 * still-locked note in an export and fills the caller's key dictionary. Both report problems
 * through Say and finish with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jot.Core;

namespace Jot.Ui;

/// <summary>Set a password for a note.</summary>
public sealed class LockDialog : Dialog
{
    /// <summary>
    /// Password and ShownName are only meaningful after the dialog closes with true.
    /// </summary>
    public string Password { get; private set; } = "";
    public string ShownName { get; private set; } = "";
    public LockDialog() : base("Lock this note", 400)
    {
        var (pb1, pass1) = Bits.Secret(240); var (pb2, pass2) = Bits.Secret(240);
        var name = new TextBox { Width = 240, Style = (Style)Application.Current.FindResource("Field") };
        Add(Kit.T("The text is scrambled with your password, then put away unreadable. Searching and labels cannot see inside it, nothing can find a note again once the password is gone, and Jot cannot undo either of those. Write the password down or keep it somewhere safe.", 12.5, Kit.Dim), 12);
        Add(Kit.Field("Password", pb1), 12);
        Add(Kit.Field("Again", pb2), 12);
        Add(Kit.Field("A name shown while it is locked (optional)", name, "Otherwise it appears as \"Locked note\"."), 12);
        void Lock()
        {
            // An empty or mismatched password shows a message and keeps the dialog open.
            if (pass1.Password.Length == 0) { Say("Type a password.", true); return; }
            if (pass1.Password != pass2.Password) { Say("The two passwords are not the same.", true); return; }
            Password = pass1.Password;
            // A blank or whitespace-only name becomes "Locked note". Otherwise the trimmed text is
            // kept.
            ShownName = name.Text.Trim().Length > 0 ? name.Text.Trim() : "Locked note";
            DialogResult = true;
        }
        AddButton("Lock", Lock, true);
        // Enter submits only from the first password box.
        pass1.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Lock(); } };
        Loaded += (_, _) => pass1.Focus();
    }
}

public sealed class UnlockManyDialog : Dialog
{
    /// <summary>
    /// keys belongs to the caller and is filled in place, one entry per note the typed passwords
    /// open.
    /// </summary>
    public UnlockManyDialog(IReadOnlyList<long> locked, Dictionary<long, byte[]> keys) : base("Locked notes", 520)
    {
        TextBlock status = Kit.T("", 13, Kit.Dim, link: true);
        bool busy = false;
        // The unlocked count is the number of ids in locked that already have a key.
        void tell() => status.Text = $"{locked.Count} locked {(locked.Count == 1 ? "note is" : "notes are")} in this export. {locked.Count(keys.ContainsKey)} unlocked so far. A locked note is exported, as readable text, only if you type its password here; the rest are left out.";
        tell();
        var (pb, pass) = Bits.Secret(320);
        Add(status, 12); Add(Kit.Field("Password", pb, "If notes have different passwords, type each in turn and press Unlock."), 12);
        async void Try()
        {
            // busy stops a second attempt while one is awaiting. An empty password does nothing.
            if (busy || pass.Password.Length == 0) return;
            busy = true; Say("Checking…");
            var pw = pass.Password;
            // Only notes without a key yet are tried, so each password is tested against the
            // remainder.
            var todo = locked.Where(id => !keys.ContainsKey(id)).ToList();
            // Scrambling is deliberately slow, so trying a password is done off the window thread.
            var found = await Task.Run(() => todo.Select(id => (id, key: App.Data.Unlock(id, pw))).Where(x => x.key != null).ToList());
            // After the await this runs on the window thread again, so the dictionary and controls
            // are touched from one thread.
            foreach (var (id, key) in found) keys[id] = key;
            pass.Clear(); tell();
            Say(found.Count == 0 ? "That password does not open any of the remaining notes." : $"Unlocked {found.Count}.", found.Count == 0);
            busy = false;
        }
        pass.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Try(); } };
        AddButton("Unlock", Try, true);
        // Continue closes with true however many notes were unlocked.
        AddButton("Continue with the export", () => DialogResult = true, false);
        Loaded += (_, _) => pass.Focus();
    }
}
