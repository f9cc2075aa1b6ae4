/*
 * Renders one note list row from a NoteRow placed in its DataContext, as a title, a preview and a
 * meta line of icons and text. Whenever the DataContext changes, Render rebuilds the inlines of
 * all three TextBlocks from scratch. Marked highlights words from the shared static Terms list in
 * the title. The preview instead takes its highlights from marker characters already embedded in
 * the row's snippet.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Jot.Core;

namespace Jot.Ui;

/// <summary>
/// A note list row. Words in `Terms` are highlighted in the title.
/// </summary>
public sealed class NoteCell : Border
{
    /// <summary>
    /// Shared by every cell and read only during rendering, so edits reach an existing cell on its
    /// next DataContext change.
    /// </summary>
    public static List<string> Terms = new();

    private readonly TextBlock _title = new() { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _preview = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
    private readonly TextBlock _meta = new() { FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private static readonly FontFamily Icons = new("Segoe MDL2 Assets");

    public NoteCell()
    {
        Padding = new Thickness(12, 9, 10, 9);
        Background = Brushes.Transparent;
        var s = new StackPanel();
        s.Children.Add(_title);
        s.Children.Add(_preview);
        s.Children.Add(_meta);
        Child = s;
        DataContextChanged += (_, _) => Render();
    }

    private static void Marked(InlineCollection into, string text, Brush fg)
    {
        into.Clear();
        if (Terms.Count == 0 || text.Length == 0) { into.Add(new Run(text) { Foreground = fg }); return; }

        // Each character covered by any case-insensitive match is flagged, and overlapping matches
        // simply merge. The term.Length check skips empty terms, which would otherwise match at 0
        // forever. The k < hit.Length check keeps writes within the text.
        var hit = new bool[text.Length];
        foreach (var term in Terms)
            for (var i = text.IndexOf(term, StringComparison.CurrentCultureIgnoreCase); i >= 0 && term.Length > 0; i = text.IndexOf(term, i + term.Length, StringComparison.CurrentCultureIgnoreCase))
                for (var k = i; k < i + term.Length && k < hit.Length; k++) hit[k] = true;
        // Consecutive characters with the same flag become one Run, so "Meeting notes" with the
        // term "note" yields "Meeting ", then a highlighted "note", then "s".
        for (var i = 0; i < text.Length;)
        {
            var j = i;
            while (j < text.Length && hit[j] == hit[i]) j++;
            var run = new Run(text[i..j]) { Foreground = fg };
            if (hit[i]) { run.Background = Kit.Alpha(Kit.Watch, 110); run.Foreground = Kit.Fg; }
            into.Add(run);
            i = j;
        }
    }

    private void Render()
    {
        if (DataContext is not NoteRow row) return;

        // An empty title shows placeholder text in the faint brush, and it still goes through
        // Marked.
        Marked(_title.Inlines, row.Title.Length > 0 ? row.Title : "Untitled note", row.Title.Length > 0 ? Kit.Fg : Kit.Faint);

        _preview.Inlines.Clear();
        if (row.Locked)
            _preview.Inlines.Add(new Run("Locked. Open it and type its password to read it.") { Foreground = Kit.Faint });
        else if (row.Snippet is { Length: > 0 } sn && sn.Contains('\u0001'))
        {
            foreach (var seg in sn.Replace('\n', ' ').Split('\u0001'))
            {
                var end = seg.IndexOf('\u0002');
                if (end < 0) { _preview.Inlines.Add(new Run(seg) { Foreground = Kit.Dim }); continue; }
                _preview.Inlines.Add(new Run(seg[..end]) { Foreground = Kit.Fg, Background = Kit.Alpha(Kit.Watch, 110) });
                _preview.Inlines.Add(new Run(seg[(end + 1)..]) { Foreground = Kit.Dim });
            }
        }
        else
            _preview.Inlines.Add(new Run(row.Preview) { Foreground = Kit.Dim });
        // The preview is collapsed only for an unlocked note with neither a preview nor a snippet.
        _preview.Visibility = row.Locked || row.Preview.Length > 0 || row.Snippet is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;

        void Icon(string glyph, Brush fg)
        {
            _meta.Inlines.Add(new Run(glyph + " ") { FontFamily = Icons, FontSize = 10.5, Foreground = fg, BaselineAlignment = BaselineAlignment.Center });
        }

        void Text(string s, Brush fg) => _meta.Inlines.Add(new Run(s) { Foreground = fg });

        _meta.Inlines.Clear();
        if (row.Kind == NoteKind.Scratchpad) Text("Scratchpad  ·  ", Kit.Accent);
        if (row.Pinned) Icon("\uE718", Kit.Accent);
        if (row.Favourite) Icon("\uE735", Kit.Watch);
        if (row.Locked) Icon("\uE72E", Kit.Accent);
        if (row.Sticky) Icon("\uE8A7", Kit.Dim);
        if (row.Images > 0) Icon("\uEB9F", Kit.Dim);
        // A binned note shows its deletion time instead of its edit time.
        Text(row.Deleted > 0 ? "Binned " + Fmt.Short(row.Deleted) : Fmt.Short(row.Edited), Kit.Faint);
        if (row.Tasks > 0) Text($"  ·  {row.Done} of {row.Tasks} done", row.Done == row.Tasks ? Kit.Good : Kit.Dim);
        // The later of the reminder and snooze times is the due time. Once that time is at or
        // before Clock.Now, both the icon and the text use the urgent brush.
        if (row.Remind > 0) { var due = Math.Max(row.Remind, row.Snooze); Text("  ·  ", Kit.Faint); Icon("\uEA8F", due <= Clock.Now ? Kit.Urgent : Kit.Accent); Text(Fmt.Due(due), due <= Clock.Now ? Kit.Urgent : Kit.Dim); }
        if (row.Archived) Text("  ·  Archived", Kit.Faint);
    }
}
