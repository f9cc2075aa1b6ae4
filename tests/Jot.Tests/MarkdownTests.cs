/*
 * Checks the Markdown helpers against literal bodies and exact expected strings: title and preview
 * extraction, task and tag counting, moving ticked tasks, and HTML conversion.
 */
using Jot.Core;

namespace Jot.Tests;

public class MarkdownTests
{
    [Fact]
    public void TitleAndPreviewSkipFencesAndRules()
    {
        var body = "\n---\n```\n# Shopping\n```\n- [ ] **milk**\n***\nand [bread](https://example.com)";
        // The title comes from the heading text even though it sits between fence lines, while the
        // blank, rule and fence lines before it are passed over.
        Assert.Equal("Shopping", Markdown.Title(body));
        // The preview leaves out the fenced heading and both rules, shows an open box as ☐, drops
        // the bold markers, puts the link address in parentheses, and joins lines with two spaces.
        Assert.Equal("☐ milk  and bread (https://example.com)", Markdown.Preview(body));
        Assert.Equal("milk", Markdown.Title("- [x] milk"));
        Assert.Equal("first item", Markdown.Title("  \n* first item\n* second"));
    }

    [Fact]
    public void TasksAndTagsIgnoreCodeAndLinks()
    {
        var body = "- [ ] one #Home\n- [x] two\n```\n- [ ] not a task #code\n```\n`#inline` [#link](https://a.b/#frag) https://x.y/#anchor #work-2";
        Assert.Equal((2, 1), Markdown.Tasks(body));
        // Tags come back lower-cased and in order of appearance; inline code, URL fragments and
        // fenced text add none, but link text does.
        Assert.Equal(["home", "link", "work-2"], Markdown.Tags(body));
    }

    [Fact]
    public void SinkTickedMovesTickedBelowOpen()
    {
        var body = "List\n- [x] a\n- [ ] b\n- [ ] c\nafter";
        Assert.Equal("List\n- [ ] b\n- [ ] c\n- [x] a\nafter", Markdown.SinkTicked(body, 1));
        Assert.Equal(body, Markdown.SinkTicked(body, 0));
    }

    [Fact]
    public void SinkTickedLeavesRunWithIndentedDetailAlone()
    {
        var body = "- [x] a\n- [ ] b\n  detail of b";
        // Because b has an indented detail line, the run stays as written.
        Assert.Equal(body, Markdown.SinkTicked(body, 0));
    }

    [Fact]
    public void FromHtmlKeepsHeadingListLinkAndBold()
    {
        var md = Markdown.FromHtml("<h2>Plan</h2><p>Read <b>this</b> <a href=\"https://example.com/x\">page</a></p><ul><li>one</li><li>two</li></ul>");
        Assert.Equal("## Plan\n\nRead **this** [page](https://example.com/x)\n\n- one\n- two", md.Trim());
    }
}
