// Stands in for AvalonEdit's indentation strategy (ICSharpCode.AvalonEdit.Indentation) where its package can't be restored.

namespace ICSharpCode.AvalonEdit.Indentation;

/// <summary>Indents a new line after Enter. The editor sets none, so it takes no members here.</summary>
public interface IIndentationStrategy
{
}
