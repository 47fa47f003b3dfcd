/*
 * Picks the compose editor's starting HTML: a null or empty html falls back to converting the
 * plain text.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// Where the rich part of a compose view begins: the message's own HTML, or its plain text turned into HTML.
public static class ComposeDocument
{
	public static string Start(string? html, string text) =>
		html is { Length: > 0 } nonEmpty ? nonEmpty : HtmlFromText.Convert(text);
}
