/*
 * Keeps the account table, the OS credential store and the Google grants in step when accounts are
 * listed, added, edited and removed. Each public method hands its work to a private OnPool method,
 * started with Task.Run and wrapped by BackgroundWork.Track, so every call opens and disposes its
 * own database context on a worker thread; only the Google browser sign-in runs before that hop.
 * IMAP passwords are keyed by the account's database id, so a new row must be saved before its
 * secret is written, while an edit writes the secret before saving. Added, Updated and Removed
 * fire only after a successful save, from the worker thread that did it, and not when the account
 * is missing or already present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Auth;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>
/// Account management for the My Account page.
///
/// Google Mail accounts come from the Google authorisation — adding one opens the browser (Google must
/// be logged in there too), and once authorised the account appears in the list by itself with Mail,
/// Calendar and Tasks available. IMAP accounts are entered by hand: their password sits in the OS
/// credential store (<see cref="AccountSecrets"/>), never in the database.
///
/// The <see cref="Added"/>, <see cref="Updated"/> and <see cref="Removed"/> events fire whenever something changed
/// the list. The account service is where every account already flows through, so it is the one place the sidebar
/// needs to listen to in order to stay the same as the database.
/// </summary>
public sealed class AccountService
{
	// Gmail's servers — a Google mail account's mail, and what the connection test tries first.
	public const string GmailImapHost = "imap.gmail.com";
	/// <summary>
	/// Copied into every new Google account row by StoreGoogleAccountOnPoolAsync, so that row
	/// carries ordinary server fields even though HasOwnServers keeps them from being edited.
	/// </summary>
	public const int GmailImapPort = 993;
	public const string GmailSmtpHost = "smtp.gmail.com";
	public const int GmailSmtpPort = 587;

	private readonly IGoogleAuthService m_auth;
	private readonly ISecretStore m_secrets;
	/// <summary>
	/// A factory rather than one shared context: each pooled operation creates and disposes its
	/// own, so two overlapping calls never use the same context.
	/// </summary>
	private readonly IDbContextFactory<MailDbContext> m_dbFactory;
	private readonly BackgroundWork m_background;
	private readonly ILogger<AccountService> m_logger;

	/// <summary>
	/// Creates the account service.
	/// </summary>
	/// <param name="auth">The Google authorisation (opens the browser, removes account grants).</param>
	/// <param name="secrets">The secret store holding IMAP accounts' passwords.</param>
	/// <param name="dbFactory">The database context factory — contexts are not thread-safe, so each operation
	/// creates its own, on the worker pool.</param>
	/// <param name="background">The background work tracker for structured error reporting.</param>
	/// <param name="logger">The logger.</param>
	public AccountService(
		IGoogleAuthService auth,
		ISecretStore secrets,
		IDbContextFactory<MailDbContext> dbFactory,
		BackgroundWork background,
		ILogger<AccountService> logger)
	{
		m_auth = auth;
		m_secrets = secrets;
		m_dbFactory = dbFactory;
		m_background = background;
		m_logger = logger;
	}

	/// <summary>An account was added.</summary>
	public event Action? Added;

	/// <summary>An account was changed — servers, credentials, naming, or signing.</summary>
	public event Action? Updated;

	/// <summary>An account was removed.</summary>
	public event Action? Removed;

	/// <summary>
	/// The configured accounts, for the account list.
	/// </summary>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>All accounts.</returns>
	public Task<List<MailAccountEntity>> GetAccountsAsync(CancellationToken cancellationToken = default) =>
		m_background.Track(Task.Run(() => GetAccountsOnPoolAsync(cancellationToken), cancellationToken));

	/// <summary>
	/// Adds a Google Mail account — opens the browser for Google's authorisation, then stores the account
	/// record. The grants already cover Mail, Calendar and Tasks; nothing more is asked for.
	/// </summary>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The new account.</returns>
	public async Task<MailAccountEntity> AddGoogleAccountAsync(CancellationToken cancellationToken = default)
	{
		// The browser sign-in runs before the pool hop and must finish before anything is stored;
		// if it throws or is cancelled, no row is written and Added does not fire.
		string email = await m_auth.AddAccountAsync(cancellationToken);
		return await m_background.Track(Task.Run(() => StoreGoogleAccountOnPoolAsync(email, cancellationToken), cancellationToken));
	}

	/// <summary>
	/// Adds an IMAP/SMTP account: saves its servers and credentials in the database. The password goes to the OS
	/// credential store instead, once the account has been saved and has its id.
	/// </summary>
	/// <param name="draft">What the account page collected.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>The new account.</returns>
	public Task<MailAccountEntity> AddImapAccountAsync(ImapAccountDraft draft, CancellationToken cancellationToken = default) =>
		m_background.Track(Task.Run(() => AddImapAccountOnPoolAsync(draft, cancellationToken), cancellationToken));

	/// <summary>
	/// Changes an account the user owns — its servers and password for an IMAP one, its name, and its signing. A
	/// blank password keeps the one already in the credential store, matching the editor's blank field. Nothing is
	/// saved when the credential store cannot be reached: the new settings and the old password would otherwise
	/// disagree, and the account would stop working with a database that claims it is fine.
	/// </summary>
	/// <param name="accountId">The account to change.</param>
	/// <param name="update">The new settings.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>A task that completes when the account is saved.</returns>
	public Task UpdateAccountAsync(int accountId, AccountUpdate update, CancellationToken cancellationToken = default) =>
		m_background.Track(Task.Run(() => UpdateAccountOnPoolAsync(accountId, update, cancellationToken), cancellationToken));

	/// <summary>
	/// Whether the server settings are stored here at all. A Google account's mail and calendar come over Google's
	/// own connections, so there is nothing to edit — and no IMAP page to test them with.
	/// </summary>
	/// <param name="account">The account.</param>
	/// <returns>True when the account has its own servers to show, edit and test.</returns>
	public static bool HasOwnServers(MailAccountEntity account)
	{
		ArgumentNullException.ThrowIfNull(account);
		return account.AuthType == MailAuthType.Imap;
	}

	/// <summary>
	/// Removes an account. Google Mail accounts go through the Google sign-out (which also removes the cached
	/// tokens), IMAP accounts lose their password from the credential store. The synchronised records for the
	/// account cascade away with it.
	/// </summary>
	/// <param name="accountId">The account to remove.</param>
	/// <param name="cancellationToken">A cancellation token.</param>
	/// <returns>A task that completes when the account is removed.</returns>
	public Task RemoveAccountAsync(int accountId, CancellationToken cancellationToken = default) =>
		m_background.Track(Task.Run(() => RemoveAccountOnPoolAsync(accountId, cancellationToken), cancellationToken));

	// PRIVATE

	// Every operation runs on the worker pool: a context is not thread-safe and is never shared between two
	// operations.

	private async Task<List<MailAccountEntity>> GetAccountsOnPoolAsync(CancellationToken cancellationToken)
	{
		// AsNoTracking plus disposing the context means the returned entities are detached, so
		// editing them changes nothing in the database; changes go through UpdateAccountAsync by
		// id.
		await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
		List<MailAccountEntity> accounts = await db.MailAccounts
			.AsNoTracking()
			.OrderBy(a => a.DisplayName)
			.ToListAsync(cancellationToken);
		m_logger.LogDebug("Read {Count} account(s) (pool thread {OnPool})", accounts.Count, Thread.CurrentThread.IsThreadPoolThread);
		return accounts;
	}

	private async Task<MailAccountEntity> StoreGoogleAccountOnPoolAsync(string email, CancellationToken cancellationToken)
	{
		await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

		// Signing in again with an address already in the table returns the stored row unchanged
		// and fires no Added, so repeated sign-ins do not create a second row for the same
		// EmailHint.
		MailAccountEntity? account = await db.MailAccounts
			.FirstOrDefaultAsync(a => a.EmailHint == email, cancellationToken);
		if (account is not null) return account;

		// DisplayName starts as the address; UpdateAccountAsync can rename it later without
		// touching these Gmail server fields.
		account = new MailAccountEntity
		{
			ProviderType = MailProviderType.Google,
			AuthType = MailAuthType.Google,
			DisplayName = email,
			EmailHint = email,
			IncomingHost = GmailImapHost,
			IncomingPort = GmailImapPort,
			IncomingUseSsl = true,
			OutgoingHost = GmailSmtpHost,
			OutgoingPort = GmailSmtpPort,
			OutgoingUseSsl = true
		};
		db.MailAccounts.Add(account);
		await db.SaveChangesAsync(cancellationToken);
		m_logger.LogInformation("Added Gmail account {Account} (id {AccountId}) (pool thread {OnPool})", email, account.Id, Thread.CurrentThread.IsThreadPoolThread);

		// Raised on the worker thread after the save, so a handler that re-reads the list sees the
		// new row, but must move to the UI thread itself before touching controls.
		Added?.Invoke();
		return account;
	}

	private async Task<MailAccountEntity> AddImapAccountOnPoolAsync(ImapAccountDraft draft, CancellationToken cancellationToken)
	{
		await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

		// Provider and auth type are fixed to IMAP here; WriteServers and Signature.WriteTo then
		// fill the rest of the same unsaved entity.
		MailAccountEntity account = new MailAccountEntity
		{
			ProviderType = MailProviderType.Imap,
			AuthType = MailAuthType.Imap,
			DisplayName = NameOrAddress(draft.DisplayName, draft.Servers.Email)
		};
		WriteServers(account, draft.Servers);
		draft.Signature.WriteTo(account);

		db.MailAccounts.Add(account);
		await db.SaveChangesAsync(cancellationToken);
		// Must follow SaveChangesAsync, because the credential key is built from account.Id, which
		// the database assigns on save. The password is never put on the entity, so it never
		// reaches the table.
		m_secrets.Set(AccountSecrets.PasswordKey(account.Id), draft.Servers.Password);

		m_logger.LogInformation("Added IMAP account {Account} (id {AccountId}) on {Host} (pool thread {OnPool})", account.EmailHint, account.Id, account.IncomingHost, Thread.CurrentThread.IsThreadPoolThread);

		Added?.Invoke();
		return account;
	}

	private async Task UpdateAccountOnPoolAsync(int accountId, AccountUpdate update, CancellationToken cancellationToken)
	{
		await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

		// An unknown id ends quietly: nothing is saved and Updated does not fire.
		MailAccountEntity? account = await db.MailAccounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
		if (account is null) return;

		// For a Google account update.Servers is ignored even when set; only the name and signing
		// below change.
		if (HasOwnServers(account))
		{
			ImapServerDraft? servers = update.Servers;
			if (servers is not null)
			{
				// WriteServers only changes the tracked entity, and the password is set next,
				// before SaveChangesAsync, so a credential store that throws leaves the database
				// row exactly as it was.
				WriteServers(account, servers);

				// A blank field keeps what is already being used — the editing view is entered blank for a password it
				// could not show, and the sync still finds the same one afterwards.
				if (!string.IsNullOrEmpty(servers.Password)) m_secrets.Set(AccountSecrets.PasswordKey(account.Id), servers.Password);
			}
		}

		// Falls back to the address as it stands after WriteServers, so a blank name on an edit
		// that also changes the address shows the new address; a null EmailHint gives an empty
		// name.
		account.DisplayName = NameOrAddress(update.DisplayName, account.EmailHint ?? "");
		update.Signature.WriteTo(account);
		await db.SaveChangesAsync(cancellationToken);
		m_logger.LogInformation("Updated account {Account} (id {AccountId}) (pool thread {OnPool})", account.EmailHint, accountId, Thread.CurrentThread.IsThreadPoolThread);

		Updated?.Invoke();
	}

	/// <summary>
	/// Whitespace-only counts as blank: "  " with "x@y" yields "x@y"; any other name is kept as
	/// typed, without trimming.
	/// </summary>
	private static string NameOrAddress(string displayName, string address) =>
		string.IsNullOrWhiteSpace(displayName) ? address : displayName;

	/// <summary>
	/// Copies every draft field except the password, which only goes to the credential store;
	/// provider and auth type are left as they are.
	/// </summary>
	private static void WriteServers(MailAccountEntity account, ImapServerDraft servers)
	{
		account.EmailHint = servers.Email;
		account.IncomingHost = servers.IncomingHost;
		account.IncomingPort = servers.IncomingPort;
		account.IncomingUseSsl = servers.IncomingUseSsl;
		account.OutgoingHost = servers.OutgoingHost;
		account.OutgoingPort = servers.OutgoingPort;
		account.OutgoingUseSsl = servers.OutgoingUseSsl;
	}

	private async Task RemoveAccountOnPoolAsync(int accountId, CancellationToken cancellationToken)
	{
		await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

		MailAccountEntity? account = await db.MailAccounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
		if (account is null) return;

		// Credentials go before the row: a Google account's grant is removed through the auth
		// service, and an IMAP account's stored password is deleted by its id key. A Google
		// account without an address skips the grant removal, and any other auth type touches
		// neither store. If either step throws, the row is not removed.
		if (account.AuthType == MailAuthType.Google && !string.IsNullOrEmpty(account.EmailHint))
			await m_auth.RemoveAccountAsync(account.EmailHint, cancellationToken);
		else if (account.AuthType == MailAuthType.Imap)
			m_secrets.Delete(AccountSecrets.PasswordKey(account.Id));

		db.MailAccounts.Remove(account);
		await db.SaveChangesAsync(cancellationToken);
		m_logger.LogInformation("Removed account {Account} (id {AccountId}) (pool thread {OnPool})", account.EmailHint, accountId, Thread.CurrentThread.IsThreadPoolThread);

		// Fired only once the deletion is saved; an unknown id returned earlier without it.
		Removed?.Invoke();
	}
}
