/*
 * Provides three reusable WPF pieces: a dropdown picker, a simple grid table and an abstract page
 * base. Picker shows the label of its current value and opens a popup list of labelled long values
 * when clicked. SetOptions rebuilds that list and Select changes the shown label, while Picked
 * fires only when the user clicks an item. Table puts headers in row 0 and one grid row per string
 * array below them, with an empty-state message, per-cell colours and optional whole-row click
 * targets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Jot.Core;

namespace Jot.Ui;

public sealed class Picker : Border
{
    public long Value { get; private set; }
    /// <summary>
    /// Raised only from an item click, after Select has run; calling Select or SetOptions from code
    /// never raises it.
    /// </summary>
    public event Action<long>? Picked;

    private readonly TextBlock _text = Kit.T("", 13);
    /// <summary>
    /// StaysOpen = false lets a click outside the popup close it, and PlacementTarget, set in the
    /// constructor, anchors it 4 units below the picker.
    /// </summary>
    private readonly Popup _popup = new()
        { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, VerticalOffset = 4 };
    private readonly StackPanel _list = new();
    private List<(string Label, long Value)> _options = new();

    public Picker(double width = 220)
    {
        Width = width;
        HorizontalAlignment = HorizontalAlignment.Left;
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new(1);
        CornerRadius = new(6);
        Padding = new(10, 6, 8, 6);
        Cursor = Cursors.Hand;
        var chev = new TextBlock
        {
            Text = "\uE70D", FontFamily = new("Segoe MDL2 Assets"), FontSize = 10,
            Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new DockPanel();
        DockPanel.SetDock(chev, Dock.Right);
        row.Children.Add(chev);
        row.Children.Add(_text);
        Child = row;

        _popup.PlacementTarget = this;
        _popup.Child = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1),
            CornerRadius = new(6), Padding = new(4), MinWidth = width,
            Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
        };
        // Any left click on the picker opens the list; it closes on an item click or a click
        // elsewhere.
        MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
    }

    public void SetOptions(IEnumerable<(string Label, long Value)> options, long? select = null)
    {
        _options = options.ToList();
        _list.Children.Clear();
        foreach (var (label, value) in _options)
        {
            var item = new Border
            {
                Padding = new(10, 6, 10, 6), CornerRadius = new(4), Background = Brushes.Transparent,
                Child = Kit.T(label, 13),
            };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the click handled keeps it from bubbling further once the item has acted
                // on it.
                e.Handled = true;
                _popup.IsOpen = false;
                Select(value);
                Picked?.Invoke(value);
            };
            _list.Children.Add(item);
        }
        // The previous Value survives a rebuild if the new options still contain it; otherwise the
        // first option wins. Example: Value 5 with options (A,1),(B,2) selects 1. With no options,
        // the default tuple gives Value 0 and an empty label.
        var want = select ?? Value;
        Select(_options.Any(o => o.Value == want) ? want : _options.FirstOrDefault().Value);
    }

    public void Select(long value)
    {
        Value = value;
        // A value not among the options is still stored, but the default tuple's null label shows
        // as an empty string.
        _text.Text = _options.FirstOrDefault(o => o.Value == value).Label ?? "";
    }
}

public sealed class Table : Grid
{
    // Width is a proportional ("*") weight.
    public Table(params (string Head, double Width, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols)
        {
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(c.Width, GridUnitType.Star),
            });
        }
        // Starting with no rows makes a new table show the default empty message.
        SetRows(Array.Empty<string[]>());
    }

    private readonly (string Head, double Width, bool Right)[] _cols;

    /// <summary>Sets the rows and hands the table back, so a table that never changes is written in one expression.</summary>
    public Table Rows(params string[][] rows) { SetRows(rows); return this; }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null,
        string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is always added for headers, even when none are drawn, so data rows and the empty
        // message go at row r + 1.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // No headers row when none of the columns asks for one.
        if (_cols.Any(c => c.Head != ""))
        {
            for (int c = 0; c < _cols.Length; c++)
                Add(Kit.T(_cols[c].Head, 11.5, Kit.Dim, true), 0, c, 0, 8);

            // The rule sits in row 0, aligned to its bottom, drawing one line under all the
            // headers.
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Kit.T(empty, 12.5, Kit.Faint, wrap: true);
            e.Margin = new(0, 10, 0, 4);
            Grid.SetRow(e, 1);
            Grid.SetColumnSpan(e, _cols.Length);
            Children.Add(e);
            return;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (click != null)
            {
                var hit = new Border
                {
                    Background = Brushes.Transparent, CornerRadius = new(4),
                    Margin = new(-6, 3, -6, -4), Cursor = Cursors.Hand,
                };
                // A for-loop variable is shared by every iteration, so the handler captures this
                // copy; capturing r directly would pass rows.Count on every click.
                int row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                Grid.SetRow(hit, r + 1);
                Grid.SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }
            // Rows shorter than the column list leave their trailing cells empty, and strings
            // beyond the last column are ignored.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                Brush? br = color?.Invoke(r, c);
                // A null from the colour callback falls back to Fg for the first column and Dim
                // for the rest.
                br ??= c == 0 ? Kit.Fg : Kit.Dim;
                var tb = Kit.T(rows[r][c], 12.5, br, wrap: wrap);
                // With a click handler, cells ignore hit testing so the mouse reaches the hit
                // border beneath them.
                tb.IsHitTestVisible = click == null;
                Add(tb, r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        t.Margin = new(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}

public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    /// <summary>
    /// Does nothing unless a page overrides it.
    /// </summary>
    public virtual void Shown() { }
}
