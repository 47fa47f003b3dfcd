/*
 * Signs Google accounts in and hands out their credentials. A sign-in runs in a throwaway
 * in-memory store under a pending name. It asks Google's user-info endpoint for the account's
 * address and checks that address against any handed-in token and the account guard; only then is
 * the token written to the injected data store under that address. Later calls build credentials
 * from that store and cache them per address, and the whole cache is dropped whenever the
 * client-secret store reports a new generation. Client secret files are checked before use, and
 * only an "installed" client with an id and a secret passes.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Tasks.v1;
using Google.Apis.Util.Store;
using dorlerex.Core.Common.TestRun;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Consent, for Google accounts, given by the person in a browser: every sign-in gets a
/// fresh <see cref="LocalServerCodeReceiver" />, and no token is handed in beforehand.
/// </summary>
public sealed class BrowserConsent : IGoogleConsent
{
    public ICodeReceiver CodeReceiver => new LocalServerCodeReceiver();

    // The browser asks the person, so there is never a token to hand in
    public Task<GoogleConsentToken?> TokenForAsync(string? expectedAddress, CancellationToken cancellationToken) => Task.FromResult<GoogleConsentToken?>(null);
}

/// <summary>
/// What every Google API client wants in its <see cref="BaseClientService.Initializer" />:
/// the credential, the application's own name, and the base URI of the one configured API,
/// so no call is wired to the wrong service.
/// </summary>
public static class GoogleApi
{
    public const string ApplicationName = "dorlerex";

    /// <summary>
    /// The base must be an absolute Uri, since AbsoluteUri throws for a relative one.
    /// </summary>
    public static BaseClientService.Initializer Initializer(IConfigurableHttpClientInitializer credential, Uri baseUri) =>
        new() { HttpClientInitializer = credential, ApplicationName = ApplicationName, BaseUri = baseUri.AbsoluteUri };
}

/// <summary>
/// OAuth for one or more Google accounts. Tokens are kept per account address in the
/// injected data store; a sign-in first happens under a pending name in memory, and its
/// token is kept under the address Google reports for the account.
/// </summary>
public sealed class GoogleAuthService : IGoogleAuthService
{
    // Google can hand back a different address than the one the sign-in was asked for, keeping
    // it under that name would be keeping the wrong account under its name; the sign-in happens
    // under this pending name instead, and it is answered for — or thrown away
    private const string PendingUser = "pending";

    // Authorized credentials, per address — an AuthorizeAsync is a file read each, and
    // every library client, every refresh timer asks for one
    private readonly ConcurrentDictionary<string, UserCredential> m_credentials = new();
    /// <summary>
    /// Where finished sign-ins keep their tokens, keyed by account address; credentials built in
    /// AuthorizeAsync are read from it.
    /// </summary>
    private readonly IDataStore m_dataStore;

    // Which client the cache above is of — a client's replacement is the whole cache's,
    // never one address's alone
    private readonly GoogleClientSecretStore m_clientSecrets;
    /// <summary>
    /// The client-secret generation the cache was last checked against; AuthorizeAsync swaps it
    /// atomically and clears the cache when it changes; it starts at 0.
    /// </summary>
    private int m_cacheGeneration;
    /// <summary>
    /// Supplies the user-info endpoint that SignInAsync asks for the signed-in address.
    /// </summary>
    private readonly GoogleEndpoints m_endpoints;
    /// <summary>
    /// Supplies the code receiver for every flow and, optionally, a token handed in before a
    /// sign-in.
    /// </summary>
    private readonly IGoogleConsent m_consent;

    // The test run's one account, checked before anything is asked of Google at all:
    // a sign-in that comes back with anyone else's address is thrown away on the spot
    private readonly GoogleAccountGuard m_accountGuard;
    private readonly ILogger<GoogleAuthService> m_logger;

    public GoogleAuthService(IDataStore dataStore, GoogleClientSecretStore clientSecrets, GoogleEndpoints endpoints, IGoogleConsent consent, GoogleAccountGuard accountGuard, ILogger<GoogleAuthService> logger)
    {
        m_dataStore = dataStore;
        m_clientSecrets = clientSecrets;
        m_endpoints = endpoints;
        m_consent = consent;
        m_accountGuard = accountGuard;
        m_logger = logger;
    }

    /// <summary>
    /// Signs in with no expected address, so whichever account Google reports is added, unless a
    /// handed-in token or the guard refuses it; returns that address.
    /// </summary>
    public async Task<string> AddAccountAsync(CancellationToken cancellationToken = default)
    {
        (UserCredential credential, string email) = await SignInAsync(expectedAddress: null, cancellationToken);
        await m_dataStore.StoreAsync(email, credential.Token);   // under the address Google said

        // Drops any credential cached for this address, so the next request builds one from the
        // token just stored rather than the old one.
        m_credentials.TryRemove(email, out UserCredential? _);
        m_logger.LogInformation("Added Google account {Account}", email);

        return email;
    }

    public async Task<ReauthResult> ReauthenticateAsync(string accountEmail, CancellationToken cancellationToken = default)
    {
        UserCredential credential;
        string email;
        // Cancellation is caught first and rethrown; any other exception from the sign-in becomes
        // a Failed result carrying its message, with nothing stored.
        try
        {
            (credential, email) = await SignInAsync(accountEmail, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The account was removed while the consent screen was open — the sign-in is
            // nobody's any more, and saying so as a failure would only be untrue
            throw;
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "Signing in again for {Account} failed", accountEmail);
            return ReauthResult.Failed(ex.Message);
        }

        // The account was asked to sign in *as* this address; a different one is not a
        // different way of spelling it, and keeping its token under this name would be
        // keeping the wrong mailbox under its name — thrown away, the old token stays
        if (!string.Equals(email, accountEmail, StringComparison.OrdinalIgnoreCase))
        {
            m_logger.LogWarning("Sign-in for {Account} came back as {Other}; the token was not kept", accountEmail, email);
            // Nothing was stored, so the account keeps its previous token, and the caller learns
            // which address came back.
            return ReauthResult.WrongAccount(email);
        }

        // Stored first, then the cache entry dropped, as in AddAccountAsync, so the next
        // credential is built from the renewed token.
        await m_dataStore.StoreAsync(email, credential.Token);
        m_credentials.TryRemove(email, out UserCredential? _);
        m_logger.LogInformation("Signed in again for Google account {Account}", email);

        return ReauthResult.Renewed;
    }

    /// <summary>
    /// Goes through AuthorizeAsync, so the guard, the cache and its generation check apply here
    /// too.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(string accountEmail, CancellationToken cancellationToken = default)
    {
        UserCredential credential = await AuthorizeAsync(accountEmail, cancellationToken);

        // Refreshed by the authorizer when the stored access token has expired
        return await credential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
    }

    // The authenticator refreshes the access token itself, when it has expired
    public Task<UserCredential> GetCredentialAsync(string accountEmail, CancellationToken cancellationToken = default)
        => AuthorizeAsync(accountEmail, cancellationToken);

    /// <summary>
    /// Deletes the stored token and forgets the cached credential, so a later AuthorizeAsync for
    /// this address finds neither.
    /// </summary>
    public async Task RemoveAccountAsync(string accountEmail, CancellationToken cancellationToken = default)
    {
        await m_dataStore.DeleteAsync<TokenResponse>(accountEmail);
        m_credentials.TryRemove(accountEmail, out UserCredential? _);
        m_logger.LogInformation("Removed Google account {Account}", accountEmail);
    }

    // Signs in under the pending name, in memory, and learns the account's own address from
    // Google; a handed-in token for another address and an account the test run may not use
    // are both refused before the token is written to any data store
    private async Task<(UserCredential Credential, string Email)> SignInAsync(string? expectedAddress, CancellationToken cancellationToken)
    {
        // Secrets are loaded and checked before consent is sought, so an unusable client file
        // fails the sign-in before any browser step.
        ClientSecrets clientSecrets = await LoadClientSecretsAsync();
        // Always null from BrowserConsent; a token given here comes with the address it belongs
        // to.
        GoogleConsentToken? given = await m_consent.TokenForAsync(expectedAddress, cancellationToken);

        // A fresh in-memory store per sign-in, so nothing reaches m_dataStore until the address is
        // known and accepted.
        var pending = new InMemoryDataStore();
        if (given is not null)
        {
            // Placed under the pending name so the flow below finds it there as the account's
            // token.
            await pending.StoreAsync(PendingUser, given.Token);
        }

        AuthorizationCodeInstalledApp app = new(CreateFlow(clientSecrets, pending), m_consent.CodeReceiver);
        // With no token in the pending store, the flow gets its code through the consent's code
        // receiver, which for BrowserConsent is the browser.
        UserCredential credential = await app.AuthorizeAsync(PendingUser, cancellationToken);
        // The address comes from Google's user-info response, not from the caller, which is why
        // callers store the token only after this.
        string email = await GoogleUserInfoQuery.AddressOfAsync(credential, m_endpoints.UserInfo, cancellationToken);

        // A handed-in token must belong to its stated address; letter case alone may differ, and
        // any other difference throws.
        if (given is not null && !string.Equals(email, given.Address, StringComparison.OrdinalIgnoreCase))
        {
            throw new GoogleAccountRefusedException(email);
        }

        // Checked against the reported address, not the expected one, so a sign-in asked for one
        // account cannot bring another past the guard.
        m_accountGuard.Check(email);
        return (credential, email);
    }

    private async Task<UserCredential> AuthorizeAsync(string accountEmail, CancellationToken cancellationToken)
    {
        // The wrong account is refused before a credential is built, let alone used
        m_accountGuard.Check(accountEmail);

        // The secret is read at the moment a credential is *built* — a cached one carries
        // the client it was built with, and outlives the replacement of the file, so every
        // credential is dropped the day the file is replaced
        int generation = m_clientSecrets.Generation;
        // Exchange stores the current generation and returns the previous one: with 2 cached and 3
        // reported, it returns 2, the cache is cleared and 3 is kept, so the next call with 3
        // clears nothing.
        if (Interlocked.Exchange(ref m_cacheGeneration, generation) != generation)
        {
            m_credentials.Clear();
        }

        // A cache hit skips the data store and the flow entirely.
        if (m_credentials.TryGetValue(accountEmail, out UserCredential? cached))
        {
            return cached;
        }

        // Built against the real data store, so the token used is the one kept under this address;
        // an address with no kept token has to go through a sign-in instead
        if (await m_dataStore.GetAsync<TokenResponse>(accountEmail) is null)
        {
            throw new InvalidOperationException($"für {accountEmail} ist keine Anmeldung gespeichert");
        }

        AuthorizationCodeInstalledApp app = new(CreateFlow(await LoadClientSecretsAsync(), m_dataStore), m_consent.CodeReceiver);
        UserCredential credential = await app.AuthorizeAsync(accountEmail, cancellationToken);

        // A replacement that came while this one was being built is the older one's to
        // discard — it carries the client the caller asked for yesterday
        if (m_clientSecrets.Generation == generation)
        {
            m_credentials[accountEmail] = credential;
        }

        return credential;
    }

    // The same client and scopes for every flow; only where the tokens are kept differs
    private static GoogleAuthorizationCodeFlow CreateFlow(ClientSecrets clientSecrets, IDataStore dataStore) => new(new GoogleAuthorizationCodeFlow.Initializer
    {
        ClientSecrets = clientSecrets,
        Scopes = GoogleScopes.All,
        DataStore = dataStore
    });

    private async Task<ClientSecrets> LoadClientSecretsAsync()
    {
        // Throws InvalidOperationException with the check's problem text when the client file is
        // unusable, or when no file path is found.
        GoogleClientSecretCheck check = m_clientSecrets.Check();
        if (!check.Usable)
        {
            throw new InvalidOperationException(check.Problem);
        }

        string path = m_clientSecrets.Find() ?? throw new InvalidOperationException("es fehlen die Google-Zugangsdaten");
        await using FileStream stream = File.OpenRead(path);
        // Read without the caller's cancellation token, so a cancelled sign-in still finishes this
        // read.
        GoogleClientSecrets secrets = await GoogleClientSecrets.FromStreamAsync(stream, default);

        return secrets.Secrets;
    }
}

/// <summary>
/// Whether an OAuth client secret file is fit for use, and if not, what is wrong with it.
/// </summary>
public sealed record GoogleClientSecretCheck(bool Usable, string? Problem, string? Project, string? ClientId)
{
    /// <summary>
    /// A good check has no problem text; a bad one carries neither project nor client id.
    /// </summary>
    public static GoogleClientSecretCheck Good(string clientId, string? project) => new(true, null, project, clientId);

    public static GoogleClientSecretCheck Bad(string problem) => new(false, problem, null, null);
}

/// <summary>
/// Reads what a downloaded OAuth client file is made of. Google writes the client
/// under either of two names, "installed" for desktop applications and "web"
/// otherwise, and only the first is accepted here: it needs a client id and a
/// client secret, a web client is refused with its own message.
/// </summary>
public static class GoogleClientSecretFile
{
    /// <summary>
    /// Checks in order for empty text, invalid JSON, a non-object root, an installed client and a
    /// web client; the first match decides.
    /// </summary>
    public static GoogleClientSecretCheck Check(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return GoogleClientSecretCheck.Bad("Die Datei ist leer.");
        }

        System.Text.Json.JsonDocument document;
        try
        {
            document = System.Text.Json.JsonDocument.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return GoogleClientSecretCheck.Bad("Die Datei ist kein JSON.");
        }

        // Disposes the parsed document on every return below.
        using (document)
        {
            System.Text.Json.JsonElement root = document.RootElement;
            // An array or a bare value at the top is answered like a file without client data.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return GoogleClientSecretCheck.Bad("Die Datei enthält keine OAuth-Client-Daten.");
            }

            // Checked before web, so a file holding both is judged by its installed part alone.
            if (root.TryGetProperty("installed", out System.Text.Json.JsonElement installed))
            {
                string? clientId = Text(installed, "client_id");

                // Both id and secret must be non-blank strings, while project_id is optional: id
                // and secret without a project give Good(id, null).
                return clientId is not null && Text(installed, "client_secret") is not null
                    ? GoogleClientSecretCheck.Good(clientId, Text(installed, "project_id"))
                    : GoogleClientSecretCheck.Bad("In der Datei fehlen die Client-ID oder das Client-Geheimnis.");
            }

            if (root.TryGetProperty("web", out _))
            {
                return GoogleClientSecretCheck.Bad("Das ist ein Client vom Typ \"Web application\". dorlerex braucht den Typ \"Desktop app\".");
            }

            return GoogleClientSecretCheck.Bad("Die Datei enthält keine OAuth-Client-Daten.");
        }
    }

    /// <summary>
    /// Returns the value only if the property exists, is a string and has a non-whitespace
    /// character; the text comes back untrimmed, so " ab " stays " ab ", while "  " gives null.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement element, string property)
        => element.TryGetProperty(property, out System.Text.Json.JsonElement value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() is { Length: > 0 } text && text.Trim().Length > 0 ? text : null
            : null;
}
