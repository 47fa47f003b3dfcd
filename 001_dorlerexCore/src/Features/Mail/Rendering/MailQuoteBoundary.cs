/*
 * Tests an element's text with the QuotedHistoryRule used for plain bodies, and accepts it as the
 * start of history only when the split leaves nothing but quote.
 */
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// Whether the text an element carries begins the quoted part of a
/// message.
/// </summary>
/// <remarks>
/// The same <see cref="QuotedHistoryRule"/> splits a plain-text body, so
/// an element is a boundary only when all of its text is quote.
/// </remarks>
public static class MailQuoteBoundary
{
    public static bool StartsHistory(string elementText) =>
        QuotedHistoryRule.Split(elementText).IsOnlyQuote;
}
