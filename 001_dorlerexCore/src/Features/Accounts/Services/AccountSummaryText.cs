/*
 * Builds the one-line description shown under an account on the Accounts page from its auth type
 * and incoming host alone, with no database or network access.
 */
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>What one account is shown as in the Accounts page — its second line. What it is, not how it is doing:
/// whether it is reachable is <see cref="AccountReachText"/>. Kept here rather than in the UI so the words follow the
/// account, not a copy of them.</summary>
public static class AccountSummaryText
{
	/// <summary>
	/// Goes between the protocol name and the host; the Google text writes the same dot directly.
	/// </summary>
	private const string Separator = " · ";

	/// <summary>The summary line for an account.</summary>
	/// <param name="account">The account.</param>
	/// <returns>A Google account is described by the feature it changes — Mail, Calendar and Tasks all ride that one
	/// authorisation — because the server underneath it is an implementation detail. An IMAP account is described by
	/// its server: the host when it has one, which is the part that tells two of them apart, and «IMAP» on its own,
	/// which is what an account saved without one says and what is still true of it.</returns>
	public static string For(MailAccountEntity account)
	{
		// Only MailAuthType.Google gets the feature text, and every other auth type falls to the
		// IMAP branch. Example: IncomingHost "mail.host" gives "IMAP · mail.host", while null,
		// empty or spaces give plain "IMAP".
		return account.AuthType == MailAuthType.Google
			? "Google · Mail, Kalender, Aufgaben"
			: string.IsNullOrWhiteSpace(account.IncomingHost)
				? "IMAP"
				: $"IMAP{Separator}{account.IncomingHost}";
	}
}
