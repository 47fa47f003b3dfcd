/*
 * Decides whether an account signature's text goes into a new draft. The choice rests on the
 * compose mode, the signature's reply and forward switches, and, for external-only signatures,
 * whether any recipient counts as external. KindOfDraft recovers a mode from what a stored draft
 * still references. A recipient is external when their domain differs from the sender's or appears
 * in FreeMailDomains.
 */
using dorlerex.Core.Features.Accounts;
using dorlerex.Core.Common.Mail;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Which of an account's signatures goes under a mail that is written from scratch, and
/// whether it goes under one that is not.
/// </summary>
/// <remarks>
/// A stored composition keeps the signature it was built with on the spot, so this is
/// asked once at the start — the mode, the sender and who the mail is to go to are all the
/// draft holds at that moment, and a mail that first takes shape further along does not get
/// one. Which treatment the finished composition carries is decided there a second time,
/// from how it turned out, because the rule is the preference's rather than the draft's.
/// </remarks>
public static class SignatureRule
{
	/// <summary>
	/// What goes in as the start of the new draft, or nothing where it is not the mail's.
	/// </summary>
	/// <param name="signature">The chosen signature; its text may still be blank.</param>
	/// <param name="kind">What the mail answers or forwards.</param>
	/// <param name="senderAddress">Who the mail is sent out as.</param>
	/// <param name="recipientAddresses">
	/// Where the draft's recipients — to, carbon copy and blind copy — are being sent.
	/// </param>
	public static string? For(AccountSignature signature, ComposeMode kind, string senderAddress,
		IEnumerable<string> recipientAddresses)
	{
		ArgumentNullException.ThrowIfNull(signature);
		ArgumentNullException.ThrowIfNull(senderAddress);
		ArgumentNullException.ThrowIfNull(recipientAddresses);

		// Blank text returns null before the mode is looked at, so even a new mail gets nothing.
		if (string.IsNullOrWhiteSpace(signature.Text))
		{
			return null;
		}

		// A new mail always qualifies, and Reply and ReplyAll share the OnReply switch. Any other
		// mode throws instead of quietly leaving the signature out.
		var limitToKind = kind switch
		{
			ComposeMode.New => true,
			ComposeMode.Reply or ComposeMode.ReplyAll => signature.OnReply,
			ComposeMode.Forward => signature.OnForward,
			_ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
				"A draft is asked as the kind of message it answers or forwards."),
		};

		// A signature meant for external mail only needs at least one external recipient;
		// a mail with no recipients yet does not get it.
		var external = !signature.ExternalOnly || recipientAddresses.Any(recipient => IsExternal(senderAddress, recipient));

		// Both conditions must hold. For example, a forward with OnForward off returns null even
		// when every recipient is external.
		return limitToKind && external ? signature.Text : null;
	}

	/// <summary>The kind of mail an existing draft holds, judged from what it still carries.</summary>
	/// <remarks>
	/// A draft that still names an answered message counts as a reply; one that carries
	/// forwarded messages counts as a forward; anything else is a new mail.
	/// </remarks>
	public static ComposeMode KindOfDraft(int? answeredPlacementId, IReadOnlyCollection<string> forwardedMessageIds)
	{
		ArgumentNullException.ThrowIfNull(forwardedMessageIds);

		if (answeredPlacementId is not null)
		{
			// ReplyAll cannot be told apart from Reply here. For returns the same result for both,
			// so this makes no difference to it.
			return ComposeMode.Reply;
		}

		return forwardedMessageIds.Count > 0 ? ComposeMode.Forward : ComposeMode.New;
	}

	/// <summary>
	/// Judged by the domain of the address rather than by the display name beside it, which
	/// is free text — and by whether the domain is one in common use, which no address on
	/// an account of the sender's own can count as inside.
	/// </summary>
	private static bool IsExternal(string senderAddress, string recipient)
	{
		var domain = DomainOf(recipient);
		if (domain.Length == 0)
		{
			// An address without @ yields an empty domain and counts as internal, so it never
			// satisfies an external-only signature.
			return false;
		}

		return !string.Equals(domain, DomainOf(senderAddress), StringComparison.OrdinalIgnoreCase)
			|| FreeMailDomains.Contains(domain);
	}

	private static string DomainOf(string address)
	{
		var separator = address.LastIndexOf('@');
		return separator >= 0 ? address[(separator + 1)..].Trim() : string.Empty;
	}
}
