/*
 * Ties the mail rules for quotes to the generic QuotedHistory mechanism. Apply finds where history
 * starts, using MailQuoteSelectors as candidates and MailQuoteBoundary as the test, then tags
 * those elements with one attribute. IsMarked reads the attribute back, and the two are bundled as
 * the HistoryMarking given to document cleaning.
 */
using dorlerex.Core.Common.Html;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.HtmlDocuments;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// Marks quoted history in a mail body so it can be shown behind an
/// expander: which selectors a mail body quotes with and when an element
/// is a boundary. The mechanism is <see cref="QuotedHistory"/>.
/// </summary>
public static class MailQuoteMarks
{
    /// <summary>
    /// The attribute a hidden part carries, which its toggle reads.
    /// </summary>
    public const string Attribute = "data-dorlerex-history";

    /// <summary>
    /// Whether this part was marked as quoted history.
    /// </summary>
    public static bool IsMarked(AngleSharp.Dom.IElement element) =>
        element.HasAttribute(Attribute);

    /// <summary>
    /// Applies the marks for one document.
    /// </summary>
    public static void Apply(AngleSharp.Dom.IDocument document)
    {
        // The selector list and the text test are passed in together, so the starts found depend
        // on both.
        var starts = QuotedHistory.Find(document, MailQuoteSelectors.All, MailQuoteBoundary.StartsHistory);

        // Marks use Attribute, the same name IsMarked tests for, so the writer and the reader of
        // the mark cannot drift apart.
        QuotedHistory.Mark(document, starts, Attribute);
    }

    /// <summary>
    /// The marking pass handed to the document cleaning.
    /// </summary>
    public static HistoryMarking Marking { get; } = new(Apply, IsMarked);
}
