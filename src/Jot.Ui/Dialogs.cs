/*
 * Collects timing samples and builds small modal dialogs in the app's theme. Perf keeps two sample
 * lists, and both adding and summarising lock the list itself, so the two do not interleave.
 * Dialog lays out a heading, a body, a note line and a right-aligned button row. Callers fill the
 * body with Add and the row with AddButton, then call Ask, which blocks in ShowDialog. Confirm,
 * Tell and Prompt keep their result in a local that a button handler sets before closing, and read
 * it after Ask returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Jot.Ui;

/// <summary>
/// Timing samples in milliseconds, with a one-line summary of each list.
/// </summary>
public static class Perf
{
    public static readonly List<double> Shown = new();
    public static readonly List<double> Painted = new();

    public static void Add(List<double> list, double ms) { lock (list) { list.Add(ms); } }

    public static string Stats(List<double> list)
    {
        lock (list)
        {
            if (list.Count == 0) return "no samples";
            var s = list.OrderBy(x => x).ToList();
            // Stats sorts a copy. With 10 samples the median is index 5, the upper of the middle
            // pair, and p95 is index min(9, 9) = 9, which is the max. With 100 samples p95 is
            // index 95.
            return $"n={s.Count} median={s[s.Count / 2]:0.0} ms p95={s[Math.Min(s.Count - 1, (int)(s.Count * 0.95))]:0.0} ms max={s[^1]:0.0} ms";
        }
    }
}

/// <summary>
/// A small modal dialog in the app's own colours: a title, a body, a line
/// for notes and a row of buttons on the right.
/// </summary>
public class Dialog : Window
{
    protected readonly StackPanel Body = new();
    protected readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal,
                                                    HorizontalAlignment = HorizontalAlignment.Right,
                                                    Margin = new Thickness(0, 20, 0, 0) };
    /// <summary>
    /// The note stays collapsed until Say gets non-empty text. It is red for problems and the good
    /// colour otherwise.
    /// </summary>
    protected readonly TextBlock Note = Kit.T("", 12.5, Kit.Bad, false);

    public Dialog(string title, double width = 460)
    {
        Title = title; Width = width;
        SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // If an owner is visible this becomes a child of it; otherwise the
        // window shows where it asks.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI"); UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Bits.ThemedTitleBar(this);

        var heading = Kit.T(title, 18, bold: true);
        heading.Margin = new Thickness(0, 0, 0, 12);
        Note.Margin = new Thickness(0, 12, 0, 0);
        Note.Visibility = Visibility.Collapsed;
        Content = new StackPanel { Margin = new Thickness(24, 20, 24, 22), Children =
        {
            heading,
            Body, Note, Buttons,
        }};

        // Escape closes the dialog.
        PreviewKeyDown += Window_KeyDown;
    }

    protected void Add(UIElement el, double gap = 12)
    {
        // The gap is added to the element's existing top margin, but not for the first child, so
        // no space appears above the body.
        if (el is FrameworkElement f && Body.Children.Count > 0)
            f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
        Body.Children.Add(el);
    }

    protected Button AddButton(string text, Action click, bool ghost = false)
    {
        var b = Kit.Btn(text, click, ghost); b.Margin = new Thickness(10, 0, 0, 0);
        Buttons.Children.Add(b); return b;
    }

    protected void Say(string text, bool problem = true)
    {
        Note.Text = text; Note.Foreground = problem ? Kit.Bad : Kit.Good;
        Note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool? Ask(Window? owner)
    {
        // A visible owner is used as the parent. Without one, the dialog centres on screen, shows
        // in the taskbar and stays on top so it is not lost behind other windows.
        if (owner != null && owner.IsVisible) Owner = owner;
        else { WindowStartupLocation = WindowStartupLocation.CenterScreen; ShowInTaskbar = true; Topmost = true; }
        return ShowDialog();
    }

    private void Window_KeyDown(object _, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; Close(); }
    }

    public static bool Confirm(Window? owner, string title, string text, string yes, bool danger = false)
    {
        var d = new Dialog(title, 460);
        d.Add(Kit.T(text, 13.5, Kit.Dim), 12);
        // This stays false when the dialog closes by Cancel, Escape or the title bar, so only the
        // confirm button returns true.
        bool ok = false;
        d.AddButton("Cancel", d.Close, ghost: true);
        var go = d.AddButton(yes, () => { ok = true; d.Close(); });
        // Focus starts on the confirm button rather than Cancel.
        d.Loaded += (_, _) => go.Focus();
        d.Ask(owner);
        return ok;
    }

    public static void Tell(Window? owner, string title, string text)
    {
        var d = new Dialog(title, 460);
        d.Add(Kit.T(text, 13.5, Kit.Dim), 12);
        d.AddButton("OK", d.Close);
        d.Ask(owner);
    }

    public static string? Prompt(Window? owner, string title, string label,
                                 string initial = "", string ok = "OK")
    {
        var d = new Dialog(title, 460);
        var box = Kit.Input(0, initial);
        d.Add(Kit.Field(label, box), 12);
        string? result = null;
        d.AddButton("Cancel", d.Close, ghost: true);
        // Blank or whitespace-only text leaves the dialog open, so Prompt returns null only when
        // the dialog is dismissed. The result is trimmed: "  Notes " gives "Notes".
        d.AddButton(ok, () => { if (box.Text.Trim().Length == 0) return; result = box.Text.Trim(); d.Close(); });
        // Enter in the box commits the same way as the OK button, and does nothing while the text
        // is blank.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter && box.Text.Trim().Length > 0) { result = box.Text.Trim(); d.Close(); } };
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        d.Ask(owner);
        return result;
    }
}
