/*
 * Supplies the Google token for an account add from a JSON file in the test profile's token
 * folder, so no browser sign-in takes place. TokenForAsync picks the address: either the one asked
 * for, or the first profile account the data store holds no token for. It builds the file path
 * through TokenFileOf and deserializes the file into a TokenResponse. The code receiver handed out
 * alongside throws on any request, so a flow that still tried an interactive sign-in fails with
 * NoBrowserMessage.
 */
using System.Text.Json;

using dorlerex.Core.Common.Auth;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace dorlerex.Core.Common.TestRun;

/**
 * <summary>
 *   The add's consent under a test profile: the token is read from the profile's own token folder
 *   instead of being asked for by the browser.
 * </summary>
 * <remarks>
 *   The <see cref="CodeReceiver"/> refuses with <see cref="NoBrowserMessage"/>, so nothing opens a
 *   browser under a test profile.
 * </remarks>
 */
public sealed class ProfileTokenConsent : IGoogleConsent
{
    /** <summary>The single message on every path refused under a test profile.</summary> */
    public const string NoBrowserMessage = "Under a test profile dorlerex does not open the browser for Google.";

    private readonly TestProfileGoogleSection? m_google;
    private readonly IDataStore m_store;

    public ProfileTokenConsent(TestProfile profile, IDataStore store) {
        ArgumentNullException.ThrowIfNull(profile);
        m_google = profile.Google;
        m_store = store;
    }

    public ICodeReceiver CodeReceiver { get; } = new RefusingCodeReceiver();

    public async Task<GoogleConsentToken> TokenForAsync(string? expectedAddress, CancellationToken cancellationToken) {
        // A profile without a Google section fails every call here, before the store or any file
        // is touched.
        TestProfileGoogleSection google = m_google
            ?? throw new InvalidOperationException("The test profile names no Google account.");

        // A given address is used as is; only a null one is looked up in the store, in the
        // profile's order.
        string address = expectedAddress ?? await FirstNotStoredAsync(google.Accounts)
            ?? throw new InvalidOperationException(
                $"Every Google account of the test profile is already added: {string.Join(", ", google.Accounts)}."
            );

        string path = TokenFileOf(google.TokenFolder, address);

        string json;
        // Only a missing file or folder is rewritten into a message naming the account and path;
        // other read errors pass through unchanged.
        try {
            json = await File.ReadAllTextAsync(path, cancellationToken);
        } catch(Exception e) when(e is FileNotFoundException or DirectoryNotFoundException) {
            throw new InvalidOperationException($"The test profile has no token file for {address}: '{path}' does not exist.", e);
        }

        TokenResponse token = NewtonsoftJsonSerializer.Instance.Deserialize<TokenResponse>(json)
            ?? throw new InvalidOperationException($"The token file '{path}' holds no token.");

        return new GoogleConsentToken(address, token);
    }

    /** The first of the accounts with nothing stored, or <c>null</c> when each already is. */
    private async Task<string?> FirstNotStoredAsync(IReadOnlyList<string> accounts) {
        // The store is queried once per account, one after another, keyed by the bare address; the
        // first miss wins.
        foreach(string account in accounts) {
            if(await m_store.GetAsync<TokenResponse>(account) is null) {
                return account;
            }
        }

        return null;
    }

    /** <summary>The one token file a test profile's token folder holds of an account.</summary> */
    public static string TokenFileOf(string tokenFolder, string address) =>
        Path.Combine(tokenFolder, $"{address}.json");

    /** A receiver that cannot - because <see cref="TokenForAsync"/> never asks for one. */
    private sealed class RefusingCodeReceiver : ICodeReceiver
    {
        public string RedirectUri => "http://127.0.0.1/";

        public Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(
            AuthorizationCodeRequestUrl url,
            CancellationToken taskCancellationToken
        ) =>
            throw new InvalidOperationException(NoBrowserMessage);
    }
}
