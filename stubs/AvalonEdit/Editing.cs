// Stands in for AvalonEdit's text area and caret (ICSharpCode.AvalonEdit.Editing) where its package can't be restored.
// They keep what the editor sets on them; nothing is drawn.

using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Indentation;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The caret's look and its place on screen.</summary>
public sealed class Caret
{
    public Brush? CaretBrush { get; set; }

    /// <summary>Scrolls the caret into sight; nothing scrolls here.</summary>
    public void BringCaretToView() { }
}

/// <summary>The part of the editor that takes typing and shows the selection.</summary>
public class TextArea : Control
{
    private readonly TextEditor _editor;

    internal TextArea(TextEditor editor) => _editor = editor;

    public TextView TextView { get; } = new();

    public Caret Caret { get; } = new();

    public Brush? SelectionBrush { get; set; }

    public Pen? SelectionBorder { get; set; }

    public Brush? SelectionForeground { get; set; }

    public double SelectionCornerRadius { get; set; }

    public IIndentationStrategy? IndentationStrategy { get; set; }

    /// <summary>Puts text in as if it were typed: over the selection, the caret after it. A read-only editor takes none.</summary>
    public void PerformTextInput(string text)
    {
        if (_editor.IsReadOnly) return;
        // Unlike AvalonEdit, a newline gets no indentation here, and no text-input events fire.
        _editor.Document.Replace(_editor.SelectionStart, _editor.SelectionLength, text);
    }
}
