/*
 * Finds which saved drafts have exactly one matching placement in their account's drafts folders
 * in the local store, and deletes a draft's matching placements while lowering each affected
 * folder's server count. Both public methods run their work on the thread pool and register the
 * task with the background tracker before returning it. The search loads every drafts-folder
 * placement for the accounts involved once, groups them by account and message id key, and tests
 * each draft with Is. Removal narrows its query by UID, then filters with the same Is, so
 * membership and removal apply one identity test. Each operation creates and disposes its own
 * context.
 */
using System;

using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The local store's copies of the drafts folder, read against the identity a saved draft records.
/// </summary>
/// <param name="dbFactory">The factory the search runs its query on, off the UI thread.</param>
/// <param name="background">The tracker the background work is registered with.</param>
/// <param name="logger">The logger the removals are written to.</param>
public sealed class DraftCopyPlacements(IDbContextFactory<MailDbContext> dbFactory, BackgroundWork background, ILogger<DraftCopyPlacements> logger)
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory = dbFactory;
    private readonly BackgroundWork m_background = background;
    private readonly ILogger<DraftCopyPlacements> m_logger = logger;

    /// <summary>
    /// Which of the listed drafts the drafts folders hold exactly one placement of under their message id,
    /// where that placement is the copy the draft's record names.
    /// </summary>
    /// <param name="copies">The drafts whose folder copies are to be found.</param>
    /// <param name="cancellationToken">The token the work is to be stopped with.</param>
    /// <returns>Every listed draft that has exactly one matching placement.</returns>
    public Task<IReadOnlySet<SavedDraft>> HeldAloneAsync(IReadOnlyCollection<SavedDraft> copies, CancellationToken cancellationToken = default)
    {
        return m_background.Track(Task.Run(async () =>
        {
            // An empty list returns an empty set without opening a context.
            if (copies.Count == 0)
            {
                return (IReadOnlySet<SavedDraft>)new HashSet<SavedDraft>();
            }

            List<int> accountIds = [];
            // Distinct ids keep each account once in the query's Contains list; drafts from
            // accounts 3, 3 and 7 give [3, 7].
            accountIds.AddRange(copies.Select(copy => copy.AccountId).Distinct());

            IReadOnlyList<Placement> placements = await ReadAsync(accountIds, cancellationToken);
            // A key with no placements yields an empty sequence, so a draft with no copy in the
            // store fails the match below.
            ILookup<(int AccountId, string Key), Placement> byKey = placements.ToLookup(placement => (placement.AccountId, placement.Key));
            return (IReadOnlySet<SavedDraft>)copies.Where(copy =>
            {
                List<Placement> matches = byKey[(copy.AccountId, MessageIds.Key(copy.MessageId))].ToList();
                // The list pattern needs exactly one element, so two placements sharing a key
                // reject the draft even when one of them passes Is.
                return matches is [var only] && Is(only, copy);
            }).ToHashSet();
        }, cancellationToken));
    }

    /// <summary>
    /// Takes a copy out of the store, wherever it is held in a drafts folder, finding the copy under the
    /// same identity membership is decided under.
    /// </summary>
    /// <param name="copy">The copy whose placements are to be removed.</param>
    /// <param name="cancellationToken">The token the work is to be stopped with.</param>
    /// <returns>A task that completes when the placements are gone.</returns>
    public Task RemoveAsync(SavedDraft copy, CancellationToken cancellationToken = default)
    {
        return m_background.Track(Task.Run(async () =>
        {
            MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            try
            {
                // The message id key is computed in memory by MessageIds.Key, so the query narrows
                // by account, drafts flag and UID, and Is completes the match.
                long uid = copy.Uid.Id;
                List<MailFolderMessageEntity> placements = await db.MailFolderMessages
                    .Include(placement => placement.Folder)
                    .Include(placement => placement.Message)
                    .Where(placement => placement.Folder.AccountId == copy.AccountId && placement.Folder.IsDrafts && placement.ImapUid == uid)
                    .ToListAsync(cancellationToken);

                // Each loaded row is turned into a Placement the same way ReadAsync does, so
                // removal uses the same test that membership is decided under.
                List<MailFolderMessageEntity> removed = placements
                    .Where(placement => Is(new(copy.AccountId, placement.ImapUid, placement.Folder.UidValidity, MessageIds.Key(placement.Message.EnvelopeMessageId)), copy))
                    .ToList();

                foreach (MailFolderMessageEntity placement in removed)
                {
                    db.MailFolderMessages.Remove(placement);
                    // The count is clamped at zero, so a folder already at 0 stays at 0; two
                    // removed placements in one folder lower its count by two.
                    placement.Folder.ServerCount = Math.Max(0, placement.Folder.ServerCount - 1);
                }

                // The deletions and the count changes are written in this single save.
                await RemovalSaveWriter.SaveAsync(db, cancellationToken);

                m_logger.LogInformation("Took {Count} placement(s) of draft copy {Copy} out of the store (pool thread {OnPool})", removed.Count, copy, Thread.CurrentThread.IsThreadPoolThread);
            }
            finally
            {
                // Disposal sits in finally, so the context is released on failure or cancellation
                // too.
                await db.DisposeAsync();
            }
        }, cancellationToken));
    }

    private async Task<IReadOnlyList<Placement>> ReadAsync(IReadOnlyCollection<int> accountIds, CancellationToken cancellationToken)
    {
        MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // Rows are only read, so they are untracked and projected to the four columns a
            // Placement needs.
            var rows = await db.MailFolderMessages.AsNoTracking()
                .Where(placement => placement.Folder.IsDrafts && accountIds.Contains(placement.Folder.AccountId))
                .Select(placement => new { placement.Folder.AccountId, placement.ImapUid, placement.Folder.UidValidity, placement.Message.EnvelopeMessageId })
                .ToListAsync(cancellationToken);

            List<Placement> placements = [];
            placements.AddRange(rows.Select(row => new Placement(row.AccountId, row.ImapUid, row.UidValidity, MessageIds.Key(row.EnvelopeMessageId))));
            return placements;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// Whether the placement is the copy the draft's record names: the account, the UID, where a UID
    /// validity is recorded, the folder's UID validity too, and a non-empty message id key.
    private static bool Is(Placement placement, SavedDraft copy)
    {
        // A recorded validity of 0 lets any folder validity pass, so a record with UID 42 and
        // validity 0 matches UID 42 in any folder validity; an empty key never matches.
        return placement.AccountId == copy.AccountId
            && placement.Uid == (long)copy.Uid.Id
            && (copy.Uid.Validity == 0 || placement.UidValidity == (long)copy.Uid.Validity)
            && placement.Key.Length > 0 && placement.Key == MessageIds.Key(copy.MessageId);
    }

    /// <summary>
    /// Key holds the MessageIds.Key form of the envelope message id, not the raw id.
    /// </summary>
    private sealed record Placement(int AccountId, long Uid, long UidValidity, string Key);
}
