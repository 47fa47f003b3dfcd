/*
 * Turns a stored mail account into a logged-in MailKit IMAP or SMTP client. The account overloads
 * first build a MailLogin: host, port and TLS flag from the incoming or outgoing fields, the login
 * name from EmailHint, and a password from the secret store unless the account uses OAuth2. The
 * MailLogin overloads then connect, authenticate with that password or a freshly fetched OAuth2
 * token, and return the client. A client that fails at any step is disposed before the exception
 * is rethrown.
 */
using dorlerex.Core.Common.Auth;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using dorlerex.Shared.Infrastructure;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace dorlerex.Core.Common.Mail;

public sealed class MailConnectionFactory : IImapConnector
{
    private readonly IGoogleAuthService m_auth;
    private readonly ISecretStore m_secrets;

    /// <summary>
    /// Read again for every IMAP client; only the exact values "1" or "true" turn logging on, so
    /// "TRUE" leaves it off.
    /// </summary>
    private static bool ProtocolLogWanted {
        get {
            var setting = Environment.GetEnvironmentVariable("DORLEREX_IMAP_PROTOCOL_LOG");
            return setting == "1" || setting == "true";
        }
    }

    public MailConnectionFactory(IGoogleAuthService auth, ISecretStore secrets)
    {
        m_auth = auth;
        m_secrets = secrets;
    }

    public Task<ImapClient> ConnectImapAsync(MailAccountEntity account, CancellationToken cancellationToken = default)
    {
        return ConnectImapAsync(IncomingFor(account), cancellationToken);
    }

    public async Task<ImapClient> ConnectImapAsync(MailLogin login, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(login);
        var client = CreateImapClient(login.Email);
        // Set before ConnectAsync because the certificate is checked during the TLS handshake.
        client.ServerCertificateValidationCallback = AcceptCertificate;
        try
        {
            // UseSsl true starts TLS at once; false requires STARTTLS, so a server that does not
            // offer it fails the connection.
            await client.ConnectAsync(login.Host, login.Port,
                login.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
                cancellationToken);
            await AuthenticateAsync(client, login, cancellationToken);
            DeclineServerPreview(client);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public Task<SmtpClient> ConnectSmtpAsync(MailAccountEntity account, CancellationToken cancellationToken = default)
    {
        return ConnectSmtpAsync(OutgoingFor(account), cancellationToken);
    }

    public async Task<SmtpClient> ConnectSmtpAsync(MailLogin login, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(login);
        var client = new SmtpClient();
        client.ServerCertificateValidationCallback = AcceptCertificate;
        try
        {
            // SMTP ignores login.UseSsl, which a Google account keeps set for port 587: TLS starts
            // at once on port 465, and elsewhere STARTTLS is required, so a server that does not
            // offer it fails the connection.
            await client.ConnectAsync(login.Host, login.Port,
                login.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
                cancellationToken);
            await AuthenticateAsync(client, login, cancellationToken);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static void DeclineServerPreview(ImapClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        client.Capabilities &= ~ImapCapabilities.Preview;
    }

    public MailLogin IncomingFor(MailAccountEntity account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return new MailLogin(
            account.IncomingHost, account.IncomingPort, account.IncomingUseSsl,
            RequireEmail(account), account.AuthType, StoredPassword(account));
    }

    public MailLogin OutgoingFor(MailAccountEntity account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return new MailLogin(
            account.OutgoingHost, account.OutgoingPort, account.OutgoingUseSsl,
            RequireEmail(account), account.AuthType, StoredPassword(account));
    }

    private string? StoredPassword(MailAccountEntity account)
    {
        // A null result is rejected only later, in AuthenticateAsync.
        return account.AuthType == MailAuthType.Google
            ? null
            : m_secrets.Get(AccountSecrets.PasswordKey(account.Id));
    }

    /// <summary>
    /// Serves both clients through IMailService. OAuth2 fetches a token for the login email on
    /// every connection; other types throw InvalidOperationException on a null password before any
    /// login is sent.
    /// </summary>
    private async Task AuthenticateAsync(IMailService client, MailLogin login, CancellationToken cancellationToken)
    {
        if (login.Auth == MailAuthType.Google)
        {
            var token = await m_auth.GetAccessTokenAsync(login.Email, cancellationToken);
            await client.AuthenticateAsync(new SaslMechanismOAuth2(login.Email, token), cancellationToken);
            return;
        }

        var password = login.Password ?? throw new InvalidOperationException($"No password for {login.Email}.");
        await client.AuthenticateAsync(login.Email, password, cancellationToken);
    }

    /// <summary>
    /// With no policy errors the certificate passes. Any other error, alone or mixed with chain
    /// errors, fails. Chain-only errors pass when every status is NoError, RevocationStatusUnknown
    /// or OfflineRevocation: an UntrustedRoot status returns false, while an unreachable revocation
    /// server returns true.
    /// </summary>
    private static bool AcceptCertificate(object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain,
        System.Net.Security.SslPolicyErrors errors)
    {
        if (errors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }

        if (errors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors || chain == null)
        {
            return false;
        }

        foreach (var status in chain.ChainStatus) {
            switch (status.Status) {
                case System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError:
                      continue;
                case System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown:
                    continue;
                case System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.OfflineRevocation:
                    continue;
            }

            return false;
        }
        return true;
    }

    /// <summary>
    /// If opening the log throws IOException, the client is created without logging and the
    /// connection goes ahead.
    /// </summary>
    private static ImapClient CreateImapClient(string email)
    {
        if (!ProtocolLogWanted)
        {
            return new ImapClient();
        }

        IProtocolLogger? logger = TryCreateProtocolLogger(email);
        if (logger != null)
        {
            return new ImapClient(logger);
        }
        return new ImapClient();
    }

    private static IProtocolLogger? TryCreateProtocolLogger(string email)
    {
        try
        {
            // Each invalid file-name character becomes "_", giving one appended log per address;
            // other exceptions reach the caller.
            var stem = string.Join("_", email.Split(Path.GetInvalidFileNameChars()));
            var pathName = Path.Combine(AppPaths.LogsDirectory, "imap-" + stem + ".log");
            return new ProtocolLogger(pathName, true);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string RequireEmail(MailAccountEntity account)
    {
        return account.EmailHint ?? throw new InvalidOperationException(
            $"Account {account.Id} has no email address.");
    }
}
