/*
 * Runs four pruning passes over the account's mail store, each opening its own context from the
 * factory. PruneVanishedAsync and PruneVanishedFoldersAsync remove what the server no longer
 * lists. They leave messages that may now sit in no folder, and PruneOrphansAsync collects these
 * along with emptied conversations. PruneRawOutsideWindowAsync and PruneOrphansAsync delete cached
 * bytes from the raw store by each row's RawKey. The folder and orphan passes run inside a
 * transaction and spare rows that pending writes still name.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Drops what the mail store no longer needs: pointers to messages the server
/// has removed, folders the server no longer lists, cached bytes older than the
/// cache window, and messages and conversations nothing holds any more.
/// </summary>
public sealed class MailStorePruner(
    IDbContextFactory<MailDbContext> dbFactory,
    IRawMessageStore rawStore,
    MailCacheDepth depth,
    ILogger<MailStorePruner> logger)
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory = dbFactory;
    private readonly IRawMessageStore m_rawStore = rawStore;
    /// <summary>
    /// Only its Since is read; when that is null the cache has no window and no raw bytes are
    /// pruned for age.
    /// </summary>
    private readonly MailCacheDepth m_depth = depth;
    private readonly ILogger<MailStorePruner> m_logger = logger;

    /// <summary>
    /// Removes the folder's pointer to every message the server no longer
    /// lists.
    /// </summary>
    /// <remarks>
    /// Where fewer UIDs were listed than the server holds, only pointers at or
    /// above the oldest listed UID are considered: older ones were never asked
    /// about. An empty listing clears the folder only when the server reports
    /// it empty.
    /// </remarks>
    /// <param name="serverCount">The server's own message count for the folder.</param>
    public async Task PruneVanishedAsync(
        int folderId,
        string folderName,
        IReadOnlySet<long> listed,
        int serverCount,
        CancellationToken cancellationToken = default)
    {
        // An empty listing cannot tell vanished messages from ones never asked about, so the
        // server count decides: with serverCount 120 nothing is touched, and with serverCount 0
        // every pointer in the folder goes.
        if (listed.Count == 0)
        {
            if (serverCount > 0)
                m_logger.LogInformation(
                    "Nothing inside the cache window in {Folder}; not pruning", folderName);
            else
                await using (MailDbContext emptied
                    = await m_dbFactory.CreateDbContextAsync(cancellationToken))
                {
                    // A single set-based DELETE runs straight against the database without loading
                    // or tracking rows, and it returns the number of rows removed.
                    int dropped = await emptied.MailFolderMessages
                        .Where(p => p.FolderId == folderId)
                        .ExecuteDeleteAsync(cancellationToken);
                    if (dropped > 0)
                        m_logger.LogInformation(
                            "Removed {Count} message(s): {Folder} is empty on the server",
                            dropped, folderName);
                }
            return;
        }

        // A listing as large as the server's count covers the whole folder;
        // otherwise only what is at or above the oldest listed UID was asked about.
        bool covered = listed.Count >= serverCount;
        // With listed {500, 510, 520} and serverCount 10 the listing is partial, so the bound is
        // 500 and pointers below UID 500 are left alone; with 10 listed of 10 the bound is 0 and
        // every pointer in the folder is compared.
        long oldestInWindow = covered ? 0 : listed.Min();

        await using (MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken))
        {
            // The pointers in the listed range, with their UIDs.
            var here = await db.MailFolderMessages
                .Where(p => p.FolderId == folderId
                    && p.ImapUid >= oldestInWindow)
                .Select(p => new { p.Id, p.ImapUid })
                .ToListAsync(cancellationToken);

            // The set check runs in memory against the pointers just loaded, and only their row
            // Ids go back to the database.
            List<int> gone = here
                .Where(p => !listed.Contains(p.ImapUid))
                .Select(p => p.Id)
                .ToList();

            if (gone.Count > 0)
            {
                // Pointers rather than messages: the message may still be in
                // some other folder, and PruneOrphansAsync removes it once no
                // folder holds it.
                await db.MailFolderMessages
                    .Where(p => gone.Contains(p.Id))
                    .ExecuteDeleteAsync(cancellationToken);
                m_logger.LogInformation(
                    "Removed {Count} message(s) no longer in {Folder}", gone.Count, folderName);
            }
        }
    }

    /// <summary>
    /// Removes every folder the server no longer lists, with what is in it.
    /// </summary>
    public async Task PruneVanishedFoldersAsync(
        int accountId,
        IReadOnlyCollection<string> listed,
        CancellationToken cancellationToken = default)
    {
        // Without this early return, an empty listing would match every folder of the account not
        // named by a queued write, and all of them would be removed.
        if (listed.Count == 0)
            return;

        // One transaction, so the removal commits as a whole.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // A folder a queued write still targets is kept.
        HashSet<int> named = await QueuedFoldersAsync(db, accountId, cancellationToken);

        // A folder is kept if the server lists its ServerId or if a pending write targets its Id;
        // both sets are sent to the query as value lists.
        var gone = await db.MailFolders
            .Where(f => f.AccountId == accountId
                && !listed.Contains(f.ServerId)
                && !named.Contains(f.Id))
            .Select(f => new { f.Id, f.LocalName })
            .ToListAsync(cancellationToken);

        if (gone.Count > 0)
        {
            // RemoveAsync gets this same context, and the transaction commits only after it
            // returns; when nothing is gone there is no commit, and nothing was written.
            await MailFolderRows.RemoveAsync(db, [.. gone.Select(f => f.Id)], cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            m_logger.LogInformation(
                "Removed {Count} folder(s) the server no longer lists: {Folders}",
                gone.Count,
                string.Join(", ", gone.Select(f => f.LocalName)));
        }
    }

    /// <summary>
    /// Drops the cached bytes of every message dated before the configured
    /// cache window and clears their keys. The message rows remain.
    /// </summary>
    public async Task PruneRawOutsideWindowAsync(
        int accountId, CancellationToken cancellationToken = default)
    {
        // With no window configured there is no age limit, so nothing counts as stale.
        if (m_depth.Since is not { } since)
            return;

        // The keys are read first: the bytes they point at go with them.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // The comparison is strict, so a message dated exactly at the window's start keeps its
        // bytes; rows whose RawKey is already null are skipped.
        var stale = await db.MailMessages
            .Where(m => m.AccountId == accountId && m.RawKey != null && m.Date < since)
            .Select(m => new { m.Id, m.RawKey })
            .ToListAsync(cancellationToken);

        if (stale.Count == 0)
            return;

        foreach (var row in stale)
            m_rawStore.Delete(row.RawKey!);

        List<int> ids = [.. stale.Select(m => m.Id)];

        // A single UPDATE clears the keys of the stale rows, so the next pass no longer matches
        // them, because its query requires a non-null RawKey.
        await db.MailMessages
            .Where(m => ids.Contains(m.Id))
            .ExecuteUpdateAsync(setters =>
                setters.SetProperty(m => m.RawKey, (string?)null), cancellationToken);

        m_logger.LogInformation(
            "Dropped the cached bytes of {Count} message(s) older than {Since:d}",
            stale.Count, since);
    }

    /// <summary>
    /// Removes the messages no folder holds any more, with their cached bytes,
    /// and the conversations left holding no messages.
    /// </summary>
    /// <remarks>
    /// This is what stops the cache growing with every message ever seen.
    /// </remarks>
    public async Task PruneOrphansAsync(int accountId, CancellationToken cancellationToken = default)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // The message delete and the conversation delete share this transaction, so they commit
        // together.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // A message a queued undo names has to outlive it.
        HashSet<int> named = await QueuedUndoMessagesAsync(db, accountId, cancellationToken);

        // A message is an orphan when it has no placement in any folder and no queued undo names
        // it; RawKey is captured now because the row is about to be deleted.
        var orphans = await db.MailMessages
            .Where(m => m.AccountId == accountId
                && m.Placements.Count == 0
                && !named.Contains(m.Id))
            .Select(m => new { m.Id, m.RawKey })
            .ToListAsync(cancellationToken);

        if (orphans.Count > 0)
        {
            List<int> ids = orphans.Select(o => o.Id).ToList();
            await db.MailMessages.Where(m => ids.Contains(m.Id)).ExecuteDeleteAsync(cancellationToken);
        }

        // This runs after the message delete, so conversations that lost their last message in
        // that delete are removed in the same pass.
        int emptyThreads = await db.MailThreads
            .Where(t => t.AccountId == accountId && t.Messages.Count == 0)
            .ExecuteDeleteAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The bytes go only once the rows pointing at them are gone.
        foreach (var row in orphans.Where(o => o.RawKey != null))
            m_rawStore.Delete(row.RawKey!);

        // Logging waits until the commit and the byte deletion have both completed.
        if (orphans.Count > 0)
            m_logger.LogInformation(
                "Removed {Count} message(s) no folder holds any more", orphans.Count);

        if (emptyThreads > 0)
            m_logger.LogInformation(
                "Removed {Count} conversation(s) holding no messages", emptyThreads);
    }

    /// <summary>
    /// The folders a queued operation is waiting on.
    /// </summary>
    private static async Task<HashSet<int>> QueuedFoldersAsync(
        MailDbContext db, int accountId, CancellationToken cancellationToken)
    {
        // The row's subject alone says which folder a write is going to.
        List<string> subjects = await db.PendingWrites
            .Where(row => row.AccountId == accountId)
            .Select(row => row.Subject)
            .ToListAsync(cancellationToken);

        // Several writes for one folder add its Id only once.
        HashSet<int> folders = new();

        foreach (string subject in subjects)
        {
            // Subjects that do not read as a folder are skipped, so writes about anything else
            // never keep a folder alive.
            if (PendingWriteSubject.TryReadFolder(subject, out int folderId))
                folders.Add(folderId);
        }

        return folders;
    }

    /// <summary>
    /// The messages that have an undo queued against them.
    /// </summary>
    private static async Task<HashSet<int>> QueuedUndoMessagesAsync(
        MailDbContext db, int accountId, CancellationToken cancellationToken)
    {
        // Only MoveUndo rows are read, so other kinds of pending write never spare a message.
        List<string> payloads = await db.PendingWrites
            .Where(row => row.AccountId == accountId && row.Kind == PendingWriteKind.MoveUndo)
            .Select(row => row.Payload)
            .ToListAsync(cancellationToken);

        // The cast expects Read to return a MoveUndoWrite for this kind; it throws on any other
        // type, and ToHashSet merges message Ids named by more than one undo.
        return payloads
            .Select(payload => PendingWritePayloadJson.Read(PendingWriteKind.MoveUndo, payload))
            .Cast<MoveUndoWrite>()
            .Select(undo => undo.MessageId)
            .ToHashSet();
    }
}
