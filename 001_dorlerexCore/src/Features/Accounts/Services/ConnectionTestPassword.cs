/*
 * Picks the password a connection test runs with, from what the editor holds and what the
 * credential store holds, returning either that password or a German reason to show instead of
 * testing.
 */
namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>Which password a connection test is allowed to use, and why it cannot be worked out when the answer is no.
/// Typed wins over saved. A non-empty Problem means there is nothing to test with: testing against the saved password
/// when a new one was just typed would report the saved account healthy while the new one is still wrong.</summary>
public sealed record ConnectionTestPassword(string? Password, string? Problem);

/// <summary>Chooses the password a connection test will use.</summary>
public static class ConnectionTestPasswordRule
{
	/// <summary>The password a test should use, or the reason none can be chosen.</summary>
	/// <param name="typed">What the drawer's field holds; empty when the account is being edited blind.</param>
	/// <param name="saved">The password the credential store holds, empty when there is none.</param>
	/// <returns>Typed first, then saved; neither is the problem rather than a guess.</returns>
	public static ConnectionTestPassword For(string? typed, string? saved)
	{
		// Any non-empty typed text wins, even spaces, so the test checks the password about to be
		// saved rather than the stored one.
		if (!string.IsNullOrEmpty(typed)) return new ConnectionTestPassword(typed, null);
		// Reached only when the field was left empty, matching an edit that keeps the stored
		// password.
		if (!string.IsNullOrEmpty(saved)) return new ConnectionTestPassword(saved, null);

		// Both null or empty: Password is null and Problem holds the message, so callers check
		// Problem before starting a test.
		return new ConnectionTestPassword(null, "Kein Passwort eingegeben.");
	}
}
