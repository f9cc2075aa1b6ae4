// Stands in for AvalonEdit's editor control (ICSharpCode.AvalonEdit) where its package can't be restored.
// The text, the caret and the selection are real; nothing is drawn.

using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

/// <summary>How the editor behaves. Kept for the drawing and typing side, which is not here.</summary>
public class TextEditorOptions
{
    public bool EnableHyperlinks { get; set; }

    public bool EnableEmailHyperlinks { get; set; }

    public bool EnableRectangularSelection { get; set; }

    public bool ConvertTabsToSpaces { get; set; }

    public int IndentationSize { get; set; }

    public bool AllowScrollBelowDocument { get; set; }

    public bool InheritWordWrapIndentation { get; set; }
}

/// <summary>
/// An editor over one document. The caret and the selection stay inside the text and
/// move with it when it changes, so an edit leaves them where typing would.
/// </summary>
public class TextEditor : Control
{
    private int _caret;
    private int _selectionStart;
    private int _selectionLength;

    public TextEditor()
    {
        TextArea = new(this);
        Document.Changed += (_, e) =>
        {
            int end = Follow(_selectionStart + _selectionLength, e);
            _selectionStart = Follow(_selectionStart, e);
            _selectionLength = end - _selectionStart;
            _caret = Follow(_caret, e);
        };
        Document.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when the document's text has changed, once for a whole RunUpdate.</summary>
    public event EventHandler? TextChanged;

    public TextDocument Document { get; } = new();

    public TextArea TextArea { get; }

    public TextEditorOptions Options { get; } = new();

    public string Text => Document.Text;

    /// <summary>Keeps typing, pasting and cutting out; the document itself can still be changed.</summary>
    public bool IsReadOnly { get; set; }

    public bool WordWrap { get; set; }

    public bool ShowLineNumbers { get; set; }

    public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }

    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

    public int CaretOffset
    {
        get => _caret;
        set => _caret = Math.Clamp(value, 0, Document.TextLength);
    }

    /// <summary>Where the selection starts; the caret when nothing is selected.</summary>
    public int SelectionStart => _selectionLength == 0 ? _caret : _selectionStart;

    public int SelectionLength => _selectionLength;

    /// <summary>Selects a range, kept inside the text, and puts the caret at its end.</summary>
    public void Select(int start, int length)
    {
        _selectionStart = Math.Clamp(start, 0, Document.TextLength);
        _selectionLength = Math.Clamp(length, 0, Document.TextLength - _selectionStart);
        _caret = _selectionStart + _selectionLength;
    }

    /// <summary>Scrolls to the top; nothing scrolls here.</summary>
    public void ScrollToHome() { }

    public void Copy()
    {
        if (_selectionLength > 0) Clipboard.SetText(Document.GetText(_selectionStart, _selectionLength));
    }

    public void Cut()
    {
        if (IsReadOnly || _selectionLength == 0) return;
        Copy();
        Document.Remove(_selectionStart, _selectionLength);
    }

    // Where an offset lands after a change: before it, it stays; after it, it shifts by
    // the difference; at or inside it, it goes to the end of the new text.
    private static int Follow(int offset, DocumentChangeEventArgs e) =>
        offset < e.Offset ? offset
        : offset > e.Offset + e.RemovalLength ? offset + e.InsertionLength - e.RemovalLength
        : e.Offset + e.InsertionLength;
}
