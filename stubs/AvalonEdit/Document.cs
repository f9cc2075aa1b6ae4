// Stands in for AvalonEdit's text model (ICSharpCode.AvalonEdit.Document) where its package can't be restored.

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A stretch of the document, so a line can be asked for its text like any other range.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>
/// One line of the document. A line is kept up to date as the text changes around it, so
/// lines taken before a run of edits still point at the right text afterwards.
/// </summary>
public sealed class DocumentLine : ISegment
{
    private readonly TextDocument _document;

    internal DocumentLine(TextDocument document) => _document = document;

    public int Offset { get; internal set; }

    /// <summary>The line's length without its line break.</summary>
    public int Length { get; internal set; }

    public int EndOffset => Offset + Length;

    public int LineNumber { get; internal set; }

    // Null past either end. Left unannotated, as the package leaves them, so a caller
    // that knows it is not at an end gets the same warnings here as on Windows.
#nullable disable annotations
    public DocumentLine NextLine => LineNumber < _document.LineCount ? _document.GetLineByNumber(LineNumber + 1) : null;

    public DocumentLine PreviousLine => LineNumber > 1 ? _document.GetLineByNumber(LineNumber - 1) : null;
#nullable restore annotations
}

/// <summary>Where a change was made, what it took out and what it put in.</summary>
public sealed class DocumentChangeEventArgs : EventArgs
{
    internal DocumentChangeEventArgs(int offset, int removalLength, int insertionLength)
        => (Offset, RemovalLength, InsertionLength) = (offset, removalLength, insertionLength);

    public int Offset { get; }
    public int RemovalLength { get; }
    public int InsertionLength { get; }
}

/// <summary>The undo history. None is kept here, so there is nothing to clear.</summary>
public sealed class UndoStack
{
    public void ClearAll() { }
}

/// <summary>
/// The editor's text and its lines. Lines end at \r\n, \n or \r. Changed is raised after
/// every change; TextChanged once the change, or a whole RunUpdate, is over.
/// </summary>
public sealed class TextDocument
{
    private string _text = "";
    private List<DocumentLine> _lines;
    private int _updates;
    private bool _changedInUpdate;

    public TextDocument() => _lines = [new(this) { LineNumber = 1 }];

    public event EventHandler<DocumentChangeEventArgs>? Changed;

    public event EventHandler? TextChanged;

    public UndoStack UndoStack { get; } = new();

    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value);
    }

    public int TextLength => _text.Length;

    public int LineCount => _lines.Count;

    public DocumentLine GetLineByNumber(int number) => _lines[number - 1];

    /// <summary>The line holding an offset; an offset on a line break belongs to the line it ends.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        int lo = 0, hi = _lines.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_lines[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        return _lines[lo];
    }

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public char GetCharAt(int offset) => _text[offset];

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, "");

    public void Replace(int offset, int length, string text)
    {
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        Relines(offset, length);
        Changed?.Invoke(this, new(offset, length, text.Length));
        if (_updates > 0) _changedInUpdate = true;
        else TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Groups changes, so TextChanged is raised once when the returned object is disposed.</summary>
    public IDisposable RunUpdate()
    {
        _updates++;
        return new Update(this);
    }

    private void EndUpdate()
    {
        if (--_updates > 0 || !_changedInUpdate) return;
        _changedInUpdate = false;
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Update(TextDocument document) : IDisposable
    {
        public void Dispose() => document.EndUpdate();
    }

    // Splits the text into lines again after a change at offset that removed length
    // characters. Lines wholly after the change keep their objects and the rest are reused
    // in order from the top, so a line that was only edited stays the same line.
    private void Relines(int offset, int length)
    {
        var spans = new List<(int Offset, int Length)>();
        int start = 0;
        for (int i = 0; i < _text.Length; i++)
        {
            if (_text[i] != '\r' && _text[i] != '\n') continue;
            spans.Add((start, i - start));
            if (_text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n') i++;
            start = i + 1;
        }
        spans.Add((start, _text.Length - start));

        int after = _lines.AsEnumerable().Reverse().TakeWhile(l => l.Offset > offset + length).Count();

        var lines = new List<DocumentLine>(spans.Count);
        for (int i = 0; i < spans.Count; i++)
        {
            var line = i >= spans.Count - after ? _lines[i - spans.Count + _lines.Count]
                : i < _lines.Count - after ? _lines[i]
                : new(this);
            (line.Offset, line.Length) = spans[i];
            line.LineNumber = i + 1;
            lines.Add(line);
        }
        _lines = lines;
    }
}
