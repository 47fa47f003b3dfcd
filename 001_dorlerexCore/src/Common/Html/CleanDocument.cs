/*
 * Turns an arrived html message into html fit to show. The message is loaded, sanitised, and
 * searched for remote resources. When a history marking is given, it marks the quoted history and
 * searches again, leaving out the marked elements. Tables are wrapped for scrolling last, and the
 * document is written back to html along with both reports.
 */
namespace dorlerex.Core.Common.Html;

using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using dorlerex.HtmlDocuments;

/// <summary>
/// Makes an arrived message safe and fit to show at once: sanitised, with its remote
/// resources found, its history marked where asked, and its tables wrapped to scroll.
/// </summary>
/// <remarks>
/// The remote resources are reported twice over: what the message was sent with, and what of
/// that is still unanswered once the history has been marked, since marked elements are left
/// out of the second report.
/// </remarks>
public static class CleanDocument
{
    /// <returns>
    /// The safe html, with what the message was sent with, and with what of that is still
    /// unanswered.
    /// </returns>
    public static async Task<(string Html, RemoteResourceReport Sent, RemoteResourceReport Reported)> CleanAsync(
        string html, HistoryMarking? history, CancellationToken cancellationToken)
    {
        var document = await HtmlDocumentLoader.LoadAsync(html, cancellationToken);
        // Sanitising comes first, so both reports only list resources that survive into the shown
        // html.
        HtmlSanitiser.Clean(document);

        var sent = RemoteResources.Find(document);
        // Without a marking, both reports are the same value.
        var reported = sent;
        if (history is not null)
        {
            history.Apply(document);
            reported = RemoteResources.Find(document, history.IsMarked);
        }
        // Runs only after both reports have been taken.
        TableScroll.Apply(document);

        return (HtmlDocumentLoader.ToHtml(document), sent, reported);
    }
}

/// <summary>
/// A message's html ready to be framed, and whether its remote resources may be loaded.
/// </summary>
public sealed record FramedDocument(string Html, bool RemoteAllowed);

/// <summary>
/// How the history of a message is marked: <see cref="Apply"/> marks it in a document, and
/// <see cref="IsMarked"/> tells whether an element was marked, so that its remote resources
/// are not reported.
/// </summary>
public sealed record HistoryMarking(Action<IDocument> Apply, Func<IElement, bool> IsMarked);
