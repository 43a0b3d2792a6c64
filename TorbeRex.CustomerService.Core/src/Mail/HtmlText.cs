using System.Net;
using System.Text.RegularExpressions;

namespace TorbeRex.CustomerService.Mail;

/// <summary>Between the plain text the operator writes and reads and the HTML that mail carries.</summary>
public static partial class HtmlText
{
    /// <summary>The draft's text as HTML: escaped, a paragraph at each blank line, line breaks kept.</summary>
    public static string ToHtml(string text) =>
        string.Concat(Paragraphs().Split(text.Replace("\r\n", "\n").Trim())
            .Select(p => "<p>" + WebUtility.HtmlEncode(p).Replace("\n", "<br>") + "</p>"));

    /// <summary>A body as readable text: no tags, no script or style, entities decoded, and a line
    /// break at each &lt;br&gt; and at the end of each block.</summary>
    public static string ToText(string html)
    {
        var text = Hidden().Replace(html, "");
        text = Breaks().Replace(text, "\n");
        text = WebUtility.HtmlDecode(Tags().Replace(text, ""));
        text = string.Join("\n", text.Split('\n').Select(l => Spaces().Replace(l, " ").Trim()));
        return BlankLines().Replace(text, "\n\n").Trim();
    }

    [GeneratedRegex(@"\n\s*\n")]
    private static partial Regex Paragraphs();

    [GeneratedRegex(@"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Hidden();

    [GeneratedRegex(@"<br\s*/?>|</(p|div|li|tr|h[1-6]|blockquote|table|ul|ol)\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex Breaks();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"[ \t\u00a0]+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();
}
