/*
 * Confirms which account an access token belongs to. It takes the credential's current token,
 * sends it as a Bearer header to the given userinfo address, and returns the email field of the
 * JSON reply. A non-success status throws through EnsureSuccessStatusCode, a reply with no email
 * property throws from GetProperty, and an explicit null email throws InvalidOperationException.
 */
using System.Text.Json;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Reads the signed-in account's id off the OpenID userinfo endpoint.
/// <para>
/// This is a real authorised call against whatever host sits behind the access token, so a
/// test pointing Google at a loopback server gets a genuine confirmation rather than a
/// pretence of one — the whole point of that confirmation is that the token answers for the
/// account it claims to.
/// </para>
/// </summary>
public static class GoogleUserInfoQuery
{
	public static async Task<string> AddressOfAsync(
		Google.Apis.Auth.OAuth2.ITokenAccess credential,
		Uri userInfo,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(credential, nameof(credential));
		string token = await credential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);

		using HttpClient http = new();
		http.DefaultRequestHeaders.Authorization = new("Bearer", token);

		using HttpResponseMessage response = await http.GetAsync(userInfo, cancellationToken);
		response.EnsureSuccessStatusCode();

		await using Stream json = await response.Content.ReadAsStreamAsync(cancellationToken);
		using JsonDocument document = await JsonDocument.ParseAsync(json, cancellationToken: cancellationToken);

		return document.RootElement.GetProperty("email").GetString()
			?? throw new InvalidOperationException("The userinfo response did not contain an email.");
	}
}
