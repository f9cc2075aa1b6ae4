/*
 * A borderless, topmost popup with no taskbar entry, used to jot a note quickly, built in code
 * around a NoteEditor that a NoteBinding ties to stored notes. ShowFor chooses what backs the
 * editor: a new note, the scratchpad, or the last note if it still exists and is not locked. It
 * then centres the window on the screen in use and pulls it to the foreground. Toggle hides the
 * window instead when the same mode is asked for again. Escape, the close button, a Closing
 * request and losing focus after having had it all end in HideNow, which closes the binding and
 * empties the editor. Perf records the time from the key press to the show and to the first
 * painted frame.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jot.Core;

namespace Jot.Ui;

public sealed class CaptureWindow : Window
{
    private readonly NoteEditor _ed;
    private readonly NoteBinding _binding;
    private readonly TextBlock _title;
    private readonly TextBlock _hint;
    private readonly TextBlock _placeholder;
    private readonly DockPanel _head;
    private readonly Border _frame;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// _showing is kept apart from the window's own visibility. Prime shows and hides the window
    /// without setting it, so focus handling and HideNow ignore that warm-up.
    /// </summary>
    private bool _showing;
    /// <summary>
    /// Set only once this window is really the foreground window. Deactivated therefore cannot hide
    /// a popup that never got focus.
    /// </summary>
    private bool _hadFocus;
    /// <summary>
    /// True only while HideNow closes the binding; Deactivated does nothing during that time.
    /// </summary>
    private bool _busy;
    private long _shownAt;
    /// <summary>
    /// ShowFor returns at once until Allowed is true. Quitting lets Closing really close the window
    /// instead of hiding it.
    /// </summary>
    public bool Allowed;
    public bool Quitting;
    /// <summary>
    /// Holds "new", "scratch" or "last", the modes ShowFor handles.
    /// </summary>
    private string _mode = "new";

    public bool Showing => _showing;
    public long NoteId => _binding.Id;
    public NoteEditor Editor => _ed;
    public string Mode => _mode;

    public CaptureWindow()
    {
        _ed = new NoteEditor();
        _title = Kit.T("New note", 12, Kit.Dim, true);
        _hint = Kit.T("", 11.5, Kit.Faint);
        _placeholder = Kit.T("Type a thought…", 15, Kit.Faint);
        _head = new DockPanel { Margin = new Thickness(14, 8, 8, 0) };

        Title = "Jot";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        _binding = new NoteBinding(_ed);
        _binding.Created += _ => _title.Text = "New note  ·  saved";
        // Appends the suffix only once, however often saves happen.
        _binding.Saved += () => { if (!_title.Text.EndsWith("saved")) _title.Text += "  ·  saved"; };

        var open = new Bits.IconButton("\uE8A7", "Open in the main window", 26, 12);
        open.Click += () =>
        {
            // The id is read before HideNow closes the binding. An id of 0 means there is no note,
            // so OpenMain receives null.
            var id = _binding.Id;
            HideNow();
            App.OpenMain(id != 0 ? id : null);
        };
        var close = new Bits.IconButton("\uE711", "Close (Esc). Everything typed is already saved.", 26, 11);
        close.Click += HideNow;
        // Both buttons dock right. Close is added first and sits at the far edge, open goes to its
        // left, and the title, added last, fills the remaining space.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(open, Dock.Right);
        _title.VerticalAlignment = VerticalAlignment.Center;
        _head.Children.Add(close);
        _head.Children.Add(open);
        _head.Children.Add(_title);

        _hint.Margin = new Thickness(16, 0, 16, 9);
        _hint.Text = "Esc or click away to close  ·  saved as you type  ·  Ctrl+Enter ticks a box";

        // The placeholder is pinned to the same corner the document's first text begins in.
        _placeholder.Margin = new Thickness(18, 9, 0, 0);
        // The placeholder shares the editor's Grid cell, so it ignores the mouse and clicks reach
        // the editor below it.
        _placeholder.IsHitTestVisible = false;

        _ed.Padding = new Thickness(16, 8, 6, 8);
        _ed.TextChanged += delegate
        {
            _placeholder.Visibility = _ed.Document.TextLength == 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        var editorStrip = new Grid();
        editorStrip.Children.Add(_ed);
        editorStrip.Children.Add(_placeholder);

        var body = new DockPanel();
        DockPanel.SetDock(_head, Dock.Top);
        DockPanel.SetDock(_hint, Dock.Bottom);
        body.Children.Add(_head);
        body.Children.Add(_hint);
        body.Children.Add(editorStrip);

        _frame = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(18, 10, 18, 26),
            Child = body,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 6, Direction = 270, Opacity = .35, Color = Colors.Black },
        };
        Content = _frame;

        // The native handle is created before the first Show so that _hwnd can be compared with
        // the foreground window from the start.
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; HideNow(); }
        };
        Activated += (_, _) => { if (_showing && Native.GetForegroundWindow() == _hwnd) _hadFocus = true; };
        Deactivated += (_, _) =>
        {
            // Hides on focus loss only while shown, after real focus, outside HideNow, and when
            // the editor's context menu is not open.
            if (_showing && _hadFocus && !_busy && !_ed.ContextMenu.IsOpen) HideNow();
        };
        Closing += (_, e) =>
        {
            // Any other close request is cancelled and turned into a hide, so the window object is
            // reused.
            if (Quitting) return;
            e.Cancel = true;
            HideNow();
        };
        ApplyLook();
    }

    public void ApplyLook()
    {
        bool c = App.S.Compact;
        // The window is the note box plus a drop-shadow margin on every side.
        Width = (c ? 400 : 540) + 36;
        Height = (c ? 170 : 320) + 36;
        _head.Visibility = _hint.Visibility = c ? Visibility.Collapsed : Visibility.Visible;
        _ed.Padding = c ? new Thickness(12, 10, 4, 8) : new Thickness(16, 8, 6, 8);
        _placeholder.Margin = c ? new Thickness(14, 11, 0, 0) : new Thickness(18, 9, 0, 0);
        _ed.SetLook(App.S.Font, App.S.FontSize);
        _placeholder.FontSize = App.S.FontSize;
    }

    public void Prime()
    {
        // The window is placed far off screen and not activated. Sample markdown is loaded so the
        // editor renders its constructs once, then it is cleared and ShowActivated is restored.
        ShowActivated = false;
        Left = -30000; Top = -30000;
        _ed.Load("# Warm\n\n- [ ] up **the** editor `once` https://example.invalid #tag\n");
        Show();
        UpdateLayout();
        Hide();
        _ed.Load("");
        ShowActivated = true;
    }

    public void Toggle(string mode, long pressedAt = 0)
    {
        // The same mode while showing acts as a hide. A different mode switches the open note in
        // place.
        if (_showing && _mode == mode) { HideNow(); return; }
        ShowFor(mode, pressedAt);
    }
    public void ShowFor(string mode, long pressedAt = 0)
    {
        if (!Allowed) return;
        // A pressedAt of 0 means the timing starts now.
        if (pressedAt == 0) pressedAt = Stopwatch.GetTimestamp();

        long backing = 0;
        if (mode == "scratch") backing = App.Data.ScratchpadId();
        else if (mode == "last")
        {
            backing = App.Data.GetLong("last_note");
            var n = backing != 0 ? App.Data.Get(backing) : null;
            // "last" falls back to a new note if no id is stored or the note is gone or deleted. A
            // locked note opens in the main window instead of here.
            if (n == null || n.Deleted > 0) { backing = 0; mode = "new"; }
            else if (n.Locked) { if (_showing) HideNow(); App.OpenMain(backing); return; }
        }

        // When already showing, the current note is closed before the binding is reused.
        if (_showing) _binding.Close();
        _mode = mode;
        // OpenNew is given a way to create a note rather than an existing id.
        if (backing == 0) { _binding.OpenNew(() => App.Data.Create()); _title.Text = "New note"; }
        else
        {
            _binding.Open(backing);
            _title.Text = mode == "scratch" ? "Scratchpad" : "Carrying on";
            _ed.CaretToEnd();
        }
        _placeholder.Visibility = _ed.Document.TextLength == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Placement and Show happen only on the first appearance, so switching modes while visible
        // keeps the position.
        if (!_showing)
        {
            _showing = true; _hadFocus = false;
            Place();
            Show();
        }
        Native.ForceForeground(_hwnd);
        Activate();
        _ed.Focus();
        Keyboard.Focus(_ed.TextArea);
        if (Native.GetForegroundWindow() == _hwnd) _hadFocus = true;
        Perf.Add(Perf.Shown, Stopwatch.GetElapsedTime(pressedAt).TotalMilliseconds);
        _shownAt = pressedAt;
        // FirstPaint unsubscribes on the first rendered frame, so it records a single Perf.Painted
        // sample per show.
        CompositionTarget.Rendering += FirstPaint;
        // Runs after pending UI work. If the window is still shown but something else holds the
        // foreground, it tries once more to take focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (!_showing || Native.GetForegroundWindow() == _hwnd) return;
            Native.ForceForeground(_hwnd);
            Activate();
            Keyboard.Focus(_ed.TextArea);
            if (Native.GetForegroundWindow() == _hwnd) _hadFocus = true;
        }));
    }

    private void FirstPaint(object? sender, EventArgs e)
    {
        CompositionTarget.Rendering -= FirstPaint;
        Perf.Add(Perf.Painted, Stopwatch.GetElapsedTime(_shownAt).TotalMilliseconds);
    }

    public void HideNow()
    {
        if (!_showing) return;
        _showing = false;
        Hide();
        _busy = true;
        // finally clears _busy even if Close throws.
        try { _binding.Close(); } finally { _busy = false; }
        _ed.Load("");
        // Perf figures are logged only when JOT_PERF is exactly "1".
        if (Environment.GetEnvironmentVariable("JOT_PERF") == "1")
            Log.Write("Perf: appear " + Perf.Stats(Perf.Shown) + "; first paint " + Perf.Stats(Perf.Painted));
    }

    private void Place()
    {
        // The bounds are treated as device pixels, so the DIP size is scaled up and the result
        // scaled back. At a scale of 1.5 on 1920×1080, 576×356 becomes 864×534, so
        // Left=528/1.5=352 and Top=(546×.28)/1.5≈101.9.
        var bounds = Native.ScreenInUse().Bounds;
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (dpi <= 0) dpi = 1;
        var w = Width * dpi;
        var h = Height * dpi;
        Left = (bounds.Left + ((bounds.Right - bounds.Left) - w) / 2.0) / dpi;
        // The window sits 28% of the free height down. Math.Max keeps it from going above the
        // screen top when it is taller than the screen.
        Top = (bounds.Top + Math.Max(0, ((bounds.Bottom - bounds.Top) - h) * .28)) / dpi;
    }
}
