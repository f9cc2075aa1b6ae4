using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Jot.Core;
using WinForms = System.Windows.Forms;

namespace Jot.Ui;

/// <summary>
/// The note editor: AvalonEdit with the markdown gestures Jot offers. It edits the raw
/// markdown, it does not render and hide it, so the stored note and what you type are the
/// same characters. It only styles what it sees: headings, tags, lists, checklists, links,
/// code, emphasis and rules, so the note reads as formatted while the file holds plain text.
///
/// Checklist boxes are drawn as real checkboxes. Pasting an image stores it beside the
/// notes and inserts a picture reference; the editor draws the image itself. Lines inside
/// a code fence are never restyled.
/// </summary>
public sealed class NoteEditor : TextEditor
{
    /// <summary>Supplies a picture for a file name; null when it is not loaded.</summary>
    public Func<string, ImageSource?>? Pictures;

    /// <summary>Stores the bytes of a pasted image, returns its file name, null when it failed.</summary>
    public Func<byte[], string, string?>? StorePicture;

    /// <summary>
    /// Raised for every text change except those made by Load and Sync.
    /// </summary>
    public event Action? Edited;

    /// <summary>Words an inline search found, highlighted as you read the note.</summary>
    public List<string> Highlight = new();

    /// <summary>
    /// True while text is replaced from code; it stops TextChanged raising Edited.
    /// </summary>
    private bool _loading;

    // Lines inside a ``` fence, indexed by line number, and whether the answer is stale.
    // The document is rescanned from the top after an edit, which is exact: fence
    // state only flows forwards.
    private bool[] _code = Array.Empty<bool>();
    /// <summary>
    /// Starts stale so the first IsCode call scans the document.
    /// </summary>
    private bool _codeStale = true;

    // The configured font size: the checkbox, pictures' fallback text and headings are
    // measured against it.
    private double _baseSize = 14.5;

    // Whether the document holds any pictures. A body with none is not redrawn when the
    // width changes, which is what keeps this quiet on the typical note.
    private bool _hasPictures;

    public NoteEditor()
    {
        ShowLineNumbers = false;
        WordWrap = true;
        Background = Brushes.Transparent;
        Foreground = Kit.Fg;
        BorderThickness = new Thickness(0);
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Options.EnableHyperlinks = false;        // we render links ourselves, with our own click
        Options.EnableEmailHyperlinks = false;
        Options.EnableRectangularSelection = false;
        Options.ConvertTabsToSpaces = true;
        Options.IndentationSize = 4;
        Options.AllowScrollBelowDocument = false;

        // Native wrap indent stops a wrapped line hiding under its own bullet.
        Options.InheritWordWrapIndentation = true;

        TextArea.TextView.LinkTextForegroundBrush = Kit.Accent;
        TextArea.Caret.CaretBrush = Kit.Fg;
        TextArea.SelectionCornerRadius = 2;
        TextArea.SelectionBorder = null;
        TextArea.SelectionForeground = null;          // keep the text's own colours while selecting

        // Plain editing: Enter never indents. Typed markdown is exactly what must survive.
        TextArea.IndentationStrategy = null;

        ApplyColours();
        Kit.ThemeChanged += ApplyColours;

        var view = TextArea.TextView;
        // The generators and the styler all consult IsCode, so code lines get neither checkboxes,
        // pictures nor links.
        view.ElementGenerators.Add(new TickGenerator(this));
        view.ElementGenerators.Add(new PictureGenerator(this));
        view.ElementGenerators.Add(new LinkGenerator(this));
        view.LineTransformers.Add(new Styler(this));
        view.BackgroundRenderers.Add(new Blocks(this));

        // Any edit may open or close a fence, so the code lines are worked out afresh.
        Document.Changed += (_, _) => { _codeStale = true; };

        // Loading is not an edit; every other change raises Edited.
        TextChanged += (_, _) => { if (!_loading) Edited?.Invoke(); };

        // Everything keys off PreviewKeyDown, before it reaches the text area: typed
        // markdown is never intercepted, only the keys that continue a list, indent one,
        // or run one of the formatting shortcuts.
        PreviewKeyDown += OnKey;

        // Links open in the browser or the mail client; any other scheme is ignored.
        AddHandler(System.Windows.Documents.Hyperlink.RequestNavigateEvent, new System.Windows.Navigation.RequestNavigateEventHandler((_, e) =>
        {
            // Handled is set first, so no other handler navigates, even for a scheme that is
            // ignored here.
            e.Handled = true;
            // AbsoluteUri throws on a relative Uri, so a relative one is read from its original
            // string.
            string url = e.Uri.IsAbsoluteUri ? e.Uri.AbsoluteUri : e.Uri.OriginalString;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                Kit.Open(url);
        }));

        // Picture width is fixed from the view's width when the element is built, so a width
        // change needs a redraw to refit them.
        SizeChanged += delegate (object _, SizeChangedEventArgs e) { if (e.WidthChanged && _hasPictures) view.Redraw(); };

        var menu = new ContextMenu();
        // Adds a menu entry; the gesture text is display only, and the keys themselves are handled
        // in OnKey.
        void item(string text, Action act, string? gesture = null)
        {
            var m = new MenuItem { Header = text, InputGestureText = gesture ?? "" };
            m.Click += (_, _) => act();
            menu.Items.Add(m);
        }
        item("Cut", Cut, "Ctrl+X");
        item("Copy", Copy, "Ctrl+C");
        item("Paste", delegate { PasteClipboard(false); }, "Ctrl+V");
        item("Paste the other way (plain text / with formatting)", delegate { PasteClipboard(true); }, "Ctrl+Shift+V");
        menu.Items.Add(new Separator());
        item("Bold", delegate { Wrap("**"); }, "Ctrl+B");
        item("Italic", delegate { Wrap("*"); }, "Ctrl+I");
        item("Inline code", delegate { Wrap("`"); }, "Ctrl+E");
        item("Link", InsertLink, "Ctrl+K");
        menu.Items.Add(new Separator());
        item("Heading", delegate { Heading(1); }, "Ctrl+1, 2, 3");
        item("Bullet list", delegate { ListKind("bullet"); }, "Ctrl+Shift+8");
        item("Numbered list", delegate { ListKind("number"); }, "Ctrl+Shift+7");
        item("Checklist", delegate { ListKind("task"); }, "Ctrl+Shift+9");
        // Acts on the caret's line. ToggleTaskOnLine does nothing if that line is not a checklist
        // item.
        item("Tick or untick", delegate { ToggleTaskOnLine(Document.GetLineByOffset(CaretOffset).LineNumber); }, "Ctrl+Enter");
        item("Code block", CodeBlock, "Ctrl+Shift+K");
        item("Horizontal line", Rule, "Ctrl+Shift+H");
        ContextMenu = menu;
    }

