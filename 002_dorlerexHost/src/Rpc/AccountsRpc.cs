/*
 * Exposes account management to the user interface over JSON-RPC: listing accounts, adding Google
 * and IMAP accounts, testing server connections, reading and updating settings, removal, Google
 * re-sign-in and handling the Google client secret file. Every public method hands its work to
 * RpcAnswers.AnswerAsync along with the logger, a method name that repeats the attribute's name,
 * and a message text for failures. Entities from AccountService reach the caller only after
 * AccountMapper turns them into contract types, and summaries also carry what AccountHealth holds
 * for the account's id. Lookups by id go through FindAsync, which reloads the full account list on
 * every call.
 */
using dorlerex.Core.Common.Auth;
using dorlerex.Core.Common.Sync;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

public sealed class AccountsRpc
{
    private readonly AccountService m_accounts;
    /// <summary>
    /// Read only in Summarise, where it supplies the health and watch state for an account id.
    /// </summary>
    private readonly AccountHealth m_health;
    private readonly MailConnectionTester m_tester;
    private readonly IGoogleAuthService m_google;
    /// <summary>
    /// Backs the three Google client file methods; the results of Check, Take and Remove are all
    /// mapped to a ClientFileAnswer.
    /// </summary>
    private readonly GoogleClientSecretStore m_clientFile;
    private readonly ILogger<AccountsRpc> m_logger;

    public AccountsRpc(
        AccountService accounts,
        AccountHealth health,
        MailConnectionTester tester,
        IGoogleAuthService google,
        GoogleClientSecretStore clientFile,
        ILogger<AccountsRpc> logger)
    {
        m_accounts = accounts;
        m_health = health;
        m_tester = tester;
        m_google = google;
        m_clientFile = clientFile;
        m_logger = logger;
    }

