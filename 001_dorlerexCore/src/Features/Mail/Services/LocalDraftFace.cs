/*
 * Builds one Drafts list row from a held draft. The row gets a recipients line, initials and a hue
 * from the entry's sender identity, a subject with a placeholder, a plain-text preview, and a time
 * relative to the given day.
 */
using dorlerex.Core.Common.Mail;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One unsent draft as the Drafts folder shows it: a face with the sender's initials
/// and hue, the recipients line, subject, preview and time.
/// </summary>
/// <param name="DraftId">The draft's identity.</param>
/// <param name="AccountId">The draft's account.</param>
/// <param name="Identity">The recipients line.</param>
/// <param name="Initials">The face's initials.</param>
/// <param name="Hue">The face's hue.</param>
/// <param name="Subject">The subject, or a placeholder when the user composed none.</param>
/// <param name="Preview">The body excerpt.</param>
/// <param name="Time">Formatted from the instant the draft was held.</param>
/// <param name="HasAttachments">Whether the draft has any files.</param>
/// <param name="Status">The draft's status, if any.</param>
public sealed record LocalDraftFace(
	Guid DraftId,
	int AccountId,
	string Identity,
	string Initials,
	int Hue,
	string Subject,
	string Preview,
	string Time,
	bool HasAttachments,
	string? Status)
{
	/// <summary>One draft's face: the engine's entry, dated against the local day.</summary>
	public static LocalDraftFace Of(LocalDraftEntry entry, DateTime today)
	{
		ArgumentNullException.ThrowIfNull(entry);

		// The entry yields the draft, the sender identity used for initials and hue, and the
		// status, which is passed through unchanged.
		var (draft, identity, status) = entry;
		LocalDraftFields fields = draft.Fields;
		// A blank or whitespace-only subject gets the placeholder, the preview is cut from the
		// body PlainTextBody builds from the text and HTML parts, and one file is enough for
		// HasAttachments.
		return new LocalDraftFace(
			draft.Id,
			draft.AccountId,
			RecipientsText(fields.To),
			SenderNames.Initials(identity),
			SenderNames.Hue(identity),
			SubjectText(fields.Subject),
			MessagePreview.OfText(PlainTextBody.Of(fields.Text, fields.Html)),
			MailRows.TimeText(draft.HeldAt, today),
			fields.Files.Count > 0,
			status);
	}

	/// <summary>The face's recipients line: the recipients' names.</summary>
	public static string RecipientsText(string to)
	{
		var addresses = MailAddresses.Parse(to);
		// With no parsed address the fixed no-recipient text is shown; otherwise only the names
		// follow the prefix, comma-separated, so two recipients give one line with both names.
		return addresses.Count == 0 ? "Kein Empfänger" : "An: " + string.Join(", ", addresses.Select(person => person.Name));
	}

	/// <summary>The face's subject: a placeholder until the user composes one.</summary>
	public static string SubjectText(string subject) => string.IsNullOrWhiteSpace(subject) ? "(Kein Betreff)" : subject;
}