    private void ApplyColours()
    {
        // The accent at alpha 80 of 255, so the selection tints the text without hiding it.
        TextArea.SelectionBrush = Kit.Alpha(Kit.Accent, 80);
        TextArea.TextView.Redraw();
    }

    /// <summary>The note's body, normalised the way the rest of Jot reads it.</summary>
    public string Body => Markdown.Normalise(Text);

    /// <summary>Show a note. Loading is not an edit: it raises no Edited.</summary>
    public void Load(string body)
    {
        _loading = true;
        try
        {
            Document.Text = body;
            Document.UndoStack.ClearAll();   // a note is not undone back into the one before it
            // A plain search of the raw text for the image scheme. PictureGenerator sets the flag
            // too when it draws one.
            _hasPictures = body.Contains(Markdown.ImageScheme);
        }
        finally { _loading = false; }

        CaretOffset = 0;
        ScrollToHome();
    }

    /// <summary>
    /// Take in text that changed somewhere else (a sync) without losing the writing: an
    /// unchanged body is left alone, and the caret is kept where it can be.
    /// </summary>
    public void Sync(string body)
    {
        // Body is normalised, so this compares the text the way Jot reads it.
        if (Body == body) return;
        int caret = CaretOffset;
        _loading = true;
        // Unlike Load, the undo history is not cleared here.
        try { Document.Text = body; }
        finally { _loading = false; }
        // Clamped, because the incoming text may be shorter than where the caret was.
        CaretOffset = Math.Min(caret, Document.TextLength);
    }

    /// <summary>The caret to the end, after paste or loading a finished note.</summary>
    public void CaretToEnd()
    {
        CaretOffset = Document.TextLength;
        TextArea.Caret.BringCaretToView();
    }

    /// <summary>Size and family of the text, which give the note its reading face.</summary>
    public void SetLook(string font, double size)
    {
        _baseSize = size;
        // A family name FontFamily refuses falls back to Segoe UI.
        try { FontFamily = new FontFamily(font); }
        catch (Exception) { FontFamily = new FontFamily("Segoe UI"); }
        FontSize = size;
        TextArea.TextView.Redraw();
    }

    /// <summary>Words to mark as you read; empty clears them</summary>
    public void SetHighlight(List<string> terms)
    {
        Highlight = terms;
        TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Whether a line is inside a ``` fence, fence lines included, so the fence itself
    /// is laid out mono. The whole answer is rescanned on a document change and kept,
    /// not recomputed per visual line on every paint.
    /// </summary>
    internal bool IsCode(int lineNumber)
    {
        if (_codeStale)
        {
            _codeStale = false;
            int n = Document.LineCount;
            // Indexed by line number from 1, so slot 0 is unused. It is reallocated only when the
            // line count changes.
            if (_code.Length != n + 1) _code = new bool[n + 1];
            bool inside = false;
            for (int i = 1; i <= n; i++)
            {
                var l = Document.GetLineByNumber(i);
                // Only the first 12 characters are tested against the fence pattern. A line
                // shorter than 3 characters is never a fence.
                bool fence = l.Length >= 3 && Markdown.FenceLine().IsMatch(Document.GetText(l.Offset, Math.Min(l.Length, 12)));
                // Each fence line flips the state, and both the opening and the closing fence
                // count as code. An unclosed fence runs to the end of the document.
                if (fence) inside = !inside;
                _code[i] = fence || inside;
            }
        }
        // Line numbers outside the document are never code.
        return lineNumber > 0 && lineNumber < _code.Length && _code[lineNumber];
    }

    // The keys and the gestures. A shortcut takes exactly its modifiers, so Ctrl+B and
    // Ctrl+Shift+B are never confused.
    private void OnKey(object sender, KeyEventArgs e)
    {
        var mod = Keyboard.Modifiers;
        // Exact equality: Ctrl+Alt+B or Ctrl+Shift+B does not count as Ctrl+B.
        bool ctrl = mod == ModifierKeys.Control;
        bool ctrlShift = mod == (ModifierKeys.Control | ModifierKeys.Shift);

        // A read-only note takes no edits.
        if (IsReadOnly) return;

        bool handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (ctrl && key == Key.B) Wrap("**");
        else if (ctrl && key == Key.I) Wrap("*");
        else if (ctrl && key == Key.E) Wrap("`");
        else if (ctrlShift && key == Key.X) Wrap("~~");
        else if (ctrl && key == Key.K) InsertLink();                     // Ctrl K
        else if (ctrlShift && key == Key.K) CodeBlock();                 // Ctrl Shift K
        else if (ctrlShift && key == Key.H) Rule();                      // Ctrl Shift H
        else if (ctrl && key >= Key.D1 && key <= Key.D3) Heading(key - Key.D0);
        else if (ctrl && key == Key.D0) Heading(0);                      // clear it
        else if (ctrlShift && key == Key.D8) ListKind("bullet");         // Ctrl Shift 8
        else if (ctrlShift && key == Key.D7) ListKind("number");         // Ctrl Shift 7
        else if (ctrlShift && key == Key.D9) ListKind("task");           // Ctrl Shift 9
        else if (ctrl && key == Key.Enter) ToggleTaskOnLine(Document.GetLineByOffset(CaretOffset).LineNumber);
        else if ((ctrl && key == Key.V) || (mod == ModifierKeys.Shift && key == Key.Insert)) PasteClipboard(false);
        else if (ctrlShift && key == Key.V) PasteClipboard(true);        // plain / as pasted
        // Plain Enter continues a markdown list: a bullet, number or checkbox carries
        // onto the new line, and pressing Enter on an empty one ends the list instead.
        else if (mod == ModifierKeys.None && key == Key.Enter) { handled = ContinueList(); }
        else if (key == Key.Tab && (mod == ModifierKeys.None || mod == ModifierKeys.Shift))
        {
            handled = IndentList(mod == ModifierKeys.Shift);
        }
        else handled = false;   // a plain key: the text area inserts it from here

        // Only handled keys are swallowed; everything else reaches the text area.
        if (handled) e.Handled = true;
    }

