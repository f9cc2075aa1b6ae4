/*
 * Shows one note as a borderless desktop window whose position, size, colour, opacity, on-top flag
 * and rolled-up flag live in a StickyState loaded from App.Data and written back later. The
 * constructor builds the head (the title plus buttons shown only on hover) over the editor, binds
 * the editor to the note through NoteBinding, and calls Apply to push the state onto the window.
 * Each toggle changes _state, calls Apply, then calls SaveSoon, and moves and resizes also call
 * SaveSoon. SaveNow copies the window's geometry into _state before saving it. App.Data.Changed
 * closes the window once the note is deleted, locked or no longer sticky.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Documents;
using System.Windows.Input; using System.Windows.Media; using System.Windows.Threading;
using Jot.Core;

namespace Jot.Ui;

/// <summary>
/// A sticky note pinned to the desktop: its own small window, editable in place, rolled up to its
/// title or not, kept on top or not, solid or see-through. The head shows the title (the first line)
/// and the body sits beneath it.
/// </summary>
public sealed class StickyWindow : Window
{
    /// <summary>
    /// Height of the title strip; a rolled-up note is exactly this tall.
    /// </summary>
    private const double HeadHeight = 30;
    /// <summary>
    /// StickyState.Colour indexes this array, with one background for the dark theme and one for
    /// the light theme.
    /// </summary>
    private static readonly (string Name, string Dark, string Light)[] Papers =
    {
        ("Yellow", "#4A4216", "#FFF2AB"), ("Green", "#1F4029", "#CFEFC6"),
        ("Blue",   "#1C3652", "#CFE5FB"), ("Pink",  "#4E2333", "#FBD3DE"),
        ("Purple", "#37294F", "#E4D6FB"), ("Grey",  "#2D2D38", "#ECECF1"),
    };

    public readonly long NoteId;
    private readonly NoteEditor _ed = new();
    private readonly NoteBinding _binding;
    private readonly StickyState _state;
    private readonly Border _paper;
    private readonly TextBlock _title;
    private readonly StackPanel _buttons;
    private readonly Bits.IconButton _top, _see, _roll;
    /// <summary>
    /// Debounce: SaveSoon restarts this timer each time, so a drag that raises many LocationChanged
    /// events saves once, 600 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _save = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// False while the constructor sets the window's geometry and calls Apply, so the
    /// LocationChanged and SizeChanged those raise save nothing.
    /// </summary>
    private bool _ready;
    public bool Quitting;

    public StickyWindow(long id, int index)
    {
        NoteId = id;
        Title = "Jot sticky note"; WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false;
        ResizeMode = ResizeMode.CanResizeWithGrip; MinWidth = 150; MinHeight = HeadHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = new("Segoe UI"); UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // A note with no saved state gets a cascaded default picked by its index.
        _state = App.Data.GetSticky(id) ?? Default(index);
        if (!OnAScreen(_state))   // the screen it was left on is gone
        {
            // Only the position is reset; the saved size, colour and flags are kept.
            var d = Default(index); _state.X = d.X; _state.Y = d.Y;
        }
        Left = _state.X; Top = _state.Y; Width = Math.Max(MinWidth, _state.W);
        // A rolled note opens at head height; otherwise it is at least 80 tall, the same floor
        // Apply uses.
        Height = _state.Rolled ? HeadHeight : Math.Max(80, _state.H);

        _binding = new NoteBinding(_ed);
        _ed.Padding = new(10, 2, 2, 8);
        _ed.SetLook(App.S.Font, Math.Max(11, App.S.FontSize - 1.5));
        // Keeps the head's title in step with the first line while the user types.
        _ed.TextChanged += (_, _) => ShowTitle();

        // Hidden rather than Collapsed, so the buttons keep their space and the title does not
        // reflow as the mouse enters or leaves.
        _buttons = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Hidden };
        Bits.IconButton B(string glyph, string tip, Action click)
        { var b = new Bits.IconButton(glyph, tip, 24, 11); b.Click += click; _buttons.Children.Add(b); return b; }
        B("\uE790", "Colour", PickColour);
        _top = B("\uE840", "Always on top", () => { _state.Top = !_state.Top; Apply(); SaveSoon(); });
        // Works as a two-way switch: any alpha below 1 goes back to solid, and solid goes to 0.55.
        _see = B("\uE7B3", "See-through", () => { _state.Alpha = _state.Alpha < 1.0 ? 1.0 : 0.55; Apply(); SaveSoon(); });
        _roll = B("\uE70E", "Roll up to the title", () => { _state.Rolled = !_state.Rolled; Apply(); SaveSoon(); });
        B("\uE8A7", "Open in the main window", () => App.OpenMain(NoteId));
        B("\uE711", "Take off the desktop (the note stays in Jot)", () => App.Stick(NoteId, false));

        _title = Kit.T("", 12, null, true);
        _title.Margin = new(11, 0, 6, 0); _title.VerticalAlignment = VerticalAlignment.Center;
        var head = new DockPanel { Height = HeadHeight, Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        DockPanel.SetDock(_buttons, Dock.Right);
        _buttons.Margin = new(0, 0, 4, 0); _buttons.Cursor = Cursors.Arrow;
        head.Children.Add(_buttons); head.Children.Add(_title);
        head.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click rolls or unrolls the note instead of starting a drag.
            if (e.ClickCount == 2) { _state.Rolled = !_state.Rolled; Apply(); SaveSoon(); return; }
            // DragMove throws InvalidOperationException when the left button is no longer down; in
            // that case no drag happens.
            try { DragMove(); } catch (InvalidOperationException) { }
        };

        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top); body.Children.Add(head);
        body.Children.Add(_ed);
        _paper = new() { CornerRadius = new(8), BorderThickness = new(1), Child = body };
        Content = _paper;
        MouseEnter += (_, _) => _buttons.Visibility = Visibility.Visible;
        MouseLeave += (_, _) => _buttons.Visibility = Visibility.Hidden;

        LocationChanged += (_, _) => SaveSoon();
        SizeChanged += (_, _) => SaveSoon();
        Deactivated += (_, _) => _binding.Settle(true);
        _save.Tick += (_, _) => SaveNow();
        Kit.ThemeChanged += Paint;
        // MakeToolWindow needs the native handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => Native.MakeToolWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // Saves the geometry first, then detaches the binding and unhooks the static ThemeChanged
        // event so the closed window is no longer repainted.
        Closing += (_, _) => { SaveNow(); _binding.Detach(); Kit.ThemeChanged -= Paint; };
        App.Data.Changed += OnChanged;
        Closed += (_, _) => App.Data.Changed -= OnChanged;

        // The note is opened before ShowTitle reads the editor. Apply then sizes the window while
        // _ready is still false, so nothing is saved yet.
        _binding.Open(id);
        ShowTitle();
        Apply();
        _ready = true;
    }

    /// <summary>Somewhere you can see, at the size it's about to be: not hidden on a screen that's gone.</summary>
    private static StickyState Default(int index)
    {
        // Cascades down and left from the work area's top-right corner: index 0 sits at Right−300,
        // Top+40, index 3 at Right−384, Top+124, and index 8 wraps back to index 0's spot. The
        // colour cycles through Papers, so index 7 gets Green.
        var w = SystemParameters.WorkArea;
        int n = index % 8;
        return new() { X = w.Right - 300 - n * 28, Y = w.Top + 40 + n * 28, W = 260, H = 240, Colour = index % Papers.Length };
    }

    private static bool OnAScreen(StickyState s)
    {
        // Saved positions are in WPF device-independent units while Screen uses pixels, so they
        // are scaled by the primary DPI over 96, or by 1 if that lookup throws.
        double dpi = 1;
        try { using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero); dpi = g.DpiX / 96.0; } catch (Exception) { }
        // Probes a 60×20 patch just inside the head's top-left corner. At 150%, a note at (100,
        // 50) probes from (170, 80). The note counts as visible if any screen's working area
        // overlaps that patch.
        var probe = new System.Drawing.Rectangle((int)(s.X * dpi) + 20, (int)(s.Y * dpi) + 5, 60, 20);
        return System.Windows.Forms.Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(probe));
    }

    private void OnChanged(long id)
    {
        // An id of 0 is treated like this note's own id and also leads to a recheck.
        if (id != NoteId && id != 0) return;
        // Runs on the window's dispatcher, so the lookup and the close happen on the UI thread
        // whichever thread raised Changed.
        Dispatcher.BeginInvoke(() =>
        {
            var n = App.Data.Get(NoteId);
            if (n is null || n.Deleted > 0 || n.Locked || !n.Sticky) App.CloseSticky(NoteId);
        });
    }

    public StickyState State => _state;
    public NoteEditor Editor => _ed;

    private void ShowTitle()
    {
        string t = Markdown.Title(_ed.Body);
        // An empty first line falls back to a placeholder, so the head never goes blank.
        _title.Text = t.Length > 0 ? t : "Sticky note";
    }

    private void Paint()
    {
        // Clamping turns an out-of-range stored index into the first or last paper instead of
        // throwing.
        var paper = Papers[Math.Clamp(_state.Colour, 0, Papers.Length - 1)];
        string c = Kit.IsDark ? paper.Dark : paper.Light;
        _paper.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
        // The border is white on the dark theme and black on the light one, at alpha 70 of 255.
        _paper.BorderBrush = new SolidColorBrush(Color.FromArgb(70, Kit.IsDark ? (byte)255 : (byte)0,
                                                                   Kit.IsDark ? (byte)255 : (byte)0, Kit.IsDark ? (byte)255 : (byte)0));
    }

    private void Apply()
    {
        // Pushes each field of _state onto the window and onto the three toggle buttons.
        Paint();
        Topmost = _state.Top;
        Opacity = _state.Alpha;
        _top.On = _state.Top;
        _see.On = _state.Alpha < 1.0;
        _roll.On = _state.Rolled;
        _roll.Set(_state.Rolled ? "\uE70D" : "\uE70E", _state.Rolled ? "Unroll" : "Roll up to the title");
        // Rolling up collapses the editor and turns off resizing so the window stays head-high.
        // Unrolling restores the saved H, with a floor of 80.
        _ed.Visibility = _state.Rolled ? Visibility.Collapsed : Visibility.Visible;
        ResizeMode = _state.Rolled ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        // MinHeight is set before Height, because Height cannot go below an older MinHeight of 80.
        if (_state.Rolled) { MinHeight = HeadHeight; Height = HeadHeight; }
        else { MinHeight = 80; Height = Math.Max(80, _state.H); }
    }

    private void PickColour()
    {
        var items = new List<(string Name, Action Do)>();
        for (int i = 0; i < Papers.Length; i++)
        {
            // A copy is made on each pass, because the loop variable i is shared and each menu
            // item's lambda must capture its own index.
            int at = i;
            items.Add((Papers[i].Name, () => { _state.Colour = at; Paint(); SaveSoon(); }));
        }
        Bits.Menu(_buttons, items, System.Windows.Controls.Primitives.PlacementMode.Bottom);
    }

    private void SaveSoon() { if (!_ready) return; _save.Stop(); _save.Start(); }
    private void SaveNow()
    {
        // Stops the timer first, so a direct save such as the one on Closing is not repeated by a
        // pending tick.
        _save.Stop();
        if (!_ready) return;
        _state.X = Left; _state.Y = Top; _state.W = Width;
        // Height is not recorded while rolled, so H keeps the unrolled height for the next unroll.
        if (!_state.Rolled) _state.H = Height;
        App.Data.SaveSticky(NoteId, _state);
    }
}
