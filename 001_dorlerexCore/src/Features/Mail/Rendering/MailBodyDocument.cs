/*
 * Builds the unsanitised markup for a message. A non-blank HTML body is returned unchanged.
 * Otherwise QuotedHistoryRule splits the plain text into the writer's part and the quoted history,
 * and TextDocument converts each part. A fixed placeholder stands in whenever nothing would be
 * left.
 */
using dorlerex.Core.Common.Html;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Features.Mail.Services;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// The one way a mail's text becomes a display document.
/// </summary>
/// <remarks>
/// The document is returned unsanitised: <see cref="MessageContent"/>
/// cleans it before it is shown.
/// </remarks>
public static class MailBodyDocument
{
    /// <summary>
    /// Shown in place of an empty body, so the panel never sits blank.
    /// </summary>
    public const string Empty = "<p>Diese Nachricht hat keinen Text.</p>";

    /// <summary>
    /// The document for a message: its HTML body as it is, or its plain
    /// text turned into markup.
    /// </summary>
    /// <remarks>
    /// A plain body is split into the writer's own text, put into a
    /// <c>div</c>, and the quoted history below it, put into a
    /// <c>blockquote</c> so <see cref="MailQuoteMarks"/> can fold it away.
    /// </remarks>
    public static string Of(MimeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // HTML wins whenever it has content; an HTML body that is only whitespace falls through to
        // the plain text.
        if (!string.IsNullOrWhiteSpace(message.HtmlBody))
            return message.HtmlBody;

        var text = PlainTextBody.Extract(message);

        return string.IsNullOrWhiteSpace(text) ? Empty : OfText(text);
    }

    public static string OfText(string text)
    {
        var split = QuotedHistoryRule.Split(text);

        // An empty own part yields no div, so a reply that is all quote renders as just the
        // blockquote.
        var own = split.Own.Length > 0
            ? TextDocument.Of(split.Own, "div")
            : string.Empty;

        var history = split.HasQuote
            ? TextDocument.Of(split.Quote, "blockquote")
            : string.Empty;

        return own.Length + history.Length == 0 ? Empty : own + history;
    }
}