    /// <summary>
    /// Insert text the way typing it would: a "\n" here takes the same route an Enter
    /// press does, continuing a list or checkbox as ContinueList decides.
    /// </summary>
    public void TypeText(string text)
    {
        foreach (char ch in text)
        {
            if (ch == '\n')
            {
                // ContinueList inserts its own newline when it acts, so the raw "\n" goes in only
                // when it declines.
                if (!ContinueList()) TextArea.PerformTextInput("\n");
            }
            else TextArea.PerformTextInput(ch.ToString());
        }
    }

    // Plain Enter at the end of a list item continues the list: the bullet, number or
    // checkbox prefix is carried onto the new line so the next item is already there.
    // Pressing Enter on that prefix with nothing after it ends the list, leaving a blank
    // line behind. A numbered item is followed by the next number. Returning false leaves
    // Enter to take its normal path.
    private bool ContinueList()
    {
        // With a selection, Enter keeps its normal meaning of replacing it.
        if (SelectionLength > 0) return false;
        var line = Document.GetLineByOffset(CaretOffset);
        if (IsCode(line.LineNumber)) return false;

        string text = Document.GetText(line);
        var task = Markdown.TaskLine().Match(text);
        // The task pattern is tried first so a checkbox item continues as a checkbox and not as a
        // plain bullet.
        var item = task.Success ? task : Markdown.ListLine().Match(text);
        // With the caret inside the marker itself, Enter is an ordinary line break.
        if (!item.Success || CaretOffset - line.Offset < item.Length) return false;

        if (text[item.Length..].Trim().Length == 0)
        {
            // Only the marker's text is removed; the line stays as a blank one and no newline is
            // added.
            Document.Replace(line.Offset, line.Length, "");   // empty item: delete the marker, end the list
            return true;
        }

        string marker = item.Groups[2].Value;
        // "3." becomes "4." and "9)" becomes "10)"; the last character is kept as the separator. A
        // number too long for int fails to parse and the marker is repeated as it was.
        if (char.IsDigit(marker[0]) && int.TryParse(marker[..^1], out int n))
            marker = $"{n + 1}{marker[^1]}";

        // Group 1 is the indent and group 2 the marker. It is inserted at the caret, so any text
        // after the caret moves into the new item.
        Document.Insert(CaretOffset, "\n" + item.Groups[1].Value + marker + " " + (task.Success ? "[ ] " : ""));
        TextArea.Caret.BringCaretToView();
        return true;
    }

    // The lines a selection covers; with no selection, the caret's line.
    private IEnumerable<DocumentLine> SelectedLines()
    {
        var first = Document.GetLineByOffset(SelectionStart);
        // The line holding the selection's end, which may be one line too far; that case is
        // checked next.
        var last = Document.GetLineByOffset(SelectionStart + SelectionLength);

        // A selection that ends at the very start of a line owns nothing of that line,
        // so the line is left out.
        if (SelectionLength > 0
            && last.Offset == SelectionStart + SelectionLength
            && last.LineNumber > first.LineNumber)
            last = last.PreviousLine;

        for (var line = first; line != null && line.LineNumber <= last.LineNumber; line = line.NextLine)
            yield return line;
    }

    // Tab and Shift+Tab move a list or checklist item in and out a level: two spaces
    // more, two fewer. Outside a list they are left to the text area, which then
    // inserts the tab exactly as it always did.
    private bool IndentList(bool back)
    {
        // Every selected line moves together: a selection with no list line falls
        // through to the text area untouched.
        var lines = SelectedLines().ToList();
        // If any selected line is a list item, every selected line is moved, including the ones
        // that are not.
        if (!lines.Any(l => Markdown.ListLine().IsMatch(Document.GetText(l))))
            return false;

        // One update block, so the whole move undoes as a single step.
        using (Document.RunUpdate())
        {
            foreach (var line in lines)
            {
                // DocumentLine offsets follow earlier edits, so each insert lands at its line's
                // current start.
                if (!back) { Document.Insert(line.Offset, "  "); continue; }

                string text = Document.GetText(line);
                // Two leading spaces come off, else one space or tab; a line with no indent is
                // left as it is.
                int strip = text.StartsWith("  ") ? 2 : text.StartsWith(' ') || text.StartsWith('\t') ? 1 : 0;
                if (strip > 0) Document.Remove(line.Offset, strip);
            }
        }
        return true;
    }