    [JsonRpcMethod("accounts/list")]
    public Task<IReadOnlyList<AccountSummary>> ListAccountsAsync(CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/list",
            "Die Konten konnten nicht gelesen werden",
            async () => await ListAsync(cancellationToken));
    }

    [JsonRpcMethod("accounts/addGoogle")]
    public Task<AccountSummary> AddGoogleAsync(CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/addGoogle",
            "Google-Konto konnte nicht hinzugefügt werden",
            async () =>
            {
                MailAccountEntity account = await m_accounts.AddGoogleAccountAsync(cancellationToken);
                return Summarise(account);
            });
    }

    [JsonRpcMethod("accounts/addImap")]
    public Task<AccountSummary> AddImapAsync(ImapAccountDraftContract draft, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/addImap",
            "Konto konnte nicht hinzugefügt werden",
            async () =>
            {
                MailAccountEntity account = await m_accounts.AddImapAccountAsync(AccountMapper.ToDraft(draft), cancellationToken);
                return Summarise(account);
            });
    }

    [JsonRpcMethod("accounts/testImap")]
    public Task<ImapTestAnswer> TestImapAsync(int? accountId, ImapServerDraft servers, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/testImap",
            "Die Verbindung konnte nicht geprüft werden",
            async () =>
            {
                // The id is optional. Without one, the test runs on the server draft alone with a
                // null account. With one, an unknown id throws from FindAsync before any
                // connection is tried.
                MailAccountEntity? account = accountId is { } id ? await FindAsync(id, cancellationToken) : null;
                // Incoming is tested first and outgoing only after it has finished, so the two
                // never run at once, and if the incoming test throws the outgoing one is not
                // attempted.
                ConnectionTest incoming = await m_tester.TestIncomingAsync(AccountMapper.ToIncomingTest(servers, account), cancellationToken);
                ConnectionTest outgoing = await m_tester.TestOutgoingAsync(AccountMapper.ToOutgoingTest(servers, account), cancellationToken);
                return new ImapTestAnswer(AccountMapper.ToAnswer(incoming), AccountMapper.ToAnswer(outgoing));
            });
    }

    [JsonRpcMethod("accounts/settings")]
    public Task<AccountSettings> SettingsAsync(int accountId, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/settings",
            "Die Kontodaten konnten nicht gelesen werden",
            async () => AccountMapper.ToSettings(await FindAsync(accountId, cancellationToken)));
    }

    [JsonRpcMethod("accounts/newSignature")]
    public Task<AccountSignature> NewSignatureAsync()
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/newSignature",
            "Die Vorgaben für ein neues Konto konnten nicht gelesen werden",
            () => Task.FromResult(AccountMapper.ToContract(Core.Features.Accounts.AccountSignature.ForNewAccount())));
    }

    [JsonRpcMethod("accounts/update")]
    public Task<IReadOnlyList<AccountSummary>> UpdateAsync(int accountId, AccountUpdate update, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/update",
            "Konto konnte nicht gespeichert werden",
            async () =>
            {
                // Returns the whole refreshed list rather than the single account, so one reply
                // gives the interface the new state; the list is read only after the update has
                // completed.
                await m_accounts.UpdateAccountAsync(accountId, AccountMapper.ToUpdate(update), cancellationToken);
                return await ListAsync(cancellationToken);
            });
    }

    [JsonRpcMethod("accounts/remove")]
    public Task<IReadOnlyList<AccountSummary>> RemoveAsync(int accountId, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/remove",
            "Konto konnte nicht entfernt werden",
            async () =>
            {
                // The list is read after removal, so the removed account is absent from the reply;
                // a failed removal throws before any list is read.
                await m_accounts.RemoveAccountAsync(accountId, cancellationToken);
                return await ListAsync(cancellationToken);
            });
    }

    [JsonRpcMethod("accounts/reauth")]
    public Task<ReauthAnswer> ReauthAsync(int accountId, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/reauth",
            "Die erneute Anmeldung ist fehlgeschlagen",
            async () =>
            {
                MailAccountEntity account = await FindAsync(accountId, cancellationToken);
                // Only Google accounts yield an address for re-sign-in; any other auth type gives
                // null. A Google account whose EmailHint is empty is refused by the same check
                // below.
                string? email = account.AuthType == MailAuthType.Google ? account.EmailHint : null;
                if (string.IsNullOrEmpty(email))
                {
                    throw new InvalidOperationException($"Account {accountId} does not sign in with Google.");
                }

                return AccountMapper.ToAnswer(await m_google.ReauthenticateAsync(email, cancellationToken));
            });
    }

    [JsonRpcMethod("accounts/googleClientFile")]
    public Task<ClientFileAnswer> GoogleClientFileAsync()
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/googleClientFile",
            "Die Google-Zugangsdaten konnten nicht geprüft werden",
            () => Task.FromResult(AccountMapper.ToAnswer(m_clientFile.Check())));
    }

    [JsonRpcMethod("accounts/setGoogleClientFile")]
    public Task<ClientFileAnswer> SetGoogleClientFileAsync(string path)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/setGoogleClientFile",
            "Die Datei konnte nicht übernommen werden",
            () => Task.FromResult(AccountMapper.ToAnswer(m_clientFile.Take(path))));
    }

    [JsonRpcMethod("accounts/removeGoogleClientFile")]
    public Task<ClientFileAnswer> RemoveGoogleClientFileAsync()
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "accounts/removeGoogleClientFile",
            "Die Google-Zugangsdaten konnten nicht entfernt werden",
            () => Task.FromResult(AccountMapper.ToAnswer(m_clientFile.Remove())));
    }

    private async Task<IReadOnlyList<AccountSummary>> ListAsync(CancellationToken cancellationToken)
    {
        List<MailAccountEntity> accounts = await m_accounts.GetAccountsAsync(cancellationToken);
        // Each account is summarised with its own health lookups; an empty store yields an empty
        // list, not an error.
        return [.. accounts.Select(Summarise)];
    }

    private async Task<MailAccountEntity> FindAsync(int accountId, CancellationToken cancellationToken)
    {
        List<MailAccountEntity> accounts = await m_accounts.GetAccountsAsync(cancellationToken);
        // Loads every account and searches linearly, so each lookup costs a full read. A missing
        // id becomes an ArgumentException that surfaces inside the calling RPC method's work.
        return accounts.FirstOrDefault(account => account.Id == accountId)
            ?? throw new ArgumentException($"Account {accountId} does not exist.");
    }

    private AccountSummary Summarise(MailAccountEntity account)
    {
        // Every summary this class returns, from list, add, update and remove alike, is built here
        // from the entity plus the two AccountHealth readings for the same id.
        return AccountMapper.ToSummary(account, m_health.Of(account.Id), m_health.WatchOf(account.Id));
    }
}
