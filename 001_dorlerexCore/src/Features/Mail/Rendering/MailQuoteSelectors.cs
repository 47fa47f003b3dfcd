/*
 * Lists, as HiddenSelector values that reach QuotedHistory through MailQuoteMarks, the elements
 * mail bodies use for quoted history. Plain strings convert implicitly. Entries with
 * HiddenScope.FromHereOn cover reply markers that have no element of their own wrapped
 * around the quote.
 */
using dorlerex.HtmlDocuments;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// Which parts a mail body presents as quoted history, so the reading can
/// show them folded away behind one affordance.
/// </summary>
public static class MailQuoteSelectors
{
    /// <summary>
    /// The list is built once for the type and shared by every marking pass.
    /// </summary>
    public static IReadOnlyList<HiddenSelector> All { get; } =
    [
        // Any level of quote: plain quote, nested, or a part a client
        // already wrapped as a block.
        "blockquote",

        // An element a client marked as a quotation rather than as part
        // of the letter.
        "[type=cite]",

        // Gmail's two quote wrappers and Thunderbird's prefix line.
        "div.gmail_quote",
        "div.gmail_quote_container",
        "div.moz-cite-prefix",

        // The reply header some clients write without an element of its
        // own around the quote; the writer's paragraphs above the marker
        // stay visible.
        new("#divRplyFwdMsg", HiddenScope.FromHereOn),

        // Both spellings of the separator style.
        new("div[style*='border-top:solid #E1E1E1']", HiddenScope.FromHereOn),
        new("div[style*='border-top: solid #E1E1E1']", HiddenScope.FromHereOn),
    ];
}
