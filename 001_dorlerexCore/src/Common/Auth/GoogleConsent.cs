/*
 * Holds the fixed data of the Google sign-in: the service addresses, the scopes requested, the
 * pairing of a consented address with its token, and the outcome of re-authenticating an account.
 * GoogleEndpoints.For chooses the address set from the test profile. Either it takes Google's
 * production hosts, or it calls Under to derive all three from one loopback root while keeping
 * each service's URL shape. ReauthResult's factories keep the optional fields consistent: only
 * WrongAccount carries SignedInAs, and only Failed carries Error.
 */

using System.Diagnostics.CodeAnalysis;
using Google.Apis.Auth.OAuth2.Responses;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Where the Google account serves its three services from.
/// <para>
/// They are three hosts in production (<c>www.googleapis.com</c>,
/// <c>tasks.googleapis.com</c>, <c>openidconnect.googleapis.com</c>) and one loopback
/// server in a test profile — and each has its own URL shape, so a test that changed the
/// origin but kept Google's own paths would fail exactly where one differs and pass where
/// it doesn't.  Carrying all three here keeps that knowledge in one place.
/// </para>
/// </summary>
public sealed record GoogleEndpoints(Uri Calendar, Uri Tasks, Uri UserInfo)
{
	/// <summary>
	/// Production addresses; the calendar address keeps its trailing slash, the same shape Under
	/// produces from a test root.
	/// </summary>
	public static GoogleEndpoints Default { get; } = new(
		new Uri("https://www.googleapis.com/calendar/v3/"),
		new Uri("https://tasks.googleapis.com/"),
		new Uri("https://openidconnect.googleapis.com/v1/userinfo"));

	/// <summary>
	/// The three services under <paramref name="root"/>, in the shapes each one serves at:
	/// the calendar and the userinfo endpoint under their versioned prefix, Tasks at the
	/// origin itself (its operations carry the prefix).
	/// </summary>
	// root must be slash-terminated: without it the calendar's relative "calendar/v3/"
	// resolves against the origin and drops the prefix, and the loopback origin serves
	// nothing there.
	public static GoogleEndpoints Under(Uri root)
	{
		ArgumentNullException.ThrowIfNull(root, nameof(root));
		if (!root.IsAbsoluteUri || !root.AbsoluteUri.EndsWith('/'))
			throw new ArgumentException($"'{root}' is not an absolute address ending in '/'.", nameof(root));

		return new GoogleEndpoints(
			new Uri(root, "calendar/v3/"),
			root,
			new Uri(root, "v1/userinfo"));
	}

	public static GoogleEndpoints For(dorlerex.Core.Common.TestRun.TestProfile? profile)
	{
		// No profile, a profile without a Google section, or one without an endpoint all fall back
		// to the production addresses.
		Uri? endpoint = profile?.Google?.Endpoint;
		return endpoint is null ? Default : Under(endpoint);
	}
}

/// <summary>
/// The OAuth scopes dorlerex asks Google for.
/// </summary>
public static class GoogleScopes
{
	/// <summary>Covers Gmail IMAP and SMTP.</summary>
	public const string Mail = "https://mail.google.com/";

	public const string Calendar = "https://www.googleapis.com/auth/calendar";

	public const string Tasks = "https://www.googleapis.com/auth/tasks";

	/// <summary>Lets the consent flow read the signed-in account's id, which is its address.</summary>
	public const string OpenId = "openid";

	public const string Email = "https://www.googleapis.com/auth/userinfo.email";

	/// <summary>
	/// The complete list asked for at consent. OpenId and Email are what let the userinfo endpoint
	/// report the account's address for confirmation.
	/// </summary>
	public static IReadOnlyList<string> All { get; } =
	[
		Mail,
		Calendar,
		Tasks,
		OpenId,
		Email
	];
}

/// <summary>
/// What a Google consent yields: the account's own address and the token that proves it.
/// <para>
/// Both have to come out of the one sign-in.  The address is what every later connection
/// must <b>confirm</b> — handing a token minted for another account to the service it was
/// asked about is the one mistake this flow exists to make impossible — and only the
/// consent screen knows the account, so the two cannot be obtained one after the other.
/// </para>
/// <para>
/// <c>record</c> rather than a positional pair: a swapped <c>(token, address)</c> would
/// compile and then store one account's token under another's address.
/// </para>
/// </summary>
public sealed record GoogleConsentToken(string Address, TokenResponse Token);

/// <summary>
/// The result of re-authenticating one account (see <see cref="IGoogleAccountAuth.ReauthenticateAsync"/>).
/// <para>
/// The three outcomes are meant to be told apart by the caller — in particular
/// <see cref="Reauth.WrongAccount"/>, which must not be reported as a failure.  That one
/// only happens when the browser was already signed in as a <i>different</i> Google
/// account: the credential the user just granted did save, but it is not the mailbox
/// this client talks to, so IMAP keeps failing and no attempt to fetch new mail gets better.
/// Telling the user "re-authentication failed" there, rather than that they were signed
/// in as the wrong account, is the difference between them fixing something and retrying
/// into the same wall.
/// </para>
/// </summary>
public sealed record ReauthResult(Reauth Outcome, string? SignedInAs, string? Error)
{
	/// <summary>
	/// One shared instance, because a renewal carries neither an address nor an error.
	/// </summary>
	public static ReauthResult Renewed { get; } = new(Reauth.Renewed, null, null);

	/// <summary>
	/// The address the browser actually signed in as, kept so the caller can name it to the user.
	/// </summary>
	public static ReauthResult WrongAccount(string signedInAs) => new(Reauth.WrongAccount, signedInAs, null);

	public static ReauthResult Failed(string error) => new(Reauth.Failed, null, error);
}
