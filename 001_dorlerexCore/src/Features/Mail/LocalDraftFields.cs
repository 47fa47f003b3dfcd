/*
 * Snapshot of a draft's address, body, threading and file fields, converted from a MailDraft by Of
 * and back by ToDraft.
 */
namespace dorlerex.Core.Features.Mail;

public sealed record LocalDraftFields(
	string To,
	string Cc,
	string Bcc,

	string Subject,
	string? Text,
	string? Html,

	string? InReplyTo,
	IReadOnlyList<string> References,
	IReadOnlyList<string> ForwardedMessageIds,
	int? AnsweredMessageId,

	IReadOnlyList<LocalDraftFile> Files)
{
	/// <summary>
	/// Throws ArgumentNullException if either argument is null, and maps the draft's Body onto
	/// Text.
	/// </summary>
	public static LocalDraftFields Of(MailDraft draft, IReadOnlyList<LocalDraftFile> files)
	{
		ArgumentNullException.ThrowIfNull(draft);
		ArgumentNullException.ThrowIfNull(files);

		return new LocalDraftFields(
			draft.To,
			draft.Cc,
			draft.Bcc,

			draft.Subject,
			draft.Body,
			draft.Html,

			draft.InReplyTo,
			draft.References,
			draft.ForwardedMessageIds,
			draft.AnsweredMessageId,

			files);
	}

	/// <summary>
	/// Sets no files on the returned MailDraft, so the attached files stay only in Files.
	/// </summary>
	public MailDraft ToDraft() => new()
	{
		To = To,
		Cc = Cc,
		Bcc = Bcc,

		Subject = Subject,
		Body = Text,
		Html = Html,

		InReplyTo = InReplyTo,
		References = References,
		ForwardedMessageIds = ForwardedMessageIds,
		AnsweredMessageId = AnsweredMessageId
	};
}
