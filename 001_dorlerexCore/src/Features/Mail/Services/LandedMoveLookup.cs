/*
 * Finds the placement that a queued move created in its destination folder. FindAsync normalises
 * the envelope Message-Id and reads the destination folder's account. It then syncs that folder,
 * and the source account's Trash when the accounts differ, so the local rows reflect the server.
 * Finally it queries the folder's placements that carry the id and picks one with Match. Each
 * database read opens its own short-lived context from the factory.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Writes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Finds where a queued move's message landed, by asking IMAP for it.
/// </summary>
public sealed class LandedMoveLookup
{
    private readonly ImapSyncService m_sync;
    private readonly IDbContextFactory<dorlerex.Shared.Data.MailDbContext> m_dbFactory;
    private readonly ILogger<LandedMoveLookup> m_logger;

    public LandedMoveLookup(ImapSyncService sync,
        IDbContextFactory<dorlerex.Shared.Data.MailDbContext> dbFactory,
        ILogger<LandedMoveLookup> logger)
    {
        m_sync = sync;
        m_dbFactory = dbFactory;
        m_logger = logger;
    }

    public async Task<LandedSubject?> FindAsync(int accountId, MoveWrite write, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);

        // Bare is used here only to test for an empty id. The raw id goes on to CarryingAsync,
        // which applies Bare again itself.
        var messageId = MessageIds.Bare(write.EnvelopeMessageId);
        if (messageId.Length == 0)
        {
            // Without a Message-Id there is nothing to look the message up by.
            return null;
        }

        // The result is null when no folder row has that id, and then there is nowhere to look.
        var destinationAccountId = await AccountOfAsync(write.DestinationFolderId, cancellationToken);
        if (destinationAccountId == null)
        {
            return null;
        }

        // The destination folder, and the source account's Trash where the move
        // crossed accounts.
        await m_sync.SyncFolderAsync(destinationAccountId.Value, write.DestinationFolderId, SyncSkipping.Allowed, cancellationToken);
        if (destinationAccountId != accountId)
        {
            await m_sync.SyncFolderAsync(accountId, MailFolderRole.Trash, SyncSkipping.Allowed, cancellationToken);
        }

        // This runs only after the syncs finish, so placements they have just recorded are
        // included.
        var carrying = await CarryingAsync(write.DestinationFolderId, write.EnvelopeMessageId, cancellationToken);
        var landed = Match(carrying);
        if (carrying.Count > 1)
        {
            // More than one placement carries the Message-Id; the one at the
            // highest UID is taken, and the log says so.
            m_logger.LogInformation(
                "{Count} placements in folder {FolderId} carry {MessageId}; placement {PlacementId}, at the highest UID, counts as the moved message",
                carrying.Count, write.DestinationFolderId, write.EnvelopeMessageId, landed);
        }

        // The subject is keyed to the destination account, which differs from accountId when the
        // move crossed accounts.
        return landed is int placement
            ? new LandedSubject(destinationAccountId.Value, PendingWriteSubject.Placement(placement))
            : null;
    }

    /// <summary>
    /// Of the placements that carry the message, the one with the highest UID.
    /// Null where there is no placement at all.
    /// </summary>
    public static int? Match(IReadOnlyCollection<(int PlacementId, long Uid)> carrying)
    {
        ArgumentNullException.ThrowIfNull(carrying);
        // For example, (placement 4, UID 10) and (placement 9, UID 15) yields 9.
        return carrying.Count == 0 ? null : carrying.MaxBy(placement => placement.Uid).PlacementId;
    }

    private async Task<int?> AccountOfAsync(int folderId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // The nullable cast makes FirstOrDefault return null instead of 0 when no folder matches.
        return await db.MailFolders.Where(folder => folder.Id == folderId).Select(folder => (int?)folder.AccountId).FirstOrDefaultAsync(cancellationToken);
    }

    private async Task<List<(int PlacementId, long Uid)>> CarryingAsync(int folderId, string messageId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var bare = MessageIds.Bare(messageId);
        // The Contains filter is a coarse substring match on the bare id, and it narrows the rows
        // before they are loaded.
        var placements = await db.MailFolderMessages.AsNoTracking()
            .Where(placement => placement.FolderId == folderId
                && placement.Message.EnvelopeMessageId != null
                && placement.Message.EnvelopeMessageId.Contains(bare))
            .Select(placement => new { placement.Id, placement.ImapUid, placement.Message.EnvelopeMessageId })
            .ToListAsync(cancellationToken);

        // Same makes the exact comparison in memory against the original id, which drops rows
        // whose Message-Id only contains the bare id as a substring.
        return placements.Where(placement => MessageIds.Same(placement.EnvelopeMessageId, messageId))
            .Select(placement => (placement.Id, placement.ImapUid))
            .ToList();
    }
}
