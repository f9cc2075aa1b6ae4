/*
 * Stacks cards in one borderless, topmost window that does not take focus and is pinned to the
 * bottom-right of the work area. Card adds a card, shows the window and places it again once
 * layout has run; Remove takes a card out and hides the window when none are left. Say builds a
 * card that removes itself after a timer. Remind builds a card tracked by note id in _reminders,
 * and its buttons close it and report the choice through App.Reminder. Closing only hides the
 * window unless Quitting is set.
 */
using System.ComponentModel; using System.Windows; using System.Windows.Controls;
using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Effects; using System.Windows.Threading;
using Jot.Core;

namespace Jot.Ui;

/// <summary>
/// Small cards in the corner of the screen that don't take the keyboard and stay on top: reminders,
/// and short messages that go away on their own.
/// </summary>
public sealed class Toasts : Window
{
    private readonly StackPanel _stack = new();
    private readonly Dictionary<long, Border> _reminders = new();
    private readonly long _startedAt = Clock.Now;   // reminders due before this run are shown as missed
    /// <summary>
    /// One entry per reminder card shown: the note, its due time, whether it counted as late, and
    /// when it appeared.
    /// </summary>
    public readonly List<(long Note, long Due, bool Late, long At)> History = new();

    public bool Quitting;
    /// <summary>
    /// Ids of the notes whose reminder cards are on screen.
    /// </summary>
    public IReadOnlyCollection<long> Showing => _reminders.Keys;

    public Toasts()
    {
        Title = "Jot reminders"; WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false;
        Topmost = true; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = new("Segoe UI"); UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Content = _stack;
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            long ex = Native.GetWindowLongPtr(h, -20).ToInt64();
            Native.SetWindowLongPtr(h, -20, new IntPtr(ex | 0x80 | 0x08000000));   // toolwindow + noactivate
        };
        // SizeToContent makes the window grow and shrink with its cards, and placing it again on
        // each size change keeps its bottom-right corner anchored.
        SizeChanged += (_, _) => Place();
        // Unless Quitting is set, closing becomes a hide, so the same window can be shown again.
        Closing += (_, e) => { if (!Quitting) { e.Cancel = true; Hide(); } };
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        // Leaves a gap of 6 between the window and the work area's right and bottom edges.
        Left = area.Right - ActualWidth - 6; Top = area.Bottom - ActualHeight - 6;
    }

    private Border Card(UIElement body)
    {
        var card = new Border
        {
            Width = 360, Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1),
            CornerRadius = new(10), Padding = new(16, 13, 14, 13), Margin = new(14, 6, 10, 10),
            Child = body, Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = .30, Color = Colors.Black },
        };
        _stack.Children.Add(card);
        if (!IsVisible) Show();
        // ActualWidth and ActualHeight include the new card only after layout, so placing is
        // deferred to Loaded priority.
        Dispatcher.BeginInvoke(Place, DispatcherPriority.Loaded);
        return card;
    }

    private void Remove(Border card)
    {
        _stack.Children.Remove(card);
        if (_stack.Children.Count == 0) Hide();
    }

    /// <summary>A card that says something and goes away on its own.</summary>
    public void Say(string title, string text, string? action = null, Action? act = null, int seconds = 5)
    {
        var body = Kit.Stack(4, Kit.T(title, 13.5, null, true), Kit.T(text, 12.5, Kit.Dim, false, true));
        Border? card = null;
        // A link is added only when both a label and an action are given. The lambda captures the
        // card variable, which is assigned below before any click can happen.
        if (action != null && act != null)
        {
            var link = Kit.Link(action, () => { if (card != null) Remove(card); act(); }, 12.5);
            link.Margin = new(0, 4, 0, 0); body.Children.Add(link);
        }
        card = Card(body);
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // The timer stops on its first tick. If the link already removed the card, this Remove
        // finds nothing to take out.
        t.Tick += (_, _) => { t.Stop(); Remove(card); };
        t.Start();
    }

    /// <summary>A reminder card that stays until it is opened, snoozed or done.</summary>
    public void Remind(Note n)
    {
        // A note that already has a card is not shown twice; the existing card stays.
        if (_reminders.ContainsKey(n.Id)) return;
        long due = n.DueAt;
        // Due more than 30 before this run started, or more than 600 before now, counts as missed;
        // a reminder due during the run and shown on time is not.
        bool late = due < _startedAt - 30 || Clock.Now - due > 600;   // due before this run, or more than ten minutes ago

        History.Add((n.Id, due, late, Clock.Now));

        var head = new DockPanel();
        var bell = Bits.Glyph("\uEA8F", 14, Kit.Accent); bell.Margin = new(0, 0, 8, 0);
        head.Children.Add(bell);
        head.Children.Add(Kit.T(late ? "Missed reminder" : "Reminder", 12, late ? Kit.Watch : Kit.Accent, true));
        var title = Kit.T(n.Title.Length > 0 ? n.Title : "Untitled note", 14.5, null, true, true);
        title.MaxHeight = 60;
        string when = (late ? "Was due " : "Due ") + Fmt.Due(due)
                      + (Reminders.RuleName(n.Rule) is { Length: > 0 } r ? "  ·  repeats " + r : "");
        var sub = Kit.T(when, 12, Kit.Dim, false, true);
        Border? card = null;
        // Forgets the id as well as removing the card, so the same note can remind again later.
        void Close() { if (card != null) Remove(card); _reminders.Remove(n.Id); }
        // Open reports the reminder as done and then opens the note.
        var open = Kit.Btn("Open", () => { Close(); App.Reminder(n.Id, "done"); App.OpenMain(n.Id); });
        // The button is created with an empty action, and the menu is wired afterwards, because
        // the menu is anchored to the snooze button itself and so needs it to exist first.
        var snooze = Kit.Btn("Snooze", () => { }, ghost: true);
        snooze.Click += (_, _) => Bits.Menu(snooze, new[]
        {
            ("10 minutes", (Action)(() => { Close(); App.Reminder(n.Id, "10m"); })),
            ("1 hour",     () => { Close(); App.Reminder(n.Id, "1h"); }),
            ("Tomorrow",   () => { Close(); App.Reminder(n.Id, "tomorrow"); }),
        }, System.Windows.Controls.Primitives.PlacementMode.Top);
        var done = Kit.Btn("Done", () => { Close(); App.Reminder(n.Id, "done"); }, ghost: true);
        foreach (var b in new[] { open, snooze, done }) { b.Margin = new(0, 0, 8, 0); b.FontSize = 12.5; }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
        row.Children.Add(open); row.Children.Add(snooze); row.Children.Add(done);
        card = Card(Kit.Stack(5, head, title, sub, row));
        _reminders[n.Id] = card;
    }

    public void Drop(long note)
    {
        // Does nothing for a note that has no card.
        if (_reminders.Remove(note, out var card)) Remove(card);
    }

    public void DropAll()
    {
        // Removes every card at once, including cards made by Say, and hides the window.
        _reminders.Clear(); _stack.Children.Clear(); Hide();
    }
}
