/*
 * Produces the HTML quoted in a forwarding draft. Plain text is converted to markup, while HTML is
 * loaded, sanitised, cut down to its head styles plus body content, and has its inline images
 * inlined against the source message.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.HtmlDocuments;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Renders a source message's quotable markup: its own styles from the head and its sanitised
/// body, with its inline images inlined.
/// </summary>
public static class ForwardedMarkup
{
	/// <summary>
	/// The source's markup, with its inline images inlined. A source without markup quotes its
	/// plain text converted to markup. The source is never mutated.
	/// </summary>
	/// <param name="source">The message being forwarded.</param>
	/// <returns>The markup to quote.</returns>
	public static async Task<string> FromAsync(MimeMessage source,
		CancellationToken cancellationToken = default)
	{
		var markup = source.HtmlBody;
		// A null or empty HtmlBody takes the plain-text path, which skips loading and sanitising.
		if (string.IsNullOrEmpty(markup))
			return HtmlFromText.Convert(PlainTextBody.Extract(source));

		var document = await HtmlDocumentLoader.LoadAsync(markup, cancellationToken);
		HtmlSanitiser.Clean(document);
		var head = document.Head;
		// The styles are read after Clean, so only style elements that are still there afterwards
		// are kept, joined in document order and placed before the body.
		var styles = head is null ? string.Empty :
			string.Concat(head.QuerySelectorAll("style").Select(style => style.OuterHtml));
		return InlineImages.Inline(styles + (document.Body?.InnerHtml ?? string.Empty), source);
	}
}
