/*
 * Tests whether a proposed incoming or outgoing server can be reached by building a login from the
 * request, then opening and closing a connection through the connection factory. Both public
 * methods hand a connect-and-disconnect step to TestAsync. TestAsync picks the password, runs that
 * step and turns any failure other than cancellation into a returned result. Only the incoming
 * test records its outcome in the account health store, and only when the request carries an
 * account id.
 */
namespace dorlerex.Core.Features.Accounts.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Core.Common.Auth;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Logging;

/// <summary>
/// Reaches an incoming or outgoing server from a proposed server rather than a saved account.
/// It opens the connection and closes it again. The same route carries a sign-in account as
/// one using a password.
///
/// The result is returned rather than thrown, so callers can show it or act on it.
/// </summary>
public sealed class MailConnectionTester
{
    private readonly MailConnectionFactory m_connections;
    private readonly ISecretStore m_secrets;
    private readonly AccountHealth m_health;
    private readonly ILogger<MailConnectionTester> m_logger;

    public MailConnectionTester(
        MailConnectionFactory connections,
        ISecretStore secrets,
        AccountHealth health,
        ILogger<MailConnectionTester> logger)
    {
        m_connections = connections;
        m_secrets = secrets;
        m_health = health;
        m_logger = logger;
    }

    /// <summary>
    /// Reaches the incoming server. When the request names an account, whatever it finds is
    /// recorded against that account. Only the incoming server is recorded: outgoing never has a
    /// failure put against it.
    /// </summary>
    public async Task<ConnectionTest> TestIncomingAsync(
        ConnectionTestRequest request,
        CancellationToken cancellationToken = default)
    {
        // The using disposes the client even when the disconnect throws. Either failure reaches
        // TestAsync and comes back as the returned error.
        ConnectionTest result = await TestAsync(
            "IMAP",
            request,
            async (login, token) =>
            {
                using ImapClient client = await m_connections.ConnectImapAsync(login, token);
                await client.DisconnectAsync(true, token);
            },
            cancellationToken);

        // This runs after TestAsync returns, so a missing password is also recorded as a failure.
        // A cancellation thrown out of TestAsync records nothing.
        if (request.AccountId is int accountId)
        {
            m_health.Note(
                accountId,
                result.Reached ? AccountReachState.Reached : AccountReachState.Failed(result.Error));
        }

        return result;
    }

    public Task<ConnectionTest> TestOutgoingAsync(
        ConnectionTestRequest request,
        CancellationToken cancellationToken = default)
    {
        return TestAsync(
            "SMTP",
            request,
            async (login, token) =>
            {
                using SmtpClient client = await m_connections.ConnectSmtpAsync(login, token);
                await client.DisconnectAsync(true, token);
            },
            cancellationToken);
    }

    private async Task<ConnectionTest> TestAsync(
        string protocol,
        ConnectionTestRequest request,
        Func<MailLogin, CancellationToken, Task> attempt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        MailLogin? login = LoginFor(request);
        if (login == null)
        {
            return new ConnectionTest(false, "Kein Passwort eingegeben.");
        }

        // Logs name the account id when there is one, otherwise the host being tried.
        string? subject = request.AccountId?.ToString() ?? request.Host;

        try
        {
            await attempt(login, cancellationToken);
            m_logger.LogInformation("{Protocol} reached for account {Account}", protocol, subject);
            return ConnectionTest.Success;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a finding about the server, so it is not returned as a
            // failure. Let it out.
            throw;
        }
        catch (Exception exception)
        {
            m_logger.LogWarning(
                exception,
                "{Protocol} could not be reached for account {Account}",
                protocol,
                subject);
            // The exception's message becomes the error the caller shows. For incoming tests it is
            // also recorded against the account.
            return new ConnectionTest(false, exception.Message);
        }
    }

    private MailLogin? LoginFor(ConnectionTestRequest request)
    {
        // Sign-in accounts use no password.
        if (request.Auth == MailAuthType.Google)
        {
            // The password stays null and no saved secret is read, so a sign-in test never stops
            // at the missing-password check.
            return new MailLogin(request.Host, request.Port, request.UseSsl, request.Email, request.Auth, null);
        }

        // A saved password can be looked up only for an existing account, because a new one has
        // nothing stored under an id.
        string? stored = request.AccountId is int accountId
            ? m_secrets.Get(AccountSecrets.PasswordKey(accountId))
            : null;

        ConnectionTestPassword choice = ConnectionTestPasswordRule.For(request.TypedPassword, stored);
        // ConnectionTestPasswordRule decides between the typed and saved passwords. When it yields
        // none, TestAsync returns the no-password result without connecting.
        return choice.Password == null
            ? null
            : new MailLogin(request.Host, request.Port, request.UseSsl, request.Email, request.Auth, choice.Password);
    }
}