    /// <summary>
    /// Wrap the selection in a markdown mark and keep it selected, so wrapping is
    /// repeatable and bold can be undone plainly: with nothing selected the pair is
    /// inserted and the cursor sits between; a selection that is already wrapped is
    /// unwrapped instead. A pair already around the selection is taken as part of it.
    /// </summary>
    public void Wrap(string mark)
    {
        if (IsReadOnly) return;
        int start = SelectionStart;
        int len = SelectionLength;
        int m = mark.Length;

        if (len == 0)
        {
            // The caret sits between a pair, as in "**|**": it steps past the closing mark instead
            // of adding another pair.
            if (start >= m && start + m <= Document.TextLength
                && Document.GetText(start - m, m) == mark
                && Document.GetText(start, m) == mark)
            {
                CaretOffset = start + m;   // inside any old pair: step across it
                return;
            }
            Document.Insert(start, mark + mark);
            CaretOffset = start + m;
            return;
        }

        string sel = Document.GetText(start, len);
        using (Document.RunUpdate())
        {
            // The marks are inside the selection: "**word**" becomes "word", and the selection
            // shrinks by both marks.
            if (sel.Length >= 2 * m && sel.StartsWith(mark) && sel.EndsWith(mark))
            {
                Document.Replace(start, len, sel[m..^m]);
                Select(start, len - 2 * m);
            }
            else if (start >= m && start + len + m <= Document.TextLength
                && Document.GetText(start - m, m) == mark
                && Document.GetText(start + len, m) == mark
                && !(mark == "*" && start >= 2 && Document.GetText(start - 2, 2) == "**"
                    && !(start >= 3 && Document.GetText(start - 3, 3) == "***")))
            {
                // The mark sits outside the selection. A bare * right after ** is the
                // inside of a bold pair, not italic, so it is not taken off; a run of
                // *** counts as italic around bold.
                Document.Remove(start + len, m);
                // The closing mark is removed first so start - m still points at the opening one.
                Document.Remove(start - m, m);
                Select(start - m, len);
            }
            else
            {
                // Surrounding whitespace stays outside the marks; a selection of nothing
                // but whitespace is wrapped as it is.
                int leading = sel.Length - sel.TrimStart().Length;
                int trailing = sel.Length - sel.TrimEnd().Length;
                // All-whitespace selection: nothing is trimmed, otherwise the marks would cross.
                if (leading + trailing >= sel.Length) leading = trailing = 0;

                // The end is marked before the start so the start offset is still valid. Example:
                // " word " at 10, length 6, with "**": inserts at 15 then at 11, then selects 13
                // for 4.
                Document.Insert(start + len - trailing, mark);
                Document.Insert(start + leading, mark);
                Select(start + leading + m, len - leading - trailing);
            }
        }
    }

    /// <summary>
    /// Turn the lines the selection touches into a markdown heading of the given depth;
    /// the same depth again, or 0, clears it. Blank lines within a selection are left
    /// alone.
    /// </summary>
    public void Heading(int level)
    {
        if (IsReadOnly) return;
        using (Document.RunUpdate())
        {
            foreach (var line in SelectedLines().ToList())
            {
                string text = Document.GetText(line);
                var h = Markdown.HeadingLine().Match(text);
                // Group 1 is the run of hashes, so its length is the current level.
                int cur = h.Success ? h.Groups[1].Length : 0;

                if (h.Success) Document.Remove(line.Offset, h.Length);
                // Any existing heading is removed first. The same level again stops here, which is
                // the toggle. With no selection even a blank caret line gets the hashes.
                if (level > 0 && cur != level && (text.Trim().Length > 0 || SelectionLength == 0))
                    Document.Insert(line.Offset, new string('#', level) + " ");
            }
        }
    }

    /// <summary>
    /// Give the selected lines a list form: bullets, numbers or checkboxes. A line
    /// already in the requested form loses its marker, so applying the form again
    /// takes it off. Blank lines within a selection are skipped.
    /// </summary>
    public void ListKind(string kind)
    {
        if (IsReadOnly) return;
        using (Document.RunUpdate())
        {
            // Numbering counts only the lines that are given a number; skipped blank lines use
            // none.
            int n = 1;
            foreach (var line in SelectedLines().ToList())
            {
                string text = Document.GetText(line);
                if (text.Trim().Length == 0 && SelectionLength > 0) continue;

                var task = Markdown.TaskLine().Match(text);
                var list = Markdown.ListLine().Match(text);
                // The line's indent is kept whatever kind it changes to.
                string indent = list.Success ? list.Groups[1].Value : text[..(text.Length - text.TrimStart().Length)];
                string cur = task.Success ? "task" : list.Success ? (char.IsDigit(list.Groups[2].Value[0]) ? "number" : "bullet") : "";
                // How much of the line's start is replaced: the existing task or list marker, or
                // only the indent for plain text.
                int cut = task.Success ? task.Length : list.Success ? list.Length : indent.Length;

                // The same kind again yields an empty marker, which takes the list form off.
                string marker = kind == cur ? "" : kind switch
                {
                    "bullet" => "- ",
                    "number" => $"{n++}. ",
                    _ => "- [ ] "
                };
                Document.Replace(line.Offset, cut, indent + marker);
            }
        }
    }

    /// <summary>
    /// Wrap the selection in a link, using a URL on the clipboard as its address. A
    /// selected URL becomes the address of a link with an empty title. The caret is left
    /// where the missing part is typed.
    /// </summary>
    public void InsertLink()
    {
        if (IsReadOnly) return;
        int start = SelectionStart;
        int len = SelectionLength;
        string sel = Document.GetText(start, len);
        string clip = "";
        try
        {
            // Clipboard access can throw, for instance while another program holds it; any failure
            // just leaves no address.
            clip = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
            if (clip.Length >= 2000) clip = "";
            var u = Markdown.Url().Match(clip);
            // Only a clipboard that is a single URL and nothing else, under 2000 characters, is
            // used as the address.
            if (!(u != null && u.Success && u.Length == clip.Length)) clip = "";
        }
        catch (Exception) { clip = ""; }

        if (len > 0)
        {
            // A selected address becomes the link's address, the caret in the title slot.
            var existing = Markdown.Url().Match(sel);
            if (existing != null && existing.Success && existing.Length == sel.Length)
            {
                // "[](url)", with the caret at start + 1 between the brackets for the title.
                Document.Replace(start, len, "[](" + sel + ")");
                CaretOffset = start + 1;
                return;
            }
        }

        // Example: "text" at s with an empty clipboard gives "[text]()" and the caret at s + 7,
        // inside the parentheses. With an address the caret goes after ")". With no selection it
        // is at s + 1, in the title slot.
        Document.Replace(start, len, $"[{sel}]({clip})");
        if (len == 0) CaretOffset = start + 1;
        else if (clip.Length == 0) CaretOffset = start + len + 3;
        else CaretOffset = start + len + clip.Length + 4;
    }

