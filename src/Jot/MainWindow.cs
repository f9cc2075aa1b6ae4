/*
 * The main window shows either the app layout (sidebar plus content area) or a lock screen,
 * depending on Licensing.Full, and ShowLicence switches between them. Sidebar radio buttons,
 * indexed by key in _nav, call ShowView, which filters the note list by view, notebook or tag, or
 * ShowPage, which puts a page in a scroll viewer; both work by replacing _content.Child. Data
 * changes restart a 140 ms timer, so a burst of changes ends in one list reload and one sidebar
 * rebuild. Each navigation entry point checks the licence first and falls back to ShowLicence.
 * Closing only hides the window unless Quitting is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jot.Core;
using Jot.Ui;
using static Jot.Ui.Bits;
using Mint.Client;

namespace Jot;

/// <summary>
/// The window. Two things live in it and swap places: the notes, or a page
/// (Settings / Backup / Licence). The note itself belongs to <see cref="NotePane"/>.
/// </summary>
public sealed class MainWindow : Window
{
    public readonly NotesView List = new();
    public readonly NotePane Pane = new();

    /// <summary>
    /// _nav holds a button for every navigation key: the view keys, the page keys, and
    /// "book:&lt;id&gt;" and "tag:&lt;name&gt;". RefreshSide drops and rebuilds the book and tag
    /// entries each time it runs.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = [];
    readonly Dictionary<string, RadioButton> _nav = [];
    readonly StackPanel _views = new(), _books = new(), _tags = new();
    /// <summary>
    /// Holds the current page while one is shown, and is emptied when the notes come back so the
    /// page is no longer attached.
    /// </summary>
    readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new(26, 0, 14, 0) };
    readonly TextBlock _title = Kit.T("", 22, bold: true);
    readonly TextBlock _status = Kit.T("", 12, Kit.Dim, italic: true);
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, bold: true);
    readonly System.Windows.Shapes.Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    readonly Grid _app, _notes;
    readonly DockPanel _page;
    readonly Border _content = new();
    readonly LockScreen _lock = new();
    /// <summary>
    /// Each data change restarts this timer, so several changes within 140 ms lead to a single
    /// reload.
    /// </summary>
    readonly DispatcherTimer _reload = new() { Interval = TimeSpan.FromMilliseconds(140) };
    PageBase? _current;
    /// <summary>
    /// The key of the selected navigation entry. It is used to restore the checked state after the
    /// sidebar is rebuilt.
    /// </summary>
    string _key = "all";
    /// <summary>
    /// The licence state as of the last ShowLicence call. Tick compares against it to spot a
    /// change.
    /// </summary>
    bool _wasFull = true;
    /// <summary>
    /// When true, Closing lets the window really close. Otherwise closing only hides it.
    /// </summary>
    public bool Quitting;

    /// <summary>
    /// RefreshSide pairs these entries by index with the tuple from App.Data.Counts, so this order
    /// must stay all, favourites, reminders, archive, bin.
    /// </summary>
    static readonly (string Key, string Icon, string Label)[] Views =
    [
        ("all", "\uE8A5", "All notes"),
        ("favourites", "\uE734", "Favourites"),
        ("reminders", "\uEA8F", "Reminders"),
        ("archive", "\uE7B8", "Archive"),
        ("bin", "\uE74D", "Bin"),
    ];

    public MainWindow()
    {
        Title = "Jot";
        Width = 1240; Height = 820; MinWidth = 940; MinHeight = 560;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // View buttons go straight into the sidebar panel. Page buttons are only registered in
        // _nav here and are placed in the foot further down.
        foreach (var (key, glyph, label) in Views)
            _views.Children.Add(Nav(key, glyph, label, () => ShowView(key)));

        // Registers a page and creates its nav button without adding the button to any panel.
        void Page(string key, string glyph, PageBase page)
        {
            _pages[key] = page;
            Nav(key, glyph, page.Title, () => ShowPage(key));
        }
        Page("Settings", "\uE713", new SettingsPage());
        Page("Backup", "\uE8F1", new BackupPage());
        Page("Licence", "\uE8D7", new LicencePage());
        Kit.Navigate = Go;

        // Sidebar
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(22, 22, 0, 18) };
        brand.Children.Add(Logo(26));
        var brandName = Kit.T("Jot", 19, bold: true);
        brandName.Margin = new(11, 0, 0, 0);
        brandName.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(brandName);
        var plus = new IconButton("\uE710", "New notebook", 22, 10);
        // RefreshSide must run before ShowView so that the "book:<id>" key is already in _nav.
        // Without it, ShowView would find no button and fall back to "all". A null result from
        // Prompt means the dialog was cancelled.
        plus.Click += () =>
        {
            var name = Dialog.Prompt(this, "New notebook", "Name");
            if (name is null) return;
            var id = App.Data.NotebookId(name);
            RefreshSide();
            ShowView("book:" + id);
        };
        var head = new DockPanel { Margin = new(22, 16, 14, 4) };
        DockPanel.SetDock(plus, Dock.Right);
        head.Children.Add(plus);
        head.Children.Add(new TextBlock { Text = "NOTEBOOKS", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = Kit.Faint, VerticalAlignment = VerticalAlignment.Center });

        var tagHead = new TextBlock { Text = "TAGS", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = Kit.Faint, Margin = new(22, 16, 14, 6) };

        var middle = new StackPanel();
        middle.Children.Add(_views);
        middle.Children.Add(head);
        middle.Children.Add(_books);
        middle.Children.Add(tagHead);
        middle.Children.Add(_tags);

        // Scroll the navigation (a long notebook list must not push the foot off).
        var nav = new ScrollViewer { Content = middle, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // The foot: the pages, the licence, and a word about the state.
        var foot = new StackPanel { Margin = new(0, 8, 0, 0) };
        foot.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new(16, 0, 16, 8) });
        // Uses the buttons that the Page calls above created, so it has to come after them.
        foreach (var key in new[] { "Settings", "Backup", "Licence" })
            foot.Children.Add(_nav[key]);
        _licence.Margin = new(22, 12, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        foot.Children.Add(_licence);
        var status = new DockPanel { Margin = new(22, 10, 14, 16) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        status.Children.Add(_statusDot);
        status.Children.Add(_status);
        foot.Children.Add(status);

        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(foot);
        side.Children.Add(nav);

        // The notes
        _notes = new Grid();
        // Three columns: the list (330 wide, resizable between 240 and 520), the splitter strip,
        // and the note pane with at least 320.
        _notes.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(330), MinWidth = 240, MaxWidth = 520 });
        _notes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _notes.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 320 });
        var listBack = new Border { Background = Kit.Bg, Child = List };
        var splitter = new GridSplitter { Width = 5, Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext, Focusable = false };
        // The 1-pixel line shares column 1 with the splitter. It ignores hit-testing so that drags
        // reach the splitter, which resizes the columns on both sides.
        var border = new Border { Width = 1, Background = Kit.Line,
            HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        var paneBack = new Border { Background = Kit.Panel, Child = Pane };
        Grid.SetColumn(splitter, 1); Grid.SetColumn(border, 1); Grid.SetColumn(paneBack, 2);
        _notes.Children.Add(listBack);
        _notes.Children.Add(splitter); _notes.Children.Add(border); _notes.Children.Add(paneBack);

        // A page
        var ph = new DockPanel { Margin = new(26, 22, 26, 16) };
        ph.Children.Add(_title);
        _page = new DockPanel();
        DockPanel.SetDock(ph, Dock.Top);
        _page.Children.Add(ph);
        _page.Children.Add(_scroll);

        _app = new Grid { Background = Kit.Bg };
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        // The rule sits in column 0, aligned right, so it draws the divider along the sidebar's
        // edge.
        var rule = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        _app.Children.Add(side);
        _app.Children.Add(rule);
        Grid.SetColumn(_content, 1);
        _app.Children.Add(_content);

        // An id of 0 means nothing is selected, so the pane is emptied instead of showing a note.
        List.Picked += id => { if (id == 0) Pane.ShowNone(); else Pane.Show(id, false); };
        // Each keystroke in the search box re-highlights the parsed search terms in the open note.
        List.Search.TextChanged += (_, _) => Pane.Editor.SetHighlight(Db.Terms(List.Search.Text));
        List.NewAsked += NewNote;
        Pane.Created += id => List.Reload(id);
        Pane.ApplyLook();
        // The timer stops itself so it fires once per burst. The list is reloaded only while the
        // notes are on screen; with a page shown, only the sidebar counts are refreshed.
        _reload.Tick += (_, _) =>
        {
            _reload.Stop();
            if (!Licensing.Full) return;
            if (ReferenceEquals(_content.Child, _notes)) List.Reload();
            RefreshSide();
        };
        // The handler is marshalled onto the window's dispatcher before it touches the timer, then
        // restarts the timer.
        App.Data.Changed += _ => Dispatcher.BeginInvoke(() => { _reload.Stop(); _reload.Start(); });

        // Shortcuts: new note (Ctrl+N) and search (Ctrl+F / Ctrl+Shift+F), wherever focus is.
        PreviewKeyDown += (_, e) =>
        {
            if (!Licensing.Full) return;
            // Modifiers are compared exactly, so Ctrl+Alt+N does not count. Ctrl+F and
            // Ctrl+Shift+F both open search. Because the handler runs on the preview (tunnelling)
            // event, it sees the keys before the focused control does.
            var mods = Keyboard.Modifiers;
            if (mods == ModifierKeys.Control && e.Key == Key.N)
            { e.Handled = true; NewNote(); }
            else if ((mods == ModifierKeys.Control && e.Key == Key.F)
                  || (mods == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.F))
            { e.Handled = true; OpenSearch(); }
        };

        Licensing.Changed += ShowLicence;
        ShowLicence();
        ThemedTitleBar(this);

        Closing += (_, e) =>
        {
            // With Quitting set, the binding is settled with true and the close goes ahead.
            // Otherwise the close is cancelled, the pane is left, and the window is hidden but
            // still alive.
            if (Quitting) { Pane.Binding.Settle(true); return; }
            e.Cancel = true;
            Pane.Leave();
            Hide();
        };
        Deactivated += (_, _) => Pane.Binding.Settle(false);
        // Minimising leaves the open note the same way hiding does.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) Pane.Leave(); };

        // The window and the taskbar carry the executable's own icon.
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (icon is not null)
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                    Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch { /* the icon is furniture; a missing one does not stop the app */ }
    }

    private RadioButton Nav(string key, string glyph, string label, Action click)
    {
        // All nav buttons share one group, so checking any one of them unchecks the rest. The
        // glyph travels in Tag for the "Nav" style to use. A key that is already present is
        // overwritten.
        var rb = new RadioButton { Content = label, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"),
            GroupName = "JotNav" };
        rb.Click += (_, _) => click();
        _nav[key] = rb;
        return rb;
    }

    public static UIElement Logo(double size)
    {
        var img = new Image { Width = size, Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")) };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    public void RefreshSide()
    {
        if (!Licensing.Full) return;
        // Counts above zero are added to the label with N0 grouping; for example 1234 becomes "All
        // notes   1,234" in an English culture. A count of zero shows the bare label.
        var (all, favourites, reminders, archive, bin) = App.Data.Counts();
        int[] n = [all, favourites, reminders, archive, bin];
        for (int i = 0; i < Views.Length; i++)
            _nav[Views[i].Key].Content = n[i] > 0
                ? $"{Views[i].Label}   {n[i]:N0}" : Views[i].Label;

        // The keys are copied with ToList first, because removing from a dictionary while
        // enumerating it throws.
        foreach (var k in _nav.Keys.Where(k => k.StartsWith("book:") || k.StartsWith("tag:")).ToList())
            _nav.Remove(k);
        _books.Children.Clear();
        _tags.Children.Clear();

        foreach (var nb in App.Data.Notebooks())
        {
            var key = "book:" + nb.Id;
            var rb = Nav(key, "\uE8B7", nb.Count > 0 ? $"{nb.Name}   {nb.Count:N0}" : nb.Name, () => ShowView(key));
            // The buttons are new on every rebuild, so the current selection has to be checked
            // again.
            rb.IsChecked = _key == key;
            rb.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                var menu = new List<(string Label, Action Run)>
                {
                    ("Rename…", () =>
                    {
                        var name = Dialog.Prompt(this, "Rename notebook", "Name", nb.Name);
                        if (name is not null) App.Data.RenameNotebook(nb.Id, name);
                    }),
                    ("!Remove the notebook…", () =>
                    {
                        if (!Dialog.Confirm(this, "Remove this notebook?",
                            "Its notes are kept; they simply stop belonging to a notebook.",
                            "Remove", danger: false)) return;
                        // If the notebook being removed is the one on show, the view moves to All
                        // before the notebook is deleted.
                        if (_key == key) ShowView("all");
                        App.Data.DeleteNotebook(nb.Id);
                    }),
                };
                Bits.Menu(rb, menu);
            };
            _books.Children.Add(rb);
        }
        // The placeholder text is not added to _nav, so it cannot be navigated to.
        if (_books.Children.Count == 0)
            _books.Children.Add(new TextBlock { Text = "None yet", FontSize = 12, Foreground = Kit.Faint,
                Margin = new(24, 2, 0, 2) });

        foreach (var (tag, count) in App.Data.Tags())
        {
            var key = "tag:" + tag;
            var rb = Nav(key, "\uE8EC", $"{tag}   {count:N0}", () => ShowView(key));
            rb.IsChecked = _key == key;
            _tags.Children.Add(rb);
        }
        if (_tags.Children.Count == 0)
            _tags.Children.Add(new TextBlock { Text = "Write #word in a note", FontSize = 12, Foreground = Kit.Faint,
                Margin = new(24, 2, 0, 2) });

        // The notebook or tag being shown may have just gone.
        if (_key.StartsWith("book:") || _key.StartsWith("tag:"))
            if (!_nav.ContainsKey(_key)) ShowView("all");
    }

    /// <summary>
    /// Refreshes the licence label every time. The layout is swapped only when the licence state no
    /// longer matches what is on screen, so a repeated call while licensed does not reset the
    /// current view.
    /// </summary>
    public void ShowLicence()
    {
        var status = Licensing.Status;
        bool full = Licensing.Full;
        _licence.Text = Licensing.ShortLabel(status);
        _licence.Foreground = status.State == LicenceState.Invalid ? Kit.Dim : Kit.Accent;
        if (full)
        {
            if (!ReferenceEquals(Content, _app))
            {
                Content = _app;
                RefreshSide();
                ShowView("all");
            }
        }
        else if (!ReferenceEquals(Content, _lock))
        {
            // Copied with ToList because closing an owned window changes the collection. On losing
            // the licence, the pane, any page and the content area are emptied before the lock
            // screen is installed.
            foreach (var w in OwnedWindows.OfType<Window>().ToList()) w.Close();
            Pane.ShowNone();
            _scroll.Content = null;
            _content.Child = null;
            _current = null;
            Content = _lock;
        }
        if (!full) _lock.Render();
        _wasFull = full;
    }

    public IEnumerable<string> PageKeys => _pages.Keys;
    /// <summary>
    /// Reports "LockScreen" while locked, otherwise the current navigation key.
    /// </summary>
    public string Showing => ReferenceEquals(Content, _lock) ? "LockScreen" : _key;

    /// <summary>
    /// Page keys go to ShowPage. Any other key goes to ShowView, which falls back to "all" when the
    /// key is unknown.
    /// </summary>
    public void Go(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        if (_pages.ContainsKey(key)) ShowPage(key);
        else ShowView(key);
    }

    private void ShowView(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        // An unknown key, such as a notebook that has been removed, falls back to All.
        if (!_nav.TryGetValue(key, out var rb)) { key = "all"; rb = _nav[key]; }
        _key = key;
        rb.IsChecked = true;
        _current = null;
        var q = List.Q;
        // All three filters are reset, then exactly one is set from the key.
        q.View = "all"; q.Notebook = 0; q.Tag = "";
        string heading;
        if (key.StartsWith("book:"))
        {
            // The slice skips the five characters of "book:"; for example "book:42" becomes
            // notebook 42. Tag keys skip the four characters of "tag:".
            q.Notebook = long.Parse(key[5..]);
            heading = App.Data.NotebookName(q.Notebook);
        }
        else if (key.StartsWith("tag:")) { q.Tag = key[4..]; heading = "#" + q.Tag; }
        else { q.View = key; heading = Views.First(v => v.Key == key).Label; }
        List.SetHeading(heading);

        // Back to the notes from wherever we were.
        if (!ReferenceEquals(_content.Child, _notes))
        {
            // Emptying the scroll viewer detaches any page that was shown before the notes return.
            _scroll.Content = null;
            _content.Child = _notes;
        }
        List.Reload();
    }

    private void ShowPage(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        Pane.Leave();                      // saves any note in flight before the view changes
        _key = key;
        _nav[key].IsChecked = true;
        var page = _pages[key];
        _current = page;
        var holder = new Border { Padding = new(0, 0, 12, 26) };
        // The page may still sit inside the holder from its last showing. An element can have only
        // one parent, so it is removed from there before being placed in the new holder.
        if (page.Parent is Border b) b.Child = null;
        holder.Child = page;
        _scroll.Content = holder;
        _scroll.ScrollToTop();
        _content.Child = _page;
        // Shown runs only after the page is placed, and Title is read after it.
        page.Shown();
        _title.Text = page.Title;
    }

    /// <summary>Open one note, switching to the view it lives in.</summary>
    public void Open(long id)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        var n = App.Data.Get(id);
        if (n is null) return;
        // A note with Deleted above zero opens in Bin; otherwise an archived note opens in
        // Archive; any other note opens in All, even when it belongs to a notebook.
        string view = n.Deleted > 0 ? "bin" : n.Archived ? "archive" : "all";
        List.ClearFilters();
        // Filters are cleared and the search text is emptied if present, so the note is not hidden
        // from the list it is opened in.
        if (List.Search.Text.Length > 0) List.Search.Clear();
        ShowView(view);
        // The list is reloaded with the note selected, and then the pane shows it.
        List.Reload(id);
        Pane.Show(id, true);
    }

    public void NewNote()
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        // From a page, or from the Bin, Archive, Reminders or Favourites views, this moves to the
        // current notebook or, failing that, to All. Tag and notebook views are kept. Pane.New
        // then receives the filter's notebook, which is 0 outside a notebook view.
        if (!ReferenceEquals(_content.Child, _notes) ||
            List.Q.View is "bin" or "archive" or "reminders" or "favourites")
            ShowView(_key.StartsWith("book:") ? _key : "all");
        List.Select(0);
        Pane.New(List.Q.Notebook);
    }

    public void OpenSearch()
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        // Search always runs in All. Focus is queued at Input priority so it runs after the
        // dispatcher's higher-priority layout and render work for the view switch.
        if (!ReferenceEquals(_content.Child, _notes) || _key != "all")
            ShowView("all");
        Dispatcher.BeginInvoke(List.FocusSearch, DispatcherPriority.Input);
    }

    public void ApplyLook() => Pane.ApplyLook();

    public void Tick()
    {
        bool full = Licensing.Full;
        int bad = App.Keys.Problems.Count;
        // Priority order: an unlicensed state comes first, then shortcuts that could not be
        // registered, then Ready. For example, 2 problems read "2 shortcuts could not be taken.
        // See Settings."
        _statusDot.Fill = !full ? Kit.Watch : bad > 0 ? Kit.Watch : Kit.Good;
        _status.Text = !full ? "Stopped: needs a licence"
            : bad > 0 ? $"{bad} {(bad == 1 ? "shortcut" : "shortcuts")} could not be taken. See Settings."
            : App.Combo("new").Length > 0 ? "Ready  ·  " + App.Combo("new") + " for a new note"
            : "Ready";
        // ShowLicence runs again when the licence state has flipped since it last ran, or when the
        // label text no longer matches the current status.
        if (full != _wasFull || _licence.Text != Licensing.ShortLabel(Licensing.Status)) ShowLicence();
    }
}
