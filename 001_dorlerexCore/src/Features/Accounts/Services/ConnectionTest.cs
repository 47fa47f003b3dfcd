namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>An IMAP/SMTP account's outcome of a connection test — the two servers reached with a login.</summary>
/// <param name="Reached">True when both of them answered and accepted the login.</param>
/// <param name="Error">Why they did not, in plain words; null or empty when there is nothing to say beyond that.</param>
public sealed record ConnectionTest(bool Reached, string Error)
{
	/// <summary>A test that reached.</summary>
	public static ConnectionTest Success { get; } = new ConnectionTest(true, null!);
}
