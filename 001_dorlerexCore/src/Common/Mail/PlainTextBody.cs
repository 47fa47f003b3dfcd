/*
 * Gives a message's readable text: the plain body when it is non-empty, else text built from the
 * HTML body, else an empty string.
 */
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace dorlerex.Core.Common.Mail;

public static partial class PlainTextBody
{
    public static string Extract(MimeMessage message)
    {
        if (!String.IsNullOrEmpty(message.TextBody))
        {
            return message.TextBody;
        }

        if (!String.IsNullOrEmpty(message.HtmlBody))
        {
            return FromHtml(message.HtmlBody);
        }

        return String.Empty;
    }

    public static string Of(string text, string? html)
    {
        // Only an empty text falls back to HTML; empty text with null html returns the empty text.
        if (text.Length == 0 && html != null) {
            return FromHtml(html);
        }

        return text;
    }

    public static string FromHtml(string html)
    {
        // Removes scripts and styles first so their code never reaches the text.
        var withoutScripts = ScriptStyle().Replace(html, " ");
        // Block ends become newlines before tags are stripped, and entities are decoded only after
        // stripping, so an encoded "&lt;b&gt;" stays visible text. The no-break space becomes a
        // plain space so it collapses too. Example: "<p>Hi&nbsp;&nbsp;there</p><p>Bye</p>" ends as
        // "Hi there\nBye".
        var lineBreaks = BlockEnd().Replace(withoutScripts, "\n");
        var text = WebUtility.HtmlDecode(Tag().Replace(lineBreaks, string.Empty))
            .Replace('\u00A0', ' ');

        var collapsed = HorizontalSpace().Replace(text, " ");
        // Runs of three or more newlines collapse to one blank line.
        var tidied = BlankLines().Replace(collapsed, "\n\n");
        return tidied.Trim();
    }

    [GeneratedRegex("<(script|style)[^>]*>.*?</\\1>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptStyle();

    [GeneratedRegex("<(br|/p|/div|/tr|/li|/h[1-6])[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnd();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex HorizontalSpace();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();
}
