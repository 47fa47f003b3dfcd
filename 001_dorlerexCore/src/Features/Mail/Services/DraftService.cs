/*
 * Saves and removes a draft's copies in the account's Drafts folder. SaveAsync and DeleteAsync
 * each run their work on the thread pool and hand the task to BackgroundWork.Track. A save loads
 * the account, builds the message (passing the previous copy to the builder), appends it and
 * returns the new placement as a SavedDraft. A delete removes the server copy through
 * DraftCopyRemover before dropping its stored placement. Both then ask FolderReadBack to read
 * Drafts back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Saves the draft being composed into the server's Drafts folder and removes copies again,
/// each on a pool thread and tracked as background work.
/// </summary>
public sealed class DraftService
{
    readonly MailAppendService m_append;
    readonly DraftCopyRemover m_remover;
    readonly DraftCopyPlacements m_placements;
    readonly FolderReadBack m_folderReadBack;
    readonly IDbContextFactory<MailDbContext> m_dbFactory;
    readonly BackgroundWork m_background;
    readonly ILogger<DraftService> m_logger;

    public DraftService(
        MailAppendService append,
        DraftCopyRemover remover,
        DraftCopyPlacements placements,
        FolderReadBack folderReadBack,
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background,
        ILogger<DraftService> logger
    )
    {
        m_append = append;
        m_remover = remover;
        m_placements = placements;
        m_folderReadBack = folderReadBack;
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// Saves the draft into Drafts and settles with the copy it left there, or nothing when
    /// the append reported no UID.
    /// </summary>
    public Task<SavedDraft?> SaveAsync(
        int accountId,
        MailDraft draft,
        SavedDraft? previous = null,
        CancellationToken cancellationToken = default
    ) =>
        m_background.Track(
            Task.Run(() => SaveOnPoolAsync(accountId, draft, previous, cancellationToken), cancellationToken)
        );

    /// <summary>
    /// Removes a copy the draft no longer needs.
    /// </summary>
    /// <param name="present">
    /// Where the draft presently lies, so a copy in a renumbered Drafts folder can still be
    /// found by its Message-Id.
    /// </param>
    public Task DeleteAsync(SavedDraft saved, DraftPresence present, CancellationToken cancellationToken = default) =>
        m_background.Track(
            Task.Run(() => DeleteOnPoolAsync(saved, present, cancellationToken), cancellationToken)
        );

    /// <returns>
    /// The copy left in Drafts, or nothing when the append reported no UID.
    /// </returns>
    async Task<SavedDraft?> SaveOnPoolAsync(
        int accountId,
        MailDraft draft,
        SavedDraft? previous,
        CancellationToken cancellationToken
    )
    {
        // Every call reads the account again, so a change to its settings takes effect on the next
        // save.
        var account = await LoadAccountAsync(accountId, cancellationToken);
        // The From address is required: an account without one makes the save throw before
        // anything is built or sent.
        var from = account.EmailHint ?? throw new InvalidOperationException($"Account {accountId} has no email address.");

        // The previous copy goes into the builder, and the callback only logs the Message-Ids
        // MimeKit refuses, so one bad id does not stop the save.
        var message = MailMessageFactory.BuildDraft(
            draft,
            account.DisplayName,
            from,
            previous,
            id =>
                m_logger.LogWarning(
                    "Left Message-Id {MessageId} out of the threading headers of the draft from account {AccountId}, as MimeKit refuses it",
                    id,
                    accountId
                )
        );

        // Blind copies are added after the message has been built.
        MailRecipients.AddBlindCopies(message, draft);

        // A null UID means the append gave no placement, and the method then settles with null.
        var uid = await m_append.AppendDraftAsync(account, message, cancellationToken);
        m_logger.LogInformation(
            "Saved a draft for account {AccountId} as uid {Uid}, in place of {Previous} (pool thread {OnPool})",
            accountId,
            uid,
            previous,
            Thread.CurrentThread.IsThreadPoolThread
        );

        // This call is not awaited, so a read-back of Drafts does not hold back the saved copy
        // being returned.
        m_folderReadBack.ReadBackBehind(accountId, MailFolderRole.Drafts, "after a draft save", cancellationToken);

        // A message without a Message-Id is stored with empty text, which makes a later removal
        // rely on the \Draft flag alone or be refused.
        return uid is { } appended ? new SavedDraft(accountId, appended, message.MessageId ?? string.Empty) : null;
    }

    async Task DeleteOnPoolAsync(SavedDraft saved, DraftPresence present, CancellationToken cancellationToken)
    {
        var account = await LoadAccountAsync(saved.AccountId, cancellationToken);
        // The server removal runs first; if it throws, the placement below is never removed, so
        // the record of the copy survives for another try.
        await m_remover.RemoveAsync(account, saved, present, cancellationToken);
        await m_placements.RemoveAsync(saved, cancellationToken);
        m_folderReadBack.ReadBackBehind(saved.AccountId, MailFolderRole.Drafts, "after a draft delete", cancellationToken);

        m_logger.LogDebug(
            "Deleted draft uid {Uid} in account {AccountId} (pool thread {OnPool})",
            saved.Uid,
            saved.AccountId,
            Thread.CurrentThread.IsThreadPoolThread
        );
    }

    /// <summary>
    /// Loads the account untracked; fails when it does not exist.
    /// </summary>
    async Task<MailAccountEntity> LoadAccountAsync(int accountId, CancellationToken cancellationToken)
    {
        // Each lookup uses its own short-lived context, which is disposed when the method returns.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // AsNoTracking suits an entity that is only read and then passed to other services.
        MailAccountEntity? account = await db.MailAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);

        return account ?? throw new InvalidOperationException($"Account {accountId} not found.");
    }
}
