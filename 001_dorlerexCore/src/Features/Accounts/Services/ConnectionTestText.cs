/*
 * Turns a connection test result into the German line shown after testing; a null result means no
 * test has run yet.
 */
using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>How a connection test's outcome is shown.</summary>
public static class ConnectionTestText
{
	/// <summary>The words for a test's outcome.</summary>
	/// <param name="result">The test.</param>
	/// <returns>An empty string when there is no test; «Verbindung steht.» when it reached; otherwise
	/// «Keine Verbindung» followed by the error.</returns>
	public static string For(ConnectionTest? result)
	{
		if (result == null) return "";

		if (result.Reached) return "Verbindung steht.";
		// On failure the fixed prefix and the test's error go to FailureText.Quoting, with the
		// error passed on as it is, null or empty included.
		return FailureText.Quoting("Keine Verbindung", result.Error);
	}
}
