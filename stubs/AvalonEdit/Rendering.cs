// Stands in for AvalonEdit's rendering types (ICSharpCode.AvalonEdit.Rendering) where its package can't be restored.
// Nothing is laid out or drawn here: the types carry what the editor sets on them and no renderer asks them for more.

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>The layers a background renderer can draw on.</summary>
public enum KnownLayer
{
    Background,
}

/// <summary>Draws behind the text of the visible lines.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>Changes how a line's elements look once they are built.</summary>
public interface IVisualLineTransformer
{
}

/// <summary>What a generator or a transformer works on while a line is being built.</summary>
public interface ITextRunConstructionContext
{
    TextDocument Document { get; }

    VisualLine VisualLine { get; }
}

/// <summary>A document line as laid out on screen. Nothing is laid out here, so none is made.</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine firstDocumentLine) => FirstDocumentLine = firstDocumentLine;

    public DocumentLine FirstDocumentLine { get; }

    public double VisualTop { get; }

    public double Height { get; }
}

/// <summary>How a piece of a line is to be drawn. Only the typeface is kept, as it is read back.</summary>
public sealed class VisualLineElementTextRunProperties
{
    public Typeface Typeface { get; private set; } = new("Segoe UI");

    public void SetTypeface(Typeface value) => Typeface = value;

    public void SetForegroundBrush(Brush value) { }

    public void SetBackgroundBrush(Brush value) { }

    public void SetFontRenderingEmSize(double value) { }

    public void SetFontHintingEmSize(double value) { }

    public void SetTextDecorations(TextDecorationCollection? value) { }
}

/// <summary>A piece of a laid-out line: some text, or something drawn in its place.</summary>
public abstract class VisualLineElement
{
    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
}

/// <summary>A UI element drawn in place of part of the text.</summary>
public class InlineObjectElement : VisualLineElement
{
    public InlineObjectElement(int documentLength, UIElement element) { }
}

/// <summary>Text drawn as a link that opens its address when clicked.</summary>
public class VisualLineLinkText : VisualLineElement
{
    public VisualLineLinkText(VisualLine parentVisualLine, int length) { }

    public Uri? NavigateUri { get; set; }

    public bool RequireControlModifierForClick { get; set; }
}

/// <summary>Puts elements of its own in place of parts of a line while the line is built.</summary>
public abstract class VisualLineElementGenerator
{
    /// <summary>The line being built; set by the renderer, which the stand-in does not have.</summary>
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    /// <summary>The first offset from startOffset on where an element is wanted, or -1 for none.</summary>
    public abstract int GetFirstInterestedOffset(int startOffset);

    /// <summary>The element for the text at offset, or null for none.</summary>
    public abstract VisualLineElement? ConstructElement(int offset);
}

/// <summary>Styles a line at a time, by the document offsets of the parts it changes.</summary>
public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    /// <summary>The line being built; set by the renderer, which the stand-in does not have.</summary>
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Applies an action to the elements between two offsets; with no elements built here, there are none.</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action) { }
}

/// <summary>The text area's drawing surface. It lays out no lines, so it has none to give.</summary>
public class TextView : FrameworkElement
{
    public Brush? LinkTextForegroundBrush { get; set; }

    public IList<VisualLineElementGenerator> ElementGenerators { get; } = [];

    public IList<IVisualLineTransformer> LineTransformers { get; } = [];

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = [];

    public bool VisualLinesValid => false;

    public ReadOnlyCollection<VisualLine> VisualLines => ReadOnlyCollection<VisualLine>.Empty;

    public double VerticalOffset => 0;

    /// <summary>Lays the lines out again; there are none here.</summary>
    public void Redraw() { }
}