    /// <summary>Wrap the selected lines in a fenced code block.</summary>
    public void CodeBlock()
    {
        if (IsReadOnly) return;
        var lines = SelectedLines().ToList();
        // SelectedLines always yields at least the caret's line, so lines[0] exists.
        int from = lines[0].Offset;
        // EndOffset excludes the line break, so the closing fence goes before it.
        int to = lines[^1].EndOffset;
        string body = Document.GetText(from, to - from);
        Document.Replace(from, to - from, "```\n" + body + "\n```");
        // 4 is the length of "```\n"; the caret lands at the end of the wrapped text.
        CaretOffset = from + 4 + body.Length;
    }

    /// <summary>A markdown horizontal rule on a line of its own.</summary>
    public void Rule()
    {
        if (IsReadOnly) return;
        var line = Document.GetLineByOffset(CaretOffset);
        bool empty = line.Length == 0;
        int end = line.EndOffset;
        // On an empty line the rule fills that line; otherwise it goes on a new line after this
        // one. A line break follows either way.
        Document.Insert(end, (empty ? "" : "\n") + "---\n");
        // 4 or 5 characters on puts the caret at the start of the line after the rule, clamped to
        // the document's end.
        CaretOffset = Math.Min(Document.TextLength, end + (empty ? 4 : 5));
    }

    /// <summary>Tick or untick the checkbox on a line, changing only the one character.</summary>
    public void ToggleTaskOnLine(int lineNumber)
    {
        if (IsReadOnly || lineNumber < 1 || lineNumber > Document.LineCount) return;
        var line = Document.GetLineByNumber(lineNumber);
        string text = Document.GetText(line);
        var match = Markdown.TaskLine().Match(text);
        if (!match.Success) return;

        // Group 3 is the single character inside the box: a space means unticked, and anything
        // else counts as ticked.
        bool checking = match.Groups[3].Value == " ";
        using (Document.RunUpdate())
        {
            Document.Replace(line.Offset + match.Groups[3].Index, 1, checking ? "x" : " ");
            // Returning inside the using still ends the update, so the tick remains a single undo
            // step.
            if (!App.S.SinkTicked) return;

            // With the setting on, ticked items sink in the list.
            string body = Body;
            // SinkTicked takes a zero-based line index, hence lineNumber - 1.
            string sunk = Markdown.SinkTicked(body, lineNumber - 1);
            if (sunk == body) return;

            // Only the lines between the first and last changed one are rewritten, so the
            // caret can be put back on its line and the undo history is kept.
            var olds = body.Split('\n');
            var news = sunk.Split('\n');
            // first is the first line that differs from the top, last the first that differs from
            // the bottom; only first..last is replaced.
            int first = 0, last = olds.Length - 1;
            while (first < olds.Length && olds[first] == news[first]) first++;
            while (last > first && olds[last] == news[last]) last--;

            // The arrays are zero-based while document lines are numbered from 1.
            int from = Document.GetLineByNumber(first + 1).Offset;
            int to = Document.GetLineByNumber(last + 1).EndOffset;
            int caretLine = Document.GetLineByOffset(CaretOffset).LineNumber;
            int caretCol = CaretOffset - Document.GetLineByOffset(CaretOffset).Offset;
            Document.Replace(from, to - from, string.Join("\n", news[first..(last + 1)]));

            // The caret goes back to the same line number and column, clamped to the document and
            // the line.
            var back = Document.GetLineByNumber(Math.Min(caretLine, Document.LineCount));
            CaretOffset = back.Offset + Math.Min(caretCol, back.Length);
        }
    }

