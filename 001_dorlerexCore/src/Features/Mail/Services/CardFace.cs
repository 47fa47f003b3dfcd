/*
 * Turns one mail list entry into the values a message card draws; Unread is true exactly when the
 * entry's flags lack Seen.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// The card face of one message: who the card shows and which marks it carries. Both marks are read from the entry alone.
public sealed record CardFace(string SenderName, string Initials, int Hue, bool Unread, bool IsDraft)
{
	/// The face of one message row, computed once when the entry is created rather than on every draw.
	public static CardFace Of(MailListEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);

		// Initials and hue read only entry.From, while the shown name goes through
		// RecipientRowBuilder.
		return new CardFace(RecipientRowBuilder.SenderName(entry), SenderNames.Initials(entry.From), SenderNames.Hue(entry.From), !entry.Flags.HasFlag(MailMessageFlags.Seen), entry.IsDraft);
	}
}
