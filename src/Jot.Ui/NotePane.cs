/*
 * Hosts one note in a four-row grid: a toolbar on top, a bin banner, then the editor, an
 * empty-text hint and a password card stacked in the same row, and a footer. NoteBinding owns
 * loading and saving the editor's text. The pane keeps `_note`, a copy read from App.Data, and
 * re-reads it in Refresh whenever App.Data.Changed names that note or id 0. Show, New and ShowNone
 * switch between the states, and Refresh works out every toolbar icon, label and the footer from
 * `_note` and the binding. Locked notes show the password card until Unlock gets a key from the
 * store and opens the binding with it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Jot.Core;

namespace Jot.Ui;

/// <summary>The right-hand pane: one note, editable in place.</summary>
public sealed class NotePane : Grid
{
	public readonly NoteEditor Editor = new();
	public readonly NoteBinding Binding;
	/// <summary>
	/// Null both when nothing is shown and for a new note that has not been created yet;
	/// Binding.Created fills it in once the store has the note.
	/// </summary>
	private Note? _note;
	/// <summary>
	/// Notebook for a note that does not exist yet, with 0 meaning none; Refresh also falls back to
	/// it for the label when `_note` is null.
	/// </summary>
	private long _newNotebook;
	/// <summary>
	/// Stops a second Unlock, from the Enter key or the button, from starting while the first check
	/// is still running in the background.
	/// </summary>
	private bool _unlocking;

	private readonly Bits.IconButton _pin = new Bits.IconButton("\uE718", "Pin to the top of the list");
	private readonly Bits.IconButton _fav = new Bits.IconButton("\uE734", "Favourite");
	private readonly Bits.IconButton _bell = new Bits.IconButton("\uEA8F", "Reminder");
	private readonly Bits.IconButton _stick = new Bits.IconButton("\uE8A7", "Stick to the desktop");
	private readonly Bits.IconButton _lock = new Bits.IconButton("\uE72E", "Lock with a password");
	private readonly Bits.IconButton _more = new Bits.IconButton("\uE712", "More");
	private readonly TextBlock _bellText = Kit.T("", 12, Kit.Accent);
	private readonly TextBlock _book = Kit.T("", 12, Kit.Dim);
	private readonly TextBlock _info = Kit.T("", 11.5, Kit.Faint);

	// bin banner
	private readonly TextBlock _hint = Kit.T("", 14, Kit.Faint, italic: true);
	private readonly TextBlock _binText = Kit.T("", 12.5, Kit.Watch, italic: true);
	/// <summary>
	/// Shown by Refresh only while the note has a Deleted value above 0.
	/// </summary>
	private readonly Border _binBar;

	// locked-note screen
	private readonly Border _lockCard;
	private readonly PasswordBox _password;
	private readonly TextBlock _lockNote = Kit.T("", 12.5, Kit.Bad, italic: true);
	private readonly TextBlock _lockTitle = Kit.T("This note is locked", 18, bold: true);

	private readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal };
	private readonly DockPanel _top = new() { Margin = new Thickness(14, 10, 14, 4) };

	/// <summary>
	/// Also 0 for a new note that has no text yet, since `_note` stays null until the binding
	/// creates it.
	/// </summary>
	public long Id => _note?.Id ?? 0;

	public NotePane()
	{
		Binding = new NoteBinding(Editor);
		// The binding creates the note on the first typed text; the pane then reads it from the
		// store, so the toolbar and footer switch to that note, and passes the id on.
		Binding.Created += id => { _note = App.Data.Get(id); Refresh(); Created?.Invoke(id); };
		// The StartsWith check keeps repeated saves from stacking the prefix; the next Refresh
		// rebuilds `_info` without it.
		Binding.Saved += () => { if (_note != null && !_info.Text.StartsWith("Saved")) _info.Text = "Saved  ·  " + _info.Text; };

		// Row 0 toolbar, row 1 bin banner, row 2 editor with the hint and lock card laid over it,
		// row 3 footer.
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		RowDefinitions.Add(new RowDefinition());
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		// Top row: the tools on the left, the notebook name in the middle and
		// the menu on the right. The title stays in the text itself.
		foreach (var tool in new[] { _pin, _fav, _bell }) _tools.Children.Add(tool);
		_bellText.VerticalAlignment = VerticalAlignment.Center;
		_bellText.Margin = new Thickness(2, 0, 8, 0);
		_bellText.Cursor = Cursors.Hand;
		_bellText.MouseLeftButtonUp += (_, _) => AskReminder();
		_tools.Children.Add(_bellText);
		_tools.Children.Add(_stick);
		_tools.Children.Add(_lock);
		_book.VerticalAlignment = VerticalAlignment.Center;
		_book.Margin = new Thickness(10, 0, 0, 0);
		_book.Cursor = Cursors.Hand;
		_book.MouseLeftButtonUp += (_, _) => PickNotebook();
		_tools.Children.Add(_book);
		// The More button is added before the tools, so the DockPanel's last child, the tools,
		// fills what is left.
		DockPanel.SetDock(_more, Dock.Right);
		_top.Children.Add(_more);
		_top.Children.Add(_tools);
		Children.Add(_top);

		// Bin banner
		var restore = Kit.Btn("Restore", () => { if (_note != null) { App.Data.Restore(_note.Id); Show(_note.Id, false); } }, ghost: true);
		_binBar = new Border
		{
			Background = Kit.Panel,
			BorderBrush = Kit.Line,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8),
			Padding = new Thickness(12, 8, 8, 8),
			Margin = new Thickness(20, 4, 20, 6),
			Child = Kit.Bar(_binText, null, restore),
			Visibility = Visibility.Collapsed,
		};
		Grid.SetRow(_binBar, 1);
		Children.Add(_binBar);

		// Editor
		Editor.Padding = new Thickness(22, 8, 10, 16);
		Grid.SetRow(Editor, 2);
		Children.Add(Editor);
		_hint.HorizontalAlignment = HorizontalAlignment.Center;
		_hint.VerticalAlignment = VerticalAlignment.Center;
		_hint.TextAlignment = TextAlignment.Center;
		// Clicks pass through the hint to the editor underneath it in the same row.
		_hint.IsHitTestVisible = false;
		Grid.SetRow(_hint, 2);
		Children.Add(_hint);

		// Locked note
		var (secret, pw) = Bits.Secret(280);
		_password = pw;
		secret.HorizontalAlignment = HorizontalAlignment.Center;
		var unlock = Kit.Btn("Unlock", Unlock);
		unlock.HorizontalAlignment = HorizontalAlignment.Center;
		var mark = Bits.Glyph("\uE72E", 34, Kit.Accent);
		_lockTitle.HorizontalAlignment = HorizontalAlignment.Center;
		_lockNote.TextAlignment = TextAlignment.Center;
		var warning = Kit.T(LockWords.Forgotten,
			12, Kit.Faint, italic: true);
		warning.TextAlignment = TextAlignment.Center;
		_lockCard = Kit.Card(Kit.Stack(14, mark, _lockTitle, secret, unlock, _lockNote, warning), 28);
		_lockCard.MaxWidth = 460;
		_lockCard.VerticalAlignment = VerticalAlignment.Center;
		_lockCard.Margin = new Thickness(24);
		_lockCard.Visibility = Visibility.Collapsed;
		// Enter in the password box does the same as the Unlock button.
		_password.KeyDown += (_, e) => { if (e.Key == Key.Enter) Unlock(); };
		Grid.SetRow(_lockCard, 2);
		Children.Add(_lockCard);

		// Footer
		_info.Margin = new Thickness(22, 4, 16, 10);
		Grid.SetRow(_info, 3);
		Children.Add(_info);

		_pin.Click += () => Flag("pinned", n => !n.Pinned);
		_fav.Click += () => Flag("favourite", n => !n.Favourite);
		_bell.Click += AskReminder;
		_stick.Click += () => { if (_note is { Locked: false } n && n.Deleted == 0) App.Stick(n.Id, !n.Sticky); };
		_lock.Click += LockClicked;
		_more.Click += More;
		// The hint only shows over an empty editor, never over the lock card.
		Editor.TextChanged += (_, _) => _hint.Visibility = Editor.Document.TextLength == 0 && _lockCard.Visibility != Visibility.Visible
			? Visibility.Visible : Visibility.Collapsed;

		// Queued on the pane's dispatcher so the refresh runs on the UI thread after the current
		// work; id 0 counts as a change to every note.
		App.Data.Changed += id => Dispatcher.BeginInvoke(() => { if (_note != null && (id == 0 || id == _note.Id)) Refresh(); });
		ShowNone();
	}

	public event Action<long>? Created;

	/// <summary>
	/// Assumes the pane is inside a window when a dialog or menu is opened.
	/// </summary>
	private Window Owner => Window.GetWindow(this)!;

	public void ApplyLook() => Editor.SetLook(App.S.Font, App.S.FontSize);

	/// <summary>
	/// Ignored with no note or a binned note; `next` computes the new value from the current copy,
	/// and the icons change only when Refresh next runs.
	/// </summary>
	private void Flag(string flag, Func<Note, bool> next)
	{
		if (_note == null || _note.Deleted > 0) return;
		App.Data.SetFlag(_note.Id, flag, next(_note));
	}

	/// <summary>
	/// Closes the binding before clearing the editor, the same order LockClicked uses, so the empty
	/// text is not written back to the note.
	/// </summary>
	public void ShowNone()
	{
		Binding.Close();
		_note = null;
		Editor.Load("");
		Editor.IsReadOnly = true;
		Editor.Visibility = Visibility.Hidden;
		_lockCard.Visibility = Visibility.Collapsed;
		_hint.Text = "Choose a note on the left, or press Ctrl+N to start a new one.";
		_hint.Visibility = Visibility.Visible;
		Refresh();
	}

	public void New(long notebook = 0)
	{
		_note = null;
		_newNotebook = notebook;
		// The factory reads `_newNotebook` when it is called, so a notebook picked through Move
		// before the first keystroke is the one used.
		Binding.OpenNew(() => App.Data.Create("", NoteKind.Note, _newNotebook));
		Editor.Visibility = Visibility.Visible;
		_lockCard.Visibility = Visibility.Collapsed;
		_hint.Text = "Start typing. The first line is the title.";
		_hint.Visibility = Visibility.Visible;
		Refresh();
		Editor.Focus();
		Keyboard.Focus(Editor.TextArea);
	}

	public void Show(long id, bool focus = false)
	{
		// Shortcut for re-selecting the open note. It is taken only when the bin state still
		// matches the store; a missing note gives -1 and goes on to the full reload.
		if (_note?.Id == id && Binding.Id == id && _note.Deleted == (App.Data.Get(id)?.Deleted ?? -1)) { if (focus) FocusEditor(); return; }

		Binding.Close();
		_note = App.Data.Get(id);
		if (_note == null) { ShowNone(); return; }
		_hint.Text = "";

		if (_note.Locked)
		{
			Editor.Load("");
			Editor.Visibility = Visibility.Hidden;
			_lockCard.Visibility = Visibility.Visible;
			_lockTitle.Text = _note.Title;
			_lockNote.Text = "";
			_password.Clear();
			_hint.Visibility = Visibility.Collapsed;
			// Deferred to Input priority so the password box can take focus after the card has
			// become visible.
			if (focus) Dispatcher.BeginInvoke(() => _password.Focus(), DispatcherPriority.Input);
		}
		else
		{
			_lockCard.Visibility = Visibility.Collapsed;
			Editor.Visibility = Visibility.Visible;
			Binding.Open(id);
			// Worked out after Binding.Open, since only then does the editor hold the note's text.
			_hint.Visibility = Editor.Document.TextLength == 0 ? Visibility.Visible : Visibility.Collapsed;
			if (focus) FocusEditor();
		}
		Refresh();
	}

	public void FocusEditor()
	{
		if (Editor.Visibility != Visibility.Visible) return;
		Editor.Focus();
		Keyboard.Focus(Editor.TextArea);
	}

	/// <summary>Called when the pane is about to stop showing this note.</summary>
	public void Leave()
	{
		// A locked note that was unlocked is re-locked by dropping `_note`, which makes Show skip
		// its shortcut and reload the note as locked.
		if (_note is { Locked: true } && Binding.Unlocked) { var id = _note.Id; _note = null; Show(id); return; }
		Binding.Settle();
	}

	private async void Unlock()
	{
		if (_note is not { Locked: true } n || _unlocking) return;
		var pw = _password.Password;
		if (pw.Length == 0) return;
		_unlocking = true;
		_lockNote.Foreground = Kit.Dim;
		_lockNote.Text = "Checking…";
		// The key derivation runs off the UI thread. Meanwhile the user may pick another note,
		// which is why the id is checked again afterwards.
		var key = await Task.Run(() => App.Data.Unlock(n.Id, pw));
		_unlocking = false;
		_password.Clear();
		// The result is dropped if the pane has moved on; the password box was already cleared
		// either way.
		if (_note?.Id != n.Id) return;
		// A null key and a binding that refuses the key get the same message.
		if (key == null || !Binding.Open(n.Id, key))
		{
			_lockNote.Foreground = Kit.Bad;
			_lockNote.Text = "That password is not right. Nothing was unlocked.";
			_password.Focus();
			return;
		}
		_lockCard.Visibility = Visibility.Collapsed;
		Editor.Visibility = Visibility.Visible;
		Refresh();
		FocusEditor();
	}

	public void Refresh()
	{
		// Re-reads the note each time. If it has gone, the pane falls back to ShowNone.
		if (_note != null)
		{
			var id = _note.Id;
			_note = App.Data.Get(id);
			if (_note == null) { ShowNone(); return; }
			// Another copy of the app may have locked or unlocked it since
			if (_note.Locked ? _lockCard.Visibility != Visibility.Visible && !Binding.Unlocked
			   : _lockCard.Visibility == Visibility.Visible || Binding.Unlocked)
				{ _note = null; Show(id); return; }
			// Binned notes can be read but not edited.
			Editor.IsReadOnly = _note.Deleted > 0;
		}
		var n = _note;
		var alive = n != null;
		_tools.Opacity = alive ? 1 : 0.35;
		// With a note, the tools work only outside the bin. Without one, they work only while a
		// new note is being typed (no binding id, editor visible). After ShowNone they are dimmed
		// and dead.
		_tools.IsHitTestVisible = n != null ? n.Deleted == 0 : Binding.Id == 0 && Editor.Visibility == Visibility.Visible;
		_more.Visibility = alive ? Visibility.Visible : Visibility.Hidden;
		_pin.On = n?.Pinned ?? false;
		_pin.Set(n is { Pinned: true } ? "\uE77A" : "\uE718", n is { Pinned: true } ? "Unpin" : "Pin to the top of the list");
		_fav.On = n?.Favourite ?? false;
		_fav.Set(n is { Favourite: true } ? "\uE735" : "\uE734", n is { Favourite: true } ? "Remove from favourites" : "Favourite");
		_bell.On = n is { Remind: > 0 };
		_bellText.Text = n is { Remind: > 0 } ? Reminders.Describe(n.DueAt, n.Rule) : "";
		_bellText.Visibility = _bellText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		_stick.On = n?.Sticky ?? false;
		_stick.Set("\uE8A7", n is { Sticky: true } ? "Take off the desktop (the note stays)" : "Stick to the desktop");
		_stick.Visibility = n is { Locked: true } ? Visibility.Collapsed : Visibility.Visible;
		_lock.On = n?.Locked ?? false;
		// A locked note shows a different lock icon while its session is unlocked.
		_lock.Set(n is { Locked: true } ? (Binding.Unlocked ? "\uE785" : "\uE72E") : "\uE72E",
			n is { Locked: true } ? "Locked note" : "Lock with a password");
		// Scratchpads never offer the lock, and LockClicked refuses them as well.
		_lock.Visibility = n is { Scratchpad: true } ? Visibility.Collapsed : Visibility.Visible;

		var notebook = n?.Notebook ?? _newNotebook;
		// Blank when there is no note and no new note is being typed; this is the same test
		// PickNotebook uses to refuse.
		_book.Text = !alive && (Binding.Id != 0 || Editor.Visibility != Visibility.Visible) ? "" : (notebook != 0 ? "📓 " + App.Data.NotebookName(notebook) : "No notebook");

		_binBar.Visibility = n is { Deleted: > 0 } ? Visibility.Visible : Visibility.Collapsed;
		// Notes stay in the bin for 30 days
		if (n is { Deleted: > 0 }) _binText.Text = $"In the bin since {Fmt.When(n.Deleted)}. It will be removed for good on {Fmt.Local(n.Deleted + 2592000):d MMM yyyy}.";

		var info = new List<string>();
		if (n != null)
		{
			if (n.Scratchpad) info.Add("Scratchpad");
			if (n.Tasks > 0) info.Add($"{n.Done} of {n.Tasks} done");
			info.Add("Edited " + Fmt.Short(n.Edited));
			info.Add("Created " + Fmt.Local(n.Created).ToString("d MMM yyyy"));
			if (n.SrcApp.Length > 0) info.Add("From " + n.SrcApp);
			if (n.Archived) info.Add("Archived");
			if (n.Locked && Binding.Unlocked) info.Add("Unlocked while open");
		}
		// Rebuilding the footer also drops any "Saved" prefix or export message.
		_info.Text = string.Join("  ·  ", info);
	}

	private void AskReminder()
	{
		if (_note is not { Deleted: 0 } n) return;
		// Declared before it is assigned so the close callback can reach the popup that Bits.Drop
		// returns.
		Popup? popup = null;
		popup = Bits.Drop(_bell, new ReminderBox(n, (at, rule) => App.Data.SetReminder(n.Id, at, rule),
			() => { if (popup != null) popup.IsOpen = false; }), PlacementMode.Bottom);
	}

	private void PickNotebook()
	{
		if (_note is { Deleted: > 0 }) return;
		// Mirrors the blank-label case in Refresh: no note and no new note being typed.
		if (_note == null && (Binding.Id != 0 || Editor.Visibility != Visibility.Visible)) return;
		var items = new List<(string, Action?)> { ("No notebook", () => Move(0)) };
		foreach (var b in App.Data.Notebooks()) { var id = b.Id; items.Add((b.Name, () => Move(id))); }
		items.Add(("-", null));
		items.Add(("New notebook…", () =>
		{
			var name = Dialog.Prompt(Owner, "New notebook", "Name");
			if (name != null) Move(App.Data.NotebookId(name));
		}));
		Bits.Menu(_book, items, PlacementMode.Bottom);
	}

	private void Move(long notebook)
	{
		// A stored note is moved through the store; a new note only changes the pending notebook
		// and refreshes its label.
		if (_note != null) App.Data.SetNotebook(_note.Id, notebook);
		else { _newNotebook = notebook; Refresh(); }
	}

	private void LockClicked()
	{
		// Only live notes that are not scratchpads can be locked or managed here.
		if (_note is not { Deleted: 0, Scratchpad: false } n) return;
		if (!n.Locked)
		{
			// Settled before the dialog so the stored text matches the editor before it is
			// encrypted.
			Binding.Settle();
			var ask = new LockDialog();
			if (ask.Ask(Owner) != true || ask.Password == null) return;
			var password = ask.Password;
			var shown = ask.ShownName;
			var id = n.Id;
			// Close this note's editor so nothing is written back after the text is gone
			Binding.Close();
			_note = null;
			Editor.Load("");
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				// A sticky note is taken off the desktop first; Refresh hides the stick button for
				// locked notes.
				if (App.Data.Get(id)?.Sticky == true) App.Stick(id, false);
				App.Data.Lock(id, password, shown);
			}
			catch (Exception e) { Log.Write("Lock: " + e.Message); Dialog.Tell(Owner, "The note could not be locked", e.Message); }
			finally { Mouse.OverrideCursor = null; }
			// `_note` is null, so Show reloads fully. It shows the password card if locking worked
			// and the plain note if it failed.
			Show(id);
		}
		else if (!Binding.Unlocked)
		{
			// A locked note without a session has nothing to manage, so the button just sends the
			// user to the password box.
			_password.Focus();
		}
		else
		{
			Bits.Menu(_lock, new (string, Action?)[]
			{
				new ("Lock again now", Leave),
				new ("Change the name shown in the list…", () =>
				{
					var t = Dialog.Prompt(Owner, "Name shown in the list", "This name is not encrypted", initial: n.Title);
					if (t != null) App.Data.RenameLocked(n.Id, t);
				}),
				new ("-", null),
				new ("!Remove the lock…", () =>
				{
					// Removing the lock needs the session key. The binding is settled before it is
					// closed so the latest text is stored before the lock comes off.
					var key = Binding.Key;
					if (key == null) return;
					if (!Dialog.Confirm(Owner, "Remove the lock?", "The note becomes ordinary text again, readable without a password and by anything running under your Windows account, and it goes back into search.", "Remove the lock", danger: false)) return;
					Binding.Settle();
					var id = n.Id;
					Binding.Close();
					_note = null;
					App.Data.RemoveLock(id, key);
					Show(id);
				}),
			}, PlacementMode.Bottom);
		}
	}

	private void More()
	{
		if (_note is not { } n) return;
		var items = new List<(string, Action?)>();
		// Binned notes only offer Restore or permanent deletion; ShowNone runs before Purge so the
		// editor lets go of the note first.
		if (n.Deleted > 0)
		{
			items.Add(("Restore", () => { App.Data.Restore(n.Id); Show(n.Id); }));
			items.Add(("!Delete for good…", () =>
			{
				if (Dialog.Confirm(Owner, "Delete for good?", "This note, its versions and its pictures will be removed now and cannot be brought back.", "Delete for good", danger: false))
				{ ShowNone(); App.Data.Purge([n.Id]); }
			}));
			Bits.Menu(_more, items, PlacementMode.Bottom);
			return;
		}

		// While a locked note is open there is a session key, so it can version,
		// print and export like any other note. Otherwise the text is not there
		// to work with.
		var usable = !n.Locked || Binding.Unlocked;
		if (usable) items.Add(("Version history…", History));
		// Handed to the exporter, and it holds this note's session key only while the binding has
		// one.
		var keys = new Dictionary<long, byte[]>();
		if (Binding.Key is { } sessionKey) keys[n.Id] = sessionKey;
		items.Add(("Export", null));
		items.Add(("Markdown file", () => Export("md", keys)));
		items.Add(("Plain text file", () => Export("txt", keys)));
		items.Add(("PDF", () => Export("pdf", keys)));
		if (usable) items.Add(("Print…", Print));
		if (!n.Scratchpad)
		{
			items.Add(("-", null));
			items.Add((n.Archived ? "Take out of the archive" : "Archive", () => App.Data.SetFlag(n.Id, "archived", !n.Archived)));
			items.Add(("!Move to the bin", () =>
			{
				var id = n.Id;
				ShowNone();
				App.Data.MoveToBin(id);
			}));
		}
		Bits.Menu(_more, items, PlacementMode.Bottom);
	}

	private void Export(string format, Dictionary<long, byte[]> keys)
	{
		if (_note is not { } note) return;
		// Settles the binding so the export reads the editor's current text.
		Binding.Settle(false);
		try
		{
			var msg = Exporter.Run(Owner, [note.Id], format, keys);
			if (msg != null) _info.Text = msg;
		}
		catch (Exception e) { Dialog.Tell(Owner, "The export did not work", e.Message); }
	}

	/// <summary>Sends the open note to the printer.</summary>
	private void Print()
	{
		if (_note is not { } note) return;
		var key = Binding.Key;
		try
		{
			// A locked note is printed without its title; the body comes from the editor, and
			// pictures are fetched with the session key, which is null for ordinary notes.
			Printing.Print(note.Locked ? "" : note.Title, Editor.Body, id => App.Data.GetImage(id, key)?.bytes);
		}
		catch (Exception e) { Dialog.Tell(Owner, "Printing did not work", e.Message); }
	}

	private void History()
	{
		if (_note is not { } n) return;
		// The saved state has to be this moment's text
		Binding.Settle();
		var dlg = new HistoryDialog(n.Id, Binding.Key);
		if (dlg.Ask(Owner) != true || dlg.Restored == null) return;
		// The step being left is kept, so a restore can be undone
		App.Data.Snapshot(n.Id, Editor.Body, Binding.Key);
		Editor.Document.Text = dlg.Restored;
		Binding.Settle();
	}
}
