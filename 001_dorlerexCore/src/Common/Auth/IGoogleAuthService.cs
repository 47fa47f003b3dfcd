/*
 * Contract for adding and removing Google accounts, handing out access tokens or full credentials
 * by account address, and signing an account in again.
 */
namespace dorlerex.Core.Common.Auth;

public interface IGoogleAuthService
{
	Task<string> AddAccountAsync(CancellationToken cancellationToken = default);
	Task<string?> GetAccessTokenAsync(string accountEmail, CancellationToken cancellationToken = default);

	Task<Google.Apis.Auth.OAuth2.UserCredential?> GetCredentialAsync(
		string accountEmail,
		CancellationToken cancellationToken = default);

	Task<ReauthResult> ReauthenticateAsync(string accountEmail, CancellationToken cancellationToken = default);
	Task RemoveAccountAsync(string accountEmail, CancellationToken cancellationToken = default);
}
