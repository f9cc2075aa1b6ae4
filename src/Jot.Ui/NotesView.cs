/*
 * Shows a searchable, filterable list of notes for whatever the shared Query Q describes, and lets
 * the user act on the selected rows. Typing, the filter chips and the More popup all edit Q and
 * call Reload, which copies Q, runs App.Data.List on a worker task and applies the rows on the
 * dispatcher only if no newer reload has started since. Scrolling near the bottom pages in more
 * rows, or, under a search, widens the page. The _quiet flag keeps programmatic selection changes
 * from raising Picked, and the context menu and Delete key pass the selected ids to App.Data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Jot.Core;

namespace Jot.Ui;

// The middle column and the heart of the app: a search field, a row of
// quick filters, and the list. It owns the "All notes" view. So do search,
// tags, notebooks and the desk, which all reuse it.
public sealed class NotesView : DockPanel
{
    /// <summary>
    /// Public so owning views can set View, Tag or Notebook on it before calling Reload. Only Copy
    /// snapshots it for worker threads.
    /// </summary>
    public readonly Query Q = new();
    public readonly TextBox Search = new();
    /// <summary>
    /// Timings of the last applied reload. The query time is taken on the worker; the shown time
    /// also covers the wait for the dispatcher.
    /// </summary>
    public double LastQueryMs, LastShownMs;
    public int Total => _total;
    public IReadOnlyList<NoteRow> Rows => _rows;

    readonly ListBox _list = new() { SelectionMode = SelectionMode.Extended };
    readonly TextBlock _count = Kit.T("", 11.5, Kit.Faint), _searchHint = Kit.T("Search all notes", 13, Kit.Faint), _empty = Kit.T("", 13, Kit.Faint, wrap: true), _heading = Kit.T("All notes", 16, bold: true);
    readonly Bits.Chip _tasks = new("Open tasks"), _reminder = new("Reminder"), _pictures = new("Pictures"), _more = new("More…");
    /// <summary>
    /// Debounce for typing: every keystroke restarts it, so a reload runs only once 60 ms pass with
    /// no further change.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(60) };
    List<NoteRow> _rows = new();
    string _range = "any";
    /// <summary>
    /// _gen counts reloads so stale results can be dropped. _total is int.MaxValue while a search
    /// leaves the count open.
    /// </summary>
    int _gen, _total;
    /// <summary>
    /// _quiet suppresses Picked during code-driven selection; _loadingMore stops a second page
    /// request while one is in flight.
    /// </summary>
    bool _quiet, _loadingMore;
    /// <summary>
    /// First page size. Typing resets Q.Limit to this value, and LoadMore triples it under a
    /// search.
    /// </summary>
    const int Batch = 200;
    Window Owner => Window.GetWindow(this)!;

    public event Action<long>? Picked;
    public event Action? NewAsked;
    public void SetHeading(string text) => _heading.Text = text;

    public NotesView()
    {
        // Header: heading on the left, New at the far right.
        var newNote = new Bits.IconButton("\uE710", "New note (Ctrl+N)");
        newNote.Click += () => NewAsked?.Invoke();
        var head = new DockPanel { Margin = new Thickness(16, 16, 10, 8) };
        DockPanel.SetDock(newNote, Dock.Right); head.Children.Add(newNote);
        head.Children.Add(_heading);

        Search.Style = (Style)Application.Current.FindResource("Bare");
        Search.FontSize = 13.5; Search.VerticalContentAlignment = VerticalAlignment.Center;
        var find = Bits.Glyph("\uE721", 13, null); find.Margin = new Thickness(10, 0, 8, 0);
        var clear = new Bits.IconButton("\uE711", "Clear the search (Esc)", 24, 9) { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 4, 0) };
        clear.Click += () => { Search.Clear(); Search.Focus(); };
        _searchHint.IsHitTestVisible = false; _searchHint.VerticalAlignment = VerticalAlignment.Center;
        // The hint sits exactly where typed text starts, so typing never
        // shifts the line.
        var input = new Grid(); input.Children.Add(_searchHint); input.Children.Add(Search);
        var row = new DockPanel(); DockPanel.SetDock(find, Dock.Left); DockPanel.SetDock(clear, Dock.Right); row.Children.Add(find); row.Children.Add(clear); row.Children.Add(input);
        var frame = new Border { Background = (Brush)Application.Current.Resources["Input"], BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Height = 34, Margin = new Thickness(12, 0, 8, 8), Child = row };
        Search.GotKeyboardFocus += (_, _) => frame.BorderBrush = Kit.Accent;
        Search.LostKeyboardFocus += (_, _) => frame.BorderBrush = Kit.Line;
        // Besides toggling the hint and clear button, each edit resets the page size to Batch, so
        // a new search starts small, and restarts the debounce timer rather than reloading at
        // once.
        Search.TextChanged += (_, _) => { _searchHint.Visibility = clear.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; clear.Visibility = Search.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; Q.Search = Search.Text; Q.Limit = Batch; _typing.Stop(); _typing.Start(); };
        _typing.Tick += (_, _) => { _typing.Stop(); Reload(); };

        Search.PreviewKeyDown += (_, e) =>
        {
            // Escape is only taken while there is text to clear; on an empty field it passes
            // through to other handlers.
            if (e.Key == Key.Escape && Search.Text.Length > 0) { e.Handled = true; Search.Clear(); return; }
            // Enter or Down moves focus into the list, selecting the first row if none is
            // selected. That selection is not quiet, so it raises Picked.
            if ((e.Key == Key.Enter || e.Key == Key.Down) && _rows.Count > 0)
            {
                e.Handled = true; if (_list.SelectedIndex < 0) _list.SelectedIndex = 0;
                (_list.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, _list.SelectedIndex)) as ListBoxItem)?.Focus();
            }
        };

        // Filter chips. The date filter opens from "More", together with the
        // program a note was captured from.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 8, 8) };
        foreach (var c in new[] { _tasks, _reminder, _pictures }) chips.Children.Add(c);
        chips.Children.Add(_more);
        // Each chip writes one flag on Q and reloads at once, with no debounce.
        _tasks.Toggled += on => { Q.OpenTasks = on; Reload(); };
        _reminder.Toggled += on => { Q.HasReminder = on; Reload(); };
        _pictures.Toggled += on => { Q.HasImages = on; Reload(); };
        _more.Toggled += _ => ShowMore();
        _count.Margin = new Thickness(16, 6, 10, 10);

        // The list
        _list.Style = (Style)Application.Current.FindResource("List");
        _list.ItemContainerStyle = (Style)Application.Current.FindResource("NoteItem");
        _list.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(NoteCell)) };
        // Only a single selection opens a note; multi-selection and code-driven changes under
        // _quiet raise nothing.
        _list.SelectionChanged += (_, _) => { if (_quiet) return; if (_list.SelectedItems.Count == 1 && _list.SelectedItem is NoteRow r) Picked?.Invoke(r.Id); };
        // Asks for more once a downward scroll comes within 400 px of the end and fewer rows are
        // loaded than the total. While a search leaves the total open at int.MaxValue, this test
        // always passes, and LoadMore decides whether to widen.
        _list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => { if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 400 && _rows.Count < _total) LoadMore(); }));
        _list.PreviewKeyDown += (_, e) => { if (e.Key == Key.Delete && SelectedIds().Count > 0) { e.Handled = true; BinSelected(); } };
        _list.PreviewMouseRightButtonDown += (_, e) =>
        {
            // A right click on an unselected row makes it the only selection, so the menu acts on
            // what was clicked. A right click inside an existing selection keeps it intact.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(_list, d) is ListBoxItem item && !item.IsSelected)
            { _list.SelectedItems.Clear(); item.IsSelected = true; }
        };
        _list.MouseRightButtonUp += (_, e) => { e.Handled = true; RowMenu(); };

        _empty.HorizontalAlignment = HorizontalAlignment.Center; _empty.TextAlignment = TextAlignment.Center;
        _empty.Margin = new Thickness(24, 40, 24, 0); _empty.IsHitTestVisible = false;
        // The empty-state text overlays the list and ignores hit tests, so clicks still reach the
        // list beneath it.
        var stage = new Grid(); stage.Children.Add(_list); stage.Children.Add(_empty);

        DockPanel.SetDock(head, Dock.Top); DockPanel.SetDock(frame, Dock.Top); DockPanel.SetDock(chips, Dock.Top);
        DockPanel.SetDock(_count, Dock.Bottom);
        // A DockPanel's last child fills the remaining space, so the list stage is added after the
        // docked header, search, chips and count.
        Children.Add(head); Children.Add(frame); Children.Add(chips); Children.Add(_count); Children.Add(stage);
    }

    // --- selection ------------------------------------------------------------

    public List<long> SelectedIds() => _list.SelectedItems.Cast<NoteRow>().Select(r => r.Id).ToList();
    /// <summary>
    /// 0 when nothing or more than one row is selected; Reload and the row actions treat 0 as "no
    /// single note".
    /// </summary>
    public long SelectedId => _list.SelectedItems.Count == 1 && _list.SelectedItem is NoteRow r ? r.Id : 0;

    public void FocusSearch() { Search.Focus(); Keyboard.Focus(Search); Search.SelectAll(); }

    /// <summary>
    /// Selects without raising Picked. An id that is not among the loaded rows clears the
    /// selection, because SelectedItem is set to null.
    /// </summary>
    public void Select(long id)
    {
        _quiet = true;
        try { var row = _rows.FirstOrDefault(r => r.Id == id); _list.SelectedItem = row; if (row is not null) _list.ScrollIntoView(row); }
        finally { _quiet = false; }
    }

    // --- reload ----------------------------------------------------------------

    public void Reload(long select = 0)
    {
        // Taking a new generation here makes any earlier reload or page still running discard its
        // result when it returns.
        int gen = ++_gen;
        // Copy gives the worker its own Query, so edits to Q on the UI thread cannot change a
        // query in flight.
        var q = Copy(); long asked = Stopwatch.GetTimestamp();
        // The row to reselect: the explicit id if given, otherwise the current single selection. 0
        // reselects nothing.
        long keep = select != 0 ? select : SelectedId;
        Task.Run(() =>
        {
            List<NoteRow> rows;
            int total;
            try
            {
                // A short page is its own count. A full page asks the
                // database for the total, except under a search, where the
                // total is left open.
                rows = App.Data.List(q);
                // Example with Limit 200: 150 rows means the total is 150; 200 rows without a
                // search asks Count(q); 200 rows under a search sets the total to int.MaxValue,
                // meaning more may follow.
                total = rows.Count < q.Limit ? rows.Count
                    : q.Search.Trim().Length > 0 ? int.MaxValue : App.Data.Count(q);
            }
            catch (Exception e) { Log.Write("List: " + e.Message); rows = new List<NoteRow>(); total = 0; }
            double queryMs = Stopwatch.GetElapsedTime(asked).TotalMilliseconds;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A newer Reload has started, so this result is stale and is dropped without
                // touching the list.
                if (gen != _gen) return;
                // The highlight terms are static, shared by every NoteCell, and cleared when there
                // is no search.
                NoteCell.Terms = q.Search.Trim().Length > 0 ? Db.Terms(q.Search) : new();
                // _quiet is set before ItemsSource changes, so neither the reset nor the
                // reselection raises Picked.
                _rows = rows; _total = total; _quiet = true;
                try
                {
                    _list.ItemsSource = rows;
                    if (keep != 0) _list.SelectedItem = rows.FirstOrDefault(r => r.Id == keep);
                }
                finally { _quiet = false; }
                ShowCount();
                LastQueryMs = queryMs;
                LastShownMs = Stopwatch.GetElapsedTime(asked).TotalMilliseconds;
            }));
        });
    }

    /// <summary>
    /// Always starts at Skip 0; LoadMore sets its own Skip on the copy.
    /// </summary>
    Query Copy() => new()
    {
        View = Q.View, Search = Q.Search, Tag = Q.Tag, SrcApp = Q.SrcApp, Notebook = Q.Notebook,
        OpenTasks = Q.OpenTasks, HasReminder = Q.HasReminder, HasImages = Q.HasImages,
        From = Q.From, To = Q.To, ByCreated = Q.ByCreated,
        Limit = Q.Limit, Skip = 0,
    };

    // --- load more -------------------------------------------------------------

    void LoadMore()
    {
        // Scroll events arrive repeatedly; this guard keeps only one page request in flight.
        if (_loadingMore) return;
        // Under a search the total is left open, so paging on cannot tell
        // where the end is. Widen the page the search asks for instead,
        // three times at a go, up to a cap.
        if (Q.Search.Trim().Length > 0)
        {
            // Widens only while the total is still open and the limit is under 5000. From 200 it
            // goes 600, 1800, 5400, then stops.
            if (_total != int.MaxValue || Q.Limit >= 5000) return;
            Q.Limit *= 3;
            Reload();
            return;
        }
        _loadingMore = true;
        // Reuses the current generation rather than taking a new one, so a Reload started
        // meanwhile makes this page be discarded.
        int gen = _gen;
        var q = Copy();
        // Pages on from the rows already held, with the same filters and limit.
        q.Skip = _rows.Count;
        Task.Run(() =>
        {
            List<NoteRow>? more;
            try { more = App.Data.List(q); }
            catch (Exception e) { Log.Write("List: " + e.Message); more = null; }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before the stale check, so a discarded or failed page never blocks later
                // requests.
                _loadingMore = false;
                // A failed page is not the end: the next scroll asks again.
                if (gen != _gen || more == null) return;
                // An empty page means the real end, so the total is pinned to the rows held.
                if (more.Count == 0) { _total = _rows.Count; ShowCount(); return; }
                var all = new List<NoteRow>(_rows); all.AddRange(more);
                // The selection is recorded as ids before ItemsSource is replaced, because the old
                // selected items leave with the old source.
                var selected = SelectedIds().ToHashSet();
                _rows = all;
                // While the total is open, a short page marks the end.
                if (_total == int.MaxValue && more.Count < q.Limit) _total = all.Count;
                _quiet = true;
                try
                {
                    // Setting ItemsSource puts the list back at the top.
                    // Keep the offset and put the selection back the way it
                    // was.
                    var sv = FindScroll(); double keep = sv?.VerticalOffset ?? 0;
                    _list.ItemsSource = all;
                    foreach (var r in all.Where(r => selected.Contains(r.Id))) _list.SelectedItems.Add(r);
                    if (sv is not null) sv.ScrollToVerticalOffset(keep);
                }
                finally { _quiet = false; }
                ShowCount();
            }));
        });
    }

    /// <summary>
    /// Takes the list's first visual child only if it is a ScrollViewer. Before the template is
    /// applied, or with another template, it returns null, and the offset is not restored.
    /// </summary>
    ScrollViewer? FindScroll()
    {
        if (VisualTreeHelper.GetChildrenCount(_list) <= 0) return null;
        return VisualTreeHelper.GetChild(_list, 0) as ScrollViewer;
    }

    void ShowCount()
    {
        bool searching = Q.Search.Trim().Length > 0;
        // Empty when nothing was found, "N+ found" while the total is open, a note count outside a
        // search, and "N found" under a search with a known total.
        _count.Text = _total == 0 ? ""
            : _total == int.MaxValue ? $"{_rows.Count:N0}+ found, newest first"
            : !searching ? $"{_total:N0} {(_total == 1 ? "note" : "notes")}"
            : $"{_total:N0} found";
        // The empty-state text is chosen in order: search, filters, then the current view.
        _empty.Text = _total > 0 ? "" : searching ? "Nothing matches that." : Q.Filtered ? "No notes match these filters."
            : Q.View switch
            {
                "bin" => "The bin is empty. Deleted notes wait here for 30 days.",
                "archive" => "Nothing is archived. Archived notes are out of the way but still turn up in search.",
                "favourites" => "No favourites yet. The star above a note adds it here.",
                "reminders" => "No reminders are set. The bell above a note sets one.",
                _ => "No notes here yet.",
            };
        // The More chip reads as on whenever a date bound or source program is set, whether or not
        // the popup is open.
        _more.On = Q.From > 0 || Q.To > 0 || Q.SrcApp.Length > 0;
        _more.Text = _more.On ? "More  ·  on" : "More…";
    }

    // --- more filters popup ---------------------------------------------------

    void ShowMore()
    {
        // The popup is built fresh on every click, from the values in Q at that moment.
        var panel = new StackPanel { Width = 300, Margin = new Thickness(10, 8, 10, 8) };
        Popup? popup = null;
        var today = Clock.Local.Date;
        var from = Kit.Input(110, Q.From > 0 ? Fmt.Local(Q.From).ToString("yyyy-MM-dd") : "");
        // Q.To is an exclusive bound at the start of the next day, so one tick earlier gives the
        // last included day to show.
        var to = Kit.Input(110, Q.To > 0 ? Fmt.Local(Q.To - 1).ToString("yyyy-MM-dd") : "");
        from.LostKeyboardFocus += (_, _) => ApplyDates();
        to.LostKeyboardFocus += (_, _) => ApplyDates();
        from.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplyDates(); };
        to.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplyDates(); };
        void ApplyDates()
        {
            // A field that does not parse counts as no bound. A "to" of 2026-10-11 becomes the
            // start of 2026-10-12, so that whole day is included.
            bool hasFrom = DateTime.TryParse(from.Text.Trim(), out var f), hasTo = DateTime.TryParse(to.Text.Trim(), out var t);
            Q.From = hasFrom ? Fmt.Unix(f.Date) : 0;
            Q.To = hasTo ? Fmt.Unix(t.Date.AddDays(1)) : 0;
            _range = "custom"; Reload();
        }
        void SetRange(string key)
        {
            _range = key;
            switch (key)
            {
                case "today": Q.From = Fmt.Unix(today); Q.To = 0; break;
                // today plus the six days before it makes seven days; -29 gives thirty. These
                // presets leave the end open.
                case "week": Q.From = Fmt.Unix(today.AddDays(-6)); Q.To = 0; break;
                case "month": Q.From = Fmt.Unix(today.AddDays(-29)); Q.To = 0; break;
                default: Q.From = Q.To = 0; break;
            }
            // The From box is rewritten to match the preset, and To is emptied because presets
            // never set an end.
            from.Text = Q.From > 0 ? Fmt.Local(Q.From).ToString("yyyy-MM-dd") : "";
            to.Text = "";
            Reload();
        }
        panel.Children.Add(Kit.T("Dates", 12, Kit.Dim, bold: true));
        // Switches which timestamp the date bounds apply to, and reloads at once.
        var kind = Kit.Pills(new[] { ("Edited", 0), ("Created", 1) }, Q.ByCreated ? 1 : 0, v => { Q.ByCreated = v == 1; Reload(); });
        kind.Margin = new Thickness(0, 8, 0, 8);
        panel.Children.Add(kind);
        var ranges = new WrapPanel();
        foreach (var (label, key) in new[] { ("Any time", "any"), ("Today", "today"), ("Last 7 days", "week"), ("Last 30 days", "month") })
        {
            var b = Kit.Btn(label, () => SetRange(key));
            b.FontSize = 12; b.Margin = new Thickness(0, 0, 6, 6); ranges.Children.Add(b);
        }
        panel.Children.Add(ranges);
        var dates = Kit.Row(new object[] { "From", from, "to", to });
        dates.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(dates);
        var hint = Kit.T("Dates as 2026-10-11. Leave either end empty.", 11.5, Kit.Faint, wrap: true);
        hint.Margin = new Thickness(0, 4, 0, 12);
        panel.Children.Add(hint);
        panel.Children.Add(Kit.T("Captured from", 12, Kit.Dim, bold: true));
        var apps = App.Data.SourceApps();
        var picker = new Picker(280) { Margin = new Thickness(0, 8, 0, 0) };
        var opts = new List<(string, long)> { ("Any program", 0) };
        for (int i = 0; i < apps.Count; i++) opts.Add((apps[i], i + 1));
        // The option values are list positions offset by one, so 0 stays "Any program". A SrcApp
        // not in the list gives IndexOf -1, which selects 0.
        picker.SetOptions(opts, apps.IndexOf(Q.SrcApp) + 1);
        picker.Picked += v => { Q.SrcApp = v == 0 ? "" : apps[(int)v - 1]; Reload(); };
        panel.Children.Add(picker);
        if (apps.Count == 0)
        { var none = Kit.T("Nothing has been captured from another program yet.", 11.5, Kit.Faint, wrap: true); none.Margin = new Thickness(0, 4, 0, 0); panel.Children.Add(none); }
        // popup is captured here but assigned only below; the null check covers a click before
        // that assignment.
        var clear = Kit.Link("Clear these filters", () => { Q.SrcApp = ""; SetRange("any"); if (popup is not null) popup.IsOpen = false; });
        clear.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(clear);
        popup = Bits.Drop(_more, panel);
        // Closing refreshes the count and the More chip's label to match whatever the popup
        // changed.
        popup.Closed += (_, _) => ShowCount();
    }

    /// <summary>
    /// Resets the chip flags, dates and source program, and the chip visuals, but leaves the
    /// search, view and date kind alone. It does not reload.
    /// </summary>
    public void ClearFilters() { Q.OpenTasks = Q.HasReminder = Q.HasImages = false; Q.From = Q.To = 0; Q.SrcApp = ""; _tasks.On = _reminder.On = _pictures.On = false; }
    // --- acting on rows ----------------------------------------------------------

    void BinSelected()
    {
        // The Delete key and both bin menu entries come here, acting on the selection current at
        // the moment of the call.
        var ids = SelectedIds(); if (ids.Count == 0) return;
        // In the bin the same key deletes for good, and that is worth asking about.
        if (Q.View == "bin")
        {
            if (!Dialog.Confirm(Owner, "Delete for good?", $"{ids.Count} {(ids.Count == 1 ? "note" : "notes")}, with versions and pictures, will be removed now and cannot be brought back.", "Delete for good", false)) return;
            // Picked is raised with 0, the same value SelectedId uses for no single note, before
            // the notes are purged.
            Picked?.Invoke(0); App.Data.Purge(ids); return;
        }
        // All moves run inside one App.Data.Batch call rather than one call per note.
        Picked?.Invoke(0); App.Data.Batch(() => { foreach (var id in ids) App.Data.MoveToBin(id); });
    }

    void RowMenu()
    {
        var ids = SelectedIds(); if (ids.Count == 0) return;
        // Wraps a per-id action so a menu entry over many notes runs in one App.Data.Batch call.
        void ForEach(Action<long> act) => App.Data.Batch(() => { foreach (var id in ids) act(id); });
        // Keep the rows too, so the menu can say what each item will do.
        var rows = _list.SelectedItems.Cast<NoteRow>().ToList();
        var items = new List<(string, Action?)>();
        // Empty for one note, so labels read "Restore" or "Restore 3 notes".
        string many = ids.Count == 1 ? "" : $" {ids.Count} notes";
        if (Q.View == "bin")
        {
            // Entries are label and action pairs handed to Bits.Menu. Entries with a null action
            // carry no click here.
            items.Add(("Restore" + many, () => ForEach(App.Data.Restore)));
            items.Add(("!Delete for good…", BinSelected));
            items.Add(("-", null));
            items.Add(("!Empty the bin…", () => { if (Dialog.Confirm(Owner, "Empty the bin?", "Every note in the bin will be removed now and cannot be brought back.", "Empty the bin", false)) { Picked?.Invoke(0); App.Data.EmptyBin(); } }));
        }
        else
        {
            // Each toggle follows the clicked rows. Pin (or star) the rest if
            // any of the selection is not pinned yet, otherwise unpin them.
            bool pin = rows.Any(r => !r.Pinned), fav = rows.Any(r => !r.Favourite), arch = rows.Any(r => !r.Archived);
            items.Add((pin ? "Pin" : "Unpin", () => ForEach(id => App.Data.SetFlag(id, "pinned", pin))));
            items.Add((fav ? "Add to favourites" : "Remove from favourites", () => ForEach(id => App.Data.SetFlag(id, "favourite", fav))));
            // Sticking to the desktop is offered only for a single unlocked note and flips its
            // current Sticky state.
            if (ids.Count == 1 && rows[0] is { Locked: false })
                items.Add((rows[0].Sticky ? "Take off the desktop" : "Stick to the desktop", () => App.Stick(ids[0], !rows[0].Sticky)));
            // Notebooks move any number of notes at once.
            items.Add(("Move to notebook", null));
            items.Add(("No notebook", () => ForEach(id => App.Data.SetNotebook(id, 0))));
            // The foreach variable is fresh on each pass, so each entry's action sees its own
            // notebook.
            foreach (var b in App.Data.Notebooks()) items.Add((b.Name, () => ForEach(id => App.Data.SetNotebook(id, b.Id))));
            items.Add(("Export" + many, null));
            items.Add(("Markdown files", () => Export(ids, "md")));
            items.Add(("Plain text files", () => Export(ids, "txt")));
            items.Add(("PDF", () => Export(ids, "pdf")));
            // Archive and bin are offered for plain notes only.
            if (rows.All(r => r.Kind == NoteKind.Note))
            {
                items.Add(("-", null));
                items.Add((arch ? "Archive" : "Take out of the archive", () => ForEach(id => App.Data.SetFlag(id, "archived", arch))));
                items.Add(("!Move to the bin", BinSelected));
            }
        }
        Bits.Menu(_list, items);
    }

    void Export(List<long> ids, string format)
    {
        // A non-null result from Exporter.Run replaces the count line's text until the next
        // ShowCount. Exceptions go to a dialog instead of escaping the menu.
        try { var saved = Exporter.Run(Owner, ids, format); if (saved is not null) _count.Text = saved; }
        catch (Exception e) { Dialog.Tell(Owner, "The export did not work", e.Message); }
    }
}
