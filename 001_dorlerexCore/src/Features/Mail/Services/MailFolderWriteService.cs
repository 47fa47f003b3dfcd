/*
 * Each public operation checks its argument and then starts a thread-pool task. That task loads
 * the account, and for rename, move and delete also the stored folder row, from a fresh database
 * context. It takes an IMAP client from the session provider, hands it to a server step, and
 * returns whatever that step answers. The server steps delegate to ServerFolderWrites and log the
 * result along with whether they ran on a pool thread. The local store is only read here, and the
 * task goes through BackgroundWork.Track before the caller gets it.
 */
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using dorlerex.Core.Common.Async;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The server-side folder changes - create, rename, move, delete - of one account.
/// </summary>
public sealed class MailFolderWriteService(
    ImapSessionProvider sessions,
    ServerFolderWrites writes,
    IDbContextFactory<MailDbContext> dbFactory,
    BackgroundWork background,
    ILogger<MailFolderWriteService> logger)
{
    /// <summary>
    /// Creates a mailbox under a server id - null makes it a top-level one - and answers
    /// with the id the server gave it. The name is passed on exactly as the caller gave it.
    /// </summary>
    public Task<string> CreateAsync(int accountId, string parentServerId, string name, CancellationToken cancellationToken = default)
    {
        // Only the name is checked here; a null parentServerId is allowed, and an unknown
        // accountId only shows up later as the store lookup's error.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Task.Run moves the database read and the server call onto the thread pool. The same
        // token can stop the delegate from starting and also flows into every await inside it.
        return background.Track(Task.Run(() => UseOnPoolAsync(accountId,
            (client, token) => CreateOnServerAsync(client, accountId, parentServerId, name, token), cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Renames a mailbox, answering with the id it has now.
    /// </summary>
    public Task<string> RenameAsync(int accountId, string serverId, string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return background.Track(Task.Run(() => UseFolderOnPoolAsync(accountId, serverId,
            (client, folder, token) => RenameOnServerAsync(client, folder, name, token), cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Moves a mailbox - its last component kept - under <paramref name="parentServerId"/>,
    /// null making it a top-level one, answering with the id it has now.
    /// </summary>
    public Task<string> MoveAsync(int accountId, string serverId, string parentServerId, CancellationToken cancellationToken = default)
    {
        // Move checks the server id rather than a name because the folder keeps its own last
        // component; rename and delete do not check it, so an unknown id fails at the folder
        // lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(serverId);

        return background.Track(Task.Run(() => UseFolderOnPoolAsync(accountId, serverId,
            (client, folder, token) => MoveOnServerAsync(client, folder, parentServerId, token), cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Deletes a mailbox on the server.
    /// </summary>
    public Task DeleteAsync(int accountId, string serverId, CancellationToken cancellationToken = default)
    {
        // DeleteOnServerAsync returns Task<object> only to fit the generic helper's delegate
        // shape, and its result is dropped here by returning the plain Task.
        return background.Track(Task.Run(() => UseFolderOnPoolAsync(accountId, serverId,
            DeleteOnServerAsync, cancellationToken), cancellationToken));
    }

    private async Task<T> UseOnPoolAsync<T>(int accountId, Func<ImapClient, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // The declaration form of await using keeps this context open until sessions.UseAsync, and
        // so the server work, has finished.
        await using MailDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken);

        // Because this runs inside Task.Run, a missing account faults the returned task rather
        // than throwing at the public call.
        MailAccountEntity account = await db.MailAccounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            ?? throw new InvalidOperationException($"Account {accountId} is not in the store.");

        return await sessions.UseAsync(account, work, cancellationToken);
    }

    private async Task<T> UseFolderOnPoolAsync<T>(int accountId, string serverId,
        Func<ImapClient, MailFolderEntity, CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        MailFolderEntity folder;

        // The block form disposes this context before UseOnPoolAsync opens its own, so the two
        // lookups never hold contexts at the same time.
        await using (MailDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken))
        {
            // The row is read untracked because it is only read, and the closure below keeps using
            // it after this context is gone.
            folder = await db.MailFolders.AsNoTracking()
                .FirstOrDefaultAsync(f => f.AccountId == accountId && f.ServerId == serverId, cancellationToken)
                ?? throw new InvalidOperationException($"Folder '{serverId}' of account {accountId} is not in the store.");
        }

        // The lambda captures the folder row and adapts the three-argument work to the
        // two-argument shape UseOnPoolAsync expects.
        return await UseOnPoolAsync(accountId, (client, token) => work(client, folder, token), cancellationToken);
    }

    private async Task<string> CreateOnServerAsync(ImapClient client, int accountId, string parentServerId,
        string name, CancellationToken cancellationToken)
    {
        string created = await writes.CreateAsync(client, parentServerId, name, cancellationToken);

        // "the top level" replaces a null parent only in the log message; writes.CreateAsync still
        // receives the null.
        logger.LogInformation("Created folder {Folder} under {Parent} for account {AccountId} (pool thread {OnPool})",
            created, parentServerId ?? "the top level", accountId, Thread.CurrentThread.IsThreadPoolThread);

        return created;
    }

    private async Task<string> RenameOnServerAsync(ImapClient client, MailFolderEntity folder, string name,
        CancellationToken cancellationToken)
    {
        // The stored parent id goes along with the current id, and the returned id replaces
        // whatever the caller knew the folder as.
        string renamed = await writes.RenameAsync(client, folder.ServerId, folder.ParentServerId, name, cancellationToken);

        logger.LogInformation("Renamed folder {Old} to {New} for account {AccountId} (pool thread {OnPool})",
            folder.ServerId, renamed, folder.AccountId, Thread.CurrentThread.IsThreadPoolThread);

        return renamed;
    }

    private async Task<string> MoveOnServerAsync(ImapClient client, MailFolderEntity folder, string intoServerId,
        CancellationToken cancellationToken)
    {
        // The stored LocalName is passed as the component that the public summary says the moved
        // folder keeps.
        string moved = await writes.MoveAsync(client, folder.ServerId, folder.ParentServerId, folder.LocalName,
            intoServerId, cancellationToken);

        logger.LogInformation("Moved folder {Old} to {New} for account {AccountId} (pool thread {OnPool})",
            folder.ServerId, moved, folder.AccountId, Thread.CurrentThread.IsThreadPoolThread);

        return moved;
    }

    private async Task<object> DeleteOnServerAsync(ImapClient client, MailFolderEntity folder, CancellationToken cancellationToken)
    {
        await writes.DeleteAsync(client, folder.ServerId, folder.ParentServerId, cancellationToken);

        logger.LogInformation("Deleted folder {Folder} for account {AccountId} (pool thread {OnPool})",
            folder.ServerId, folder.AccountId, Thread.CurrentThread.IsThreadPoolThread);

        // null! satisfies the non-nullable object return type; DeleteAsync never exposes this
        // value.
        return null!;
    }
}
