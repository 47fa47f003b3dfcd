/*
 * Collects the distinct mail addresses that belong to one account for the UI. ForAsync moves the
 * database read onto the thread pool and hands the task to BackgroundWork. The pooled read then
 * merges the addresses of the linked identities with the account's address hint. Each call opens
 * and disposes its own database context, so calls share no state apart from the injected services.
 */
using System.Threading;
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Mail;

/// <summary>
/// Reads the addresses under an account, including the address hint of its configuration.
/// </summary>
public sealed class AccountAddresses
{
    /// <summary>
    /// A new context is made for every read, so concurrent reads never share one.
    /// </summary>
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly BackgroundWork m_background;
    private readonly ILogger<AccountAddresses> m_logger;

    /// <summary>
    /// Creates an <see cref="AccountAddresses"/>.
    /// </summary>
    /// <param name="dbFactory">Creates the database contexts the addresses come from.</param>
    /// <param name="background">Tracks the reads.</param>
    /// <param name="logger">Traces whether a read ran on the thread pool.</param>
    public AccountAddresses(
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background,
        ILogger<AccountAddresses> logger)
    {
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// Reads the addresses under the account <paramref name="accountId"/>, including its address
    /// hint, and tracks the work.
    /// </summary>
    public Task<List<string>> ForAsync(int accountId, CancellationToken cancellationToken = default)
    {
        // Task.Run keeps the query off the caller's thread; if the token is already cancelled, the
        // task is cancelled before it starts.
        return m_background.Track(Task.Run(() => ForOnPoolAsync(accountId, cancellationToken), cancellationToken));
    }

    private async Task<List<string>> ForOnPoolAsync(int accountId, CancellationToken cancellationToken)
    {
        // The context is created before the try block, so it is disposed only after it was
        // actually created.
        var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            // Projects only the Email column of each identity linked to the account; no tracking,
            // since the rows are only read.
            var addresses = await db.MailIdentityAccounts
                .AsNoTracking()
                .Where(link => link.AccountId == accountId)
                .Select(link => link.Identity.Email)
                .ToListAsync(cancellationToken);

            // A missing account gives null here, and the null-conditional check below then skips
            // the hint.
            var account = await db.MailAccounts
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);

            if (!string.IsNullOrWhiteSpace(account?.EmailHint))
            {
                // The hint goes last, so when it duplicates an identity address, the identity's
                // spelling is the one kept.
                addresses.Add(account.EmailHint!);
            }

            var result = addresses
                .Where(address => !string.IsNullOrWhiteSpace(address))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The pool-thread flag shows whether Task.Run actually moved the read off the caller.
            m_logger.LogDebug(
                "Read {Count} address(es) of account {AccountId} (pool thread {OnPool})",
                result.Count,
                accountId,
                Thread.CurrentThread.IsThreadPoolThread);

            return result;
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            await db.DisposeAsync();
        }
    }
}