    /// <summary>
    /// Paste the clipboard now: an image stored beside the notes and referenced, and with
    /// "format pasted rich text" on, HTML converted to markdown. The other way with the
    /// setting off. The text is normalised before it goes in.
    /// </summary>
    public void PasteClipboard(bool otherWay)
    {
        if (IsReadOnly) return;   // an archived note is a display, not a place to type

        try
        {
            // Text first: an image is only taken when there is no text to use instead.
            bool text = Clipboard.ContainsText();

            // Image files copied in Explorer are stored like a pasted picture, any
            // count; files of 40 MB or more are skipped.
            if (!text && Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList().Cast<string>()
                    .Where(f => Path.GetExtension(f).ToLowerInvariant()
                        is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp").ToList();
                foreach (var f in files)
                {
                    // Files of 40,000,000 bytes or more are skipped.
                    if (new FileInfo(f).Length >= 40_000_000) continue;
                    var bytes = File.ReadAllBytes(f);
                    string mime = Path.GetExtension(f).ToLowerInvariant() switch
                    {
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".gif" => "image/gif",
                        ".bmp" => "image/bmp",
                        _ => "image/png"
                    };
                    InsertPicture(bytes, mime);
                }
                // Once any image file was listed, the paste ends here even if every file was
                // skipped for size.
                if (files.Count > 0) return;
            }

            // The Forms clipboard hands back the image as a bitmap, stored as PNG.
            if (!text && WinForms.Clipboard.ContainsImage())
            {
                // The image is read as a System.Drawing bitmap through the Forms clipboard and
                // re-encoded as PNG.
                using var img = WinForms.Clipboard.GetImage();
                if (img != null)
                {
                    using var ms = new MemoryStream();
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    InsertPicture(ms.ToArray(), "image/png");
                    return;
                }
            }
            if (!text) return;

            string clip = Clipboard.GetText();

            // Word, mail and most web sources place HTML on the clipboard alongside plain
            // text. Taking the HTML is what makes a styled line come out as a heading and a
            // list as list markers; the plain text is used when the HTML gives nothing.
            if (App.S.PasteFormatted != otherWay && Clipboard.ContainsData(DataFormats.Html)
                && Clipboard.GetData(DataFormats.Html) is string cf)
            {
                string body = Markdown.FromHtml(Markdown.HtmlFragment(cf));
                // HTML that converts to nothing leaves the plain text in place.
                if (body.Length > 0) clip = body;
            }
            clip = Markdown.Normalise(clip);

            Document.Replace(SelectionStart, SelectionLength, clip);
            Select(SelectionStart + SelectionLength, 0);
            TextArea.Caret.BringCaretToView();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            Log.Write("Paste: " + ex.GetType().Name);
        }
    }

    private void InsertPicture(byte[] data, string mime)
    {
        // Null rather than a failure mark: the picture is simply not inserted and the
        // note is not saved over it, the same as a call that never had a handler.
        string? name = StorePicture?.Invoke(data, mime);
        // A missing handler and a failed store are treated alike: nothing is inserted.
        if (name == null) return;

        // On a line of its own: the generator draws from a line's start and a reference
        // deep inside a line would leave its own text readable beside the image.
        var line = Document.GetLineByOffset(SelectionStart);
        bool atStart = Document.GetText(line).Trim().Length == 0;
        // Example: with the caret mid-line, "\n![](" + scheme + name + ")\n" goes in, so the
        // reference starts its own line.
        string insert = (atStart ? "" : "\n") + $"![]({Markdown.ImageScheme}{name})" + "\n";
        // Load's check saw only the loaded text, so a pasted picture sets the flag here.
        _hasPictures = true;
        Document.Replace(SelectionStart, SelectionLength, insert);
        TextArea.Caret.BringCaretToView();
    }

    /// <summary>A checkbox drawn where the markdown's "[ ]" was.</summary>
    private sealed class TickGenerator : VisualLineElementGenerator
    {
        private readonly NoteEditor _ed;
        public TickGenerator(NoteEditor ed) => _ed = ed;

        // Bullets, numbers and headings stay as text on the page. A task line's "[ ]"
        // is the odd marker, drawn as a box in its place.
        private int Find(int startOffset)
        {
            var line = CurrentContext.Document.GetLineByOffset(startOffset);
            if (_ed.IsCode(line.LineNumber)) return -1;
            var task = Markdown.TaskLine().Match(CurrentContext.Document.GetText(line));
            if (!task.Success) return -1;
            // The '[' just before the box character; the element covers "[ ]" or "[x]".
            int at = line.Offset + task.Groups[3].Index - 1;
            // A box earlier than the offset asked about has already been passed, so there is
            // nothing further on this line.
            return at < startOffset ? -1 : at;
        }

        public override int GetFirstInterestedOffset(int startOffset) => Find(startOffset);

        public override VisualLineElement? ConstructElement(int offset)
        {
            if (Find(offset) != offset) return null;
            // Checked is a filled box with a tick, unchecked an outline.
            bool on = CurrentContext.Document.GetCharAt(offset + 1) != ' ';

            // A touch larger than the text, on whole pixels.
            double size = Math.Round(_ed._baseSize * 1.05);

            var check = new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(3.5),
                BorderThickness = new Thickness(1.5),
                BorderBrush = on ? Kit.Accent : Kit.Dim,
                Background = on ? Kit.Accent : Brushes.Transparent,
                Margin = new Thickness(0, 0, 3, -3),   // a gap before the text, and sunk to sit on its baseline
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true,
            };
            if (on) check.Child = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size * 0.66,
                Foreground = (Brush)Application.Current.Resources["OnAccent"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            int lineNumber = CurrentContext.Document.GetLineByOffset(offset).LineNumber;
            check.MouseLeftButtonDown += (_, e) => { e.Handled = true; _ed.ToggleTaskOnLine(lineNumber); };

            // Three characters, "[", the mark and "]", are replaced by the drawn box.
            return new InlineObjectElement(3, check);
        }
    }

    /// <summary>
    /// A picture reference drawn as the picture, so a note shows its pictures inline
    /// where they were pasted. Lines inside a fence are never theirs.
    /// </summary>
    private sealed class PictureGenerator : VisualLineElementGenerator
    {
        private readonly NoteEditor _ed;
        public PictureGenerator(NoteEditor ed) => _ed = ed;

        // One line at a time, and short lines and code lines are turned away first:
        // every visual line asks, so this has to be cheap.
        private Match? Find(int startOffset, out int lineOffset)
        {
            var line = CurrentContext.Document.GetLineByOffset(startOffset);
            lineOffset = line.Offset;
            if (line.Length < 16 || _ed.IsCode(line.LineNumber)) return null;   // "![](jot-image:f)" is 16
            // The search starts from the offset asked about, so a later reference on the same line
            // is still found.
            var m = Markdown.Image().Match(CurrentContext.Document.GetText(line), startOffset - line.Offset);
            return m.Success ? m : null;
        }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            var m = Find(startOffset, out int lo);
            return m == null ? -1 : lo + m.Index;
        }

        public override VisualLineElement? ConstructElement(int offset)
        {
            var m = Find(offset, out int lo);
            if (m == null || lo + m.Index != offset) return null;

            // Noted here too, so a width change redraws pictures that arrived without a load.
            _ed._hasPictures = true;

            UIElement view;
            // Group 2 is the picture's name as passed to the Pictures lookup.
            var img = _ed.Pictures?.Invoke(m.Groups[2].Value);
            if (img != null)
            {
                var viewer = new System.Windows.Controls.Image
                {
                    Source = img, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    MaxHeight = 460, Margin = new Thickness(0, 4, 0, 4),
                    MaxWidth = Math.Max(80.0, _ed.TextArea.TextView.ActualWidth - 24),
                };
                RenderOptions.SetBitmapScalingMode(viewer, BitmapScalingMode.HighQuality);
                view = viewer;
            }
            else view = new TextBlock { Text = "[picture not available]", Foreground = Kit.Faint, FontSize = _ed._baseSize };

            // The element spans the whole reference.
            return new InlineObjectElement(m.Length, view);
        }
    }

