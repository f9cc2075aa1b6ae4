using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Jot.Ui;

/// <summary>
/// Shared pieces of interface.  They read the theme brushes rather than
/// carrying their own colours.
/// </summary>
public static class Bits
{
    private static readonly FontFamily Icons = new("Segoe MDL2 Assets");

    /// <summary>
    /// Ask DWM for a title bar that matches the current theme, and ask again
    /// whenever the theme changes while the window is open.
    /// </summary>
    public static void ThemedTitleBar(Window w)
    {
        // The handle does not exist before SourceInitialized, so the first Apply waits for it.
        w.SourceInitialized += (_, _) => Apply();
        Kit.ThemeChanged += Apply;
        // Unsubscribing on Closed stops the static event keeping the window alive and calling
        // Apply on a closed window.
        w.Closed += (_, _) => Kit.ThemeChanged -= Apply;

        void Apply()
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // Apply can be raised by a theme change before this window has a handle.
                if (h == IntPtr.Zero) return;
                int dark = Kit.IsDark ? 1 : 0;
                // 4 is the byte size of the int passed by ref. A non-zero HRESULT means the
                // attribute was refused, so the other id is tried.
                if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0)
                    DwmSetWindowAttribute(h, 19, ref dark, 4);   // older builds
            }
            catch (Exception) { }
        }
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// A password box that sits in a bordered box like the text fields do.
    /// The border takes the accent colour while the box has keyboard focus.
    /// </summary>
    public static (Border box, PasswordBox pw) Secret(double width = 300)
    {
        var pw = new PasswordBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Kit.Fg,
            CaretBrush = Kit.Fg, FontSize = 14, Padding = new Thickness(0),
        };
        var box = new Border
        {
            Width = width, HorizontalAlignment = HorizontalAlignment.Left,
            Background = (Brush)Application.Current.Resources["Input"],
            BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 6, 7, 6),
            Child = pw,
        };
        pw.GotKeyboardFocus += (_, _) => box.BorderBrush = Kit.Accent;
        pw.LostKeyboardFocus += (_, _) => box.BorderBrush = Kit.Line;
        return (box, pw);
    }

    /// <summary>A glyph button that looks like a control rather than static text.</summary>
    public sealed class IconButton : Border
    {
        private readonly TextBlock _glyph;
        private bool _on;
        public event Action? Click;

        public IconButton(string glyph, string tip, double size = 30, double glyphSize = 14)
        {
            Width = Height = size;
            CornerRadius = new CornerRadius(6);
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            ToolTip = tip;
            // Not focusable, so clicking it leaves keyboard focus where it was, for example in an
            // editor.
            Focusable = false;
            Child = _glyph = Glyph(glyph, glyphSize);
            MouseEnter += (_, _) => Background = Kit.Panel2;
            MouseLeave += (_, _) => Background = Brushes.Transparent;
            // Handling the press keeps it from reaching parent elements; the click itself fires on
            // release.
            MouseLeftButtonDown += (_, e) => e.Handled = true;
            MouseLeftButtonUp += (_, e) => { e.Handled = true; Click?.Invoke(); };
        }

        /// <summary>
        /// Only recolours the glyph. Hover backgrounds are unaffected.
        /// </summary>
        public bool On { get => _on; set { _on = value; _glyph.Foreground = value ? Kit.Accent : Kit.Dim; } }

        public void Set(string glyph, string tip) { _glyph.Text = glyph; ToolTip = tip; }

        /// <summary>Fire the click from code.</summary>
        public void Press() => Click?.Invoke();
    }

    public static TextBlock Glyph(string glyph, double size = 14, Brush? fg = null)
        => new()
        {
            Text = glyph, FontFamily = Icons, FontSize = size,
            Foreground = fg ?? Kit.Dim,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    /// <summary>
    /// A dropdown drawn in the app's own colours.  It opens against the
    /// target and closes when the user clicks elsewhere.
    /// </summary>
    public static Popup Drop(UIElement target, UIElement content,
                             PlacementMode placement = PlacementMode.Bottom)
    {
        var popup = new Popup
        {
            StaysOpen = false, AllowsTransparency = true,
            Placement = placement, PlacementTarget = target,
            VerticalOffset = 4,
            Child = new Border
            {
                Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 8, 8),     // room for the shadow
                Child = content,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 10, ShadowDepth = 2, Opacity = 0.25, Color = Colors.Black,
                },
            },
        };
        TextOptions.SetTextFormattingMode(popup.Child, TextFormattingMode.Display);
        // Returned already open. StaysOpen = false closes it on a click outside.
        popup.IsOpen = true;
        return popup;
    }

    /// <summary>
    /// A flat list of actions as a dropdown.  Items are (label, action);
    /// a null action makes a heading, and empty label/"-" a separator.
    /// Labels starting with "!" draw in the bad colour.
    /// </summary>
    public static Popup Menu(UIElement target,
                             IEnumerable<(string label, Action? act)> items,
                             PlacementMode placement = PlacementMode.Bottom)
    {
        var body = new StackPanel { MinWidth = 190 };
        // Assigned at the return below. Rows capture the variable, so by the time one is clicked
        // it refers to this popup.
        Popup? popup = null;

        foreach (var (label, act) in items)
        {
            if (act == null)
            {
                // Only null-action items can be separators or headings. A "-" with an action is an
                // ordinary clickable row.
                body.Children.Add(label.Length == 0 || label == "-"
                    ? new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(6, 4, 6, 4) }
                    : new TextBlock
                    {
                        Text = label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        Foreground = Kit.Faint, Margin = new Thickness(10, 6, 10, 3),
                    });
                continue;
            }
            // The "!" marker is stripped from the text shown. A label of just "!" shows empty.
            bool red = label.StartsWith('!');
            var row = new Border
            {
                Padding = new Thickness(10, 6, 14, 6), CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Child = Kit.T(red ? label[1..] : label, 13, red ? Kit.Bad : null, wrap: false),
            };
            row.MouseEnter += (_, _) => row.Background = Kit.Panel2;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            // The menu closes before the action runs, so the action can open a dialog or another
            // popup without this one on top.
            row.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (popup != null) popup.IsOpen = false; act(); };
            body.Children.Add(row);
        }

        var scroll = new ScrollViewer { Content = body, MaxHeight = 460,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return popup = Drop(target, scroll, placement);
    }

    /// <summary>A rounded yes/no switch.</summary>
    public sealed class Chip : Border
    {
        private readonly TextBlock _text;
        private bool _on;
        public event Action<bool>? Toggled;

        public Chip(string text)
        {
            CornerRadius = new CornerRadius(12); BorderThickness = new Thickness(1);
            Padding = new Thickness(10, 3, 10, 4); Margin = new Thickness(0, 0, 6, 0);
            Cursor = Cursors.Hand;
            Child = _text = new TextBlock { Text = text, FontSize = 11.5 };
            // Toggled fires only on a click. Setting On from code repaints without raising it.
            MouseLeftButtonUp += (_, e) => { e.Handled = true; On = !On; Toggled?.Invoke(On); };
            Paint();
        }

        public bool On { get => _on; set { _on = value; Paint(); } }
        public string Text { set => _text.Text = value; }

        private void Paint()
        {
            Background = _on ? (Brush)Application.Current.Resources["Selected"] : Brushes.Transparent;
            BorderBrush = _on ? Kit.Accent : Kit.Line;
            _text.Foreground = _on ? Kit.Accent : Kit.Dim;
        }
    }
}
