using Google.Apis.Auth.OAuth2;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Obtains a Google token through the interactive user-consent page.
/// </summary>
public interface IGoogleConsent
{
	/// <summary>The receiver of the authorization code the consent page hands back.</summary>
	ICodeReceiver CodeReceiver { get; }

	/// <summary>Starts the sign-in with the user's own consent and returns the resulting token.</summary>
	Task<GoogleConsentToken> TokenForAsync(string expectedAddress, CancellationToken cancellationToken);
}
