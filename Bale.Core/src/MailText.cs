using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Bale.Core;

/// <summary>
/// A message body after cleanup: the text an assistant gets, how long it says the original
/// was, and whether the cap cut it.
/// </summary>
public sealed record CleanedBody(string Text, bool Truncated, int OriginalLength);

/// <summary>
/// Body text handling: turns an Outlook body into plain text an assistant can read within
/// a length limit.
/// </summary>
public static partial class MailText
{
    /// <summary>
    /// Every run of blank or invisible characters to one space, the ends trimmed, the
    /// result cut at <paramref name="maxLength"/> characters without splitting a pair.
    /// </summary>
    public static string Clean(string? text, int maxLength)
    {
        // A zero or negative limit, or null text, gives an empty string.
        if (text is null || maxLength <= 0) return "";

        var sb = new StringBuilder(Math.Min(text.Length, maxLength + 16));
        var pendingSpace = false;
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsBlank(rune))
            {
                // A blank only becomes a space if text came before it. This drops leading blanks
                // and joins runs of blanks into one space.
                pendingSpace = sb.Length > 0;
                continue;
            }

            if (pendingSpace) sb.Append(' ');
            pendingSpace = false;
            sb.Append(rune.ToString());
            // Collecting one character past the limit lets Cut see a surrogate pair split at the
            // limit. It also stops the scan early on huge input.
            if (sb.Length > maxLength + 1) break;
        }

        // Trim removes a space left at the cut point.
        return Cut(sb.ToString(), maxLength).Trim();
    }

    private static bool IsBlank(Rune rune) =>
        Rune.IsWhiteSpace(rune)
        || Rune.GetUnicodeCategory(rune) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.Control or UnicodeCategory.Format;

    /// <summary>
    /// Cuts to the limit; a high surrogate left at the end by the cut goes too rather than
    /// hand back half an emoji for the output to mangle.
    /// </summary>
    private static string Cut(string s, int maxLength)
    {
        if (s.Length <= maxLength) return s;

        var end = maxLength;
        // With a limit of 5 and an emoji at positions 4–5, the result keeps only 4 characters.
        if (end > 0 && char.IsHighSurrogate(s[end - 1])) end--;
        return s[..end];
    }

    /// <summary>
    /// HTML to text: the tags dropped, every block break a line, script and style
    /// content gone with them, entities decoded once.
    /// </summary>
    public static string HtmlToText(string? html)
    {
        if (html is null) return "";

        // Scripts, styles and comments go whole. A web link whose visible text differs
        // from its address becomes "text (address)" before the tags are stripped;
        // otherwise the text alone stays.
        var s = Hidden().Replace(html, "");
        // The link text keeps its markup here; Tag strips it later. The appended address is the
        // raw attribute value, not the decoded target.
        s = Link().Replace(s, match =>
        {
            var text = match.Groups["text"].Value;
            var href = Href().Match(match.Groups["attrs"].Value);
            // An anchor without a quoted href keeps only its text.
            if (!href.Success) return text;

            var target = WebUtility.HtmlDecode(href.Groups["dq"].Success
                ? href.Groups["dq"].Value
                : href.Groups["sq"].Value).Trim();
            var shown = WebUtility.HtmlDecode(Tag().Replace(text, "")).Trim();

            return (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                   && shown != target
                ? $"{text} ({href.Groups[href.Groups["dq"].Success ? "dq" : "sq"].Value})"
                : text;
        });
        // Block breaks become line breaks before all tags go. Otherwise paragraphs would run
        // together on one line.
        s = LineBreak().Replace(s, "\n");
        s = ListItem().Replace(s, "\n- ");
        s = Cell().Replace(s, " ");
        s = Tag().Replace(s, "");
        // Decoding runs last and only once. If it ran before tag stripping, an encoded "&lt;b&gt;"
        // would be removed as a tag.
        return WebUtility.HtmlDecode(s);
    }

    /// <summary>
    /// Converts HTML bodies to text before cleaning, cuts at the limit after, and says
    /// both whether the cut happened and how big the cleaned text was. The output is
    /// never longer than <paramref name="maxLength"/>.
    /// </summary>
    public static CleanedBody CleanBody(string? content, string? contentType, int maxLength)
    {
        // Null content counts as an empty body that was not cut.
        if (content is null) return new CleanedBody("", false, 0);

        // Only the content type "html" (any case) is converted; every other type passes through as
        // text.
        var text = string.Equals(contentType, "html", StringComparison.OrdinalIgnoreCase)
            ? HtmlToText(content)
            : content;
        text = Normalise(text);

        // OriginalLength is the cleaned length, not the raw length. A negative limit gives an
        // empty, truncated body.
        return text.Length <= maxLength
            ? new CleanedBody(text, false, text.Length)
            : new CleanedBody(
                Cut(text, Math.Max(maxLength, 0)).TrimEnd(),
                true,
                text.Length);
    }

    /// <summary>
    /// Invisible format characters out, line endings to one convention, space runs to one,
    /// blank lines at the start dropped, blank line runs to one, trailing blank lines gone.
    /// </summary>
    private static string Normalise(string text)
    {
        // CRLF is handled before lone CR so that a Windows line ending becomes one break instead
        // of two.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');

        var sb = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            var lineEnding = rune.Value == '\n'
                             || category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;
            if (lineEnding)
                sb.Append('\n');
            else if (category == UnicodeCategory.SpaceSeparator || category == UnicodeCategory.Control)
                sb.Append(' ');
            else if (category != UnicodeCategory.Format)
                sb.Append(rune.ToString());
        }

        var lines = new List<string>();
        foreach (var raw in sb.ToString().Split('\n'))
        {
            var line = Spaces().Replace(raw, " ").Trim();
            // This skips blank lines at the start and any blank line that follows another, so at
            // most one blank line ever separates paragraphs.
            if (line.Length == 0 && (lines.Count == 0 || lines[^1].Length == 0)) continue;
            lines.Add(line);
        }
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        return string.Join('\n', lines);
    }

    /// <summary>
    /// The lazy match with a backreference removes each hidden block up to its own closing tag. The
    /// 2000 ms timeout bounds slow matches on hostile HTML.
    /// </summary>
    [GeneratedRegex(@"<!--.*?-->|<(head|script|style|title)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase, 2000)]
    private static partial Regex Hidden();

    [GeneratedRegex(@"<a\b(?<attrs>[^>]*)>(?<text>.*?)</a\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase, 2000)]
    private static partial Regex Link();

    [GeneratedRegex(@"\bhref\s*=\s*(?:""(?<dq>[^""]*)""|'(?<sq>[^']*)')", RegexOptions.Singleline | RegexOptions.IgnoreCase, 2000)]
    private static partial Regex Href();

    [GeneratedRegex(@"<br\b[^>]*>|<hr\b[^>]*>|</(?:p|div|tr|li|table|blockquote|h[1-6])\s*>", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex LineBreak();

    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex ListItem();

    [GeneratedRegex(@"</t[dh]\s*>", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex Cell();

    /// <summary>
    /// A tag must start with a letter, "/" or "!". A bare "&lt;" in text, as in "a &lt; b",
    /// survives.
    /// </summary>
    [GeneratedRegex(@"<[a-zA-Z/!][^>]*>", RegexOptions.None, 2000)]
    private static partial Regex Tag();

    [GeneratedRegex(@" {2,}", RegexOptions.None, 2000)]
    private static partial Regex Spaces();
}