    /// <summary>
    /// A link drawn as the link itself: coloured, underlined and clickable. Done as
    /// elements rather than a conversion of the document, which would write the
    /// markup out.
    /// </summary>
    private sealed class LinkGenerator : VisualLineElementGenerator
    {
        private readonly NoteEditor _ed;
        public LinkGenerator(NoteEditor ed) => _ed = ed;

        // The next link on the line from the offset asked about: the editor's query
        // rarely lands at a line's start.
        private (int At, int Length, string Url)? Find(int startOffset)
        {
            var line = CurrentContext.Document.GetLineByOffset(startOffset);
            if (line.Length < 4 || _ed.IsCode(line.LineNumber)) return null;
            string s = CurrentContext.Document.GetText(line);
            int from = startOffset - line.Offset;
            // Both searches start at the same place; the earlier match wins, and a tie goes to the
            // bracketed link.
            var bracket = Markdown.Link().Match(s, from);
            var bare = Markdown.Url().Match(s, from);

            // A bare URL that sits inside a [label](url) markdown link is claimed by the
            // link match first, so it draws as one underlined hyperlink rather than two.
            if (bracket.Success && (!bare.Success || bracket.Index <= bare.Index))
                return (line.Offset + bracket.Index, bracket.Length, bracket.Groups[2].Value);
            if (bare.Success)
                return (line.Offset + bare.Index, bare.Length, bare.Value);
            return null;
        }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            var l = Find(startOffset);
            return l == null ? -1 : l.Value.At;
        }

