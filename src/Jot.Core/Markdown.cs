/*
 * Converts note bodies between Markdown, plain text and clipboard HTML. It derives a title, a
 * preview and a full plain copy, counts task checkboxes, collects tags and embedded image ids, and
 * moves ticked tasks below unticked ones within a run. The source-generated regexes at the top are
 * shared by all of these. Preview, Plain, Tasks and Tags walk the (line, in-code) pairs from Lines
 * so that fenced content is handled apart, while Title and SinkTicked split the body themselves.
 * FromHtml writes into one StringBuilder, and its local functions share list, link and
 * preformatted state with the tag loop.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;


namespace Jot.Core;

public static partial class Markdown
{
    /// <summary>
    /// Groups: 1 is the indent, 2 the bullet or number marker, 3 the box character. For "  - [x]
    /// milk" the match is "  - [x] ", group 1 is two spaces and group 3 is "x".
    /// </summary>
    [GeneratedRegex(@"^(\s*)([-*+]|\d+[.)])\s+\[( |x|X)\]\s?")]
    public static partial Regex TaskLine();

    [GeneratedRegex(@"^(\s*)([-*+]|\d+[.)])\s+")]
    public static partial Regex ListLine();

    [GeneratedRegex(@"^(#{1,6})\s+")]
    public static partial Regex HeadingLine();

    [GeneratedRegex(@"^\s*(```|~~~)")]
    public static partial Regex FenceLine();

    /// <summary>
    /// The backreference requires the same character each time, so "- - -" and "***" match but
    /// "-*-" does not.
    /// </summary>
    [GeneratedRegex(@"^\s*([-*_])(\s*\1){2,}\s*$")]
    public static partial Regex RuleLine();

    /// <summary>
    /// The lookbehind rejects a # after a letter, digit, underscore, #, / or &amp;, so "a#b", "##x"
    /// and "/#frag" give no tag. A name must start with a letter or underscore, so "#1" is not a
    /// tag.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_#/&])#([\p{L}_][\p{L}\p{M}\p{N}_\-]*)")]
    public static partial Regex Tag();

    /// <summary>
    /// Only images whose target uses ImageScheme match; group 2 is the id. AnyImage below accepts
    /// any target.
    /// </summary>
    [GeneratedRegex(@"!\[([^\]\n]*)\]\(jot-image:([A-Za-z0-9._\-]+)\)")]
    public static partial Regex Image();

    [GeneratedRegex(@"!\[([^\]\n]*)\]\(([^)\s]+)\)")]
    public static partial Regex AnyImage();

    /// <summary>
    /// The lookbehind keeps image syntax from also being read as a link.
    /// </summary>
    [GeneratedRegex(@"(?<!!)\[([^\]\n]+)\]\(([^)\s]+)\)")]
    public static partial Regex Link();

    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>()\[\]""']+[^\s<>()\[\]""'.,;:!?]")]
    public static partial Regex Url();

    [GeneratedRegex(@"`[^`\n]+`")]
    public static partial Regex Code();

    [GeneratedRegex(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1")]
    public static partial Regex Bold();

    /// <summary>
    /// Group 1 holds text between single asterisks and group 2 text between single underscores.
    /// Neither may touch a word character or a doubled marker, so snake_case names and ** are left
    /// alone.
    /// </summary>
    [GeneratedRegex(@"(?<![\*\w])\*(?=[^\s\*])([^\*\n]+?)(?<=[^\s\*])\*(?![\*\w])|(?<![_\w])_(?=[^\s_])([^_\n]+?)(?<=[^\s_])_(?![_\w])")]
    public static partial Regex Italic();

    [GeneratedRegex(@"~~(?=\S)(.+?)(?<=\S)~~")]
    public static partial Regex Strike();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    public const string ImageScheme = "jot-image:";

    /// <summary>
    /// Turns CRLF and lone CR into '\n', the only break the methods below split on.
    /// </summary>
    public static string Normalise(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    public static IEnumerable<(string Line, bool Code)> Lines(string body)
    {
        bool inside = false;
        foreach (string line in body.Split('\n'))
        {
            // Fence lines are always reported as code, both opener and closer, and each one flips
            // the state for the lines after it.
            if (FenceLine().IsMatch(line))
            {
                inside = !inside;
                yield return (line, true);
                continue;
            }
            yield return (line, inside);
        }
    }

    /// <summary>
    /// Strips one line's markup. A task box becomes ☐ or ☑ after its indent and drops the list
    /// marker, so "- [x] **Buy** milk" gives "☑ Buy milk". Heading hashes are removed only when the
    /// line is not a task.
    /// </summary>
    public static string PlainLine(string line)
    {
        string s = line;
        var task = TaskLine().Match(s);
        if (task.Success)
        {
            s = task.Groups[1].Value + (task.Groups[3].Value == " " ? "☐ " : "☑ ") + s[task.Length..];
        }
        else
        {
            s = HeadingLine().Replace(s, "");
        }

        s = Image().Replace(s, m => m.Groups[1].Value.Length > 0 ? "[" + m.Groups[1].Value + "]" : "[picture]");
        s = AnyImage().Replace(s, m => m.Groups[1].Value.Length > 0 ? "[" + m.Groups[1].Value + "]" : "[picture]");
        s = Link().Replace(s, m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[2].Value : m.Groups[1].Value + " (" + m.Groups[2].Value + ")");
        s = Bold().Replace(s, "$2");
        s = Italic().Replace(s, m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        s = Strike().Replace(s, "$1");
        s = Code().Replace(s, m => m.Value[1..^1]);
        return s;
    }

    /// <summary>
    /// Returns the first line that is not blank, a fence or a rule, as plain text of at most 140
    /// characters, or "" when there is none. The line is trimmed before matching, so indentation
    /// never counts. Lines inside a fence are not skipped here.
    /// </summary>
    public static string Title(string body)
    {
        foreach (string raw in body.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || FenceLine().IsMatch(line) || RuleLine().IsMatch(line))
            {
                continue;
            }
            string text = PlainLine(line).Trim();
            var list = ListLine().Match(line);
            // For a plain list item the marker is cut before flattening, so "- Milk" gives "Milk".
            // Tasks keep the box from PlainLine, which the next check removes.
            if (list.Success && !TaskLine().IsMatch(line))
            {
                text = PlainLine(line[list.Length..]).Trim();
            }
            // ☐ and ☑ are one character each, so [2..] drops the box and its space: "☐ Milk"
            // becomes "Milk".
            if (text.StartsWith("☐ ") || text.StartsWith("☑ "))
            {
                text = text[2..];
            }
            if (text.Length > 0)
            {
                return text.Length <= 140 ? text : text[..140];
            }
        }
        return "";
    }

    /// <summary>The text after the title line, flattened onto one line and cut at <paramref name="max"/> characters.</summary>
    public static string Preview(string body, int max = 180)
    {
        var sb = new StringBuilder();
        bool first = true;
        foreach (var (raw, code) in Lines(body))
        {
            string line = raw.Trim();
            if (line.Length == 0 || FenceLine().IsMatch(line) || RuleLine().IsMatch(line)) continue;
            // The first line that survives the filter is skipped.
            if (first) { first = false; continue; } // the title block
            if (sb.Length > 0) sb.Append("  ");
            // Inner whitespace runs become one space, and lines are joined with two spaces.
            sb.Append(Spaces().Replace(PlainLine(line), " "));
            // Stops once the builder reaches max; the final cut trims the overshoot of the last
            // line.
            if (sb.Length >= max) break;
        }
        return sb.Length <= max ? sb.ToString() : sb.ToString(0, max);
    }

    public static string Plain(string body)
    {
        var sb = new StringBuilder();
        foreach (var (raw, code) in Lines(body))
        {
            if (code)
            {
                // Code lines are kept verbatim and the fence lines themselves are dropped.
                if (!FenceLine().IsMatch(raw)) sb.Append(raw).Append('\n');
                continue;
            }
            // A rule becomes a row of 40 dashes.
            sb.Append(RuleLine().IsMatch(raw) ? "----------------------------------------" : PlainLine(raw)).Append('\n');
        }
        // The result always ends with exactly one '\n', so an empty body gives "\n".
        return sb.ToString().TrimEnd('\n') + "\n";
    }

    public static (int Tasks, int Done) Tasks(string body)
    {
        int tasks = 0, done = 0;
        foreach (var (line, code) in Lines(body))
        {
            if (code) continue;
            var m = TaskLine().Match(line);
            if (!m.Success) continue;
            tasks++;
            // Both "x" and "X" count as done.
            if (m.Groups[3].Value != " ") done++;
        }
        return (tasks, done);
    }

    /// <summary>
    /// Returns the distinct tags outside code blocks, lowercased, in ordinal order, each at most 60
    /// characters long. For "#Work `#no` #work" the result is just "work".
    /// </summary>
    public static List<string> Tags(string body)
    {
        var found = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (line, code) in Lines(body))
        {
            if (code || line.IndexOf('#') < 0) continue;
            // Inline code and URLs are overwritten with spaces of the same length, so a # inside
            // them cannot match while positions and lookbehinds elsewhere stay as they were.
            string scan = Code().Replace(line, m => new string(' ', m.Length));
            scan = Url().Replace(scan, m => new string(' ', m.Length));
            // A link keeps its text, where a tag may appear, but its target is blanked.
            scan = Link().Replace(scan, m => m.Groups[1].Value + new string(' ', m.Length - m.Groups[1].Length));
            foreach (Match m in Tag().Matches(scan))
            {
                if (m.Groups[1].Length <= 60) found.Add(m.Groups[1].Value.ToLowerInvariant());
            }
        }
        return [.. found];
    }

    /// <summary>
    /// Only ImageScheme ids are returned, in first-seen order with duplicates removed.
    /// </summary>
    public static List<string> ImageIds(string body) =>
        [.. Image().Matches(body).Select(m => m.Groups[2].Value).Distinct()];

    /// <summary>
    /// Starting at the task on lineIndex, finds the contiguous run of task lines with the same
    /// indent and moves unticked ones above ticked ones, each group keeping its order. For "[x] a",
    /// "[ ] b", "[x] c" the result is "[ ] b", "[x] a", "[x] c". The body is returned unchanged for
    /// an index out of range, a non-task line, a run followed by an indented detail line, or a run
    /// already in order.
    /// </summary>
    public static string SinkTicked(string body, int lineIndex)
    {
        string[] lines = body.Split('\n');
        if (lineIndex < 0 || lineIndex >= lines.Length) return body;

        var task = TaskLine().Match(lines[lineIndex]);
        if (!task.Success) return body;

        string indent = task.Groups[1].Value;
        // A line belongs to the run only if it is a task whose indent string is exactly equal; a
        // deeper or shallower task ends the run.
        bool Same(int i) => i >= 0 && i < lines.Length &&
                            TaskLine().Match(lines[i]) is { Success: true } m && m.Groups[1].Value == indent;

        int start = lineIndex, end = lineIndex;
        while (Same(start - 1)) start--;
        while (Same(end + 1)) end++;

        // A run followed by indented detail lines is left as it is.
        if (end + 1 < lines.Length && lines[end + 1].Length > indent.Length &&
            lines[end + 1].StartsWith(indent) && char.IsWhiteSpace(lines[end + 1][indent.Length]) &&
            lines[end + 1].Trim().Length > 0) return body;

        string[] block = lines[start..(end + 1)];
        string[] sorted = [.. block.Where(l => TaskLine().Match(l).Groups[3].Value == " "),
                           .. block.Where(l => TaskLine().Match(l).Groups[3].Value != " ")];
        // When nothing moves, the input string itself is returned.
        if (sorted.SequenceEqual(block)) return body;

        Array.Copy(sorted, 0, lines, start, sorted.Length);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Removes comments and whole script, style and head elements. Singleline lets a match span
    /// lines, and the backreference ties the closing tag to the opening name.
    /// </summary>
    [GeneratedRegex(@"<!--.*?-->|<(script|style|head)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HtmlJunk();

    /// <summary>
    /// Groups: 1 is "/" on closing tags, 2 the tag name, 3 the attribute text.
    /// </summary>
    [GeneratedRegex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)\b([^>]*)>")]
    private static partial Regex HtmlTag();

    /// <summary>
    /// The value lands in group 1 when double-quoted, group 2 when single-quoted and group 3 when
    /// unquoted.
    /// </summary>
    [GeneratedRegex(@"href\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex Href();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankRuns();

    [GeneratedRegex(@"[ \t]+\n")]
    private static partial Regex TrailingSpaces();

    /// <summary>Browsers and Word put HTML between fragment markers; keep only that.</summary>
    public static string HtmlFragment(string clipboardHtml)
    {
        // When both markers are present and in order, only the text between them is returned.
        // Otherwise everything before the first '<' is dropped, or the input is returned whole if
        // it has no '<'.
        int at = clipboardHtml.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        int end = clipboardHtml.LastIndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        if (at >= 0 && end > at)
        {
            return clipboardHtml[(at + "<!--StartFragment-->".Length)..end];
        }
        int html = clipboardHtml.IndexOf('<');
        return html < 0 ? clipboardHtml : clipboardHtml[html..];
    }

    /// <summary>
    /// What came off the clipboard as HTML, as Markdown: headings, paragraphs, lists,
    /// rules, emphasis, code and links survive; other markup is dropped.
    /// </summary>
    public static string FromHtml(string html)
    {
        // Strip things that are never content and fill the output with noise: scripts
        // and styles run their length in text, and comments carry the conditional
        // blocks Word uses for list markup.
        html = HtmlJunk().Replace(html, "");

        var sb = new StringBuilder();
        var lists = new Stack<int>(); // 0 for bullets, a number to count from
        string? href = null;
        // The builder position where the current link's text began; the closing tag rewrites
        // everything from here.
        int anchor = 0;
        // Nesting depth of pre elements; while it is above zero, text is kept raw and inline marks
        // are suppressed.
        int pre = 0;

        // Collapse whitespace as it arrives, the HTML way: runs become one space and
        // no space opens a line.
        void Text(string raw)
        {
            string s = WebUtility.HtmlDecode(raw);
            if (pre > 0)
            {
                // Inside pre, decoded text is kept as it is apart from turning CRLF into '\n'.
                sb.Append(s.Replace("\r\n", "\n"));
                return;
            }
            s = Spaces().Replace(s, " ");
            // A lone space is dropped at the start of the output or after a newline or space, so
            // tags separated by whitespace do not pile up spaces.
            if (s == " " && (sb.Length == 0 || sb[^1] is '\n' or ' ')) return;
            if (sb.Length > 0 && sb[^1] == '\n') s = s.TrimStart();
            sb.Append(s);
        }

        // Ends the current line with at least the given number of line breaks,
        // without adding to breaks already there.
        void Break(int lines)
        {
            while (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
            int have = 0;
            for (int i = sb.Length - 1; i >= 0 && sb[i] == '\n'; i--) have++;
            // Empty output gets no breaks, so the result never starts with blank lines. Example:
            // "abc\n" with Break(2) gains one more '\n'.
            if (sb.Length == 0) return;
            while (have < lines) { sb.Append('\n'); have++; }
        }

        void Mark(string mark, bool closing)
        {
            if (pre > 0) return;
            if (closing)
            {
                int at = 0;
                while (sb.Length > 0 && sb[^1] == ' ') { sb.Length--; at++; }
                // If the text just before is the opening mark itself, the element was empty and
                // both marks go, so "<b> </b>" leaves only " ". Otherwise trailing spaces move
                // outside the mark, turning "**bold **" into "**bold** ".
                bool empty = sb.Length >= mark.Length && sb.ToString(sb.Length - mark.Length, mark.Length) == mark;
                if (empty) sb.Length -= mark.Length; else sb.Append(mark);
                sb.Append(' ', at);
            }
            else
            {
                sb.Append(mark);
            }
        }

        int pos = 0;
        foreach (Match tag in HtmlTag().Matches(html))
        {
            // pos marks the end of the previous tag; the text between tags goes through Text.
            if (tag.Index > pos) Text(html[pos..tag.Index]);
            pos = tag.Index + tag.Length;
            bool closing = tag.Groups[1].Length > 0;
            string name = tag.Groups[2].Value.ToLowerInvariant();

            // Tags not listed emit nothing, but their content still comes through as text.
            switch (name)
            {
                case "strong" or "b": Mark("**", closing); break;
                case "em" or "i": Mark("*", closing); break;
                case "strike" or "del" or "s": Mark("~~", closing); break;

                case "code":
                    // Opening and closing tags both emit a backtick; inside pre nothing is
                    // emitted, so the fenced block stays plain.
                    if (pre == 0) sb.Append('`');
                    break;
                case "pre":
                    if (!closing)
                    {
                        Break(2);
                        sb.Append("```\n");
                        pre++;
                    }
                    else
                    {
                        // A stray closing tag cannot push the depth below zero.
                        pre = Math.Max(0, pre - 1);
                        if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
                        sb.Append("```");
                        Break(2);
                    }
                    break;

                // A raw newline, not Break, so consecutive brs add lines; BlankRuns later caps
                // them at one blank line.
                case "br": sb.Append('\n'); break;
                case "hr": Break(2); sb.Append("---"); Break(2); break;
                case "div" or "section" or "article" or "blockquote" or "table":
                    Break(name == "div" ? 1 : 2); break;
                case "tr": Break(1); break;
                case "td" or "th":
                    if (closing) sb.Append("  "); // keeps a row in reading order if pasted as text
                    break;
                case "p":
                    Break(2);
                    break;

                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    Break(2);
                    // Heading levels are capped at three: h5 gives "### ".
                    if (!closing) { sb.Append(new string('#', Math.Min(3, name[1] - '0'))).Append(' '); }
                    break;

                case "ul":
                    // The break comes after the push or pop, so the end of the outermost list
                    // leaves a blank line while nested boundaries leave one line break. Closers
                    // without an open list are ignored.
                    if (closing) { if (lists.Count > 0) lists.Pop(); } else lists.Push(0);
                    Break(lists.Count == 0 ? 2 : 1);
                    break;
                case "ol":
                    if (closing) { if (lists.Count > 0) lists.Pop(); } else lists.Push(1);
                    Break(lists.Count == 0 ? 2 : 1);
                    break;
                case "li":
                    if (closing) break;
                    Break(1);
                    // Two spaces of indent for each nesting level beyond the first. An li outside
                    // any list gets "- ".
                    sb.Append(' ', Math.Max(0, lists.Count - 1) * 2);
                    if (lists.Count > 0 && lists.Peek() > 0)
                    {
                        // The counter is popped, written and pushed back plus one, so three items
                        // of an ol read "1. ", "2. ", "3. ".
                        int n = lists.Pop();
                        sb.Append(n).Append(". ");
                        lists.Push(n + 1);
                    }
                    else sb.Append("- ");
                    break;

                case "a":
                    if (!closing)
                    {
                        var m = Href().Match(tag.Groups[3].Value);
                        href = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value :
                                                      m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
                        // Only targets starting with "http" or "mailto:" are kept; otherwise href
                        // is null and the link's text stays as plain text.
                        if (href != null && !href.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                                            !href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) href = null;
                        anchor = sb.Length;
                    }
                    else if (href != null)
                    {
                        string inner = sb.ToString(anchor, sb.Length - anchor).Trim();
                        sb.Length = anchor;
                        if (inner.Length == 0 || inner == href) sb.Append(href);
                        else sb.Append('[').Append(inner.Replace("\n", " ")).Append("](")
                               .Append(href.Replace(" ", "%20").Replace(")", "%29")).Append(')');
                        href = null;
                    }
                    break;
            }
        }

        if (pos < html.Length) Text(html[pos..]);
        // Trailing spaces and tabs before a newline are removed, runs of three or more newlines
        // become one blank line, and both ends are trimmed.
        string md = TrailingSpaces().Replace(sb.ToString(), "\n");
        return BlankRuns().Replace(md, "\n\n").Trim();
    }
}
