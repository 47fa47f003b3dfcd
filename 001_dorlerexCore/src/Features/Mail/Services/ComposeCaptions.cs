using dorlerex.Core.Common.Mail;

namespace dorlerex.Core.Features.Mail.Services;

/// The captions an open compose window shows around the text being written: the mode badge, the window title, the body placeholder, and the toggle that folds the quoted history away. One place, so the desktop and the Android compose say the same things.
public static class ComposeCaptions
{
	/// What the compose window carries above its subject: the mode it was opened in.
	public static string Badge(ComposeMode mode) => mode switch
	{
		ComposeMode.Reply => "ANTWORT",
		ComposeMode.ReplyAll => "ANTWORT AN ALLE",
		ComposeMode.Forward => "WEITERLEITUNG",
		ComposeMode.Draft => "ENTWURF",
		_ => "NEUE MAIL"
	};

	/// The window title: the subject once there is one, the word for the mode until then.
	public static string WindowTitle(ComposeMode mode, string? subject) =>
		string.IsNullOrWhiteSpace(subject)
			? mode switch
			{
				ComposeMode.Reply or ComposeMode.ReplyAll => "Antwort",
				ComposeMode.Forward => "Weiterleitung",
				ComposeMode.Draft => "Entwurf",
				_ => "Neue Nachricht"
			}
			: subject;

	/// What the empty body asks for.
	public static string BodyPlaceholder(ComposeMode mode) => mode switch
	{
		ComposeMode.Reply or ComposeMode.ReplyAll => "Antwort schreiben...",
		ComposeMode.Forward => "Kommentar hinzufügen...",
		_ => "Nachricht schreiben..."
	};

	/// The toggle that shows or folds away the quoted history.
	public static string QuoteToggle(bool quoteIsHidden) => quoteIsHidden ? "Verlauf anzeigen" : "Verlauf ausblenden";

	/// The notice shown while the history is folded away, naming the toggle that brings it back.
	public static string QuoteFolded { get; } =
		$"Der Verlauf ist eingeklappt. Zum Bearbeiten \"{QuoteToggle(true)}\" wählen.";
}