        public override VisualLineElement? ConstructElement(int offset)
        {
            var l = Find(offset);
            if (l == null || l.Value.At != offset) return null;
            string url = l.Value.Url;
            if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
            // Anything that still isn't an absolute URI stays plain text.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;

            return new VisualLineLinkText(CurrentContext.VisualLine, l.Value.Length)
            {
                NavigateUri = uri,
                RequireControlModifierForClick = false,
            };
        }
    }

    /// <summary>
    /// Markdown's marks as colour and weight. The line's own form is laid down first
    /// (code, a rule, a heading, a checkbox, a list or a quote), then its inline marks,
    /// tags and search highlights, with the markup characters dimmed.
    /// </summary>
    private sealed class Styler : DocumentColorizingTransformer
    {
        private readonly NoteEditor _ed;
        public Styler(NoteEditor ed) => _ed = ed;

        private void Part(int a, int b, Action<VisualLineElement> act)
        {
            // A zero-length range is skipped: ChangeLinePart does not take one.
            if (b > a) ChangeLinePart(a, b, act);
        }

        private static void Dim(VisualLineElement e) =>
            e.TextRunProperties.SetForegroundBrush(Kit.Faint);

        // Whatever is not given keeps the run's own family, weight and style, so a bold
        // italic keeps both.
        private static void Face(VisualLineElement e, FontWeight? weight = null, FontStyle? style = null, FontFamily? family = null)
        {
            var t = e.TextRunProperties.Typeface;
            // Typeface takes family, style, weight and stretch; the stretch is always kept.
            e.TextRunProperties.SetTypeface(new Typeface(family ?? t.FontFamily, style ?? t.Style, weight ?? t.Weight, t.Stretch));
        }

        private static readonly FontFamily Mono = new("Consolas");

        protected override void ColorizeLine(DocumentLine line)
        {
            // An empty line has nothing to style, and Part would skip a zero-length range anyway.
            if (line.Length == 0) return;
            string text = CurrentContext.Document.GetText(line);
            int at = line.Offset;
            int end = line.EndOffset;

            if (_ed.IsCode(line.LineNumber))
            {
                // Fence lines are dimmed and the code between them keeps the normal colour, all in
                // Consolas.
                bool fence = Markdown.FenceLine().IsMatch(text);
                Part(at, end, e => { Face(e, family: Mono); e.TextRunProperties.SetForegroundBrush(fence ? Kit.Faint : Kit.Fg); });
                return;
            }

            if (Markdown.RuleLine().IsMatch(text))
            {
                Part(at, end, e => e.TextRunProperties.SetForegroundBrush(Kit.Line));
                return;
            }

            int body = 0;   // where inline styling may start

            var head = Markdown.HeadingLine().Match(text);
            if (head.Success)
            {
                // The face gets larger too, not just the hashes: H1, H2 and H3 each a step
                // above the body size.
                double size = _ed._baseSize * (head.Groups[1].Length == 1 ? 1.55 : head.Groups[1].Length == 2 ? 1.30 : 1.12);
                // Hinting size is set along with rendering size so the larger text is measured at
                // its own size.
                Part(at, end, e => { e.TextRunProperties.SetFontRenderingEmSize(size); e.TextRunProperties.SetFontHintingEmSize(size); Face(e, weight: FontWeights.SemiBold); });
                Part(at, at + head.Length, Dim);
                body = head.Length;
            }
            else
            {
                var task = Markdown.TaskLine().Match(text);
                if (task != null && task.Success)
                {
                    // The drawn box is the marker, so the text under it goes too.
                    Part(at + task.Groups[2].Index, at + task.Groups[2].Index + task.Groups[2].Length,
                        e => e.TextRunProperties.SetForegroundBrush(Brushes.Transparent));
                    // A ticked item's text after the box is faint and struck through.
                    if (task.Groups[3].Value != " ")
                        Part(at + task.Length, end, e => { e.TextRunProperties.SetForegroundBrush(Kit.Faint); e.TextRunProperties.SetTextDecorations(TextDecorations.Strikethrough); });
                    body = task.Length;
                }
                else
                {
                    var list = Markdown.ListLine().Match(text);
                    if (list != null && list.Success)
                    {
                        Part(at + list.Groups[2].Index, at + list.Groups[2].Index + list.Groups[2].Length,
                            e => { e.TextRunProperties.SetForegroundBrush(Kit.Accent); Face(e, weight: FontWeights.SemiBold); });
                        body = list.Length;
                    }
                    else if (text.StartsWith('>'))
                    {
                        Part(at, end, e => { e.TextRunProperties.SetForegroundBrush(Kit.Dim); Face(e, style: FontStyles.Italic); });
                        Part(at, at + 1, e => e.TextRunProperties.SetForegroundBrush(Kit.Accent));
                        body = 1;
                    }
                }
            }

            // Inline marks below the prefix only. Code claims its own range first, so
            // markup inside backticks stays literal.
            var skip = new List<(int A, int Z)>();
            // A match starting inside the line's prefix, or overlapping any code span, gets no
            // inline style.
            bool Skipped(Match m) => m.Index < body || skip.Any(span => m.Index < span.Z && m.Index + m.Length > span.A);

            foreach (Match cd in Markdown.Code().Matches(text))
            {
                // The span is set off as a unit: a fill, the backticks dimmed like any
                // other mark, and no inline style inside it, which covers the italic an
                // underscored identifier would otherwise pick up.
                skip.Add((cd.Index, cd.Index + cd.Length));
                Part(at + cd.Index, at + cd.Index + cd.Length, e => { Face(e, family: Mono); e.TextRunProperties.SetBackgroundBrush(Kit.Panel2); });
                Part(at + cd.Index, at + cd.Index + 1, Dim);
                Part(at + cd.Index + cd.Length - 1, at + cd.Index + cd.Length, Dim);
            }
            foreach (Match c in Markdown.Bold().Matches(text))
            {
                if (Skipped(c)) continue;
                Part(at + c.Index, at + c.Index + c.Length, e => Face(e, weight: FontWeights.Bold));
                Part(at + c.Index, at + c.Index + 2, Dim);
                Part(at + c.Index + c.Length - 2, at + c.Index + c.Length, Dim);
            }
            foreach (Match c in Markdown.Italic().Matches(text))
            {
                if (Skipped(c)) continue;
                Part(at + c.Index, at + c.Index + c.Length, e => Face(e, style: FontStyles.Italic));
                Part(at + c.Index, at + c.Index + 1, Dim);
                Part(at + c.Index + c.Length - 1, at + c.Index + c.Length, Dim);
            }
            foreach (Match c in Markdown.Strike().Matches(text))
            {
                if (Skipped(c)) continue;
                Part(at + c.Index + 2, at + c.Index + c.Length - 2, e => e.TextRunProperties.SetTextDecorations(TextDecorations.Strikethrough));
                Part(at + c.Index, at + c.Index + 2, Dim);
                Part(at + c.Index + c.Length - 2, at + c.Index + c.Length, Dim);
            }
            foreach (Match m in Markdown.Link().Matches(text))
            {
                if (Skipped(m)) continue;
                Part(at + m.Index, at + m.Index + 1, Dim);
                Part(at + m.Groups[1].Index + m.Groups[1].Length, at + m.Index + m.Length, Dim);
            }

            // A cheap test before running the tag pattern on every line.
            if (text.Contains('#'))
            {
                foreach (Match m in Markdown.Tag().Matches(text))
                {
                    if (Skipped(m)) continue;
                    Part(at + m.Index, at + m.Index + m.Length, e =>
                    {
                        e.TextRunProperties.SetForegroundBrush(Kit.Accent);
                        e.TextRunProperties.SetBackgroundBrush(Kit.Alpha(Kit.Accent, 28));
                    });
                }
            }

            // An inline search highlights every occurrence in place as you read.
            foreach (var term in _ed.Highlight)
            {
                if (term.Length == 0) continue;
                // Each search starts after the previous hit, so overlapping occurrences are not
                // marked twice.
                for (int i = text.IndexOf(term, StringComparison.CurrentCultureIgnoreCase);
                    i >= 0;
                    i = text.IndexOf(term, i + term.Length, StringComparison.CurrentCultureIgnoreCase))
                {
                    Part(at + i, at + i + term.Length, e => e.TextRunProperties.SetBackgroundBrush(Kit.Alpha(Kit.Watch, 110)));
                }
            }
        }
    }

    /// <summary>
    /// Draws a horizontal rule and gives code blocks their fill. A block is a
    /// rendering convention, so there is no mark in the markdown to be hidden.
    /// </summary>
    private sealed class Blocks : IBackgroundRenderer
    {
        private readonly NoteEditor _ed;
        public Blocks(NoteEditor ed) => _ed = ed;
        public KnownLayer Layer => KnownLayer.Background;

        public void Draw(TextView view, DrawingContext dc)
        {
            // AvalonEdit throws when VisualLines is read while they are invalid.
            if (!view.VisualLinesValid) return;
            foreach (var vl in view.VisualLines)
            {
                // Each visual line is judged by its first document line; the fill spans its full
                // height, so wrapped code is covered.
                var line = vl.FirstDocumentLine;
                double y = vl.VisualTop - view.VerticalOffset;
                if (_ed.IsCode(line.LineNumber))
                {
                    dc.DrawRectangle(Kit.Panel2, null, new Rect(0, y, view.ActualWidth, vl.Height));
                    continue;
                }
                int len = line.Length;
                // The 3 to 40 length bounds are checked before the regex runs on every painted
                // line.
                if (len >= 3 && len <= 40 && Markdown.RuleLine().IsMatch(_ed.Document.GetText(line)))
                {
                    // Rounded to a whole pixel and offset by half a pixel so the line lands on the
                    // pixel grid.
                    double yy = Math.Round(y + vl.Height / 2) + 0.5;
                    dc.DrawLine(new Pen(Kit.Line, 1.5), new Point(0, yy), new Point(view.ActualWidth, yy));
                }
            }
        }
    }
}
